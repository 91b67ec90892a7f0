/*
 * Tests the rules beneath the sign-in without any tile. AuthenticationHandler is built with only
 * the dependency each test needs, and a local IAgentHandler supplies its account responses.
 * PinValidator is checked for its order of checks and its minimum length, with and without the
 * HKLM PIN-complexity policy. Ext.MD4 is checked against a known NT hash.
 */
using System;
using Microsoft.Win32;
using SelvoToShared;
using SelvoToShared.Security;
using SelvoToShared.Utilities;
using SelvoToShared.Win32;
using Xunit;

namespace SelvoTo.Tests
{
    /// <summary>
    /// The rules that the sign-in rests on: AuthenticationHandler's messages, the PIN policy
    /// and the NT hash sent to the agent.
    /// </summary>
    public class SignInRulesTests
    {
        /// <summary>
        /// Only CreateUser is used by these tests; it returns whatever Response holds, and the
        /// other members throw, so any call to them fails the test.
        /// </summary>
        private class Agent : IAgentHandler
        {
            public UserAccountResponse Response;

            public OidcConfiguration GetOIDCConfiguration(ref bool connected)
            {
                throw new NotSupportedException();
            }

            public UserAccountResponse CreateUser(string username, string idToken)
            {
                return Response;
            }

            public int SetUserPassword(string username, string idToken, byte[] passwordHash, uint hashType)
            {
                throw new NotSupportedException();
            }
        }

        [Fact]
        public void AuthenticateSaysWhenTheMachineIsOffline()
        {
            // Every dependency but the network is null, so this passes only if the offline check
            // ends the call before any of them is used.
            var handler = new AuthenticationHandler(null, new Offline(), null, null, null);
            JwtUser user = null;

            Assert.False(handler.Authenticate(ref user, out var message, _ => { }));
            Assert.Equal(Language.ErrorNoNetwork, message);
        }

        [Fact]
        public void CreateUserAccountNamesEachAgentStatus()
        {
            var agent = new Agent();
            var handler = new AuthenticationHandler(null, null, agent, null, null);
            var user = new JwtUser { PreferredUserName = "erin", IdToken = "token" };
            // Unknown and failed statuses share one message; existing accounts and refused
            // creations each get their own.
            var statuses = new[]
            {
                (AgentHandler.CREATE_USER_CREATION_FAILED, Language.ErrorCreateUserFailure),
                (AgentHandler.CREATE_USER_ACCOUNT_EXISTS, Language.ErrorCreateUserAccountExists),
                (AgentHandler.CREATE_USER_NOT_ALLOWED, Language.ErrorCreateUserNotAllowed),
                (AgentHandler.CREATE_USER_ERR_UNKNOWN, Language.ErrorCreateUserFailure),
            };
            foreach (var (status, expected) in statuses)
            {
                agent.Response = new UserAccountResponse { Status = status };
                Assert.False(handler.CreateUserAccount(user, out var message, _ => { }));
                Assert.Equal(expected, message);
            }

            // A null response, as AgentHandler returns when the agent is down, is reported as a
            // failed creation.
            agent.Response = null;
            Assert.False(handler.CreateUserAccount(user, out var failure, _ => { }));
            Assert.Equal(Language.ErrorCreateUserFailure, failure);
        }

        [Fact]
        public void PinMustBeTypedTwiceAndMeetThePolicy()
        {
            var validator = new PinValidator(new RegistryHandler(), true);
            // The checks run in order: empty first, then mismatch, then length. The default
            // minimum is four, since "123" fails and "1234" passes.
            Assert.False(validator.Validate("", "", out var error));
            Assert.Equal(Language.ErrorPinEmpty, error);
            Assert.False(validator.Validate("1234", "1243", out error));
            Assert.Equal(Language.ErrorPinMismatch, error);
            Assert.False(validator.Validate("123", "123", out error));
            Assert.Equal(Language.ErrorPinTooShort, error);
            Assert.True(validator.Validate("1234", "1234", out error));

            const string policy = @"SOFTWARE\Policies\Microsoft\PassportForWork\PINComplexity";
            using (var key = Registry.LocalMachine.CreateSubKey(policy))
            {
                // Setting the policy to six raises the minimum for the same validator instance, so
                // the policy is read at each Validate.
                key.SetValue("MinimumPINLength", 6);
            }

            try
            {
                Assert.False(validator.Validate("12345", "12345", out error));
                Assert.Equal(Language.ErrorPinTooShort, error);
                Assert.True(validator.Validate("123456", "123456", out error));
            }
            finally
            {
                // The policy key is removed even when an assertion fails, so other tests see the
                // default minimum again.
                Registry.LocalMachine.DeleteSubKeyTree(policy);
            }
        }

        [Fact]
        public void Md4IsTheNtHash()
        {
            // The NT hash of "password", shown as uppercase hex with no dashes.
            Assert.Equal("88710D362516B0F75D6E48043025A8D9", BitConverter.ToString(Ext.MD4("password")).Replace("-", ""));
        }
    }
}
