/*
 * Receives typed messages from a named mailslot after Listen opens it.
 */
namespace SelvoToShared.Messaging
{
	public interface IMailslotServer
	{
		void Listen(string name);

		T GetNextMessage<T>();
	}
}
