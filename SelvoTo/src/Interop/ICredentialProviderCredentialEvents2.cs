using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    /// <summary>
    /// Newer events sink that the sign-in screen may hand to a credential. The provider only tests
    /// whether the sink supports it, so none of its own members are declared.
    /// </summary>
    [ComImport]
    [Guid("B53C00B6-9922-4B78-B1F4-DDFE774DC39B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredentialEvents2 : ICredentialProviderCredentialEvents
    {
    }
}
