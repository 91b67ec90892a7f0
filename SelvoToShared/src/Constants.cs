namespace SelvoToShared
{
	public static class Constants
	{
		public const int S_OK = 0;
		public const int E_NOTIMPL = unchecked((int)0x80004001);
		public const int E_INVALIDARG = unchecked((int)0x80070057);
		public const int FALSE = 0;

		/// <summary>
		/// File name of the web sign-in program, launched from the provider's folder.
		/// </summary>
		public const string VIEWER_NAME = "SelvoTo.WebLogin.exe";

		/// <summary>
		/// The provider's CLSID, as in CredentialProvider's Guid attribute.
		/// </summary>
		public const string COMPONENT_GUID = "246221C6-4A50-4A33-834A-3D8B2EA02DB0";
	}
}
