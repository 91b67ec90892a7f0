/*
 * Describes one field a provider shows: its ID, type, label and type GUID.
 */
using System;
using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "SelvoTo.Interop._CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR")]
    public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
    {
        public uint dwFieldID;
        public _CREDENTIAL_PROVIDER_FIELD_TYPE cpft;
        /// <summary>
        /// The label is a UTF-16 pointer, so reading the struct from native memory copies it into a
        /// managed string.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszLabel;
        public Guid guidFieldType;
    }
}
