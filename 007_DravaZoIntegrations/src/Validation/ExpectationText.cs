/*
 * Turns a validator's settings into a short English expectation such as "must be a whole number".
 * GetDescription dispatches on the concrete validator type to one builder per kind, and value
 * validators are further split by comparer type into text, date and numeric predicates. Each
 * predicate is prefixed with "must" or "must not" from the validator's Not flag. Comparison
 * targets come from the comparer's GetToSignature result, reformatted by FormatTarget. Blank
 * names, patterns and targets are left out instead of being printed as empty quotes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DravaZo.Integrations.Condition;

namespace DravaZo.Integrations.Validation
{
	public static class ExpectationText
	{
		/// <summary>
		/// Used for a Required validator with Not set; RequiredValidator then checks nothing.
		/// </summary>
		public const string OptionalText = "optional (no expectation)";

		public static string GetDescription(IValidator validator, IValueSourceProvider? sourceProvider)
		{
			// A validator of any other type gets an empty string rather than an exception.
			switch (validator)
			{
				case RequiredValidator requiredValidator:
					return GetRequiredDescription(requiredValidator);
				case ValueValidator valueValidator:
					return GetValueDescription(valueValidator, sourceProvider);
				case ListValidator listValidator:
					return GetListDescription(listValidator);
				case FormatValidator formatValidator:
					return GetFormatDescription(formatValidator);
				case SetStateValidator markerValidator:
					return GetMarkerDescription(markerValidator);
				default:
					return string.Empty;
			}
		}

		public static string GetRequiredDescription(RequiredValidator validator)
		{
			return validator.Not ? OptionalText : "must be present";
		}

		public static string GetValueDescription(ValueValidator validator, IValueSourceProvider? sourceProvider)
		{
			// The comparer type picks the wording; a comparer of none of the three types yields
			// just "must" or "must not", with the trailing space trimmed.
			if (validator.Comparer is TextComparer textComparer)
			{
				return Prefix(validator.Not) + GetTextPredicate(textComparer, sourceProvider);
			}
			if (validator.Comparer is DateComparer dateComparer)
			{
				return GetDateDescription(dateComparer, validator.Not, sourceProvider);
			}
			if (validator.Comparer is NumericComparer numericComparer)
			{
				return GetNumericDescription(numericComparer, validator.Not, sourceProvider);
			}

			return Prefix(validator.Not).TrimEnd();
		}

		public static string GetListDescription(ListValidator validator)
		{
			var builder = new StringBuilder();
			// Each source names its own setting: the lookup table name, the data table path with
			// an optional field, or the raw CSV text. For example, path "T" with field "F" gives
			// must be in data table "T" field "F".
			switch (validator.Source)
			{
				case ListValueSources.LookupTable:
					builder.Append(validator.Not ? "must not be in lookup table" : "must be in lookup table");
					AppendQuoted(builder, validator.LookupTableName ?? "");
					break;
				case ListValueSources.DataTable:
					builder.Append(validator.Not ? "must not be in data table" : "must be in data table");
					AppendQuoted(builder, validator.DataTablePath ?? "");
					if (string.IsNullOrWhiteSpace(validator.DataTableField) == false)
					{
						builder.Append(" field ");
						// The field is quoted with no extra leading space because " field "
						// already ends with one.
						AppendQuoted(builder, validator.DataTableField ?? "", false);
					}
					break;
				default:
					builder.Append(validator.Not ? "must not be in allowed values" : "must be in allowed values");
					AppendQuoted(builder, validator.CsvValues ?? "");
					break;
			}

			return builder.ToString();
		}

		public static string GetFormatDescription(FormatValidator validator)
		{
			// Only DateFormat and Regex include the Pattern; any other unlisted format type falls
			// back to the generic "must match format".
			switch (validator.FormatType)
			{
				case FormatValidationTypes.Hl7DateTime:
					return validator.Not ? "must not be an HL7 date/time" : "must be an HL7 date/time";
				case FormatValidationTypes.DateFormat:
					return BuildPatternDescription(validator.Not, "date format", validator.Pattern);
				case FormatValidationTypes.Integer:
					return validator.Not ? "must not be a whole number" : "must be a whole number";
				case FormatValidationTypes.Decimal:
					return validator.Not ? "must not be a decimal number" : "must be a decimal number";
				case FormatValidationTypes.Email:
					return validator.Not ? "must not be an email address" : "must be an email address";
				case FormatValidationTypes.Guid:
					return validator.Not ? "must not be a GUID" : "must be a GUID";
				case FormatValidationTypes.Regex:
					return BuildPatternDescription(validator.Not, "regex", validator.Pattern);
				default:
					return validator.Not ? "must not match format" : "must match format";
			}
		}

		public static string GetMarkerDescription(SetStateValidator validator)
		{
			// With blank Text the result is the colour followed by " highlight"; otherwise ": "
			// and the text are added as well.
			if (string.IsNullOrWhiteSpace(validator.Text))
			{
				return validator.Color + " highlight";
			}

			return validator.Color + " highlight: " + validator.Text;
		}

		private static string GetDateDescription(DateComparer comparer, bool not, IValueSourceProvider? sourceProvider)
		{
			// InvalidDate gets its own fixed wording and no "must"/"must not" prefix: without Not
			// it asks for an invalid date, with Not for a valid one.
			if (comparer.Operator == DateComparerOperators.InvalidDate)
			{
				return not ? "must be a valid date" : "must be an invalid date";
			}

			return Prefix(not) + GetDatePredicate(comparer, sourceProvider);
		}

		private static string GetNumericDescription(NumericComparer comparer, bool not, IValueSourceProvider? sourceProvider)
		{
			// The numeric comparer's operator is a DateComparerOperators value, so InvalidDate
			// marks the valid/invalid number wording here.
			if (comparer.Operator == DateComparerOperators.InvalidDate)
			{
				return not ? "must be a valid number" : "must be an invalid number";
			}

			return Prefix(not) + GetNumericPredicate(comparer, sourceProvider);
		}

		private static string GetTextPredicate(TextComparer comparer, IValueSourceProvider? sourceProvider)
		{
			// The target is formatted first, even for operators that ignore it, such as Empty or
			// IsUpperCase.
			var target = FormatTarget(comparer.GetToSignature(sourceProvider));
			switch (comparer.Operator)
			{
				case StringComparerOperators.Equals:
					return AppendTarget("equal", target);
				case StringComparerOperators.Contains:
					return AppendTarget("contain", target);
				case StringComparerOperators.StartsWith:
					return AppendTarget("start with", target);
				case StringComparerOperators.EndsWith:
					return AppendTarget("end with", target);
				// Length operators print the comparer's LenMore or LenLess limit instead of the
				// target, e.g. "be longer than 5".
				case StringComparerOperators.LengthGreaterThan:
					return "be longer than " + comparer.LenMore;
				case StringComparerOperators.LengthLessThan:
					return "be shorter than " + comparer.LenLess;
				case StringComparerOperators.Empty:
					return "be empty";
				case StringComparerOperators.InMessage:
					return "be present in the message";
				case StringComparerOperators.InDataTable:
					return AppendTarget("be in data table", target);
				case StringComparerOperators.IsTitleCase:
					return "be in Title Case";
				case StringComparerOperators.IsUpperCase:
					return "be in UPPER case";
				case StringComparerOperators.IsLowerCase:
					return "be in lower case";
				case StringComparerOperators.InList:
					return AppendTarget("be in allowed values", target);
				// Operators without their own wording fall back to the comparer's
				// GetOperatorDescription.
				default:
					return comparer.GetOperatorDescription();
			}
		}

		private static string GetDatePredicate(DateComparer comparer, IValueSourceProvider? sourceProvider)
		{
			var target = FormatTarget(comparer.GetToSignature(sourceProvider));
			switch (comparer.Operator)
			{
				case DateComparerOperators.Equals:
					return AppendTarget("equal", target);
				case DateComparerOperators.GreaterThan:
					return AppendTarget("be after", target);
				case DateComparerOperators.GreaterThanOrEqualTo:
					return AppendTarget("be on or after", target);
				case DateComparerOperators.LessThan:
					return AppendTarget("be before", target);
				case DateComparerOperators.LessThanOrEqualTo:
					return AppendTarget("be on or before", target);
				case DateComparerOperators.Empty:
					return "be empty";
				case DateComparerOperators.InMessage:
					return "be present in the message";
				case DateComparerOperators.Sequential:
					return AppendTarget("be sequential from", target);
				default:
					return comparer.GetOperatorDescription();
			}
		}

		private static string GetNumericPredicate(NumericComparer comparer, IValueSourceProvider? sourceProvider)
		{
			// Uses the same operator set as dates, worded for numbers; for example, GreaterThan
			// with target "Number: 10" becomes "be greater than 10".
			var target = FormatTarget(comparer.GetToSignature(sourceProvider));
			switch (comparer.Operator)
			{
				case DateComparerOperators.Equals:
					return AppendTarget("equal", target);
				case DateComparerOperators.GreaterThan:
					return AppendTarget("be greater than", target);
				case DateComparerOperators.GreaterThanOrEqualTo:
					return AppendTarget("be greater than or equal to", target);
				case DateComparerOperators.LessThan:
					return AppendTarget("be less than", target);
				case DateComparerOperators.LessThanOrEqualTo:
					return AppendTarget("be less than or equal to", target);
				case DateComparerOperators.Empty:
					return "be empty";
				case DateComparerOperators.InMessage:
					return "be present in the message";
				case DateComparerOperators.Sequential:
					return AppendTarget("be sequential from", target);
				default:
					return comparer.GetOperatorDescription();
			}
		}

		private static string Prefix(bool not)
		{
			return not ? "must not " : "must ";
		}

		private static string AppendTarget(string predicate, string target)
		{
			// A blank target returns the bare predicate, so no trailing space is left.
			if (string.IsNullOrWhiteSpace(target))
			{
				return predicate;
			}

			return predicate + " " + target;
		}

		private static string BuildPatternDescription(bool not, string formatName, string? pattern)
		{
			var builder = new StringBuilder();
			// With Not unset, formatName "regex" and pattern "^\d+$", the result is must match
			// regex "^\d+$"; a blank pattern drops the quoted part.
			builder.Append(not ? "must not match " : "must match ");
			builder.Append(formatName);
			AppendQuoted(builder, pattern ?? "");
			return builder.ToString();
		}

		private static void AppendQuoted(StringBuilder sb, string value, bool leadingSpace = true)
		{
			// Blank values add nothing at all, not even the space or the quotes.
			if (string.IsNullOrWhiteSpace(value))
			{
				return;
			}

			if (leadingSpace)
			{
				sb.Append(" ");
			}

			sb.Append("\"");
			sb.Append(value);
			sb.Append("\"");
		}

		/// <summary>
		/// Strips known prefixes from a target after trimming it: "Text: 'ABC'" becomes "ABC" in
		/// double quotes, "Number: 10" becomes "10", a "Binding:" prefix is removed, and any other
		/// value is returned as it is.
		/// </summary>
		private static string FormatTarget(string target)
		{
			var value = (target ?? string.Empty).Trim();
			const string textPrefix = "Text: '";
			// The length test requires a separate closing quote, so the bare prefix "Text: '" (7
			// characters) does not match, while "Text: ''" (8 characters) becomes two double
			// quotes.
			if (value.StartsWith(textPrefix, StringComparison.Ordinal) && value.EndsWith("'", StringComparison.Ordinal) && value.Length >= textPrefix.Length + 1)
			{
				return "\"" + value.Substring(textPrefix.Length, value.Length - textPrefix.Length - 1) + "\"";
			}

			if (value.StartsWith("Number: ", StringComparison.Ordinal))
			{
				return value.Substring("Number: ".Length);
			}

			if (value.StartsWith("Binding:", StringComparison.Ordinal))
			{
				return value.Substring("Binding:".Length);
			}

			return value;
		}
	}
}
