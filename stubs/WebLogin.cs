// Stand-in for the web sign-in program (Constants.VIEWER_NAME) that the provider launches from its
// folder. It takes the provider's six arguments (mailslot, client id, callback URL, authentication
// URL, scopes, token URL) and sends a WebLoginResultMessage to the mailslot through MailslotClient.
// The result comes from the file that SELVOTO_WEBLOGIN_RESULT names (default: the temp folder's
// selvoto-weblogin.json): a JSON object of JwtUser fields is sent, as it stands, as the signed-in
// identity, any other text is an error code; no file means the window was closed. The six
// arguments are written, one per line, to the file beside it with ".args" added to its name.
using SelvoToShared.Messaging;
using System;
using System.IO;

namespace SelvoTo.WebLogin
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 6)
			{
				Console.Error.WriteLine("usage: SelvoTo.WebLogin.exe mailslot client-id callback-url authentication-url scopes token-url");
				return 2;
			}

			var file = Environment.GetEnvironmentVariable("SELVOTO_WEBLOGIN_RESULT");
			if (string.IsNullOrEmpty(file))
			{
				file = Path.Combine(Path.GetTempPath(), "selvoto-weblogin.json");
			}

			File.WriteAllLines(file + ".args", args);
			var text = File.Exists(file) ? File.ReadAllText(file).Trim() : "closed";
			var result = new WebLoginResultMessage { MailslotId = args[0] };
			if (text.StartsWith("{"))
			{
				result.Success = true;
				result.JwtUser = text;
			}
			else
			{
				result.ErrorCode = text;
			}

			MailslotClient.SendMessage(args[0], result);
			return result.Success ? 0 : 1;
		}
	}
}
