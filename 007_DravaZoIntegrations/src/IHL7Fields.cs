using System.Collections.Generic;

namespace DravaZo.Integrations
{
    /// <summary>
    /// The fields of one HL7 segment, in order.
    /// </summary>
    public interface IHL7Fields : IList<IHL7Field>
    {
    }
}
