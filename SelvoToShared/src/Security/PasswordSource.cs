namespace SelvoToShared.Security
{
	/// <summary>
	/// Where an account's password comes from, as the agent reports it when it creates the account.
	/// </summary>
	public enum PasswordSource
	{
		Unknown = 0,
		Local = 1,
		Federated = 2,
	}
}
