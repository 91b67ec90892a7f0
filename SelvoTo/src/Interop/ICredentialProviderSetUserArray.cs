/*
 * Declares the interface through which a host hands a credential provider its list of users.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    /// <summary>
    /// The users arrive as a COM interface and are read through that interface's own methods.
    /// </summary>
    [ComImport]
    [Guid("095C1484-1C0C-4388-9C6D-500E61BF84BD")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderSetUserArray
    {
        // HRESULT SetUserArray([in] ICredentialProviderUserArray* users)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetUserArray([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderUserArray users);
    }
}
