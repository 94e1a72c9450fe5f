/*
 * Holds a message's segments as a collection and turns them back into one text, with each
 * segment's own text ending in a carriage return.
 */
using DravaZo.Integrations;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DravaZo
{
    public class Segments : System.Collections.ObjectModel.Collection<IHL7Segment>, IHL7Segments
    {
        public Segments() : base()
        {
        }

        public Segments(IList<IHL7Segment> segments) : base(segments)
        {
            
        }

        /// <summary>
        /// ToList copies the sequence first, so later changes to the source do not appear here.
        /// </summary>
        public Segments(IEnumerable<IHL7Segment> segments) : base(segments.ToList())
        {
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var segment in this)
            {
                sb.Append(segment.ToString());
                // The last segment also gets a "\r". An empty collection gives an empty string.
                sb.Append("\r");
            }
            return sb.ToString();
        }
    }
}
