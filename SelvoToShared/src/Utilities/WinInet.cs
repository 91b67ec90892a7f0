/*
 * Exposes the wininet InternetGetConnectedState call through IWinInet, passing the flags and
 * reserved argument straight through.
 */
using System.Runtime.InteropServices;

namespace SelvoToShared.Utilities
{
	public class WinInet : IWinInet
	{
		[DllImport("wininet.dll", SetLastError = true)]
		private static extern bool InternetGetConnectedState(out int lpdwFlags, int dwReserved);

		public bool InternetGetConnectedStateWrapper(out int lppdwFlags, int dwReserved)
		{
			return InternetGetConnectedState(out lppdwFlags, dwReserved);
		}
	}
}
