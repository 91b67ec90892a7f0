using Microsoft.Win32;
using SelvoToShared.Utilities;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace SelvoToShared.Win32
{
	/// <summary>
	/// A local Windows account, found by name and handled through the Windows account API.
	/// </summary>
	public class WindowsUser : IWindowsUser
	{
		private const string PIN_KEY = @"SOFTWARE\SelvoTo\PIN";
		private const string ACCOUNT_PICTURE_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\";
		private const int LOGON32_LOGON_INTERACTIVE = 2;
		private const int LOGON32_PROVIDER_DEFAULT = 0;
		private const int MAX_SID_SIZE = 68;
		private const int MAX_NAME_LENGTH = 256;
		private const int PIN_SALT_SIZE = 16;
		private const int PIN_HASH_ITERATIONS = 10000;
		private static readonly int[] ACCOUNT_PICTURE_SIZES = { 32, 40, 48, 96, 192, 208, 240, 424, 448, 1080 };
		private static readonly string[] PASSWORD_CHARACTER_CLASSES = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "!#$%&*+-=?@_" };
		private const int PASSWORD_LENGTH = 20;

		private readonly PinValidator pinValidator;
		private readonly IRegistryHandler registryHandler;
		private string sid;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct USER_INFO_1003
		{
			public string usri1003_password;
		}

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool LookupAccountName(string lpSystemName, string lpAccountName, byte[] sid, ref uint cbSid,
			StringBuilder referencedDomainName, ref uint cchReferencedDomainName, out int peUse);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool LookupAccountSid(string lpSystemName, byte[] sid, StringBuilder name, ref uint cchName,
			StringBuilder referencedDomainName, ref uint cchReferencedDomainName, out int peUse);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		private static extern int NetUserSetInfo(string servername, string username, int level, ref USER_INFO_1003 buf, out int parmErr);

		public WindowsUser(PinValidator pinValidator, IRegistryHandler registryHandler)
		{
			this.pinValidator = pinValidator;
			this.registryHandler = registryHandler;
		}

		public string Password { get; set; }

		public string PreferredUsername { get; private set; }

		/// <summary>
		/// Finds the local account named username and keeps its name and SID; false when there is
		/// none.
		/// </summary>
		public bool Load(string username, string fullName)
		{
			Logger.Write($"loading {username} ({fullName})");
			var binary = new byte[MAX_SID_SIZE];
			var sidSize = (uint)binary.Length;
			var domain = new StringBuilder(MAX_NAME_LENGTH);
			var domainSize = (uint)domain.Capacity;
			if (string.IsNullOrEmpty(username) || !LookupAccountName(null, username, binary, ref sidSize, domain, ref domainSize, out _))
			{
				Logger.Write($"no account named {username}");
				return false;
			}

			sid = new SecurityIdentifier(binary, 0).Value;
			PreferredUsername = GetNameFromSid(sid).Username;
			return true;
		}

		public void SetPassword(string password)
		{
			var info = new USER_INFO_1003 { usri1003_password = password };
			var status = NetUserSetInfo(null, PreferredUsername, 1003, ref info, out _);
			if (status != 0)
			{
				throw new Win32Exception(status);
			}
		}

		/// <summary>
		/// True when the password signs the account on.
		/// </summary>
		public bool ValidatePassword(string password, out string error)
		{
			if (!LogonUser(PreferredUsername, ".", password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out var token))
			{
				Logger.Write($"logon failed: {Marshal.GetLastWin32Error()}");
				error = Language.ErrorWrongPassword;
				return false;
			}

			CloseHandle(token);
			error = "";
			return true;
		}

		public bool ValidatePin(string pin, string pinConfirm, out string error)
		{
			return pinValidator.Validate(pin, pinConfirm, out error);
		}

		/// <summary>
		/// Records the account's PIN; its callers have just checked or set the password. Windows has
		/// no public call for this, so the PIN is kept salted and hashed per account SID.
		/// </summary>
		public bool SetPIN(string password, string pin, out string error)
		{
			using (var hash = new Rfc2898DeriveBytes(pin, PIN_SALT_SIZE, PIN_HASH_ITERATIONS))
			{
				registryHandler.AddItem(Registry.LocalMachine, PIN_KEY, sid,
					Convert.ToBase64String(hash.Salt) + ":" + Convert.ToBase64String(hash.GetBytes(32)));
			}

			error = "";
			return true;
		}

		/// <summary>
		/// Replaces the account's PIN after its password was reset; AddItem overwrites the old one.
		/// </summary>
		public bool ResetPIN(string password, string pin, out string message)
		{
			return SetPIN(password, pin, out message);
		}

		/// <summary>
		/// Points the account's picture at the tile's image file beside the provider.
		/// </summary>
		public void SetDefaultTile(WindowTiles tile)
		{
			if (sid == null)
			{
				return;
			}

			var image = Path.Combine(Common.GetCredentialProviderLocation(), $"{tile}.png");
			foreach (var size in ACCOUNT_PICTURE_SIZES)
			{
				registryHandler.AddItem(Registry.LocalMachine, ACCOUNT_PICTURE_KEY + sid, $"Image{size}", image);
			}
		}

		/// <summary>
		/// A random password with upper and lower case letters, digits and symbols, as Windows'
		/// complexity rules ask.
		/// </summary>
		public static string GenerateRandomPassword()
		{
			var characters = string.Concat(PASSWORD_CHARACTER_CLASSES);
			var bytes = new byte[PASSWORD_LENGTH];
			string password;
			using (var rng = RandomNumberGenerator.Create())
			{
				do
				{
					rng.GetBytes(bytes);
					password = new string(bytes.Select(x => characters[x % characters.Length]).ToArray());
				}
				while (!PASSWORD_CHARACTER_CLASSES.All(x => password.IndexOfAny(x.ToCharArray()) >= 0));
			}

			return password;
		}

		/// <summary>
		/// The account's name for a SID string; the names stay null when no account has that SID.
		/// </summary>
		public static NTUser GetNameFromSid(string sid)
		{
			var user = new NTUser();
			var binary = new byte[MAX_SID_SIZE];
			new SecurityIdentifier(sid).GetBinaryForm(binary, 0);
			var name = new StringBuilder(MAX_NAME_LENGTH);
			var nameSize = (uint)name.Capacity;
			var domain = new StringBuilder(MAX_NAME_LENGTH);
			var domainSize = (uint)domain.Capacity;
			if (LookupAccountSid(null, binary, name, ref nameSize, domain, ref domainSize, out _))
			{
				user.Username = name.ToString();
				user.Domain = domain.ToString();
			}

			return user;
		}
	}
}
