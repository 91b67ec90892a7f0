/*
 * Carries the outcome of a web login between processes as JSON: an authorization code and state,
 * cookies, token fields and a serialized JwtUser string, on top of the inherited success and error
 * fields. The constructor starts with a non-null cookie list and empty ErrorDetails, and ToJson
 * and FromJson round-trip through Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SelvoToShared.Messaging
{
	public class WebLoginResultMessage : MailslotMessage
	{
		public WebLoginResultMessage() 
		{
			Cookies = new List<Cookie>();
			ErrorDetails = "";
		}

		// success message
		public string Code { get; set; }

		public string State { get; set; }

		public List<Cookie> Cookies { get; set; }

		public string AccessToken { get; set; }

		public int AccessTokenExpiresIn { get; set; }

		public string TokenType { get; set; }

		public string IdToken { get; set; }

		public string JwtUser { get; set; }

		public override string ToJson() { return JsonConvert.SerializeObject(this, Formatting.None); }

		public override string ToString() => JsonConvert.SerializeObject(this);

		public static WebLoginResultMessage FromJson(string json)
			=> JsonConvert.DeserializeObject<WebLoginResultMessage>(json);

		public override bool Equals(object obj)
		{

			var message = obj as WebLoginResultMessage;
			// Cookie lists are compared as sets through Except: order and duplicates don't matter,
			// and every cookie here must also appear in the other list. JwtUser is not part of the
			// comparison.
			return (message != null)
				&& MailslotId == message.MailslotId
				&& Code == message.Code
				&& State == message.State
				&& Cookies.Except(message.Cookies).Count() == 0
				&& Success == message.Success
				&& ErrorDetails == message.ErrorDetails
				&& AccessToken == message.AccessToken
				&& AccessTokenExpiresIn == message.AccessTokenExpiresIn
				&& TokenType == message.TokenType
				&& IdToken == message.IdToken;
		}
		public override int GetHashCode()
		{
			// Mixes only MailslotId, Code, State, cookies, Success and ErrorDetails; cookies are
			// XORed after Distinct, so their order and repeats leave the hash unchanged.
			var hashCode = -14556586;
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(MailslotId);
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Code);
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(State);
			hashCode = hashCode * -1521134295 + Cookies.Distinct().Aggregate(0, (hash, cookie) => hash ^ cookie.GetHashCode());
			hashCode = hashCode * -1521134295 + Success.GetHashCode();
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ErrorDetails);
			return hashCode;
		}
	}

}
