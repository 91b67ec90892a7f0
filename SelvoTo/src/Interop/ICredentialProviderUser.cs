/*
 * Describes one user in the array a provider receives: its SID string and an associated provider
 * ID.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    /// <summary>
    /// GetProviderID writes the 16-byte GUID straight into its out parameter.
    /// </summary>
    [ComImport]
    [Guid("13793285-3EA6-40FD-B420-15F47DA41FBB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderUser
    {
        // HRESULT GetSid([out] LPWSTR* sid)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetSid([Out, MarshalAs(UnmanagedType.LPWStr)] out string sid);

        // HRESULT GetProviderID([out] GUID* providerID)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetProviderID(out Guid providerID);
    }
}
