/*
 * Tests the field validators against one field, "ZZZ-1", that holds one runtime value per repeat.
 * Check runs a validator, keeps the paths of the values that failed and appends them to the
 * validator's expectation text, so a single string checks both the wording of the rule and which
 * values broke it. Further tests cover the format types, inversion through Not, a regex built from
 * a detected date layout, and JSON round trips of validators saved with their field.
 */
using DravaZo.BaseTypes;
using DravaZo.Integrations.Condition;
using DravaZo.Integrations.Validation;
using DravaZo.MessageParsers;
using Newtonsoft.Json;

namespace DravaZo.Tests.Core;

public class ValidatorTests
{
    /// <summary>
    /// Each value gets a 1-based repeat path, so the second value is "ZZZ[2]-1"; failure lists name
    /// values by these paths.
    /// </summary>
    private static StructureField FieldWith(params string[] values)
    {
        var field = new StructureField("Field", "", "", "Segment/Field", MessageTypes.HL7V2, "ZZZ-1");
        for (var i = 0; i < values.Length; i++)
        {
            field.RuntimeValueAdd(values[i], $"ZZZ[{i + 1}]-1");
        }
        return field;
    }

    /// <summary>
    /// The expectation text, then the paths of the values that failed, e.g. "must be present | ZZZ[2]-1".
    /// </summary>
    private static string Check(IValidator validator, params string[] values)
    {
        // Only failed results are kept; when every value passes, the string ends in " | ".
        var failed = validator.Evaluate(FieldWith(values), null).Where(result => result.FailedValidation).Select(result => result.MessageTypePath);
        return ExpectationText.GetDescription(validator, null) + " | " + string.Join(",", failed);
    }

    [Fact]
    public void Each_validator_flags_the_values_that_miss_its_expectation_and_says_what_it_expects()
    {
        // An empty string counts as absent, so only the second value fails.
        Assert.Equal("must be present | ZZZ[2]-1", Check(new RequiredValidator(), "a", ""));
        // "f" passes and "M" fails, so this equality check ignores case.
        Assert.Equal("must equal \"F\" | ZZZ[1]-1", Check(new ValueValidator { Comparer = new TextComparer(StringComparerOperators.Equals, new StringValuePart("F")) }, "M", "f"));
        // Not inverts the InvalidDate comparer, while the text states the positive rule; month 13
        // makes "20241301" the one failure.
        Assert.Equal("must be a valid date | ZZZ[2]-1", Check(new ValueValidator { Not = true, Comparer = new DateComparer(DateComparerOperators.InvalidDate) }, "20240101", "20241301"));
        // "10" is not less than 10 and fails, while the decimal "9.5" passes.
        Assert.Equal("must be less than 10 | ZZZ[2]-1", Check(new ValueValidator { Comparer = new NumericComparer(DateComparerOperators.LessThan, new NumericValuePart(10)) }, "9.5", "10"));
        // The separators in "2024-01-15" make it fail the HL7 date/time form.
        Assert.Equal("must be an HL7 date/time | ZZZ[2]-1", Check(new FormatValidator { FormatType = FormatValidationTypes.Hl7DateTime }, "202401151030", "2024-01-15"));
        // "m" passes against "M", so list matching ignores case; "U" is not listed and fails.
        Assert.Equal("must be in allowed values \"M,F\" | ZZZ[2]-1", Check(new ListValidator { CsvValues = "M,F" }, "m", "U"));
        // ResolvedValues supplies the table's values directly. Under Not, "x" matches "X" and
        // fails, while "Y" is not in the list and passes.
        Assert.Equal("must not be in data table \"Codes\" field \"Value\" | ZZZ[1]-1", Check(new ListValidator { Not = true, Source = ListValueSources.DataTable, DataTablePath = "Codes", DataTableField = "Value", ResolvedValues = { "X" } }, "x", "Y"));
        // This validator fails no value; its text is the highlight colour plus its own text.
        Assert.Equal("Orange highlight: check | ", Check(new SetStateValidator { Text = "check" }, "a"));
    }

    [Fact]
    public void A_detected_date_layout_flags_dates_written_another_way()
    {
        // GetDateFormat turns the sample date "2024-01-15" into the anchored pattern
        // ^\d{4}-\d{2}-\d{2}$ shown in the expected text.
        var validator = new FormatValidator { FormatType = FormatValidationTypes.Regex, Pattern = Helpers.GetDateFormat("2024-01-15") };

        // The compact date and the date with a time both miss the anchored pattern; only the first
        // value passes.
        Assert.Equal("must match regex \"^\\d{4}-\\d{2}-\\d{2}$\" | ZZZ[2]-1,ZZZ[3]-1", Check(validator, "1999-12-31", "19991231", "1999-12-31T10:00"));
    }

    [Fact]
    public void Format_checks_follow_their_type()
    {
        // An ending of " | " means no value failed; an ending of "-1" means at least one failed
        // path was listed.
        Assert.EndsWith(" | ", Check(new FormatValidator { FormatType = FormatValidationTypes.DateFormat, Pattern = "dd/MM/yyyy" }, "31/12/1999"));
        // With an empty pattern, the same date fails.
        Assert.EndsWith("-1", Check(new FormatValidator { FormatType = FormatValidationTypes.DateFormat, Pattern = "" }, "31/12/1999"));
        Assert.EndsWith("-1", Check(new FormatValidator { FormatType = FormatValidationTypes.Integer }, "1.5"));
        Assert.EndsWith("-1", Check(new FormatValidator { FormatType = FormatValidationTypes.Email }, "jim@"));
        // An empty value is not a GUID, so under Not it passes.
        Assert.EndsWith(" | ", Check(new FormatValidator { FormatType = FormatValidationTypes.Guid, Not = true }, ""));
        // An inverted required check accepts an empty value, and its text reads as optional.
        Assert.EndsWith(" | ", Check(new RequiredValidator { Not = true }, ""));
        Assert.Equal("optional (no expectation)", ExpectationText.GetDescription(new RequiredValidator { Not = true }, null));
    }

    [Fact]
    public void Validators_are_saved_with_their_field_and_read_back()
    {
        var field = FieldWith("1");
        field.Validators = new List<IValidator>
        {
            new RequiredValidator(),
            new ValueValidator { Comparer = new DateComparer(DateComparerOperators.Sequential, new NumericValuePart(1)) },
            new FormatValidator { FormatType = FormatValidationTypes.Regex, Pattern = "^\\d$" },
            new ListValidator { CsvValues = "1,2" },
        };

        // Validators is a list of an interface type, so the serialized field must carry enough to
        // rebuild each concrete validator.
        var copy = JsonConvert.DeserializeObject<StructureField>(JsonConvert.SerializeObject(field));

        // The order and concrete types of the validators survive the round trip.
        Assert.Equal(new[] { typeof(RequiredValidator), typeof(ValueValidator), typeof(FormatValidator), typeof(ListValidator) }, copy.Validators.Select(validator => validator.GetType()));
        // The comparer and its numeric value come back intact, so the text reads "sequential from
        // 1".
        Assert.Equal("must be sequential from 1", copy.Validators[1].GetDescription(null));
        Assert.Equal("^\\d$", ((FormatValidator)copy.Validators[2]).Pattern);
        // A field read from JSON with only a "Paths" map keyed "HL7v2" returns that path for
        // MessageTypes.HL7V2.
        Assert.Equal("ZZZ-1", JsonConvert.DeserializeObject<StructureField>("{\"Paths\":{\"HL7v2\":\"ZZZ-1\"}}").MessageTypePath(MessageTypes.HL7V2));
    }
}
