/*
 * Tells whether a given URL cannot be reached.
 */
namespace SelvoToShared.Utilities
{
	public interface INetwork
	{
		bool IsOffline(string url);
	}
}
