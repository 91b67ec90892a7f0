/*
 * Lists how a field takes input: normally, read-only, disabled or focused.
 */
using System.Runtime.InteropServices;

namespace SelvoTo.Interop
{
    [TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "SelvoTo.Interop._CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE")]
    public enum _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE
    {
        /// <summary>
        /// These numbers are the values sent as an int through SetFieldInteractiveState.
        /// </summary>
        CPFIS_NONE = 0,
        CPFIS_READONLY = 1,
        CPFIS_DISABLED = 2,
        CPFIS_FOCUSED = 3
    }
}
