/*
 * Drives CredentialProvider from a console. Main parses the scenario and the SIDs, hands the
 * provider the scenario, then this host as both user array and events sink, and reads commands
 * until quit or end of input. ListTiles fills the shared field labels, the command-link id and the
 * tiles, and select must come before click, type or submit. Callbacks from the provider and the
 * tiles are printed. Submit unpacks the packed user name and password and checks them through
 * WindowsUser.
 */
using SelvoTo.Interop;
using SelvoTo.Providers.Oidc;
using SelvoToShared;
using SelvoToShared.Utilities;
using SelvoToShared.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SelvoTo.Example
{
    /// <summary>
    /// The example host: does LogonUI's part for CredentialProvider, and no more. It hands the
    /// provider the scenario and the device users' SIDs from its command line, prints the fields
    /// and tiles and what the tiles push, takes typed commands, and on a packed credential does
    /// the logon's part through the Windows stand-in.
    /// </summary>
    internal class Program : ICredentialProviderEvents, ICredentialProviderCredentialEvents, ICredentialProviderUserArray
    {
        private const string Commands = "commands: tiles, select TILE, click, type FIELD TEXT, submit, quit";

        private readonly CredentialProvider provider = new CredentialProvider();
        private readonly List<DeviceUser> users;
        /// <summary>
        /// Maps field id to label, filled by ListTiles; ShowFields walks these ids, and type
        /// accepts only ids present here.
        /// </summary>
        private readonly Dictionary<uint, string> labels = new Dictionary<uint, string>();
        private readonly List<ICredentialProviderCredential> tiles = new List<ICredentialProviderCredential>();
        /// <summary>
        /// Id of the last command-link field that ListTiles saw; it stays 0 if none was found, and
        /// click passes it as is.
        /// </summary>
        private uint link;
        private ICredentialProviderCredential selected;

        private Program(IEnumerable<string> sids)
        {
            // One DeviceUser per SID, in command-line order, so GetAt index 0 is the second
            // argument.
            users = sids.Select(x => new DeviceUser(x)).ToList();
        }

        private static int Main(string[] args)
        {
            // The first argument gets the CPUS_ prefix and is parsed ignoring case, so "logon"
            // gives CPUS_LOGON; an unknown word prints usage and exits with 2.
            if (args.Length == 0 || !Enum.TryParse("CPUS_" + args[0], true, out _CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario))
            {
                Console.WriteLine("usage: SelvoTo.Example.exe logon|unlock_workstation|credui|change_password|plap [device user SID...]");
                return 2;
            }

            var host = new Program(args.Skip(1));
            // The scenario, the user array and Advise with context 1 are all set before ListTiles
            // asks for fields and tiles.
            Console.WriteLine($"SetUsageScenario: {Result(host.provider.SetUsageScenario(scenario, 0))}");
            Console.WriteLine($"SetUserArray: {Result(host.provider.SetUserArray(host))}");
            Console.WriteLine($"Advise: {Result(host.provider.Advise(host, 1))}");
            host.ListTiles();

            Console.WriteLine(Commands);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Splitting into at most three parts keeps any spaces inside the TEXT of a type
                // command.
                host.Run(line.Trim().Split(new[] { ' ' }, 3));
            }

            return 0;
        }

        private static string Result(int hr)
        {
            return $"0x{hr:X8}";
        }

        private void Run(string[] command)
        {
            // tiles works with no tile selected, because this test comes before the no-selection
            // guard.
            if (command[0] == "tiles" && command.Length == 1)
            {
                ListTiles();
            }
            else if (command[0] == "select" && command.Length == 2 && int.TryParse(command[1], out var index)
                && index >= 0 && index < tiles.Count)
            {
                // The previous tile is deselected before the new one is selected; an index out of
                // range falls through to the final error message.
                selected?.SetDeselected();
                selected = tiles[index];
                Console.WriteLine($"SetSelected: {Result(selected.SetSelected(out _))}");
                ShowFields();
            }
            else if (selected == null && command[0] != "tiles")
            {
                // Guards the branches below, each of which calls the selected tile.
                Console.WriteLine("no tile selected; " + Commands);
            }
            else if (command[0] == "click" && command.Length == 1)
            {
                // The click may change the tile's fields, so they are printed again.
                Console.WriteLine($"CommandLinkClicked: {Result(selected.CommandLinkClicked(link))}");
                ShowFields();
            }
            else if (command[0] == "type" && command.Length >= 2 && uint.TryParse(command[1], out var field)
                && labels.ContainsKey(field))
            {
                // A type command with no text sets the field to an empty string.
                Console.WriteLine($"SetStringValue: {Result(selected.SetStringValue(field, command.Length == 3 ? command[2] : ""))}");
            }
            else if (command[0] == "submit" && command.Length == 1)
            {
                Submit();
            }
            else
            {
                Console.WriteLine($"can't read \"{string.Join(" ", command)}\"; " + Commands);
            }
        }

        /// <summary>
        /// Reads the field descriptors as LogonUI does, from their native layout (field id, type,
        /// then the label's address), and creates and advises each tile.
        /// </summary>
        private void ListTiles()
        {
            provider.GetFieldDescriptorCount(out var count);
            Console.WriteLine($"{count} fields");
            // One pointer-sized slot is reused for every descriptor and freed after the loop.
            var slot = Marshal.AllocHGlobal(IntPtr.Size);
            labels.Clear();
            for (uint i = 0; i < count; i++)
            {
                provider.GetFieldDescriptorAt(i, slot);
                var descriptor = Marshal.ReadIntPtr(slot);
                var id = (uint)Marshal.ReadInt32(descriptor);
                var type = (_CREDENTIAL_PROVIDER_FIELD_TYPE)Marshal.ReadInt32(descriptor, 4);
                labels[id] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(descriptor, 8));
                // With several command links the last one's id wins; other field types leave the
                // value unchanged.
                link = type == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK ? id : link;
                Console.WriteLine($"  field {id}: {type} \"{labels[id]}\"");
            }

            Marshal.FreeHGlobal(slot);
            provider.GetCredentialCount(out var tileCount, out _, out _);
            Console.WriteLine($"{tileCount} tiles");
            // Old tiles and the selection are dropped so that indexes match the provider's current
            // count.
            tiles.Clear();
            selected = null;
            for (uint i = 0; i < tileCount; i++)
            {
                provider.GetCredentialAt(i, out var tile);
                // Advising makes this host receive the field changes that the tile pushes.
                tile.Advise(this);
                tiles.Add(tile);
                string sid = null;
                (tile as ICredentialProviderCredential2)?.GetUserSid(out sid);
                // A tile without ICredentialProviderCredential2, or one that returns no SID,
                // prints as any user.
                Console.WriteLine($"  tile {i}: " + (sid == null ? "any user" : $"{WindowsUser.GetNameFromSid(sid).Username} ({sid})"));
            }
        }

        /// <summary>
        /// Prints the fields that the selected tile shows. The interactive state's struct is
        /// embedded interop in SelvoTo.dll, so the call goes through reflection.
        /// </summary>
        private void ShowFields()
        {
            // Only fields drawn in the selected tile are printed, that is those in
            // display-in-selected-tile or display-in-both.
            foreach (var id in labels.Keys)
            {
                var args = new object[] { id, null, null };
                typeof(ICredentialProviderCredential).GetMethod("GetFieldState").Invoke(selected, args);
                var state = (_CREDENTIAL_PROVIDER_FIELD_STATE)args[1];
                if (state == _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                    || state == _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH)
                {
                    selected.GetStringValue(id, out var value);
                    Console.WriteLine($"  field {id} \"{labels[id]}\": \"{value}\"");
                }
            }
        }

        /// <summary>
        /// Asks the selected tile for its serialization and, when it packs a credential, does the
        /// logon's part: unpacks the user name and password and signs the account on.
        /// </summary>
        private void Submit()
        {
            // The zeroed slot receives the status text's address; if the tile writes none, the
            // status prints as empty.
            var status = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(status, IntPtr.Zero);
            var args = new object[] { null, null, status, null };
            // The reflected arguments are, in order: response, serialization, status text and
            // status icon.
            var hr = (int)typeof(ICredentialProviderCredential).GetMethod("GetSerialization").Invoke(selected, args);
            Console.WriteLine($"GetSerialization: {Result(hr)} {args[0]}, status \"{Marshal.PtrToStringAuto(Marshal.ReadIntPtr(status))}\", icon {args[3]}");
            Marshal.FreeHGlobal(status);

            // The serialization comes back boxed, so its buffer is read by field name.
            var buffer = (IntPtr)args[1].GetType().GetField("rgbSerialization").GetValue(args[1]);
            if (buffer == IntPtr.Zero)
            {
                return;
            }

            // KERB_INTERACTIVE_LOGON: the message type, then the domain, user name and password,
            // each a UNICODE_STRING whose characters lie at an offset from the buffer's start.
            var username = UnicodeString(buffer, 24);
            // No PinValidator is given, since only Load and ValidatePassword are called.
            var account = new WindowsUser(null, new RegistryHandler());
            // ValidatePassword runs only when Load finds an account with the packed user name.
            var signedOn = account.Load(username, username) && account.ValidatePassword(UnicodeString(buffer, 40), out _);
            Console.WriteLine($"logon of {username}: " + (signedOn ? "succeeded" : "failed"));
        }

        private static string UnicodeString(IntPtr buffer, int offset)
        {
            // Each UNICODE_STRING takes 16 bytes: the byte length at offset, then at offset+8 the
            // characters' offset from the buffer start. For the user name at 24, the length is
            // read at 24 and the offset at 32, and a length of 10 gives 5 characters; the
            // password's string follows at 40.
            return Marshal.PtrToStringUni(buffer + (int)Marshal.ReadInt64(buffer, offset + 8), Marshal.ReadInt16(buffer, offset) / 2);
        }

        public int CredentialsChanged(ulong upAdviseContext)
        {
            // The tiles are not reloaded here; the user has to type tiles.
            Console.WriteLine($"CredentialsChanged({upAdviseContext}): type tiles to list the tiles again");
            return 0;
        }

        public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs)
        {
            Console.WriteLine($"  tile sets field {dwFieldID}: {cpfs}");
            return 0;
        }

        public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, int cpfis)
        {
            Console.WriteLine($"  tile sets field {dwFieldID}: {cpfis}");
            return 0;
        }

        public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz)
        {
            Console.WriteLine($"  tile sets field {dwFieldID}: \"{psz}\"");
            return 0;
        }

        public int SetProviderFilter(ref Guid guidProviderToFilterTo)
        {
            return Constants.E_NOTIMPL; // the host lists every device user
        }

        public int GetAccountOptions(out CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS credentialProviderAccountOptions)
        {
            credentialProviderAccountOptions = default;
            return 0;
        }

        public int GetCount(out uint userCount)
        {
            userCount = (uint)users.Count;
            return 0;
        }

        public int GetAt(uint userIndex, out ICredentialProviderUser user)
        {
            // userIndex must be below GetCount's value; a larger one makes the list indexer throw.
            user = users[(int)userIndex];
            return 0;
        }

        /// <summary>
        /// A user-array entry that carries only a SID from the command line and reports an empty
        /// provider id.
        /// </summary>
        private class DeviceUser : ICredentialProviderUser
        {
            private readonly string sid;

            public DeviceUser(string sid)
            {
                this.sid = sid;
            }

            public int GetSid(out string sid)
            {
                sid = this.sid;
                return 0;
            }

            public int GetProviderID(out Guid providerID)
            {
                providerID = Guid.Empty;
                return 0;
            }
        }
    }
}
