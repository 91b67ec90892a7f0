/*
 * Declares the kernel32 calls needed to create a mailslot, open one for writing, write or read a
 * message, and ask how many messages are waiting. A SafeHandle subclass closes these handles when
 * they are disposed or finalized.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace SelvoToShared.Messaging
{
	/// <summary>
	/// The kernel32 calls behind MailslotClient and MailslotServer.
	/// </summary>
	public static class Mailslot
	{
		/// <summary>
		/// Only the values these calls use are declared, each equal to its Win32 constant.
		/// </summary>
		public enum FileDesiredAccess : uint
		{
			GenericWrite = 0x40000000,
		}

		public enum FileShareMode : uint
		{
			FileShareRead = 0x00000001,
		}

		public enum FileCreationDisposition : uint
		{
			OpenExisting = 3,
		}

		/// <summary>
		/// Treats 0 and -1 as invalid, so a failed CreateMailslot or CreateFile gives a handle
		/// whose IsInvalid is true; test that before using the handle.
		/// </summary>
		public class SafeMailslotHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			public SafeMailslotHandle() : base(true)
			{
			}

			protected override bool ReleaseHandle()
			{
				return CloseHandle(handle);
			}
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeMailslotHandle CreateMailslot(string name, uint maxMessageSize, int readTimeout, IntPtr securityAttributes);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeMailslotHandle CreateFile(string fileName, FileDesiredAccess desiredAccess, FileShareMode shareMode, IntPtr securityAttributes,
			FileCreationDisposition creationDisposition, int flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool WriteFile(SafeMailslotHandle handle, byte[] buffer, int numberOfBytesToWrite, out int numberOfBytesWritten, IntPtr overlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ReadFile(SafeMailslotHandle handle, byte[] buffer, int numberOfBytesToRead, out int numberOfBytesRead, IntPtr overlapped);

		/// <summary>
		/// The zero pointers skip the outputs that are not wanted; nextSize reports the size of the
		/// next waiting message.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool GetMailslotInfo(SafeMailslotHandle handle, IntPtr maxMessageSize, out int nextSize, out int messageCount, IntPtr readTimeout);
	}
}
