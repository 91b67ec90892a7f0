using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Text;

namespace SelvoToShared.Messaging
{
	public class MailslotClient : IDisposable
	{
		private Mailslot.SafeMailslotHandle handle;
		private readonly string name;

		/// <summary>
		/// Initializes a new instance of <see cref="MailslotClient"/>.
		/// Writes to an existing mailslot through its handle.
		/// </summary>
		/// <param name="name">The name of the client mailslot to send messages to.</param>
		public MailslotClient(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException(nameof(name));
			}

			this.name = name;
		}

		/// <summary>
		/// Wrapper around <see cref="MailslotClient"/>.
		/// </summary>
		public static void SendMessage<T>(string mailslotId, T message)
		{
			Logger.Write("mail slot: " + mailslotId);

			using (var client = new MailslotClient(mailslotId))
			{
				// Send failures are only logged, so callers cannot tell whether delivery happened.
				// An empty id still throws from the constructor.
				try
				{
					client.SendMessage(message);
				}
				catch (Exception e)
				{
					Logger.Write($"failed to send: {e}");
				}
			}
		}

		/// <summary>
		/// Sends a message to the server.
		/// </summary>
		public void SendMessage<T>(T msg)
		{
			if (msg == null)
			{
				throw new ArgumentNullException(nameof(msg));
			}

			// The handle opens on first send, so constructing a client for an absent mailslot does
			// not fail.
			if (handle == null)
			{
				CreateHandle();
			}

			byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg));

			// A short write also counts as failure. The handle is dropped so the next send reopens
			// the mailslot.
			if (!Mailslot.WriteFile(handle, data, data.Length, out var bytesWritten, IntPtr.Zero) || data.Length != bytesWritten)
			{
				handle?.Close();
				handle = null;
				throw new Win32Exception();
			}
		}

		/// <summary>
		/// Closes the mailslot handle.
		/// </summary>
		public void Dispose()
		{
			if (handle != null)
			{
				handle.Close();
				handle = null;
			}
		}

		private void CreateHandle()
		{
			// OpenExisting means the receiving side must already have created the mailslot.
			handle = Mailslot.CreateFile(@"\\.\mailslot\" + name,
				Mailslot.FileDesiredAccess.GenericWrite,
				Mailslot.FileShareMode.FileShareRead,
				IntPtr.Zero,
				Mailslot.FileCreationDisposition.OpenExisting,
				0,
				IntPtr.Zero);

			if (handle.IsInvalid)
			{
				throw new Win32Exception();
			}
		}

	}
}
