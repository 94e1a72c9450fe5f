using System.Collections.Generic;

namespace DravaZo.Integrations
{
    /// <summary>
    /// The components of one HL7 field, in order.
    /// </summary>
    public interface IHL7Components : IList<IHL7Component>
    {
    }
}
