/*
 * Checks that each runtime value of a field is in, or with Not is not in, a list of allowed
 * values. The list comes from comma-separated text, a lookup table or a data table. CSV text is
 * split here, while lookup and data table values are read from ResolvedValues, which nothing in
 * this class fills, so they have to be set before Evaluate. The signature, the description and the
 * serialized text each include only the setting that matches Source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DravaZo.Integrations.Condition;
using Newtonsoft.Json;

namespace DravaZo.Integrations.Validation
{
    public class ListValidator : Validator
    {
		public override ValidationTypes Type => ValidationTypes.List;

		[System.ComponentModel.DefaultValue(ListComparers.InList)]
		public ListComparers Comparer { get; set; } = ListComparers.InList;

		[JsonIgnore]
		public IListValuePart? To { get; set; }
		[System.ComponentModel.DefaultValue(ListValueSources.Csv)]
		public ListValueSources Source { get; set; }
		[System.ComponentModel.DefaultValue("")]
		public string? CsvValues { get; set; } = "";
		[System.ComponentModel.DefaultValue("")]
		public string? LookupTableName { get; set; } = "";
		[System.ComponentModel.DefaultValue("")]
		public string? DataTablePath { get; set; } = "";
		[System.ComponentModel.DefaultValue("")]
		public string? DataTableField { get; set; } = "";

		/// <summary>
		/// This list is excluded from JSON; it holds the values for the lookup table and data table
		/// sources.
		/// </summary>
		[JsonIgnore]
		public List<string> ResolvedValues { get; set; } = new List<string>();

		public override IValidator Clone()
		{
			var ret = (ListValidator)base.Clone();
			ret.Source = Source;
			ret.CsvValues = CsvValues;
			ret.LookupTableName = LookupTableName;
			ret.DataTablePath = DataTablePath;
			ret.DataTableField = DataTableField;
			// The list is copied, so a clone and its source never share one ResolvedValues
			// instance.
			ret.ResolvedValues = new List<string>(ResolvedValues ?? new List<string>());
			return ret;
		}

		/// <summary>
		/// Source is appended by its enum name, then the name, the path|field pair or the CSV text
		/// for that source.
		/// </summary>
		public override string GetSignature(IValueSourceProvider? sourceProvider)
		{
			var sb = new StringBuilder();
			sb.Append("L");
			sb.Append(this.InterfaceConditionGroup);
			sb.Append(this.Not);
			sb.Append("-");
			sb.Append(Source);
			sb.Append("-");
			switch (Source)
			{
				case ListValueSources.LookupTable:
					sb.Append(LookupTableName ?? "");
					break;
				case ListValueSources.DataTable:
					sb.Append(DataTablePath ?? "");
					sb.Append("|");
					sb.Append(DataTableField ?? "");
					break;
				default:
					sb.Append(CsvValues ?? "");
					break;
			}

			return sb.ToString();
		}

		public override string GetDescription(IValueSourceProvider? sourceProvider)
		{
			return ExpectationText.GetListDescription(this);
		}

		public override string SerializeToString()
		{
			//not|lookup|name
			//not|datatable|path|column
			//not|csv|a,b,c
			switch (Source)
			{
				case ListValueSources.LookupTable:
					return $"{(Not ? "not" : "is")}|lookup|{LookupTableName}";
				case ListValueSources.DataTable:
					return $"{(Not ? "not" : "is")}|datatable|{DataTablePath}|{DataTableField}";
				default:
					return $"{(Not ? "not" : "is")}|csv|{CsvValues}";
			}
		}

		public override List<ValidatorResult> Evaluate(IStructureField field, IValueSourceProvider? sourceProvider)
		{
			var ret = new List<ValidatorResult>();
			var comparisonValues = GetComparisonValues();
			// When there are no comparison values nothing is flagged; for CSV this never happens,
			// because splitting even an empty string yields one empty entry.
			if (field.RuntimeValues == null || comparisonValues.Count == 0)
			{
				return ret;
			}

			foreach (var tuple in field.RuntimeValues)
			{
				bool matched = false;
				// A null value leaves matched false, so it is flagged whether or not Not is set.
				if (tuple.Item1 != null)
				{
					// Matching ignores case under the invariant culture, so "ABC" matches an
					// allowed "abc".
					bool contains = comparisonValues.Any(value => string.Equals(value, tuple.Item1, StringComparison.InvariantCultureIgnoreCase));
					matched = Not ? contains == false : contains;
				}

				if (matched == false)
				{
					ret.Add(new ValidatorResult(HightlightColors.Red, GetDescription(sourceProvider), tuple.Item2));
				}
			}

			return ret;
		}

		public override void UpdateBindingPaths(Binding binding, string? oldPath)
		{
		}

		private List<string> GetComparisonValues()
		{
			switch (Source)
			{
				case ListValueSources.LookupTable:
				case ListValueSources.DataTable:
					return ResolvedValues ?? new List<string>();
				default:
					// Entries are not trimmed: "a, b" gives "a" and " b", so a value of "b" does
					// not match.
					return (CsvValues ?? "").Split(',').ToList();
			}
		}
	}
}
