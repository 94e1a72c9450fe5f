/*
 * Checks every runtime value of a field against a Comparer and returns one Red result for each
 * value that fails. Evaluate branches on the comparer's concrete type (text, date or numeric) and
 * resolves the comparison value once through the source provider. It then hands each value, with
 * the Not flag and the operator, to the matching Condition routine. Signature, serialized form,
 * cloning and binding updates each delegate their comparer-specific part to the Comparer.
 */
using DravaZo.Integrations.Condition;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace DravaZo.Integrations.Validation
{
    public class ValueValidator : Validator
    {
        /// <summary>
        /// The converter stores the comparer as a type-tagged object such as {"Text": {...}}. A new
        /// validator starts with a text Equals comparer.
        /// </summary>
        [JsonConverter(typeof(ComparerConverter))]
        public Comparer Comparer { get; set; } = new TextComparer(StringComparerOperators.Equals);

        /// <summary>
        /// Gets the type of validator.
        /// </summary>
        public override ValidationTypes Type
        {
            get
            {
                // Reported as Text whatever the comparer's type.
                return ValidationTypes.Text;
            }
        }

        /// <summary>
        /// Evaluates the specified field.
        /// </summary>
        public override List<ValidatorResult> Evaluate(IStructureField field, IValueSourceProvider sourceProvider)
        {
            // Only failures produce results, so a field whose values all pass gives an empty list.
            List<ValidatorResult> results = new List<ValidatorResult>();

            if (this.Comparer is TextComparer)
            {
                var comparer = ((TextComparer)this.Comparer);

                // Resolved once and reused for every runtime value.
                string toValue = comparer.GetToRuntimeValue(sourceProvider);

                // A null RuntimeValues list yields no results. For each entry, Item1 is the value
                // compared and Item2 becomes the result's message type path.
                if (field.RuntimeValues != null)
                {
                    foreach (var runtimeValue in field.RuntimeValues)
                    {
                        if (!Condition.Condition.EvaluateStringCondition(
                            runtimeValue.Item1,
                            toValue,
                            this.Not,
                            comparer.Operator))
                        {
                            results.Add(new ValidatorResult(
                                HightlightColors.Red,
                                this.GetDescription(sourceProvider),
                                runtimeValue.Item2));
                        }
                    }
                }

                return results;
            }

            if (this.Comparer is DateComparer)
            {
                var comparer = ((DateComparer)this.Comparer);
                string toValue = comparer.GetToRuntimeValue(sourceProvider);

                // Sequential expects consecutive numbers starting at the comparison value. With
                // "5" and the values "5", "6", "8", the third fails because index 2 expects 7.
                if (comparer.Operator == DateComparerOperators.Sequential)
                {
                    decimal toValueDecimal = 0;

                    bool isToValueDecimalValid = Condition.Condition.TryParseDecimalValue(toValue, out toValueDecimal);

                    for (int index = 0; field.RuntimeValues != null && index < field.RuntimeValues.Count; index++)
                    {
                        var runtimeValue = field.RuntimeValues[index];

                        bool passed = false;

                        // If either the comparison value or a runtime value does not parse as a
                        // decimal, passed stays false and the value is reported whatever the Not
                        // flag is.
                        if (isToValueDecimalValid
                            && Condition.Condition.TryParseDecimalValue(runtimeValue.Item1, out decimal datePartDecimalValue))
                        {
                            // The equality result and the Not flag are both passed to
                            // ConditionHelpers.Invert.
                            passed = ConditionHelpers.Invert(
                                datePartDecimalValue == toValueDecimal + index,
                                this.Not);
                        }

                        if (!passed)
                        {
                            results.Add(new ValidatorResult(
                                HightlightColors.Red,
                                this.GetDescription(sourceProvider),
                                runtimeValue.Item2));
                        }
                    }

                    return results;
                }

                // Other date operators compare each value on its own, and a null list is treated
                // as empty.
                foreach (var runtimeValue in field.RuntimeValues ?? new List<(string, string)>())
                {
                    if (!Condition.Condition.EvaluateDateCondition(
                        runtimeValue.Item1,
                        toValue,
                        this.Not,
                        comparer.Operator))
                    {
                        results.Add(new ValidatorResult(
                            HightlightColors.Red,
                            this.GetDescription(sourceProvider),
                            runtimeValue.Item2));
                    }
                }

                return results;
            }

            if (this.Comparer is NumericComparer)
            {
                var comparer = ((NumericComparer)this.Comparer);
                string toValue = comparer.GetToRuntimeValue(sourceProvider);

                // Each value is compared on its own, and a null list is treated as empty.
                foreach (var runtimeValue in field.RuntimeValues ?? new List<(string, string)>())
                {
                    if (!Condition.Condition.EvaluateNumericCondition(
                            runtimeValue.Item1,
                            toValue,
                            this.Not,
                            comparer.Operator))
                    {
                        results.Add(new ValidatorResult(
                            HightlightColors.Red,
                            this.GetDescription(sourceProvider),
                            runtimeValue.Item2));
                    }
                }

                return results;
            }

            // A comparer of any other type is not handled here and throws.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets a description of what this validator is for.
        /// </summary>
        public override string GetDescription(IValueSourceProvider sourceProvider)
        {
            return ExpectationText.GetValueDescription(this, sourceProvider);
        }

        /// <summary>
        /// Gets a semi unique string that can be used to signature a unique validator.
        /// </summary>
        public override string GetSignature(IValueSourceProvider sourceProvider)
        {
            StringBuilder sb = new StringBuilder();

            // With a null group, GetOperator returning 2, Not false and a comparison signature of
            // "abc", the result is "T2False-abc", since a bool appends as "True" or "False".
            sb.Append("T");
            sb.Append(this.InterfaceConditionGroup);

            sb.Append(this.Comparer.GetOperator());
            sb.Append(this.Not);

            sb.Append("-");
            sb.Append(this.Comparer.GetToSignature(sourceProvider));

            return sb.ToString();
        }

        public override IValidator Clone()
        {
            // MemberwiseClone shares the Comparer reference, so the comparer is cloned as well;
            // otherwise editing one validator's comparer would change the other's. The copy also
            // gets a fresh Id.
            ValueValidator validator = (ValueValidator)this.MemberwiseClone();
            validator.Id = Guid.NewGuid().ToString();
            validator.Comparer = this.Comparer.Clone();

            return validator;
        }

        public override void UpdateBindingPaths(Binding binding, string oldPath)
        {
            // Path changes are passed on to the comparer.
            this.Comparer.UpdateBindingPaths(binding, oldPath);            
        }

        public override string SerializeToString()
        {
            StringBuilder sb = new StringBuilder();

            // Writes the prefix "is " or "not ", then the comparer appends its own text to the
            // same builder.
            sb.Append(this.Not ? "not " : "is ");

            this.Comparer.SerializeToString(sb);

            return sb.ToString();
        }
    }
}
