/*
 * Evaluates rule conditions against values drawn from a message. Each Condition concatenates its
 * From parts into candidate strings, resolving bindings through an IValueSourceProvider. It hands
 * every candidate to the text, date or numeric evaluator chosen by the runtime type of its
 * Comparer, and applies Not once to the any-match result. A list of conditions is cut into groups
 * by ConditionGroup markers: each group is folded left to right by its conditions' own
 * conjunctions, and the group results are folded by the markers' conjunctions. ConditionSet names
 * such a list and delegates to the static list evaluator, while Clone and the binding-path updates
 * walk parts and comparers recursively.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DravaZo.Integrations.Condition
{
    /// <summary>
    /// Conditions can be used in messages. Each condition can have multiple fields mapped into the left side. 
    /// These are passed into the comparer which are transformed into a string, and evaluate against that string.
    /// The comparer can be a TextComparer, DateComparer or NumericComparer
    /// </summary>
    public class Condition
    {
        /// <summary>
        /// Leaves From and Comparer null; such a condition evaluates to false because Comparer is
        /// null, and Clone turns the null From into an empty list.
        /// </summary>
        public Condition()
        {
        }

        /// <summary>
        /// Stores the caller's list itself, so later changes the caller makes to that list show up
        /// in this condition.
        /// </summary>
        public Condition(List<IValuePart> from)
        {
            this.From = from;
        }
        
        /// <summary>
        /// Wraps the single part in a new one-element list.
        /// </summary>
        public Condition(IValuePart from)
        {
            this.From = new List<IValuePart>() { from };
        }
        
        /// <summary>
        /// Each comparer-typed overload first runs the matching From constructor, then sets
        /// Comparer; the static type only picks the overload, while evaluation dispatches on the
        /// runtime type of Comparer.
        /// </summary>
        public Condition(List<IValuePart> from, TextComparer textComparer) : this(from)
        {
            this.Comparer = textComparer;
        }
        
        public Condition(IValuePart from, TextComparer textComparer) : this(from)
        {
            this.Comparer = textComparer;
        }
        
        public Condition(List<IValuePart> from, DateComparer valueComparer) : this(from)
        {
            this.Comparer = valueComparer;
        }
        
        public Condition(IValuePart from, DateComparer valueComparer) : this(from)
        {
            this.Comparer = valueComparer;
        }

        public Condition(List<IValuePart> from, NumericComparer valueComparer) : this(from)
        {
            this.Comparer = valueComparer;
        }

        public Condition(IValuePart from, NumericComparer valueComparer) : this(from)
        {
            this.Comparer = valueComparer;
        }

        /// <summary>
        /// Inside a group, joins this condition's result to the running result of the conditions
        /// before it, and is ignored on the group's first condition. On a ConditionGroup marker, it
        /// instead joins the group that follows the marker to the result of everything before it.
        /// </summary>
        public Conjunctions Conjunction
        {
            get;
            set;
        }
        
        /// <summary>
        /// Applied once by ConditionHelpers.Invert to the combined result over all value pairs, not
        /// to each pair, because the per-pair calls pass false. The list evaluator ignores it on
        /// ConditionGroup markers.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        public bool Not
        {
            get;
            set;
        }

        /// <summary>
        /// Parts are concatenated in order to build the left-hand strings; a binding part with
        /// several values multiplies the number of candidates.
        /// </summary>
        public List<IValuePart> From
        {
            get;
            set;
        }

        /// <summary>
        /// This will be one of TextComparer, DateComparer, NumericComparer
        /// </summary>
        public Comparer Comparer
        {
            get;
            set;
        }

        /// <summary>
        /// Passes no provider, so any binding part resolves to no values and a condition that reads
        /// a binding sees an empty From side.
        /// </summary>
        public static bool Evaluate(List<Condition> conditions)
        {
            return Evaluate(conditions, (IValueSourceProvider)null);
        }

        /// <summary>
        /// Returns false for a null or empty list and for a list that holds only markers. Otherwise
        /// results combine left to right with no precedence. For example, [A, G(Or), B, C with And]
        /// gives A || (B &amp;&amp; C).
        /// </summary>
        public static bool Evaluate(List<Condition> conditions, IValueSourceProvider sourceProvider)
        {
            if (conditions == null || conditions.Count == 0)
            {
                return false;
            }

            // A list of markers alone has nothing to test; it is treated as false rather than as
            // the true that each marker's own Evaluate returns.
            var hasConditionContent = false;
            foreach (var condition in conditions)
            {
                if (!(condition is ConditionGroup))
                {
                    hasConditionContent = true;
                    break;
                }
            }

            if (!hasConditionContent)
            {
                return false;
            }

            bool? result = null;
            // CombineResults takes the first group's result as it is, so this starting And, and
            // the conjunction of a leading marker, never affect the outcome.
            var currentConjunction = Conjunctions.And;
            var currentGroup = new List<Condition>();

            foreach (var condition in conditions)
            {
                if (condition is ConditionGroup group)
                {
                    // Two markers in a row leave an empty group, which is skipped, so only the
                    // second marker's conjunction is kept.
                    if (currentGroup.Count > 0)
                    {
                        var groupResult = EvaluateGroup(currentGroup, sourceProvider);
                        result = CombineResults(result, groupResult, currentConjunction);
                        currentGroup.Clear();
                    }

                    // The marker's conjunction is saved to join the group that follows it, not the
                    // group just closed.
                    currentConjunction = group.Conjunction;
                }
                else
                {
                    currentGroup.Add(condition);
                }
            }

            // Flushes the conditions after the last marker, or the whole list when it has no
            // markers.
            if (currentGroup.Count > 0)
            {
                var groupResult = EvaluateGroup(currentGroup, sourceProvider);
                result = CombineResults(result, groupResult, currentConjunction);
            }

            // At least one group is always evaluated once the content check above passes, so the
            // false fallback is only a guard.
            return result ?? false;
        }

        public virtual bool Evaluate()
        {
            return this.Evaluate((IValueSourceProvider)null);
        }

        /// <summary>
        /// A null comparer gives false; a Comparer type other than the three handled here throws
        /// NotImplementedException.
        /// </summary>
        public virtual bool Evaluate(IValueSourceProvider sourceProvider)
        {
            if (this.Comparer == null)
            {
                return false;
            }
            
            if (this.Comparer is TextComparer)
            {
                return EvaluateTextCondition((TextComparer)this.Comparer, sourceProvider);
            }
            
            if (this.Comparer is DateComparer)
            {
                return EvaluateDateCondition((DateComparer)this.Comparer, sourceProvider);
            }

            if (this.Comparer is NumericComparer)
            {
                return EvaluateNumericCondition((NumericComparer)this.Comparer, sourceProvider);
            }

            throw new NotImplementedException("Unknown comparer type " + this.Comparer.GetType().Name + ".");
        }

        public virtual Condition Clone()
        {
            // MemberwiseClone carries Conjunction and Not over. From and Comparer are then
            // replaced with clones so edits to the copy leave the original untouched. Null parts
            // are dropped, so a clone can hold fewer parts, and a null From becomes an empty list.
            var clone = (Condition)this.MemberwiseClone();
            clone.From = From?.Select(part => part?.Clone()).Where(part => part != null).ToList() ?? new List<IValuePart>();
            clone.Comparer = this.Comparer?.Clone();
            return clone;
        }

        /// <summary>
        /// Forwards the binding path change to every part and to the comparer, so the left and
        /// right sides both follow the renamed binding.
        /// </summary>
        public virtual void UpdateBindingPaths(Binding binding, string oldPath)
        {
            if (From != null)
            {
                foreach (var part in From)
                {
                    part.UpdateBindingPaths(binding, oldPath);
                }
            }

            this.Comparer?.UpdateBindingPaths(binding, oldPath);
        }

        /// <summary>
        /// Builds display text from the parts' signatures rather than resolved values;
        /// GetFromRuntimeValue below gives the resolved form. Both delegate to ValuePart helpers.
        /// </summary>
        public string GetFromText(IValueSourceProvider sourceProvider)
        {
            return ValuePart.CombinePartsSignaturesToString(From, sourceProvider);
        }

        public string GetFromRuntimeValue(IValueSourceProvider sourceProvider)
        {
            return ValuePart.CombinePartsRuntimeValuesToString(From, sourceProvider);
        }

        /// <summary>
        /// Folds left to right with no precedence and no short-circuit, so every condition is
        /// evaluated. For example, A true, B with Or false and C with And false gives (true ||
        /// false) &amp;&amp; false = false.
        /// </summary>
        private static bool EvaluateGroup(List<Condition> conditions, IValueSourceProvider sourceProvider)
        {
            bool? groupResult = null;

            foreach (var condition in conditions)
            {
                var conditionResult = condition.Evaluate(sourceProvider);

                if (!groupResult.HasValue)
                {
                    groupResult = conditionResult;
                    continue;
                }

                groupResult = condition.Conjunction == Conjunctions.Or
                    ? groupResult.Value || conditionResult
                    : groupResult.Value && conditionResult;
            }

            return groupResult ?? false;
        }

        /// <summary>
        /// A null current value means this is the first group, so its value is taken whatever the
        /// conjunction.
        /// </summary>
        private static bool? CombineResults(bool? currentValue, bool newValue, Conjunctions conjunction)
        {
            if (!currentValue.HasValue)
            {
                return newValue;
            }

            return conjunction == Conjunctions.Or
                ? currentValue.Value || newValue
                : currentValue.Value && newValue;
        }

        #region Evaluate Helpers

        /// <summary>
        /// Takes one of three paths. InDataTable tests whole resolved values for membership.
        /// Operators that need a right-hand value resolve To and test every pair. The rest (Empty,
        /// the case checks, InMessage) test each From value alone against null. Pairs are always
        /// compared case-insensitively with not set to false, and Not is applied once here.
        /// </summary>
        private bool EvaluateTextCondition(TextComparer comparer, IValueSourceProvider sourceProvider)
        {
            var fromValues = ResolveRuntimeValues(From, sourceProvider);

            // The resolved To values serve as the list, so the comma-splitting InDataTable branch
            // of EvaluateStringCondition is not reached from this path.
            if (comparer.Operator == StringComparerOperators.InDataTable)
            {
                var toValues = ResolveRuntimeValues(comparer.To, sourceProvider);
                return EvaluateMembershipCondition(fromValues, toValues, Not);
            }

            if (UsesTextComparisonValue(comparer.Operator))
            {
                var toValues = ResolveRuntimeValues(comparer.To, sourceProvider);
                var evaluationResult = EvaluateAnyComparison(
                    fromValues,
                    toValues,
                    (fromValue, toValue) => EvaluateStringCondition(fromValue, toValue, false, comparer.Operator));
                return ConditionHelpers.Invert(evaluationResult, Not);
            }

            // When From resolves to no values, EvaluateAnyComparison gives false before Not is
            // applied.
            var evaluation = EvaluateAnyComparison(
                fromValues,
                null,
                (fromValue, ignoredToValue) => EvaluateStringCondition(fromValue, null, false, comparer.Operator));
            return ConditionHelpers.Invert(evaluation, Not);
        }

        /// <summary>
        /// Follows the text path: the five ordering operators pair From with To, and Empty,
        /// InvalidDate and InMessage look at each From value alone.
        /// </summary>
        private bool EvaluateDateCondition(DateComparer comparer, IValueSourceProvider sourceProvider)
        {
            var fromValues = ResolveRuntimeValues(From, sourceProvider);

            if (UsesDateComparisonValue(comparer.Operator))
            {
                var toValues = ResolveRuntimeValues(comparer.To, sourceProvider);
                var evaluationResult = EvaluateAnyComparison(
                    fromValues,
                    toValues,
                    (fromValue, toValue) => EvaluateDateCondition(fromValue, toValue, false, comparer.Operator));
                return ConditionHelpers.Invert(evaluationResult, Not);
            }

            var evaluation = EvaluateAnyComparison(
                fromValues,
                null,
                (fromValue, ignoredToValue) => EvaluateDateCondition(fromValue, null, false, comparer.Operator));
            return ConditionHelpers.Invert(evaluation, Not);
        }

        private bool EvaluateNumericCondition(NumericComparer comparer, IValueSourceProvider sourceProvider)
        {
            var fromValues = ResolveRuntimeValues(From, sourceProvider);

            // Sequential is handled before the pairwise path because it needs the whole ordered
            // list of From values at once. It is true when any To value is a valid starting number
            // for that run.
            if (comparer.Operator == DateComparerOperators.Sequential)
            {
                var comparisonValues = ResolveRuntimeValues(comparer.To, sourceProvider);
                var evaluationResult = comparisonValues.Any(toValue => EvaluateSequentialCondition(fromValues, toValue));
                return ConditionHelpers.Invert(evaluationResult, Not);
            }

            if (UsesNumericComparisonValue(comparer.Operator))
            {
                var toValues = ResolveRuntimeValues(comparer.To, sourceProvider);
                var evaluationResult = EvaluateAnyComparison(
                    fromValues,
                    toValues,
                    (fromValue, toValue) => EvaluateNumericCondition(fromValue, toValue, false, comparer.Operator));
                return ConditionHelpers.Invert(evaluationResult, Not);
            }

            var evaluation = EvaluateAnyComparison(
                fromValues,
                null,
                (fromValue, ignoredToValue) => EvaluateNumericCondition(fromValue, null, false, comparer.Operator));
            return ConditionHelpers.Invert(evaluation, Not);
        }

        private static bool UsesTextComparisonValue(StringComparerOperators comparer)
        {
            return comparer == StringComparerOperators.Equals ||
                comparer == StringComparerOperators.Contains ||
                comparer == StringComparerOperators.StartsWith ||
                comparer == StringComparerOperators.EndsWith ||
                comparer == StringComparerOperators.LengthGreaterThan ||
                comparer == StringComparerOperators.LengthLessThan ||
                comparer == StringComparerOperators.InList;
        }

        private static bool UsesDateComparisonValue(DateComparerOperators comparer)
        {
            return comparer == DateComparerOperators.Equals ||
                comparer == DateComparerOperators.GreaterThan ||
                comparer == DateComparerOperators.GreaterThanOrEqualTo ||
                comparer == DateComparerOperators.LessThan ||
                comparer == DateComparerOperators.LessThanOrEqualTo;
        }

        /// <summary>
        /// Sequential is absent because it is handled before this check; Empty, InvalidDate and
        /// InMessage fall through to the single-value path.
        /// </summary>
        private static bool UsesNumericComparisonValue(DateComparerOperators comparer)
        {
            return comparer == DateComparerOperators.Equals ||
                comparer == DateComparerOperators.GreaterThan ||
                comparer == DateComparerOperators.GreaterThanOrEqualTo ||
                comparer == DateComparerOperators.LessThan ||
                comparer == DateComparerOperators.LessThanOrEqualTo;
        }

        /// <summary>
        /// Tests every From value against every comparison value and stops at the first match. An
        /// empty comparison list is replaced by a single null, so each From value is still tested
        /// once. For example, From ["a","b"] and To ["x","b"] try (a,x), (a,b) and (b,x), then stop
        /// true at (b,b).
        /// </summary>
        private static bool EvaluateAnyComparison(List<string> fromValues, List<string> comparisonValues, Func<string, string, bool> evaluator)
        {
            if (fromValues == null || fromValues.Count == 0)
            {
                return false;
            }

            List<string> resolvedComparisonValues;
            if (comparisonValues != null && comparisonValues.Count > 0)
            {
                resolvedComparisonValues = comparisonValues;
            }
            else
            {
                resolvedComparisonValues = new List<string>();
                resolvedComparisonValues.Add(null);
            }

            foreach (var fromValue in fromValues)
            {
                foreach (var comparisonValue in resolvedComparisonValues)
                {
                    if (evaluator(fromValue, comparisonValue))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A match needs whole-string equality ignoring case under the invariant culture. An empty
        /// side counts as no match before Not is applied.
        /// </summary>
        private static bool EvaluateMembershipCondition(List<string> fromValues, List<string> comparisonValues, bool not)
        {
            if (fromValues == null || fromValues.Count == 0 || comparisonValues == null || comparisonValues.Count == 0)
            {
                return ConditionHelpers.Invert(false, not);
            }

            var matches = fromValues.Any(fromValue => comparisonValues.Any(
                comparisonValue => string.Equals(fromValue, comparisonValue, StringComparison.InvariantCultureIgnoreCase)));

            return ConditionHelpers.Invert(matches, not);
        }

        /// <summary>
        /// True when the From values, in order, step up by exactly one from the compared value.
        /// With "5", ["5","6","7"] passes because 5=5+0, 6=5+1 and 7=5+2, while ["5","7"] fails
        /// because 7≠6. Decimals work too: "1.5","2.5" against "1.5" passes. Any value that doesn't
        /// parse gives false.
        /// </summary>
        private static bool EvaluateSequentialCondition(List<string> fromValues, string comparedToValue)
        {
            if (fromValues == null || fromValues.Count == 0 || !TryParseDecimalValue(comparedToValue, out var firstValue))
            {
                return false;
            }

            for (int index = 0; index < fromValues.Count; index++)
            {
                if (!TryParseDecimalValue(fromValues[index], out var parsedValue))
                {
                    return false;
                }

                if (parsedValue != firstValue + index)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds every concatenation of one value per part, seeded with a single empty string so
        /// the first part's values become the first candidates. For example, literal "ID-", a
        /// binding with ["1","2"] and literal "-X" give ["ID-1-X","ID-2-X"]. Counts multiply: three
        /// parts with three values each give 27 strings, and none of them is null.
        /// </summary>
        private static List<string> ResolveRuntimeValues(List<IValuePart> parts, IValueSourceProvider sourceProvider)
        {
            if (parts == null || parts.Count == 0)
            {
                return new List<string>();
            }

            var values = new List<string>() { string.Empty };

            foreach (var part in parts)
            {
                var partValues = ResolvePartValues(part, sourceProvider);

                // One part with no values empties the whole result, so an unresolved binding
                // anywhere makes the From side empty and the comparison false before Not is
                // applied.
                if (partValues.Count == 0)
                {
                    return new List<string>();
                }

                var combinedValues = new List<string>();

                foreach (var existingValue in values)
                {
                    foreach (var partValue in partValues)
                    {
                        combinedValues.Add((existingValue ?? string.Empty) + (partValue ?? string.Empty));
                    }
                }

                values = combinedValues;
            }

            return values;
        }

        /// <summary>
        /// A null part yields one empty string so it doesn't remove combinations. A binding prefers
        /// its multi-value result, then its single value, and otherwise yields nothing.
        /// </summary>
        private static List<string> ResolvePartValues(IValuePart part, IValueSourceProvider sourceProvider)
        {
            if (part == null)
            {
                return new List<string>() { string.Empty };
            }

            if (part is IBindingValuePart bindingPart)
            {
                // Without a provider a binding can't be resolved, and its empty list empties the
                // whole combination.
                if (sourceProvider == null)
                {
                    return new List<string>();
                }

                var values = sourceProvider.GetBindingValues(bindingPart);
                if (values != null && values.Count > 0)
                {
                    return values.Select(value => value ?? string.Empty).ToList();
                }

                var bindingValue = sourceProvider.GetBindingValue(bindingPart);
                if (bindingValue != null)
                {
                    return new List<string>() { bindingValue };
                }

                return new List<string>();
            }

            // Other parts resolve themselves; a null result becomes an empty string so the
            // combination survives.
            return new List<string>() { part.GetRuntimeValue(sourceProvider) ?? string.Empty };
        }

        #endregion

        #region Evaluate

        /// <summary>
        /// Always compares case-insensitively.
        /// </summary>
        public static bool EvaluateStringCondition(string value, string to, bool not, StringComparerOperators comparer)
        {
            return EvaluateStringCondition(value, to, not, comparer, false);
        }

        /// <summary>
        /// A null value can only match InMessage and gives false for every other operator, even
        /// when not is set. A non-null value always satisfies InMessage. A null right side is
        /// treated as an empty string.
        /// </summary>
        public static bool EvaluateStringCondition(string value, string comparedToValue, bool not, StringComparerOperators comparer, bool caseSensitive)
        {
            if (value == null)
            {
                return comparer == StringComparerOperators.InMessage && ConditionHelpers.Invert(false, not);
            }

            if (comparer == StringComparerOperators.InMessage)
            {
                return ConditionHelpers.Invert(true, not);
            }

            var comparisonType = caseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase;
            comparedToValue = comparedToValue ?? string.Empty;

            switch (comparer)
            {
                case StringComparerOperators.Equals:
                    {
                        return ConditionHelpers.Invert(comparedToValue.Equals(value, comparisonType), not);
                    }
                case StringComparerOperators.Contains:
                    {
                        // The case-sensitive branch uses string.Contains, the other the invariant
                        // culture's IgnoreCase search. An empty right side matches every value in
                        // both.
                        var result = caseSensitive
                            ? value.Contains(comparedToValue)
                            : CultureInfo.InvariantCulture.CompareInfo.IndexOf(value, comparedToValue, CompareOptions.IgnoreCase) >= 0;
                        return ConditionHelpers.Invert(result, not);
                    }
                case StringComparerOperators.StartsWith:
                    {
                        return ConditionHelpers.Invert(value.StartsWith(comparedToValue, comparisonType), not);
                    }
                case StringComparerOperators.EndsWith:
                    {
                        return ConditionHelpers.Invert(value.EndsWith(comparedToValue, comparisonType), not);
                    }
                // A value of only whitespace counts as empty.
                case StringComparerOperators.Empty:
                    {
                        return ConditionHelpers.Invert(string.IsNullOrWhiteSpace(value), not);
                    }
                case StringComparerOperators.InDataTable:
                    {
                        if (string.IsNullOrWhiteSpace(comparedToValue))
                        {
                            return ConditionHelpers.Invert(false, not);
                        }

                        // Splits on commas without trimming, so "a, b" gives "a" and " b", and the
                        // value "b" doesn't match the second item.
                        var items = comparedToValue.Split(',');
                        return ConditionHelpers.Invert(items.Any(item => item.Equals(value, comparisonType)), not);
                    }
                case StringComparerOperators.LengthGreaterThan:
                    {
                        // An empty right side is read as "0", and a non-integer right side returns
                        // false without applying not. For example, "abcd" against "3" gives 4 > 3,
                        // true.
                        if (!int.TryParse(comparedToValue.Length > 0 ? comparedToValue : "0", out var minLength))
                        {
                            return false;
                        }

                        return ConditionHelpers.Invert(value.Length > minLength, not);
                    }
                case StringComparerOperators.LengthLessThan:
                    {
                        // For example, "ab" against "3" gives 2 < 3, true. An empty right side
                        // becomes 0, which no length is below.
                        if (!int.TryParse(comparedToValue.Length > 0 ? comparedToValue : "0", out var maxLength))
                        {
                            return false;
                        }

                        return ConditionHelpers.Invert(value.Length < maxLength, not);
                    }
                case StringComparerOperators.IsTitleCase:
                    {
                        // Empty or whitespace-only values never pass the case checks, whatever the
                        // helper would say.
                        return ConditionHelpers.Invert(!string.IsNullOrWhiteSpace(value) && ConditionHelpers.IsTitleCase(value), not);
                    }
                case StringComparerOperators.IsUpperCase:
                    {
                        return ConditionHelpers.Invert(!string.IsNullOrWhiteSpace(value) && ConditionHelpers.IsUpperCase(value), not);
                    }
                case StringComparerOperators.IsLowerCase:
                    {
                        return ConditionHelpers.Invert(!string.IsNullOrWhiteSpace(value) && ConditionHelpers.IsLowerCase(value), not);
                    }
                case StringComparerOperators.InList:
                    {
                        // An empty right side splits into one empty item, so only an empty value
                        // matches it.
                        var items = comparedToValue.Split(',');
                        return ConditionHelpers.Invert(items.Any(item => item.Equals(value, comparisonType)), not);
                    }
                default:
                    return true;
            }
        }

        public static bool EvaluateDateCondition(string value, string to, bool not, DateComparerOperators comparer)
        {
            return EvaluateDateCondition(value, to, not, comparer, false);
        }

        /// <summary>
        /// Null and InMessage values are handled as in the text evaluator. Empty and InvalidDate
        /// look only at the value, while the ordering operators need both sides to parse as dates.
        /// </summary>
        public static bool EvaluateDateCondition(string value, string comparedToValue, bool not, DateComparerOperators comparer, bool caseSensitive)
        {
            if (value == null)
            {
                return comparer == DateComparerOperators.InMessage && ConditionHelpers.Invert(false, not);
            }

            if (comparer == DateComparerOperators.InMessage)
            {
                return ConditionHelpers.Invert(true, not);
            }            

            switch (comparer)
            {
                case DateComparerOperators.Empty:
                    {
                        return ConditionHelpers.Invert(string.IsNullOrWhiteSpace(value), not);
                    }
                case DateComparerOperators.InvalidDate:
                    {
                        return ConditionHelpers.Invert(!TryParseDateValue(value, out _), not);
                    }
                default:
                    {
                        // A side that fails to parse gives false before not is applied, so a
                        // negated comparison with a bad date is still false.
                        if (!TryParseDateValue(value, out var dateValue) || !TryParseDateValue(comparedToValue, out var comparisonDateValue))
                        {
                            return false;
                        }

                        bool result;
                        switch (comparer)
                        {
                            case DateComparerOperators.Equals:
                                result = dateValue == comparisonDateValue;
                                break;
                            case DateComparerOperators.GreaterThan:
                                result = dateValue > comparisonDateValue;
                                break;
                            case DateComparerOperators.GreaterThanOrEqualTo:
                                result = dateValue >= comparisonDateValue;
                                break;
                            case DateComparerOperators.LessThan:
                                result = dateValue < comparisonDateValue;
                                break;
                            case DateComparerOperators.LessThanOrEqualTo:
                                result = dateValue <= comparisonDateValue;
                                break;
                            default:
                                result = false;
                                break;
                        }

                        return ConditionHelpers.Invert(result, not);
                    }
            }                    
        }

        /// <summary>
        /// Numeric checks reuse DateComparerOperators; here InvalidDate means the value doesn't
        /// parse as a decimal, and a parse failure in the default branch gives false before not.
        /// </summary>
        public static bool EvaluateNumericCondition(string value, string comparedToValue, bool not, DateComparerOperators comparer)
        {
            if (value == null)
            {
                return comparer == DateComparerOperators.InMessage && ConditionHelpers.Invert(false, not);
            }

            if (comparer == DateComparerOperators.InMessage)
            {
                return ConditionHelpers.Invert(true, not);
            }

            switch (comparer)
            {
                case DateComparerOperators.Empty:
                    return ConditionHelpers.Invert(string.IsNullOrWhiteSpace(value), not);
                case DateComparerOperators.InvalidDate:
                    return ConditionHelpers.Invert(!TryParseDecimalValue(value, out _), not);
                default:
                    if (!TryParseDecimalValue(value, out var decimalValue) || !TryParseDecimalValue(comparedToValue, out var comparedDecimalValue))
                    {
                        return false;
                    }

                    bool result;
                    switch (comparer)
                    {
                        case DateComparerOperators.Equals:
                            result = decimalValue == comparedDecimalValue;
                            break;
                        case DateComparerOperators.GreaterThan:
                            result = decimalValue > comparedDecimalValue;
                            break;
                        case DateComparerOperators.GreaterThanOrEqualTo:
                            result = decimalValue >= comparedDecimalValue;
                            break;
                        case DateComparerOperators.LessThan:
                            result = decimalValue < comparedDecimalValue;
                            break;
                        case DateComparerOperators.LessThanOrEqualTo:
                            result = decimalValue <= comparedDecimalValue;
                            break;
                        // For a single pair, Sequential reduces to equality; the instance path
                        // checks it across the whole From list instead.
                        case DateComparerOperators.Sequential:
                            result = decimalValue == comparedDecimalValue;
                            break;
                        default:
                            result = false;
                            break;
                    }

                    return ConditionHelpers.Invert(result, not);
            }
        }

        /// <summary>
        /// Tries the invariant culture first with thousands separators disallowed, so "12.5" reads
        /// as 12.5 on any machine. "1,000" fails that pass and is retried under the current culture
        /// with separators allowed, so what it means depends on the machine's settings. A null
        /// value fails both passes.
        /// </summary>
        internal static bool TryParseDecimalValue(string value, out decimal parsedValue)
        {
            if (decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsedValue))
            {
                return true;
            }

            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out parsedValue);
        }

        /// <summary>
        /// Tries the HL7 helper first and takes DateTime.MinValue as its failure result. It then
        /// tries the invariant culture, which reads "03/04/2020" month first, and only then the
        /// current culture for strings the invariant culture rejects.
        /// </summary>
        private static bool TryParseDateValue(string value, out DateTime parsedValue)
        {
            parsedValue = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            parsedValue = HL7Helpers.GetDateFromHL7Date(value);
            if (parsedValue != DateTime.MinValue)
            {
                return true;
            }

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsedValue))
            {
                return true;
            }

            return DateTime.TryParse(value, out parsedValue);
        }

        #endregion

        #region Condition convert methods
        
        /// <summary>
        /// Matches the exact Description text by case-sensitive equality; a member without a
        /// DescriptionAttribute never matches by its name. Unknown text throws a plain Exception
        /// that callers must catch.
        /// </summary>
        public static StringComparerOperators ConvertStringToStringComparers(string myString)
        {
            var comparers = typeof(StringComparerOperators).GetFields(BindingFlags.Static | BindingFlags.Public);

            foreach (var comparer in comparers)
            {
                var attribute = comparer.GetCustomAttribute<DescriptionAttribute>();
                if (attribute != null && attribute.Description == myString)
                {
                    return (StringComparerOperators)comparer.GetValue(null);
                }
            }

            throw new Exception("could not map to string comparer");
        }

        /// <summary>
        /// Works the same way over DateComparerOperators, which numeric comparers also use.
        /// </summary>
        public static DateComparerOperators ConvertStringToDateComparers(string myString)
        {
            var comparers = typeof(DateComparerOperators).GetFields(BindingFlags.Static | BindingFlags.Public);

            foreach (var comparer in comparers)
            {
                var attribute = comparer.GetCustomAttribute<DescriptionAttribute>();
                if (attribute != null && attribute.Description == myString)
                {
                    return (DateComparerOperators)comparer.GetValue(null);
                }
            }

            throw new Exception("could not map to Date comparer");
        }

        #endregion
    }

    /// <summary>
    /// Marks a break in a condition list. Condition.Evaluate on a list reads only its Conjunction
    /// and never calls its Evaluate, whose fixed true matters only when it is evaluated on its own.
    /// </summary>
    [Serializable]
    public class ConditionGroup : Condition
    {
        public ConditionGroup()
        {
        }

        public ConditionGroup(Conjunctions conjunction)
        {
            Conjunction = conjunction;
        }

        public override bool Evaluate()
        {
            return true;
        }

        public override bool Evaluate(IValueSourceProvider sourceProvider)
        {
            return true;
        }

        public override Condition Clone()
        {
            // Carries over only Conjunction and Not, leaving From and Comparer unset in the copy.
            return new ConditionGroup(Conjunction) { Not = Not };
        }
    }

    /// <summary>
    /// Gives a list of conditions a name, description and Id, and evaluates the list through
    /// Condition.Evaluate.
    /// </summary>
    public class ConditionSet 
    {
        public ConditionSet(string name, string description)
        {
            // Each construction draws a fresh Guid; Clone overwrites it to keep the source's Id.
            Id = Guid.NewGuid();
            Name = name;
            Description = description;
        }

        public ConditionSet(string name, string description, List<Condition> conditions)
            : this(name, description)
        {
            // Stores the given list itself; a null list makes Evaluate return false and makes
            // Clone start from an empty list.
            Conditions = conditions;
        }

        public Guid Id
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        [System.ComponentModel.DefaultValue("")]
        public string Description
        {
            get;
            set;
        } = "";

        public List<Condition> Conditions
        {
            get; 
            set;
        } = new List<Condition>();

        public bool Evaluate()
        {
            return Evaluate(null);
        }

        public bool Evaluate(IValueSourceProvider sourceProvider)
        {
            return Condition.Evaluate(this.Conditions, sourceProvider);
        }

        public ConditionSet Clone()
        {
            var clone = new ConditionSet(Name, Description) { Id = Id };
            // Clones each condition and drops null entries, so the copy can be shorter than the
            // source while sharing its Id.
            clone.Conditions = Conditions?.Select(condition => condition?.Clone()).Where(condition => condition != null).ToList() ?? new List<Condition>();
            return clone;
        }

        /// <summary>
        /// Forwards the binding path change to each non-null condition, which passes it on to that
        /// condition's parts and comparer.
        /// </summary>
        public void UpdateFieldPaths(Binding binding, string oldPath)
        {
            if (Conditions == null)
            {
                return;
            }

            foreach (var condition in Conditions)
            {
                condition?.UpdateBindingPaths(binding, oldPath);
            }
        }
    }
}
