using System.Runtime.InteropServices;

namespace SelvoToShared.Security
{
	/// <summary>
	/// A user that the agent manages on this device, as its library returns it. Source 2 is the
	/// federated source.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct MANAGED_USER
	{
		public string Name;
		public uint Source;
	}
}
