/*
 * Creates a web request for a URL and fetches its response; Network uses both.
 */
using System.Net;

namespace SelvoToShared.Utilities
{
	public interface IWebRequestWrapper
	{
		WebRequest Create(string url);

		WebResponse GetResponse(WebRequest request);
	}
}
