using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using DravaZo.Integrations;

namespace DravaZo
{
    public class Fields : Collection<IHL7Field>, IHL7Fields
    {
        public Fields()
        {

        }
        public Fields(IList<IHL7Field> fields) : base(fields)
        {
            
        }

        public Fields(IEnumerable<IHL7Field> fields) : base(fields.ToList())
        {

        }

        public override string ToString()
        {
            // Items are joined with the HL7 field separator "|" between them, so an empty collection gives an
            // empty string.
            return string.Join("|",Items);
        }
    }
}
