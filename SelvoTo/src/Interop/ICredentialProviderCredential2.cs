/*
 * Gives managed code the COM interface of a logon credential that adds one call, returning the
 * user's SID as a string, to the base credential methods. Every method returns its HRESULT as an
 * int instead of throwing, so callers test it themselves, treating any negative value as failure.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    /// <summary>
    /// The GUID is the interface ID the runtime asks the COM object for when it is cast to this
    /// type. InterfaceIsIUnknown means the vtable holds only IUnknown's three methods ahead of
    /// these, with no IDispatch slots.
    /// </summary>
    [ComImport]
    [Guid("FD672C54-40EA-4D6E-9B49-CFB1A7507BD7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredential2 : ICredentialProviderCredential
    {
        // The base interface members are declared again so the COM vtable keeps their order.
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int Advise([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int UnAdvise();

        /// <summary>
        /// Auto logon comes back as a Win32 BOOL held in an int, so any nonzero value means true,
        /// not only 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int SetSelected(out int pbAutoLogon);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int SetDeselected();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int GetFieldState([In] uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

        /// <summary>
        /// For an out string marked LPWStr, the marshaler copies the native text into a managed
        /// string and frees the native buffer with CoTaskMemFree. The callee must therefore
        /// allocate it from the COM task allocator.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int GetStringValue([In] uint dwFieldID, [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int GetBitmapValue([In] uint dwFieldID, [Out] out IntPtr phbmp);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int GetCheckboxValue([In] uint dwFieldID, out int pbChecked, [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int GetSubmitButtonValue([In] uint dwFieldID, out uint pdwAdjacentTo);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int GetComboBoxValueCount([In] uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int GetComboBoxValueAt([In] uint dwFieldID, uint dwItem, [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int SetStringValue([In] uint dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int SetCheckboxValue([In] uint dwFieldID, [In] int bChecked);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int SetComboBoxSelectedValue([In] uint dwFieldID, [In] uint dwSelectedItem);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int CommandLinkClicked([In] uint dwFieldID);

        /// <summary>
        /// The status text is a raw IntPtr rather than an out string, so nothing is marshaled for
        /// it. The caller passes the address of a pointer-sized slot and handles any text written
        /// there itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, IntPtr ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        /// <summary>
        /// GetUserSid follows as the last slot, so a new method must be declared after it to keep
        /// every earlier slot in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        new int ReportResult([In] int ntsStatus, [In] int ntsSubstatus, IntPtr ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        // HRESULT GetUserSid([out] LPWSTR* sid)
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        int GetUserSid([Out, MarshalAs(UnmanagedType.LPWStr)] out string sid);
    }
}
