/*
 * An ordered collection of HL7 subcomponents whose text form joins each item's ToString with '&',
 * so items "A" and "B" give "A&B".
 */
using DravaZo.Integrations;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DravaZo
{
    public class SubComponents : Collection<IHL7SubComponent>, IHL7SubComponents
    {
        public SubComponents()
        {
        }

        /// <summary>
        /// Collection&lt;T&gt; wraps the given list rather than copying it, so changes made through
        /// either one show in both.
        /// </summary>
        public SubComponents(IList<IHL7SubComponent> subComponents) : base(subComponents)
        {
        }

        /// <summary>
        /// Materialises the sequence into a new list first, so later changes to the source do not
        /// affect this collection.
        /// </summary>
        public SubComponents(IEnumerable<IHL7SubComponent> subComponents) : base(subComponents.ToList())
        {
        }

        public override string ToString()
        {
            return string.Join("&", Items);
        }
    }
}
