/*
 * Mutable IJwtUser, with a public setter for each property.
 */
namespace SelvoToShared.Security
{
	public class JwtUser : IJwtUser
	{
		public string PreferredUserName { get; set; }

		public string FullName { get; set; }

		public string IdToken { get; set; }

		public bool IsFederated { get; set; }
	}
}
