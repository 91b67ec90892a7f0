using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    /// <summary>
    /// COM interface the sign-in screen calls to configure the provider and enumerate its fields
    /// and credentials. Methods are declared in vtable order with PreserveSig, so each returns the
    /// raw HRESULT and failures never become managed exceptions. Reordering, inserting or removing
    /// a member shifts every later slot and makes calls land on the wrong native function.
    /// </summary>
    [ComImport]
    [Guid("D27C3481-5A1C-45B2-8AAA-C20EBBE8229E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProvider
    {
        // HRESULT SetUsageScenario([in] CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, [in] DWORD dwFlags)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetUsageScenario([In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, [In] uint dwFlags);

        // HRESULT SetSerialization([in] const CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION* pcpcs)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetSerialization([In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);

        // HRESULT Advise([in] ICredentialProviderEvents* pcpe, [in] ULONG_PTR upAdviseContext)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int Advise([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderEvents pcpe, [In] ulong upAdviseContext);

        // HRESULT UnAdvise()
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int UnAdvise();

        // HRESULT GetFieldDescriptorCount([out] DWORD* pdwCount)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetFieldDescriptorCount(out uint pdwCount);

        // HRESULT GetFieldDescriptorAt([in] DWORD dwIndex, [out] CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR** ppcpfd)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetFieldDescriptorAt([In] uint dwIndex, [Out] IntPtr ppcpfd);

        // HRESULT GetCredentialCount([out] DWORD* pdwCount,[out] DWORD* pdwDefault, [out] BOOL* pbAutoLogonWithDefault)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault);

        // HRESULT GetCredentialAt([in] DWORD dwIndex, [out] ICredentialProviderCredential** ppcpc)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetCredentialAt([In] uint dwIndex, [Out, MarshalAs(UnmanagedType.Interface)] out ICredentialProviderCredential ppcpc);
    }
}
