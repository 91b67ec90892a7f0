namespace SelvoToShared.Win32
{
	/// <summary>
	/// A Windows account's name and the domain (or machine) that holds it.
	/// </summary>
	public class NTUser
	{
		public string Username { get; set; }

		public string Domain { get; set; }
	}
}
