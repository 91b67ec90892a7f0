/*
 * Lets a provider read the users a host supplies. It can narrow them to one provider's GUID, read
 * the account options, and walk the users by index. Reading the users means calling GetCount and
 * then GetAt for each index.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    /// <summary>
    /// SetProviderFilter takes the GUID by reference because the native parameter is REFGUID, a
    /// pointer to a GUID. GetAt returns each user as an interface, and valid indexes run from 0 to
    /// count minus 1, for example 0 to 2 when GetCount reports 3.
    /// </summary>
    [ComImport]
    [Guid("90C119AE-0F18-4520-A1F1-114366A40FE8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderUserArray
    {
        // HRESULT SetProviderFilter([in] REFGUID guidProviderToFilterTo)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetProviderFilter([In] ref Guid guidProviderToFilterTo);

        // HRESULT GetAccountOptions([out] CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS* credentialProviderAccountOptions)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetAccountOptions(out CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS credentialProviderAccountOptions);

        // HRESULT GetCount([out] DWORD* userCount)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetCount(out uint userCount);

        // HRESULT GetAt([in] DWORD userIndex, [out] ICredentialProviderUser** user)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetAt([In] uint userIndex, [Out, MarshalAs(UnmanagedType.Interface)] out ICredentialProviderUser user);
    }
}
