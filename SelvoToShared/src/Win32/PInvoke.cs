using System;
using System.Runtime.InteropServices;

namespace SelvoToShared.Win32
{
	public static class PInvoke
	{
		private const int IDC_ARROW = 32512;
		private const int IDC_WAIT = 32514;

		private static IntPtr normalCursor;
		private static IntPtr waitCursor;

		[DllImport("user32.dll", EntryPoint = "LoadCursorW")]
		private static extern IntPtr LoadCursor(IntPtr hInstance, IntPtr lpCursorName);

		[DllImport("user32.dll")]
		private static extern IntPtr SetCursor(IntPtr hCursor);

		/// <summary>
		/// Packs a user name and password for logon. Called with no buffer, it fails and gives the
		/// size the buffer needs.
		/// </summary>
		[DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CredPackAuthenticationBuffer(int dwFlags, string pszUserName, string pszPassword, IntPtr pPackedCredentials, ref int pcbPackedCredentials);

		public static void SetWaitCursor()
		{
			if (waitCursor == IntPtr.Zero)
			{
				waitCursor = LoadCursor(IntPtr.Zero, (IntPtr)IDC_WAIT);
			}

			SetCursor(waitCursor);
		}

		public static void SetNormalCursor()
		{
			if (normalCursor == IntPtr.Zero)
			{
				normalCursor = LoadCursor(IntPtr.Zero, (IntPtr)IDC_ARROW);
			}

			SetCursor(normalCursor);
		}

		/// <summary>
		/// The system cursors are shared and owned by the system, so releasing them means letting go
		/// of the handles; they are loaded again when next needed.
		/// </summary>
		public static void FreeCursorHandles()
		{
			normalCursor = IntPtr.Zero;
			waitCursor = IntPtr.Zero;
		}
	}
}
