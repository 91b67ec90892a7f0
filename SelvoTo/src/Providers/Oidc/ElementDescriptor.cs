/*
 * Adds a control-type tag to the shared element descriptor, used for field lookups.
 */
using SelvoTo.View;

namespace SelvoTo.Providers.Oidc
{
    public class ElementDescriptor : ElementDescriptorBase
    {
        public ControlType ControlType { get; set; }
    }
}
