using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    /// <summary>
    /// Callback interface the credential uses to push field changes to the sign-in screen. The
    /// credential passes itself as pcpc so the screen knows which tile the change belongs to.
    /// </summary>
    [ComImport]
    [Guid("FA6FA76B-66B7-4B11-95F1-86171118E816")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredentialEvents
    {
        // HRESULT SetFieldState([in] ICredentialProviderCredential* pcpc, [in] DWORD dwFieldID, [in] CREDENTIAL_PROVIDER_FIELD_STATE cpfs)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetFieldState([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);

        // HRESULT SetFieldInteractiveState([in] ICredentialProviderCredential* pcpc, [in] DWORD dwFieldID, [in] CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis)
        // cpfis is the enum's integer, so that hosts outside this assembly can implement it.
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetFieldInteractiveState([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] int cpfis);

        // HRESULT SetFieldString([in] ICredentialProviderCredential* pcpc, [in] DWORD dwFieldID, [in] LPCWSTR psz)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetFieldString([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);
    }
}
