/*
 * Holds the three OIDC endpoints read from the agent, valid only when all are non-empty, and the
 * agent's account-creation reply.
 */
namespace SelvoToShared.Security
{
	public class OidcConfiguration
	{
		public string AuthenticationUrl;
		public string ClientId;
		public string TokenUrl;

		public bool IsValid()
		{
			return !string.IsNullOrEmpty(AuthenticationUrl) && !string.IsNullOrEmpty(ClientId) && !string.IsNullOrEmpty(TokenUrl);
		}
	}

	public class UserAccountResponse
	{
		public int Status;
		public PasswordSource PasswordSource;
	}
}
