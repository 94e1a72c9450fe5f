/*
 * A literal decimal operand in a condition: its runtime value is its own text whatever the source
 * provider, and it serializes as "Number:" followed by the value. decimal.ToString uses the
 * current culture, so 1.5 may render as "1,5". Binding changes leave it untouched.
 */
using System.Linq;
using System.Text;

namespace DravaZo.Integrations.Condition
{
    public class NumericValuePart : ValuePart
    {
        public NumericValuePart(decimal value)
        {
            this.Value = value;
        }

        public decimal Value { get; set; }

        public override string GetRuntimeValue(IValueSourceProvider sourceProvider)
        {
            return this.Value.ToString();
        }

        public override string GetSignature(IValueSourceProvider sourceProvider)
        {
            return "Number: " + this.Value.ToString();
        }

        public override void UpdateBindingPaths(Binding binding, string oldPath)
        {
        }

        public override void SerializeToString(StringBuilder sb)
        {
            sb.Append("Number:" + this.Value.ToString());
        }
    }
}
