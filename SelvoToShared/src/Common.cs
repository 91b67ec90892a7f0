/*
 * Shared helpers for the provider: the folder its assembly was loaded from, and the LSA number of
 * the Negotiate package. That number comes from an untrusted LSA connection that is opened,
 * queried once and deregistered within the same call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SelvoToShared
{
	public static class Common
	{
		private const string NEGOSSP_NAME = "Negotiate";

		[StructLayout(LayoutKind.Sequential)]
		private struct LSA_STRING
		{
			/// <summary>
			/// Length counts bytes without a terminating null, which equals the char count for this
			/// ASCII name (9 for "Negotiate"); MaximumLength adds one for the null.
			/// </summary>
			public ushort Length;
			public ushort MaximumLength;
			[MarshalAs(UnmanagedType.LPStr)]
			public string Buffer;
		}

		[DllImport("secur32.dll", SetLastError = false)]
		private static extern int LsaConnectUntrusted(out IntPtr lsaHandle);

		[DllImport("secur32.dll", SetLastError = false)]
		private static extern int LsaLookupAuthenticationPackage(IntPtr lsaHandle, ref LSA_STRING packageName, out uint authenticationPackage);

		[DllImport("secur32.dll", SetLastError = false)]
		private static extern int LsaDeregisterLogonProcess(IntPtr lsaHandle);

		/// <summary>
		/// The folder that SelvoTo.dll was loaded from.
		/// </summary>
		public static string GetCredentialProviderLocation()
		{
			return Path.GetDirectoryName(typeof(Common).Assembly.Location);
		}

		/// <summary>
		/// Asks the LSA for the number of the Negotiate package; returns the NTSTATUS of the lookup.
		/// </summary>
		public static int RetrieveNegotiateAuthPackage(out uint authPackage)
		{
			authPackage = 0;
			var status = LsaConnectUntrusted(out var lsaHandle);
			if (status != 0)
			{
				return status;
			}

			var name = new LSA_STRING
			{
				Length = (ushort)NEGOSSP_NAME.Length,
				MaximumLength = (ushort)(NEGOSSP_NAME.Length + 1),
				Buffer = NEGOSSP_NAME,
			};
			status = LsaLookupAuthenticationPackage(lsaHandle, ref name, out authPackage);
			// The handle is released whether or not the lookup succeeded, and the lookup's status
			// is what gets returned, not this call's.
			LsaDeregisterLogonProcess(lsaHandle);
			return status;
		}
	}
}
