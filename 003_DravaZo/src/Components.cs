/*
 * Collection of IHL7Component items whose ToString joins each item's string form with a fixed "&",
 * whatever separators the message defines.
 */
using System.Collections.Generic;
using System.Linq;
using DravaZo.Integrations;
using System.Collections.ObjectModel;

namespace DravaZo
{
	public class Components : Collection<IHL7Component>, IHL7Components
    {
		public Components()
			: base()
		{
		}
		public Components(IList<IHL7Component> components)
			: base(components)
		{
		}
		public Components(IEnumerable<IHL7Component> components) : base(components.ToList())
		{
		}
		public override string ToString() { return string.Join("&", (IEnumerable<IHL7Component>)Items); }
	}
}
