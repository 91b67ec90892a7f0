/*
 * Wraps the WinInet connected-state query; Network treats false as offline.
 */
namespace SelvoToShared.Utilities
{
	public interface IWinInet
	{
		bool InternetGetConnectedStateWrapper(out int lppdwFlags, int dwReserved);
	}
}
