/*
 * Defines the callback a credential provider uses to tell its host that its credentials have
 * changed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    /// <summary>
    /// The value passed back is the context the provider received in ICredentialProvider.Advise.
    /// </summary>
    [ComImport]
    [Guid("34201E5A-A787-41A3-A5A4-BD6DCF2A854E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderEvents
    {
        // HRESULT CredentialsChanged([in] ULONG_PTR upAdviseContext)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int CredentialsChanged([In] ulong upAdviseContext);
    }
}
