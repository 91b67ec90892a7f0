namespace SelvoToShared.Security
{
	/// <summary>
	/// The signed-in identity that the web sign-in returns.
	/// </summary>
	public interface IJwtUser
	{
		string PreferredUserName { get; }

		string FullName { get; }

		string IdToken { get; }

		bool IsFederated { get; }
	}
}
