using System;

namespace SelvoToShared.Utilities
{
	public class Network : INetwork
	{
		private readonly IWinInet winInet;
		private readonly IWebRequestWrapper webRequest;

		public Network()
		{
			this.winInet = new WinInet();
			this.webRequest = new WebRequestWrapper();
		}

		/// <summary>
		/// Offline when Windows reports no connection, or when the url does not answer.
		/// </summary>
		public bool IsOffline(string url)
		{
			if (!winInet.InternetGetConnectedStateWrapper(out var flags, 0))
			{
				Logger.Write($"not connected, flags: {flags}");
				return true;
			}

			try
			{
				using (webRequest.GetResponse(webRequest.Create(url)))
				{
					return false;
				}
			}
			catch (Exception e)
			{
				Logger.Write($"{url} cannot be reached: {e.Message}");
				return true;
			}
		}
	}
}
