/*
 * Holds a serialized credential as it is passed between a credential and its host.
 */
using System;
using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    /// <summary>
    /// Sequential layout with Pack 8 follows the native struct, and rgbSerialization points to
    /// cbSerialization bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "SelvoTo.Interop._CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION")]
    public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
    {
        public uint ulAuthenticationPackage;
        public Guid clsidCredentialProvider;
        public uint cbSerialization;
        public IntPtr rgbSerialization;
    }
}
