namespace SelvoToShared.Win32
{
	/// <summary>
	/// Account pictures shipped beside the provider; each is the file named after its member.
	/// </summary>
	public enum WindowTiles
	{
		Calvolor,
	}
}
