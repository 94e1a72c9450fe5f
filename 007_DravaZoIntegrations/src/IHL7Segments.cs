using System.Collections.Generic;

namespace DravaZo.Integrations
{
    /// <summary>
    /// The segments of one HL7 message, in order.
    /// </summary>
    public interface IHL7Segments : IList<IHL7Segment>
    {
    }
}
