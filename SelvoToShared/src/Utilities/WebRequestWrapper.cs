/*
 * Passes through to WebRequest so callers depend on IWebRequestWrapper instead of static calls.
 */
using System.Net;

namespace SelvoToShared.Utilities
{
	public class WebRequestWrapper : IWebRequestWrapper
	{
		public WebRequest Create(string url)
		{
			return WebRequest.Create(url);
		}

		public WebResponse GetResponse(WebRequest request)
		{
			return request.GetResponse();
		}
	}
}
