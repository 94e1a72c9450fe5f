/*
 * Mirrors DateComparer member for member, including its use of the DateComparerOperators enum, and
 * differs only in writing " Numeric " as the type token in SerializeToString. To is a list of
 * value parts whose runtime values, signatures and serialized forms are joined in list order by
 * ValuePart's static helpers. Empty, InMessage and InvalidDate add no To text to either the
 * description or the serialized output.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;

namespace DravaZo.Integrations.Condition
{
    public class NumericComparer : Comparer
    {
        public NumericComparer()
        {
        }

        public NumericComparer(DateComparerOperators comparerOperator)
        {
            Operator = comparerOperator;
        }

        public NumericComparer(DateComparerOperators comparerOperator, IValuePart to) : this(comparerOperator)
        {
            To = new List<IValuePart> { to };
        }

        /// <summary>
        /// Keeps a reference to the given list rather than copying it.
        /// </summary>
        public NumericComparer(DateComparerOperators comparerOperator, List<IValuePart> to) : this(comparerOperator)
        {
            To = to;
        }

        /// <summary>
        /// Equals is the starting value because it is the enum's 0; the attribute only records that
        /// for serializers and designers.
        /// </summary>
        [DefaultValue(DateComparerOperators.Equals)]
        public DateComparerOperators Operator { get; set; }

        public List<IValuePart> To { get; set; }

        public override string GetToRuntimeValue(IValueSourceProvider sourceProvider)
        {
            return ValuePart.CombinePartsRuntimeValuesToString(To, sourceProvider);
        }

        public override string GetToSignature(IValueSourceProvider sourceProvider)
        {
            return ValuePart.CombinePartsSignaturesToString(To, sourceProvider);
        }

        public override string GetDescription(IValueSourceProvider sourceProvider)
        {
            StringBuilder description = new StringBuilder();

            // Worked case: Operator LessThan with two parts whose signatures are "1" and "0"
            // yields the LessThan description, a space, then "10", because the parts are joined
            // with no separator.
            description.Append(ConditionHelpers.GetEnumDescription(Operator));
            description.Append(" ");

            switch (Operator)
            {
                case DateComparerOperators.Equals:
                case DateComparerOperators.GreaterThan:
                case DateComparerOperators.LessThan:
                case DateComparerOperators.GreaterThanOrEqualTo:
                case DateComparerOperators.LessThanOrEqualTo:
                case DateComparerOperators.Sequential:
                    description.Append(ValuePart.CombinePartsSignaturesToString(To, sourceProvider));
                    break;

            }

            return description.ToString();
        }

        public override int GetOperator()
        {
            return (int)Operator;
        }

        public override string GetOperatorDescription()
        {
            return ConditionHelpers.GetEnumDescription(Operator);
        }

        internal override void UpdateBindingPaths(Binding binding, string oldPath)
        {
            // Parts are updated in list order; a null To means there are none.
            if (To == null) return;

            foreach (IValuePart part in To)
            {
                part.UpdateBindingPaths(binding, oldPath);
            }
        }

        public override Comparer Clone()
        {
            // The base copy comes back typed as Comparer and is cast to NumericComparer before To
            // is reassigned from CloneValueParts.
            NumericComparer newComparer = (NumericComparer)base.Clone();
            newComparer.To = CloneValueParts(To);
            return newComparer;
        }

        public override void SerializeToString(StringBuilder sb)
        {
            // The output is the operator's member name, then " Numeric ", then the serialized
            // parts; for example, "Sequential Numeric " is followed by each part's own text.
            sb.Append(Enum.GetName(typeof(DateComparerOperators), Operator));
            sb.Append(" Numeric ");
            switch (Operator)
            {
                case DateComparerOperators.Equals:
                case DateComparerOperators.GreaterThan:
                case DateComparerOperators.LessThan:
                case DateComparerOperators.GreaterThanOrEqualTo:
                case DateComparerOperators.LessThanOrEqualTo:
                case DateComparerOperators.Sequential:
                    ValuePart.SerializeToString(To, sb);
                    break;
            }
        }
    }
}
