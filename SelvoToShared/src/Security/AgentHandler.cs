/*
 * Wraps native calls into CalvoLorGrpc.dll that reach a local agent: reading OIDC endpoints and
 * managed users, creating an account and setting a password hash. The ID token and hash are
 * Base64-encoded before crossing into native code, each call carries a two-second timeout, and the
 * two read operations report through a connected flag whether the agent answered. The WithRetries
 * variants pass those reads to Retry, which repeats a call until it reports a connection or the
 * attempts run out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SelvoToShared.Security
{
	public class AgentHandler : IAgentHandler
	{
		/// <summary>
		/// Values of UserAccountResponse.Status; AuthenticationHandler switches on them to pick a
		/// user-facing message.
		/// </summary>
		public const int CREATE_USER_SUCCESS = 0;
		public const int CREATE_USER_ERR_UNKNOWN = 1;
		public const int CREATE_USER_ACCOUNT_EXISTS = 2;
		public const int CREATE_USER_NOT_ALLOWED = 3;
		public const int CREATE_USER_CREATION_FAILED = 4;

		private const int GRPC_CONNECTION_TIMEOUT_SECONDS = 2;

		[DllImport("CalvoLorGrpc.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern bool GetOidcConfiguration(int timeoutSeconds,
			[MarshalAs(UnmanagedType.LPWStr)] out string authUrl, 
			[MarshalAs(UnmanagedType.LPWStr)] out string clientId, 
			[MarshalAs(UnmanagedType.LPWStr)] out string tokenUrl, out int connected);

		[DllImport("CalvoLorGrpc.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern bool GetManagedUsers(int timeoutSeconds, out IntPtr managedUsers, ref uint size, out int connected);

		[DllImport("CalvoLorGrpc.dll", SetLastError = true)]
		private static extern bool CreateUserAccount(int timeoutSeconds,
			[MarshalAs(UnmanagedType.LPWStr)] string username,
			[MarshalAs(UnmanagedType.LPWStr)] string idToken,
			out UInt32 status, out UInt32 passwordSource);

		[DllImport("CalvoLorGrpc.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		private static extern bool SetUserPassword(
			int timeoutSeconds,
			[MarshalAs(UnmanagedType.LPWStr)] string username,
			[MarshalAs(UnmanagedType.LPWStr)] string idToken,
			[MarshalAs(UnmanagedType.LPWStr)] string passwordHash,
			UInt32 hashType,
			out UInt32 status);

		public UserAccountResponse CreateUser(string username, string idToken)
		{
			// The ID token goes to native code as Base64 of its UTF-8 bytes rather than raw text;
			// SetUserPassword encodes it the same way.
			var b64IdToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(idToken));
			
			if (!CreateUserAccount(GRPC_CONNECTION_TIMEOUT_SECONDS, username, b64IdToken, out var status, out var passwordSource))
			{
				// Null signals that the native call itself failed; otherwise Status holds one of
				// the CREATE_USER_* codes for the caller to map.
				return null;
			}

			return new UserAccountResponse()
			{
				Status = (int)status,
				PasswordSource = (PasswordSource)passwordSource
			};
		}

		public int SetUserPassword(string username, string idToken, byte[] passwordHash, uint hashType)
		{
			var b64IdToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(idToken));
			var b64PwdHash = Convert.ToBase64String(passwordHash);

			if (SetUserPassword(GRPC_CONNECTION_TIMEOUT_SECONDS, username, b64IdToken, b64PwdHash, hashType, out var status))
			{
				return (int)status;
			}

			// -1 means the native call failed; otherwise the agent's status is returned as an int.
			return -1;
		}

		public List<MANAGED_USER> GetManagedUsersWithRetries(int retries, int secondsBetweenRetries, ref bool connected)
		{
			Logger.Write("");
			return Retry(GetManagedUsers, retries, secondsBetweenRetries, ref connected);
		}
		
		public List<MANAGED_USER> GetManagedUsers(ref bool connected)
		{
			Logger.Write("");
			uint size = 0;
			// The native call returns a pointer to a contiguous array in buffer and its entry
			// count, not a byte count, in size; the loop steps by the marshalled struct size S, so
			// with size 3 entries are read at buffer, buffer+S and buffer+2S.
			GetManagedUsers(GRPC_CONNECTION_TIMEOUT_SECONDS, out var buffer, ref size, out var isConnected);

			// A zero flag means the agent wasn't reached; the caller gets an empty list and
			// connected=false, which makes Retry try again.
			if (isConnected == 0)
			{
				Logger.Write("Failed to connect for GetManagedUsers");
				connected = false;
				return new List<MANAGED_USER>();
			}

			connected = true;
			int sizeOfStruct = Marshal.SizeOf(typeof(MANAGED_USER));
			MANAGED_USER[] managedUsers = new MANAGED_USER[size];

			for(int i = 0; i < size; ++i)
			{
				IntPtr item = new IntPtr(buffer.ToInt64() + (i * sizeOfStruct));
				managedUsers[i] = Marshal.PtrToStructure<MANAGED_USER>(item);
				Logger.Write(managedUsers[i].Name.ToString());
			}

			if (managedUsers.Length > 0)
			{
				Logger.Write($"{managedUsers.Length} managed users found");
				return managedUsers.ToList();
			}
			else
			{
				Logger.Write($"no managed users found");
				return new List<MANAGED_USER>();
			}
		}

		public OidcConfiguration GetOIDCConfigurationWithRetries(int retries, int secondsBetweenRetries, ref bool connected)
		{
			Logger.Write("");
			return Retry(GetOIDCConfiguration, retries, secondsBetweenRetries, ref connected);
		}

		public OidcConfiguration GetOIDCConfiguration(ref bool connected)
		{
			Logger.Write("");
			string authUrl;
			string clientId;
			string tokenUrl;

			bool success = GetOidcConfiguration(GRPC_CONNECTION_TIMEOUT_SECONDS, out authUrl, out clientId, out tokenUrl, out int isConnected);
			Logger.Write($"oidc config found {success}");

			// Reachability is checked before success: when the agent answered but gave no
			// configuration, connected is true and null is returned, so Retry stops rather than
			// trying again.
			if (isConnected == 0)
			{
				Logger.Write("Failed to connect for GetOIDCConfiguration");
				connected = false;
				return null;
			}

			connected = true;
			if (success)
			{
				return new OidcConfiguration()
				{
					AuthenticationUrl = authUrl,
					ClientId = clientId,
					TokenUrl = tokenUrl,
				};
			}

			return null;
		}

		private delegate T RetryAction<T>(ref bool connected);

		/// <summary>
		/// Resets connected, then calls the action up to retries times and returns the first result
		/// from a call that set connected. It sleeps only between attempts: with retries=3 and 2
		/// seconds, calls start at about 0, 2 and 4 seconds plus call time. If none connects, or
		/// retries is zero or less, it returns default for T with connected false.
		/// </summary>
		private T Retry<T>(RetryAction<T> retry, int retries, int secondsBetweenRetries, ref bool connected)
		{
			connected = false;

			for (var retryCount = 0; retryCount < retries; retryCount++)
			{
				Logger.Write($"retry {retryCount}");
				var result = retry(ref connected);

				if (connected)
				{
					return result;
				}

				if (retryCount < retries - 1)
				{
					Thread.Sleep(secondsBetweenRetries*1000);
				}
			}

			return default;
		}
	}
}
