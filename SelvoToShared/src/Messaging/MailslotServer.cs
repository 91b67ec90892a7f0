/*
 * Creates a local mailslot by name and reads one JSON message from it. Listen must run first;
 * GetNextMessage asks for the size of the next queued message, returns default without reading
 * when none is waiting (a size of -1), and otherwise reads exactly that many bytes, closes the
 * handle and deserializes the UTF-8 text as T.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Text;

namespace SelvoToShared.Messaging
{
	public class MailslotServer : IMailslotServer, IDisposable
	{
		private Mailslot.SafeMailslotHandle handle;

		public void Listen(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException(nameof(name));
			}

			handle = Mailslot.CreateMailslot(@"\\.\mailslot\" + name,
				0,
				0,
				IntPtr.Zero);

			if (handle.IsInvalid)
			{
				throw new Win32Exception();
			}
		}

		public T GetNextMessage<T>()
		{
			if (!Mailslot.GetMailslotInfo(handle, IntPtr.Zero, out var nextSize, out _, IntPtr.Zero))
			{
				throw new Win32Exception();
			}

			if (nextSize == -1)
			{
				return default;
			}

			byte[] buffer = new byte[nextSize];
			if (!Mailslot.ReadFile(handle, buffer, nextSize, out var bytesRead, IntPtr.Zero) || bytesRead == 0)
			{
				throw new Win32Exception();
			}

			handle?.Close();

			Logger.Write($"process result: {bytesRead} bytes");

			return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(buffer, 0, bytesRead));
		}

		public void Dispose() => handle?.Close();
	}
}
