/*
 * One screen field: its tag, native descriptor struct, current and default display state, value
 * and adjacent field ID.
 */
namespace SelvoTo.View;

using Interop;

public class ElementDescriptorBase
{
    public string Tag { get; set; }

    public _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR Descriptor { get; set; }

    public _CREDENTIAL_PROVIDER_FIELD_STATE DefaultState { get; set; }

    public _CREDENTIAL_PROVIDER_FIELD_STATE State { get; set; }

    public object Value { get; set; }

    public int AdjacentFieldId { get; set; }
}
