using Newtonsoft.Json;

namespace SelvoToShared.Messaging
{
	/// <summary>
	/// Base reply sent back over a mailslot as JSON.
	/// </summary>
	public class MailslotMessage
	{
		/// <summary>
		/// The mailslot that the result should be returned to.
		/// </summary>
		public string MailslotId { get; set; }

		/// <summary>
		/// Whether the operation succeeded.
		/// </summary>
		public bool Success { get; set; }

		/// <summary>
		/// Mailslot error message, if present
		/// </summary>
		public string ErrorDetails { get; set; }

		/// <summary>
		/// Mailslot error code, if present
		/// </summary>
		public string ErrorCode { get; set; }

		public override string ToString()
		{
			return base.ToString();
		}

		/// <summary>
		/// Serializing this uses the runtime type, so derived properties are included.
		/// </summary>
		public virtual string ToJson() { return JsonConvert.SerializeObject(this, Formatting.None); }
	}
}
