/*
 * Holds one text condition: a StringComparerOperators value and, depending on the operator, either
 * To (a list of value parts) or one of the length limits LenMore and LenLess. Every rendering
 * method switches on the operator the same way: Equals, Contains, StartsWith, EndsWith,
 * InDataTable and InList use the To parts, LengthGreaterThan uses LenMore, LengthLessThan uses
 * LenLess, and the remaining operators use nothing. These switches must stay in step, or the
 * description, signature and serialized form of one comparer would be built from different fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace DravaZo.Integrations.Condition
{
    public class TextComparer : Comparer
    {
        public TextComparer()
        {
        }

        public TextComparer(StringComparerOperators comparerOperator)
        {
            Operator = comparerOperator;
        }

        public TextComparer(StringComparerOperators comparerOperator, IValuePart to) : this(comparerOperator)
        {
            To = new List<IValuePart> { to };
        }

        /// <summary>
        /// Takes the list by reference, not as a copy.
        /// </summary>
        public TextComparer(StringComparerOperators comparerOperator, List<IValuePart> to) : this(comparerOperator)
        {
            To = to;
        }

        [DefaultValue(StringComparerOperators.Equals)]
        public StringComparerOperators Operator { get; set; }

        public List<IValuePart> To { get; set; }

        /// <summary>
        /// Follows the ShouldSerialize&lt;Property&gt; naming pattern that Json.NET and
        /// component-model serializers look for; it returns false for a null or empty To, so such
        /// serializers can leave To out for operators that never read it.
        /// </summary>
        public bool ShouldSerializeTo()
        {
            return To != null && To.Count > 0;
        }

        /// <summary>
        /// Length bound that is read only for LengthGreaterThan.
        /// </summary>
        [DefaultValue(0)]
        public int LenMore { get; set; }

        /// <summary>
        /// DefaultValue does not assign anything, so the initializer is what makes a new comparer
        /// start at 50 to match the attribute; change both together.
        /// </summary>
        [DefaultValue(50)]
        public int LenLess { get; set; } = 50;

        public override string GetDescription(IValueSourceProvider sourceProvider)
        {
            StringBuilder description = new StringBuilder();

            description.Append(ConditionHelpers.GetEnumDescription(Operator));
            description.Append(" ");

            // For example, Operator LengthGreaterThan with LenMore 10 yields the operator
            // description, a space, then "10"; Empty, InMessage and the three case checks end at
            // the space.
            switch (Operator)
            {
                case StringComparerOperators.Equals:
                case StringComparerOperators.Contains:
                case StringComparerOperators.StartsWith:
                case StringComparerOperators.EndsWith:
                case StringComparerOperators.InDataTable:
                case StringComparerOperators.InList:
                    description.Append(ValuePart.CombinePartsSignaturesToString(To, sourceProvider));
                    break;
                case StringComparerOperators.LengthGreaterThan:
                    description.Append(LenMore);
                    break;
                case StringComparerOperators.LengthLessThan:
                    description.Append(LenLess);
                    break;
            }

            return description.ToString();
        }

        /// <summary>
        /// Returns the compared-against value as text: the joined part runtime values, a length
        /// limit as digits, or an empty string for operators with no operand. With To null, the
        /// part operators get null rather than an empty string.
        /// </summary>
        public override string GetToRuntimeValue(IValueSourceProvider sourceProvider)
        {
            switch (Operator)
            {
                case StringComparerOperators.Equals:
                case StringComparerOperators.Contains:
                case StringComparerOperators.StartsWith:
                case StringComparerOperators.EndsWith:
                case StringComparerOperators.InDataTable:
                case StringComparerOperators.InList:
                    return ValuePart.CombinePartsRuntimeValuesToString(To, sourceProvider);
                case StringComparerOperators.LengthGreaterThan:
                    return LenMore.ToString();
                case StringComparerOperators.LengthLessThan:
                    return LenLess.ToString();
                case StringComparerOperators.Empty:
                case StringComparerOperators.InMessage:
                case StringComparerOperators.IsTitleCase:
                case StringComparerOperators.IsUpperCase:
                case StringComparerOperators.IsLowerCase:
                    return string.Empty;
                // Every defined operator is handled above, so this throws only for an integer
                // outside 0 to 12 cast to the enum.
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Uses the same mapping as GetToRuntimeValue, but the parts contribute their signatures
        /// instead of their runtime values.
        /// </summary>
        public override string GetToSignature(IValueSourceProvider sourceProvider)
        {
            switch (Operator)
            {
                case StringComparerOperators.Equals:
                case StringComparerOperators.Contains:
                case StringComparerOperators.StartsWith:
                case StringComparerOperators.EndsWith:
                case StringComparerOperators.InDataTable:
                case StringComparerOperators.InList:
                    return ValuePart.CombinePartsSignaturesToString(To, sourceProvider);
                case StringComparerOperators.LengthGreaterThan:
                    return LenMore.ToString();
                case StringComparerOperators.LengthLessThan:
                    return LenLess.ToString();
                case StringComparerOperators.Empty:
                case StringComparerOperators.InMessage:
                case StringComparerOperators.IsTitleCase:
                case StringComparerOperators.IsUpperCase:
                case StringComparerOperators.IsLowerCase:
                    return string.Empty;
                default:
                    throw new NotImplementedException();
            }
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
            if (To == null) return;

            foreach (IValuePart part in To)
            {
                part.UpdateBindingPaths(binding, oldPath);
            }
        }

        public override Comparer Clone()
        {
            // The copy from base.Clone is cast back and gets To from CloneValueParts; only To is
            // reassigned here, and LenMore and LenLess are left as base.Clone produced them.
            TextComparer newComparer = (TextComparer)base.Clone();
            newComparer.To = CloneValueParts(To);
            return newComparer;
        }

        public override void SerializeToString(StringBuilder sb)
        {
            // For example, LengthLessThan with LenLess 50 serializes as "LengthLessThan Text 50",
            // while IsUpperCase gives just "IsUpperCase Text ".
            sb.Append(Enum.GetName(typeof(StringComparerOperators), Operator));
            sb.Append(" Text ");
            switch (Operator)
            {
                case StringComparerOperators.Equals:
                case StringComparerOperators.Contains:
                case StringComparerOperators.StartsWith:
                case StringComparerOperators.EndsWith:
                case StringComparerOperators.InDataTable:
                case StringComparerOperators.InList:
                    ValuePart.SerializeToString(To, sb);
                    break;
                case StringComparerOperators.LengthGreaterThan:
                    sb.Append(LenMore);
                    break;
                case StringComparerOperators.LengthLessThan:
                    sb.Append(LenLess);
                    break;
            }
        }
    }
}
