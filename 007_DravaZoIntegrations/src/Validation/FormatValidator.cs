/*
 * Checks every runtime value of a field against one chosen format (HL7 date/time, exact date
 * pattern, integer, decimal, email, GUID or regex) and marks each failing value red, using the
 * wording from ExpectationText. The same settings also produce a signature string and a
 * pipe-separated serialized form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DravaZo.Integrations.Condition;

namespace DravaZo.Integrations.Validation
{
    public class FormatValidator : Validator
    {
		public override ValidationTypes Type => ValidationTypes.Format;

		[System.ComponentModel.DefaultValue(FormatValidationTypes.Hl7DateTime)]
		public FormatValidationTypes FormatType { get; set; }

		[System.ComponentModel.DefaultValue("")]
		public string? Pattern { get; set; } = "";

		public override List<ValidatorResult> Evaluate(IStructureField field, IValueSourceProvider? sourceProvider)
		{
			var ret = new List<ValidatorResult>();
			// A field with no runtime values yields no results.
			if (field.RuntimeValues == null)
			{
				return ret;
			}

			foreach (var tuple in field.RuntimeValues)
			{
				// MatchesFormat is false for blank values, and its result is passed with Not
				// through ConditionHelpers.Invert; only a false outcome adds a result for that
				// value's Item2.
				bool valid = ConditionHelpers.Invert(MatchesFormat(tuple.Item1), Not);
				if (valid == false)
				{
					ret.Add(new ValidatorResult(HightlightColors.Red, GetDescription(sourceProvider), tuple.Item2));
				}
			}

			return ret;
		}

		/// <summary>
		/// Appends "F", the group, Not as "True"/"False", the numeric format code and the pattern,
		/// separated by dashes, so a change to any of these settings changes the signature.
		/// </summary>
		public override string GetSignature(IValueSourceProvider? sourceProvider)
		{
			var sb = new StringBuilder();
			sb.Append("F");
			sb.Append(this.InterfaceConditionGroup);
			sb.Append(this.Not);
			sb.Append("-");
			sb.Append((int)this.FormatType);
			sb.Append("-");
			sb.Append(this.Pattern ?? "");
			return sb.ToString();
		}

		/// <summary>
		/// Writes the enum name rather than its number; for example, Not unset, Email and an empty
		/// pattern give "is|Email|".
		/// </summary>
		public override string SerializeToString()
		{
			//is|formattype|pattern
			return $"{(Not ? "not" : "is")}|{FormatType}|{Pattern}";
		}

		public override string GetDescription(IValueSourceProvider? sourceProvider)
		{
			return ExpectationText.GetFormatDescription(this);
		}

		public override void UpdateBindingPaths(Binding binding, string? oldPath)
		{
		}

		private bool MatchesFormat(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return false;
			}

			switch (FormatType)
			{
				case FormatValidationTypes.Hl7DateTime:
					// An HL7 value is accepted when HL7Helpers.GetDateFromHL7Date returns anything
					// other than DateTime.MinValue.
					return HL7Helpers.GetDateFromHL7Date(value) != DateTime.MinValue;
				case FormatValidationTypes.DateFormat:
					if (string.IsNullOrWhiteSpace(Pattern))
					{
						return false;
					}
					// This is an exact parse under the invariant culture, so the value must follow
					// Pattern character for character.
					return DateTime.TryParseExact(value, Pattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
				case FormatValidationTypes.Integer:
					// Invariant culture is tried first and then the current culture, so a value
					// written in either culture's format is accepted.
					return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ||
						   long.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out _);
				case FormatValidationTypes.Decimal:
					return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _) ||
						   decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out _);
				case FormatValidationTypes.Email:
					return EmailAddressValidator.IsValid(value);
				case FormatValidationTypes.Guid:
					return Guid.TryParse(value, out _);
				case FormatValidationTypes.Regex:
					if (string.IsNullOrWhiteSpace(Pattern))
					{
						return false;
					}
					return Regex.IsMatch(value, Pattern);
				default:
					return false;
			}
		}
	}
}
