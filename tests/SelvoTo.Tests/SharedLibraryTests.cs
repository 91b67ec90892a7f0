/*
 * Checks parts of the shared library one at a time: the mailslot transport for
 * WebLoginResultMessage, RegistryHandler's key and value calls, AgentHandler's requests to the
 * agent that StandIns configures, the SecureString extension and Network.IsOffline. Where a test
 * touches shared system state, such as a mailslot name or an HKCU key, it uses a fresh GUID so
 * runs don't collide.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using SelvoToShared.Extensions;
using SelvoToShared.Messaging;
using SelvoToShared.Security;
using SelvoToShared.Utilities;
using Xunit;

namespace SelvoTo.Tests
{
    /// <summary>
    /// The shared library and Network.IsOffline against the stand-ins.
    /// </summary>
    public class SharedLibraryTests
    {
        [Fact]
        public void WebLoginResultTravelsOverAMailslot()
        {
            var name = "selvoto-test-" + Guid.NewGuid().ToString("N");
            var message = new WebLoginResultMessage { MailslotId = name, Success = true, Code = "code", IdToken = "token", JwtUser = "{}" };
            using (var server = new MailslotServer())
            {
                server.Listen(name);
                // An empty slot gives null rather than blocking.
                Assert.Null(server.GetNextMessage<WebLoginResultMessage>());

                MailslotClient.SendMessage(name, message);
                // The received message is a new object, so this passes only because equality
                // compares field values.
                Assert.Equal(message, server.GetNextMessage<WebLoginResultMessage>());
            }

            // After the server is disposed, its slot is gone and sending to the name throws.
            Assert.Throws<Win32Exception>(() => new MailslotClient(name).SendMessage(message));
            Assert.Equal(message, WebLoginResultMessage.FromJson(message.ToJson()));
            // A different Code and missing IdToken and JwtUser make the messages unequal.
            Assert.NotEqual(message, new WebLoginResultMessage { MailslotId = name, Success = true, Code = "other" });
        }

        [Fact]
        public void RegistryHandlerKeepsKeysAndValues()
        {
            var registry = new RegistryHandler();
            var key = @"Software\SelvoTo.Tests\" + Guid.NewGuid().ToString("N");

            registry.AddItem(Registry.CurrentUser, key, "Name", "first");
            // A second AddItem to the same name overwrites the first value.
            registry.AddItem(Registry.CurrentUser, key, "Name", "second");
            registry.AddKey(Registry.CurrentUser, key, "Other", "third");
            Assert.Equal("second", registry.GetKeyValue(Registry.CurrentUser, key, "Name"));
            // The value names come back in no fixed order, so they are sorted before comparing.
            Assert.Equal(new[] { "Name", "Other" }, registry.GetKeyValuesName(Registry.CurrentUser, key).OrderBy(x => x));
            Assert.True(registry.SubKeyExists(Registry.CurrentUser, key, "Other"));

            registry.DeleteItem(Registry.CurrentUser, key, "Other");
            Assert.False(registry.SubKeyExists(Registry.CurrentUser, key, "Other"));
            // Reading a value that was deleted gives null rather than throwing.
            Assert.Null(registry.GetKeyValue(Registry.CurrentUser, key, "Other"));

            // AddSubKey needs a writable key, so the key is opened with write access.
            registry.AddSubKey(Registry.CurrentUser.OpenSubKey(key, true), "Child");
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(key + @"\Child"));
            registry.DeleteKey(Registry.CurrentUser, key);
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
            // Once the whole tree is deleted, listing its values gives an empty result instead of
            // throwing.
            Assert.Empty(registry.GetKeyValuesName(Registry.CurrentUser, key));
        }

        [Fact]
        public void AgentHandlerAsksTheAgent()
        {
            StandIns.Accounts("bob");
            StandIns.Agent(StandIns.Oidc + "user=bob,1\n");
            var agent = new AgentHandler();
            var connected = false;

            // Three attempts are allowed here, but the agent is up, so the first call succeeds and
            // sets connected.
            var oidc = agent.GetOIDCConfigurationWithRetries(3, 1, ref connected);
            Assert.True(connected);
            Assert.Equal(new[] { "https://login.example/authorize", "tile", "https://login.example/token" },
                new[] { oidc.AuthenticationUrl, oidc.ClientId, oidc.TokenUrl });
            // The entry "user=bob,1" comes back as name bob with source 1, both through the single
            // call and through the retrying call.
            Assert.Equal(("bob", 1u), agent.GetManagedUsers(ref connected).Select(x => (x.Name, x.Source)).Single());
            Assert.Equal(("bob", 1u), agent.GetManagedUsersWithRetries(3, 1, ref connected).Select(x => (x.Name, x.Source)).Single());

            var created = agent.CreateUser("dave", "token");
            Assert.Equal(AgentHandler.CREATE_USER_SUCCESS, created.Status);
            Assert.Equal(PasswordSource.Federated, created.PasswordSource);

            // The bytes 1, 2, 3 reach the agent Base64-encoded as AQID, with hash type 2 recorded
            // ahead of them.
            Assert.Equal(0, agent.SetUserPassword("dave", "token", new byte[] { 1, 2, 3 }, 2));
            Assert.Contains("password=dave,2,AQID", StandIns.AgentState());
        }

        [Fact]
        public void AgentHandlerGivesUpWhenTheAgentIsDown()
        {
            StandIns.AgentDown();
            var agent = new AgentHandler();
            // connected starts true, so the assertion after the call proves the failure clears it.
            var connected = true;
            var clock = Stopwatch.StartNew();

            Assert.Null(agent.GetOIDCConfigurationWithRetries(2, 1, ref connected));
            Assert.False(connected);
            Assert.Null(agent.GetManagedUsersWithRetries(2, 1, ref connected));
            // Two calls, each with two attempts and a 1 argument, take at least two seconds in
            // all, so the retries wait between attempts.
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(2));
            Assert.Null(agent.CreateUser("dave", "token"));
            // With the agent down, CreateUser gives null and SetUserPassword gives -1.
            Assert.Equal(-1, agent.SetUserPassword("dave", "token", new byte[] { 1 }, 2));
        }

        [Fact]
        public void SecureStringReadsBackAsText()
        {
            var secure = new SecureString();
            // Non-ASCII letters and a space check that every UTF-16 character is read back
            // unchanged.
            foreach (var c in "pä55 wörd")
            {
                secure.AppendChar(c);
            }

            Assert.Equal("pä55 wörd", secure.ToReadableString());
            // An empty SecureString reads back as an empty string, not null.
            Assert.Equal("", new SecureString().ToReadableString());
        }

        [Fact]
        public void NetworkIsOfflineWhenTheUrlDoesNotAnswer()
        {
            // The first assertion needs the machine to reach the public host; port 1 on loopback
            // doesn't answer, so that URL counts as offline.
            Assert.False(new Network().IsOffline("https://google.com"));
            Assert.True(new Network().IsOffline("https://127.0.0.1:1"));
        }
    }
}
