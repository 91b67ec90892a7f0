/*
 * Takes a tile through the whole sign-in as LogonUI would. Tile creates and advises the provider
 * and takes its first credential. Click presses the sign-in link, which starts the web sign-in
 * program. Type fills the PIN and password fields. Submit calls GetSerialization and unpacks the
 * KERB_INTERACTIVE_LOGON it returns. Before the tile is made, each test sets the Windows accounts,
 * the agent's settings and the web sign-in result through StandIns, and it then reads the field
 * states and strings the tile reported through CredentialEvents. Together the tests fix the
 * outcome for federated and other identities, a user's own tile, each web sign-in error and a
 * scenario where nothing is serialized.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SelvoTo.Interop;
using SelvoTo.Providers.Oidc;
using SelvoToShared;
using SelvoToShared.Utilities;
using SelvoToShared.Win32;
using Xunit;

namespace SelvoTo.Tests
{
    /// <summary>
    /// The tiles that CredentialProvider creates, with the real handlers, the web
    /// sign-in, agent and Windows stand-ins, and the internet stand-in.
    /// </summary>
    public class SignInTests
    {
        /// <summary>
        /// 0x80004005, the HRESULT that Click returns when the sign-in does not go through.
        /// </summary>
        private const int E_FAIL = -2147467259;
        private const _CREDENTIAL_PROVIDER_FIELD_STATE Shown = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
        private const string Finished = "CPGSR_RETURN_CREDENTIAL_FINISHED";

        /// <summary>
        /// Used only to map a ControlType to its field index, so it must share the tiles' logon
        /// layout. The static constructor initializes it before the first Field call.
        /// </summary>
        private static readonly CredentialView Layout = new CredentialView(true, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);

        static SignInTests()
        {
            Layout.Initialize();
        }

        internal static uint Field(ControlType type)
        {
            return Layout.GetFieldIndexWithTag(type);
        }

        internal static string Identity(string name, bool federated)
        {
            // Writes a JSON object of JwtUser fields. For example, Identity("erin", true) gives
            // {"PreferredUserName":"erin","FullName":"erin","IdToken":"token","IsFederated":true}.
            // The bool is lowercased because True is not valid JSON.
            return $"{{\"PreferredUserName\":\"{name}\",\"FullName\":\"{name}\",\"IdToken\":\"token\",\"IsFederated\":{federated.ToString().ToLowerInvariant()}}}";
        }

        /// <summary>
        /// The first tile, created and advised as LogonUI does.
        /// </summary>
        internal static ICredentialProviderCredential Tile(CredentialEvents events, params string[] deviceSids)
        {
            return Tile(new CredentialProvider(), events, deviceSids);
        }

        internal static ICredentialProviderCredential Tile(CredentialProvider provider, CredentialEvents events, params string[] deviceSids)
        {
            // Returns are not checked, so a test that needs a tile must first give the agent
            // complete settings.
            provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0);
            provider.SetUserArray(new DeviceUsers(deviceSids));
            provider.Advise(new ProviderEvents(), 1);
            // Called before GetCredentialAt because LogonUI asks for the count first.
            provider.GetCredentialCount(out _, out _, out _);
            provider.GetCredentialAt(0, out var tile);
            // Advising the tile with events is what records every field state and string it later
            // sets.
            tile.Advise(events);
            return tile;
        }

        internal static int Click(ICredentialProviderCredential tile)
        {
            return tile.CommandLinkClicked(Field(ControlType.LoginCommandLink));
        }

        private static void Type(ICredentialProviderCredential tile, string pin, string password = null)
        {
            tile.SetStringValue(Field(ControlType.Pin), pin);
            tile.SetStringValue(Field(ControlType.PinConfirm), pin);
            tile.SetStringValue(Field(ControlType.Password), password);
        }

        /// <summary>
        /// GetSerialization as LogonUI reads it, then the packed KERB_INTERACTIVE_LOGON's user name
        /// and password (null when nothing is packed).
        /// </summary>
        private static (string Response, string Status, string Icon, string User, string Password) Submit(ICredentialProviderCredential tile)
        {
            var status = Marshal.AllocHGlobal(IntPtr.Size);
            // The cell is zeroed so that, if the tile writes no status, the text reads as null
            // rather than from an unset pointer.
            Marshal.WriteIntPtr(status, IntPtr.Zero);
            var args = new object[] { null, null, status, null };
            // The call goes through reflection so that the response, the serialization struct and
            // the icon come back in args.
            typeof(ICredentialProviderCredential).GetMethod("GetSerialization").Invoke(tile, args);
            var text = Marshal.PtrToStringAuto(Marshal.ReadIntPtr(status));
            var buffer = (IntPtr)args[1].GetType().GetField("rgbSerialization").GetValue(args[1]);
            // Reads a packed UNICODE_STRING: its byte length is at offset at, and its buffer,
            // stored as an offset from the start of the serialization, is 8 bytes further on. In
            // the 64-bit layout the user name is at 24 and the password at 40.
            Func<int, string> unicode = at => buffer == IntPtr.Zero ? null
                : Marshal.PtrToStringUni(buffer + (int)Marshal.ReadInt64(buffer, at + 8), Marshal.ReadInt16(buffer, at) / 2);
            return (args[0].ToString(), text, args[3].ToString(), unicode(24), unicode(40));
        }

        private static bool SignsOn(string user, string password)
        {
            var account = new WindowsUser(null, new RegistryHandler());
            // Loading the account and validating the password shows the packed password really
            // opens that Windows account.
            return account.Load(user, user) && account.ValidatePassword(password, out _);
        }

        /// <summary>
        /// A PIN confirmation that doesn't match is refused with PinValidator's message; the PIN
        /// then typed twice is recorded, not in plain text, under the account's SID.
        /// </summary>
        private static (string Response, string Status, string Icon, string User, string Password) SubmitPin(ICredentialProviderCredential tile, string sid)
        {
            const string pins = @"SOFTWARE\SelvoTo\PIN";
            var registry = new RegistryHandler();
            // The old record is removed first, so the NotNull check below proves this submit wrote
            // a new one.
            registry.DeleteItem(Registry.LocalMachine, pins, sid);
            Type(tile, "1234");
            tile.SetStringValue(Field(ControlType.PinConfirm), "4321");
            // Confirming with 4321 against 1234 must be refused before anything is packed.
            var refused = Submit(tile);
            Assert.Equal(("CPGSR_NO_CREDENTIAL_NOT_FINISHED", Language.ErrorPinMismatch), (refused.Response, refused.Status));

            Type(tile, "1234");
            var result = Submit(tile);
            var record = registry.GetKeyValue(Registry.LocalMachine, pins, sid);
            Assert.NotNull(record);
            // The record must not hold the PIN as typed.
            Assert.DoesNotContain("1234", record);
            return result;
        }

        [Fact]
        public void FederatedIdentityGetsAnAccountAPinAndANewPassword()
        {
            var sids = StandIns.Accounts("dave");
            StandIns.Agent(StandIns.Oidc);
            StandIns.WebLogin(Identity("erin", true));
            var events = new CredentialEvents();
            var tile = Tile(events, sids);
            var log = Path.Combine(Path.GetTempPath(), "SelvoTo.log");
            // Only log text written after this point is checked, so earlier runs don't affect the
            // result.
            var logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;

            Assert.Equal(0, Click(tile));
            // The ID token must not reach the log during the sign-in.
            Assert.DoesNotContain("IdToken", File.ReadAllText(log).Substring(logged));
            var args = File.ReadAllLines(Environment.GetEnvironmentVariable("SELVOTO_WEBLOGIN_RESULT") + ".args");
            // The mailslot name passed to the web sign-in program is a fixed prefix followed by 32
            // lowercase hex digits.
            Assert.Matches("^jc-oidc-login-[0-9a-f]{32}$", args[0]);
            Assert.Equal(new[] { "tile", "com.calvolor.login://oauth-redirect", "https://login.example/authorize", "openid+email+organization+profile", "https://login.example/token" },
                args.Skip(1));
            // The federated identity erin, with no Windows account before, is created and recorded
            // with source 2.
            Assert.Contains("user=erin,2", StandIns.AgentState());
            // A federated identity is asked for a PIN but not for the account's password.
            Assert.Equal(Shown, events.States[Field(ControlType.Pin)]);
            Assert.NotEqual(Shown, events.States[Field(ControlType.Password)]);

            var result = SubmitPin(tile, StandIns.Sid("erin"));
            Assert.Equal((Finished, "", "CPSI_SUCCESS", "erin"), (result.Response, result.Status, result.Icon, result.User));
            Assert.True(SignsOn("erin", result.Password));
            // The generated password's MD4 hash goes to the agent as Base64 with hash type 2.
            Assert.Contains($"password=erin,2,{Convert.ToBase64String(Ext.MD4(result.Password))}", StandIns.AgentState());
        }

        [Fact]
        public void OtherIdentityNeedsTheAccountsPassword()
        {
            var sids = StandIns.Accounts("dave");
            StandIns.Agent(StandIns.Oidc);
            StandIns.WebLogin(Identity("dave", false));
            var events = new CredentialEvents();
            var tile = Tile(events, sids);

            Assert.Equal(0, Click(tile));
            // A non-federated identity is recorded with source 1 and must then prove the account's
            // password.
            Assert.Contains("user=dave,1", StandIns.AgentState());
            Assert.Equal(Shown, events.States[Field(ControlType.Password)]);

            Type(tile, "1234", "wrong");
            var result = Submit(tile);
            // A wrong password is refused with nothing packed, so User reads null.
            Assert.Equal(("CPGSR_NO_CREDENTIAL_NOT_FINISHED", Language.ErrorWrongPassword, null), (result.Response, result.Status, result.User));

            Type(tile, "1234", "dave-password");
            result = Submit(tile);
            Assert.Equal((Finished, "dave", "dave-password"), (result.Response, result.User, result.Password));
            Assert.True(SignsOn("dave", "dave-password"));
        }

        [Fact]
        public void UsersOwnTileTakesOnlyItsAccountsIdentity()
        {
            var sids = StandIns.Accounts("dave", "erin");
            // Only erin is a federated managed user, so the first tile belongs to her account.
            StandIns.Agent(StandIns.Oidc + "user=erin,2\n");
            StandIns.WebLogin(Identity("dave", true));
            var events = new CredentialEvents();
            var tile = Tile(events, sids);

            // An identity for another account is refused, and the link is shown again so the user
            // can retry.
            Assert.Equal(E_FAIL, Click(tile));
            Assert.Equal(Language.ErrorWrongUser, events.Strings[Field(ControlType.Error)]);
            Assert.Equal(Shown, events.States[Field(ControlType.LoginCommandLink)]);

            // The match is case-insensitive, so ERIN is accepted for erin's tile.
            StandIns.WebLogin(Identity("ERIN", true));
            Assert.Equal(0, Click(tile));
            Assert.Equal(Shown, events.States[Field(ControlType.Pin)]);

            var result = SubmitPin(tile, sids[1]);
            Assert.Equal((Finished, "erin"), (result.Response, result.User));
            Assert.True(SignsOn("erin", result.Password));

            // With the accounts set to dave alone, the submit for erin's tile reports
            // ErrorBadUser.
            StandIns.Accounts("dave");
            Type(tile, "1234");
            Assert.Equal(Language.ErrorBadUser, Submit(tile).Status);
        }

        [Fact]
        public void EachWebSignInErrorPutsTheTileBackWithItsMessage()
        {
            StandIns.Accounts("dave");
            StandIns.Agent(StandIns.Oidc);
            var events = new CredentialEvents();
            // No device SIDs are given, so this is the generic tile.
            var tile = Tile(events);
            var errors = new[]
            {
                ("federation_error", Language.ErrorAuthFederationError),
                ("access_denied", Language.ErrorAuthAccessDenied),
                ("server_error", Language.ErrorAuthServerError),
                ("invalid_request", Language.ErrorAuthOthers),
                ("{\"IsFederated\":\"maybe\"}", Language.ErrorAuthOthers),
                (null, ""),
            };
            foreach (var (code, message) in errors)
            {
                StandIns.WebLogin(code);
                Assert.Equal(E_FAIL, Click(tile));
                Assert.Equal(message, events.Strings[Field(ControlType.Error)]);
                Assert.Equal(Shown, events.States[Field(ControlType.LoginCommandLink)]);
            }

            // The settings are read again at each click, so settings without the URLs fail the
            // same tile with ErrorNoOidcConfiguration.
            StandIns.Agent("client_id=tile\n");
            Assert.Equal(E_FAIL, Click(tile));
            Assert.Equal(Language.ErrorNoOidcConfiguration, events.Strings[Field(ControlType.Error)]);
        }

        [Fact]
        public void NoSerializationOutsideLogonUnlockAndCredUI()
        {
            var view = new CredentialView(true, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD);
            view.Initialize();
            // The tile is built straight from the view, for index 0 and with a callback that does
            // nothing, without any provider.
            var tile = view.CreateCredential<GenericCredentialController>(0, () => { });
            Type(tile, "1234");

            var result = Submit(tile);
            // In the change-password scenario GetSerialization returns no credential and packs
            // nothing, yet shows the success icon.
            Assert.Equal(("CPGSR_NO_CREDENTIAL_NOT_FINISHED", "CPSI_SUCCESS", null), (result.Response, result.Icon, result.User));
        }
    }
}
