/*
 * Holds one date condition: a DateComparerOperators value plus To, a list of value parts that
 * forms the compared-against side. To is turned into a runtime value, a signature or serialized
 * text only through ValuePart's static helpers, which walk the parts in list order. GetDescription
 * and SerializeToString add the To text only for Equals, the four ordering operators and
 * Sequential. Empty, InMessage and InvalidDate render as the operator alone.
 */
using DravaZo.Integrations.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace DravaZo.Integrations.Condition
{
    public class DateComparer : Comparer
    {
        public DateComparer()
        {
        }

        public DateComparer(DateComparerOperators comparerOperator)
        {
            Operator = comparerOperator;
        }

        /// <summary>
        /// Wraps the single part in a new one-element list.
        /// </summary>
        public DateComparer(DateComparerOperators comparerOperator, IValuePart to) : this(comparerOperator)
        {
            To = new List<IValuePart> { to };
        }

        /// <summary>
        /// Stores the caller's list itself rather than a copy, so later edits to that list change
        /// To.
        /// </summary>
        public DateComparer(DateComparerOperators comparerOperator, List<IValuePart> to) : this(comparerOperator)
        {
            To = to;
        }

        /// <summary>
        /// The attribute assigns nothing at runtime; a new comparer starts at Equals only because
        /// Equals is the enum's 0.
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

            // The text is the operator description, a space, then the joined To signatures; if To
            // is null the helper returns null, StringBuilder appends nothing, and the result ends
            // in that space.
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
            // With no To list there are no parts whose bindings could change.
            if (To == null) return;

            foreach (IValuePart part in To)
            {
                part.UpdateBindingPaths(binding, oldPath);
            }
        }

        public override Comparer Clone()
        {
            // base.Clone returns the copy typed as Comparer, so it is cast back before To is
            // replaced with the list CloneValueParts returns.
            DateComparer newComparer = (DateComparer)base.Clone();
            newComparer.To = CloneValueParts(To);
            return newComparer;
        }

        public override void SerializeToString(StringBuilder sb)
        {
            // Enum.GetName writes the member name, not the Description: Operator GreaterThan
            // writes "GreaterThan Date " followed by the parts, while Operator Empty stops at
            // "Empty Date ".
            sb.Append(Enum.GetName(typeof(DateComparerOperators), Operator));
            sb.Append(" Date ");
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
