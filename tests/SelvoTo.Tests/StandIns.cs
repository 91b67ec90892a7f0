/*
 * Test doubles for what the credential provider depends on. A static helper makes one temp folder
 * per test run and points three environment variables at files inside it. It then writes or
 * deletes those files to set the local accounts, the agent's state and the web sign-in result.
 * Small classes stand in for the interop callbacks and the user array, and record what the code
 * under test reports. Tests write the files, then build the provider, then check the recorded
 * field states, strings or events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SelvoTo.Interop;
using SelvoToShared;
using SelvoToShared.Utilities;
using Xunit;

// The provider keeps static state and the stand-ins share files and environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelvoTo.Tests
{
    /// <summary>
    /// Writes the state of the stand-ins in stubs/ for one test, in a folder of this test run.
    /// </summary>
    internal static class StandIns
    {
        /// <summary>
        /// Because this is a const, the compiler inlines it, so reading it alone does not run the
        /// static constructor; the environment variables are set only once a static field or method
        /// of the class is used.
        /// </summary>
        public const string Oidc = "authentication_url=https://login.example/authorize\ntoken_url=https://login.example/token\nclient_id=tile\n";

        /// <summary>
        /// The GUID makes the folder new for each test process, so files left by an earlier run are
        /// never read.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "selvoto-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Static field initializers run in textual order, so this one relies on Root being
        /// declared above it; if the order were swapped, Path.Combine would get a null Root and
        /// throw.
        /// </summary>
        private static readonly string AgentFile = Path.Combine(Root, "agent");

        /// <summary>
        /// The variables are set for the whole process, so code under test that reads them later in
        /// the same process sees these paths.
        /// </summary>
        static StandIns()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("SELVOTO_WINDOWS_STATE", Path.Combine(Root, "windows"));
            Environment.SetEnvironmentVariable("SELVOTO_AGENT_STATE", AgentFile);
            Environment.SetEnvironmentVariable("SELVOTO_WEBLOGIN_RESULT", Path.Combine(Root, "weblogin.json"));
        }

        /// <summary>
        /// Local accounts, each "name SID full-name password"; account i gets the SID ...-100i.
        /// </summary>
        public static string[] Accounts(params string[] names)
        {
            // The folder is created here, not in the static constructor, because the constructor
            // only creates Root.
            Directory.CreateDirectory(Path.Combine(Root, "windows"));
            // Numbering starts at 1001 by position, so Accounts("dave", "erin") returns SIDs
            // ending in -1001 and -1002, and a second call reuses the same numbers.
            var sids = names.Select((x, i) => $"S-1-5-21-111-222-333-{1001 + i}").ToArray();
            // Each call replaces the whole file, so only the accounts from the latest call exist;
            // a dave line reads "dave", its SID, "dave Full", "dave-password", separated by tabs.
            File.WriteAllLines(Path.Combine(Root, "windows", "accounts"),
                names.Select((x, i) => $"{x}\t{sids[i]}\t{x} Full\t{x}-password"));
            return sids;
        }

        /// <summary>
        /// The SID of a local account, as the accounts file holds it.
        /// </summary>
        public static string Sid(string name)
        {
            // First throws InvalidOperationException when no line has that name, and the file must
            // already exist from a call to Accounts.
            return File.ReadLines(Path.Combine(Root, "windows", "accounts")).Select(x => x.Split('\t')).First(x => x[0] == name)[1];
        }

        public static void Agent(string state)
        {
            // The text is written as given, and the stubbed agent reads this file.
            File.WriteAllText(AgentFile, state);
        }

        public static string AgentState()
        {
            // After AgentDown this throws, because the file no longer exists.
            return File.ReadAllText(AgentFile);
        }

        /// <summary>
        /// What the web sign-in returns: the identity's JSON or an error code; null, the window
        /// closed.
        /// </summary>
        public static void WebLogin(string result)
        {
            var file = Path.Combine(Root, "weblogin.json");
            // Deleting the file, rather than writing an empty one, is how a closed window is
            // shown; File.Delete does not throw if the file is already gone.
            if (result == null)
            {
                File.Delete(file);
            }
            else
            {
                File.WriteAllText(file, result);
            }
        }

        public static void AgentDown()
        {
            // With the file removed, the agent looks unavailable until Agent writes it again.
            File.Delete(AgentFile);
        }
    }

    /// <summary>
    /// Reports every URL as offline, whatever its value.
    /// </summary>
    internal class Offline : INetwork
    {
        public bool IsOffline(string url)
        {
            return true;
        }
    }

    internal class ProviderEvents : ICredentialProviderEvents
    {
        /// <summary>
        /// The event stays set after the first callback until someone resets it, so one wait cannot
        /// tell two changes apart.
        /// </summary>
        public readonly ManualResetEventSlim Changed = new ManualResetEventSlim();
        public ulong Context;

        public int CredentialsChanged(ulong upAdviseContext)
        {
            // Only the context from the latest call is kept.
            Context = upAdviseContext;
            Changed.Set();
            return 0;
        }
    }

    internal class CredentialEvents : ICredentialProviderCredentialEvents
    {
        /// <summary>
        /// Each field keeps only its last reported state and string, because later calls overwrite
        /// earlier ones.
        /// </summary>
        public Dictionary<uint, _CREDENTIAL_PROVIDER_FIELD_STATE> States = new Dictionary<uint, _CREDENTIAL_PROVIDER_FIELD_STATE>();
        public Dictionary<uint, string> Strings = new Dictionary<uint, string>();

        public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs)
        {
            States[dwFieldID] = cpfs;
            return 0;
        }

        public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, int cpfis)
        {
            // Interactive-state changes are accepted but not recorded.
            return 0;
        }

        public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz)
        {
            Strings[dwFieldID] = psz;
            return 0;
        }
    }

    internal class DeviceUsers : ICredentialProviderUserArray
    {
        private readonly List<DeviceUser> users;

        public DeviceUsers(params string[] sids)
        {
            // Each user carries only a SID; the users are returned in the order the SIDs were
            // given.
            users = sids.Select(x => new DeviceUser { Sid = x }).ToList();
        }

        public int SetProviderFilter(ref Guid guidProviderToFilterTo)
        {
            // Filtering is not supported, and the call says so through its HRESULT.
            return Constants.E_NOTIMPL;
        }

        public int GetAccountOptions(out CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS options)
        {
            // The default value is the zero value, which means no account options.
            options = default;
            return 0;
        }

        public int GetCount(out uint userCount)
        {
            userCount = (uint)users.Count;
            return 0;
        }

        public int GetAt(uint userIndex, out ICredentialProviderUser user)
        {
            // An index at or beyond the count throws ArgumentOutOfRangeException from the list,
            // instead of returning an error HRESULT.
            user = users[(int)userIndex];
            return 0;
        }
    }

    internal class DeviceUser : ICredentialProviderUser
    {
        public string Sid;

        public int GetSid(out string sid)
        {
            sid = Sid;
            return 0;
        }

        public int GetProviderID(out Guid providerID)
        {
            // Every user reports the empty GUID as its provider.
            providerID = Guid.Empty;
            return 0;
        }
    }
}
