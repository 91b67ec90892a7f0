using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    /// <summary>
    /// Per-tile credential interface. Members must stay in the native vtable order. PreserveSig
    /// means callers must check each returned HRESULT themselves. GetSerialization and ReportResult
    /// take the status-text out pointer as a raw IntPtr rather than a marshalled string, so any
    /// string written through it is handled by hand and not by the marshaller.
    /// </summary>
    [ComImport]
    [Guid("63913A93-40C1-481A-818D-4072FF8C70CC")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredential
    {
        // HRESULT Advise([in] ICredentialProviderCredentialEvents* pcpce)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int Advise([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

        // HRESULT UnAdvise()
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int UnAdvise();

        // HRESULT SetSelected([out] BOOL* pbAutoLogon)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetSelected(out int pbAutoLogon);

        // HRESULT SetDeselected()
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetDeselected();

        // HRESULT GetFieldState([in] DWORD dwFieldID, [out] CREDENTIAL_PROVIDER_FIELD_STATE* pcpfs, [out] CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE* pcpfis)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetFieldState([In] uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

        // HRESULT GetStringValue([in] DWORD dwFieldID, [out] LPWSTR* ppsz)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetStringValue([In] uint dwFieldID, [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

        // HRESULT GetBitmapValue([in] DWORD dwFieldID, [out] HBITMAP* phbmp)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetBitmapValue([In] uint dwFieldID, [Out] out IntPtr phbmp);

        // HRESULT GetCheckboxValue([in] DWORD dwFieldID, [out] BOOL* pbChecked, [out] LPWSTR* ppszLabel)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetCheckboxValue([In] uint dwFieldID, out int pbChecked, [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

        // HRESULT GetSubmitButtonValue([in] DWORD dwFieldID, [out] DWORD* pdwAdjacentTo)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetSubmitButtonValue([In] uint dwFieldID, out uint pdwAdjacentTo);

        // HRESULT GetComboBoxValueCount([in] DWORD dwFieldID, [out] DWORD* pcItems, [out] DWORD* pdwSelectedItem)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetComboBoxValueCount([In] uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);

        // HRESULT GetComboBoxValueAt([in] DWORD dwFieldID, [in] DWORD dwItem, [out] LPWSTR* ppszItem)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetComboBoxValueAt([In] uint dwFieldID, uint dwItem, [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

        // HRESULT SetStringValue([in] DWORD dwFieldID, [in] LPCWSTR psz)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetStringValue([In] uint dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

        // HRESULT SetCheckboxValue([in] DWORD dwFieldID, [in] BOOL bChecked)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetCheckboxValue([In] uint dwFieldID, [In] int bChecked);

        // HRESULT SetComboBoxSelectedValue([in] DWORD dwFieldID, [in] DWORD dwSelectedItem)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int SetComboBoxSelectedValue([In] uint dwFieldID, [In] uint dwSelectedItem);

        // HRESULT CommandLinkClicked([in] DWORD dwFieldID)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int CommandLinkClicked([In] uint dwFieldID);

        // HRESULT GetSerialization([out] CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE* pcpgsr, [out] CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION* pcpcs, [out] LPWSTR* ppszOptionalStatusText, [out] CREDENTIAL_PROVIDER_STATUS_ICON* pcpsiOptionalStatusIcon)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, IntPtr ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        // HRESULT ReportResult([in] NTSTATUS ntsStatus, [in] NTSTATUS ntsSubstatus, [out] LPWSTR* ppszOptionalStatusText, [out] CREDENTIAL_PROVIDER_STATUS_ICON* pcpsiOptionalStatusIcon)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int ReportResult([In] int ntsStatus, [In] int ntsSubstatus, IntPtr ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
    }
}
