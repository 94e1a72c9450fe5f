using System.Collections.Generic;

namespace DravaZo.Integrations
{
    /// <summary>
    /// The subcomponents of one HL7 component, in order.
    /// </summary>
    public interface IHL7SubComponents : IList<IHL7SubComponent>
    {
    }
}
