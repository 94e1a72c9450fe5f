/*
 * A literal text operand that returns its value unchanged at runtime. It shows the value in quotes
 * in the signature and serializes as "Text:" followed by the raw value, with no escaping; binding
 * changes leave it untouched.
 */
using System.Linq;
using System.Text;

namespace DravaZo.Integrations.Condition
{
    public class StringValuePart : ValuePart
    {
        public StringValuePart(string value)
        {
            this.Value = value;
        }

        public string Value { get; set; }

        public override string GetRuntimeValue(IValueSourceProvider sourceProvider)
        {
            return this.Value;
        }

        public override string GetSignature(IValueSourceProvider sourceProvider)
        {
            return "Text: '" + this.Value + "'";
        }

        public override void UpdateBindingPaths(Binding binding, string oldPath)
        {
        }

        public override void SerializeToString(StringBuilder sb)
        {
            sb.Append("Text:" + this.Value);
        }
    }
}
