/*
 * Copies a SecureString into a managed string through unmanaged Unicode memory that is zeroed and
 * freed afterwards; null or empty input yields an empty string.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace SelvoToShared.Extensions
{
	public static class SecureStringExtensions
	{
		public static string ToReadableString(this SecureString ss)
		{
			if ((ss == null) || (ss.Length == 0))
			{
				return "";
			}
			System.IntPtr p = IntPtr.Zero;
			try
			{
				p = Marshal.SecureStringToGlobalAllocUnicode(ss);
				return Marshal.PtrToStringUni(p);
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode(p);
			}
		}
	}
}
