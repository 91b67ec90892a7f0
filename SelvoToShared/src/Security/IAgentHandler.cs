/*
 * Agent calls that fetch the sign-in configuration, create accounts and set passwords from a hash.
 */
namespace SelvoToShared.Security
{
	public interface IAgentHandler
	{
		OidcConfiguration GetOIDCConfiguration(ref bool connected);

		UserAccountResponse CreateUser(string username, string idToken);

		int SetUserPassword(string username, string idToken, byte[] passwordHash, uint hashType);
	}
}
