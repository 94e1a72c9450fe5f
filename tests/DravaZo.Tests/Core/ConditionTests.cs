/*
 * Tests condition evaluation: condition sets over a loaded HL7 ORU message, left-to-right joining
 * with groups, handling of missing values, and the text, date and numeric operators called
 * directly. Other tests check comparer descriptions, parsing operators from text, and a JSON round
 * trip of condition sets, including an older layout. Values supplies a fixed list of values for
 * any binding.
 */
using DravaZo.BaseTypes;
using DravaZo.Integrations.Condition;
using DravaZo.Integrations.MessageTypeOptions;
using DravaZo.MessageParsers;
using MessageEditor;
using Newtonsoft.Json;

namespace DravaZo.Tests.Core;

public class ConditionTests
{
    /// <summary>
    /// Builds a condition whose value is read through a binding on path, which is passed as both
    /// arguments of BindingValuePart; the conjunction defaults to And and Not to false.
    /// </summary>
    private static Condition When(string path, Comparer comparer, Conjunctions conjunction = Conjunctions.And, bool not = false) =>
        new Condition(new BindingValuePart(path, path)) { Comparer = comparer, Conjunction = conjunction, Not = not };

    [Fact]
    public async Task Condition_sets_evaluate_text_numeric_date_and_list_comparers_on_message_values()
    {
        var controller = new InterfaceController { Hightlighter = new MessageHighlighter() };
        // Loads the controller's structure from the Oru sample, so the binding paths below read
        // that message's values.
        controller.Load(await controller.GetInterfaceStructureFromMessage(Hl7MessageTests.Oru, MessageTypes.HL7V2, new HL7MessageTypeOptions(), new HL7DescriptionManager(), null));
        var set = new ConditionSet("Adult male with a high result", "", new List<Condition>
        {
            When("PatientIdentification/AdministrativeSex", new TextComparer(StringComparerOperators.Equals, new StringValuePart("m"))),
            When("Observation/ObservationValue", new NumericComparer(DateComparerOperators.GreaterThan, new NumericValuePart(7))),
            When("PatientIdentification/Date", new DateComparer(DateComparerOperators.LessThan, new StringValuePart("2000-01-01"))),
            When("Observation/ObservationIdentifier", new TextComparer(StringComparerOperators.InList, new StringValuePart("HB,WBC"))),
        });

        // All four conditions hold when the observation threshold is 7.
        Assert.True(set.Evaluate(controller));
        // Raising the threshold to 8 makes the set fail, so the observation value is expected to
        // be above 7 but not above 8.
        set.Conditions[1].Comparer = new NumericComparer(DateComparerOperators.GreaterThan, new NumericValuePart(8));
        Assert.False(set.Evaluate(controller));
        // With no controller to supply values, the set is expected to evaluate false.
        Assert.False(set.Evaluate());
    }

    [Fact]
    public void Groups_join_their_conditions_left_to_right()
    {
        // Both conditions compare the constant "a", so they need no message: yes holds and no does
        // not.
        var yes = new Condition(new StringValuePart("a")) { Comparer = new TextComparer(StringComparerOperators.Equals, new StringValuePart("a")) };
        var no = new Condition(new StringValuePart("a")) { Comparer = new TextComparer(StringComparerOperators.Equals, new StringValuePart("b")) };
        // Copies a condition with Or as its conjunction.
        Condition Or(Condition condition) => new Condition(condition.From) { Comparer = condition.Comparer, Conjunction = Conjunctions.Or };

        // "no Or yes" gives true, and the group joins that with And to yes, giving true; the next
        // line ends with no instead and gives false.
        Assert.True(Condition.Evaluate(new List<Condition> { no, Or(yes), new ConditionGroup(Conjunctions.And), yes }));
        Assert.False(Condition.Evaluate(new List<Condition> { no, Or(yes), new ConditionGroup(Conjunctions.And), no }));
        // A group with Or lets the later yes outweigh the false no.
        Assert.True(Condition.Evaluate(new List<Condition> { no, new ConditionGroup(Conjunctions.Or), yes }));
        // A group on its own, or an empty list, evaluates false.
        Assert.False(Condition.Evaluate(new List<Condition> { new ConditionGroup(Conjunctions.Or) }));
        Assert.False(Condition.Evaluate(new List<Condition>()));
    }

    [Fact]
    public void A_missing_value_only_satisfies_not_in_message()
    {
        // The arguments are value, comparison value, Not and operator. A null value satisfies
        // InMessage only with Not set, and Not does not turn a failed Equals into true.
        Assert.True(Condition.EvaluateStringCondition(null, null, true, StringComparerOperators.InMessage));
        Assert.False(Condition.EvaluateStringCondition(null, "x", true, StringComparerOperators.Equals));
        // An empty string counts as present for InMessage.
        Assert.True(Condition.EvaluateStringCondition("", null, false, StringComparerOperators.InMessage));
        // A null date fails Empty even with Not set.
        Assert.False(Condition.EvaluateDateCondition(null, "", true, DateComparerOperators.Empty));
    }

    [Fact]
    public void Text_operators_follow_their_rules()
    {
        // Equals ignores case by default; setting the optional last argument to true makes the
        // same pair unequal.
        Assert.True(Condition.EvaluateStringCondition("SMITH", "smith", false, StringComparerOperators.Equals));
        Assert.False(Condition.EvaluateStringCondition("SMITH", "smith", false, StringComparerOperators.Equals, true));
        Assert.True(Condition.EvaluateStringCondition("John Smith", null, false, StringComparerOperators.IsTitleCase));
        Assert.False(Condition.EvaluateStringCondition("John smith", null, false, StringComparerOperators.IsTitleCase));
        // Digits do not break upper case.
        Assert.True(Condition.EvaluateStringCondition("ABC1", null, false, StringComparerOperators.IsUpperCase));
        Assert.False(Condition.EvaluateStringCondition("abC", null, false, StringComparerOperators.IsLowerCase));
        // Blank text fails the upper case check.
        Assert.False(Condition.EvaluateStringCondition(" ", null, false, StringComparerOperators.IsUpperCase));
        // The list is split on commas without trimming, so " b" does not match "b".
        Assert.True(Condition.EvaluateStringCondition("b", "a,b", false, StringComparerOperators.InList));
        Assert.False(Condition.EvaluateStringCondition("b", "a, b", false, StringComparerOperators.InList));
        // A length of 4 is greater than 3; a length that is not a number gives false.
        Assert.True(Condition.EvaluateStringCondition("abcd", "3", false, StringComparerOperators.LengthGreaterThan));
        Assert.False(Condition.EvaluateStringCondition("abcd", "three", false, StringComparerOperators.LengthGreaterThan));
    }

    [Fact]
    public void Dates_are_read_as_hl7_or_general_dates_and_unreadable_ones_never_match()
    {
        // An HL7 date and a general date text are equal to the minute.
        Assert.True(Condition.EvaluateDateCondition("20240115103000", "2024-01-15 10:30", false, DateComparerOperators.Equals));
        // "202401151030+1100" reads as a date after 2024-01-01.
        Assert.True(Condition.EvaluateDateCondition("202401151030+1100", "20240101", false, DateComparerOperators.GreaterThan));
        // An unreadable date never matches, even with Not set; InvalidDate accepts it, and with
        // Not set a valid date passes InvalidDate.
        Assert.False(Condition.EvaluateDateCondition("2024-13-45", "20240101", true, DateComparerOperators.Equals));
        Assert.True(Condition.EvaluateDateCondition("2024-13-45", "", false, DateComparerOperators.InvalidDate));
        Assert.True(Condition.EvaluateDateCondition("20240115", "", true, DateComparerOperators.InvalidDate));
    }

    [Fact]
    public void Numbers_compare_as_decimals_and_sequential_checks_the_whole_run()
    {
        var from = new List<IValuePart> { new BindingValuePart("SetID", "SetID") };
        // Values returns 1, 2 and 3 for any binding, whatever its path.
        var provider = new Values("1", "2", "3");

        // Sequential from 1 matches the run 1, 2, 3; from 2, the same run does not fit.
        Assert.True(new Condition(from) { Comparer = new NumericComparer(DateComparerOperators.Sequential, new NumericValuePart(1)) }.Evaluate(provider));
        Assert.False(new Condition(from) { Comparer = new NumericComparer(DateComparerOperators.Sequential, new NumericValuePart(2)) }.Evaluate(provider));
        // Compared as decimals, 10.50 equals 10.5; unreadable numbers fail even with Not set, yet
        // satisfy InvalidDate.
        Assert.True(Condition.EvaluateNumericCondition("10.50", "10.5", false, DateComparerOperators.Equals));
        Assert.False(Condition.EvaluateNumericCondition("ten", "1", true, DateComparerOperators.GreaterThan));
        Assert.True(Condition.EvaluateNumericCondition("ten", "", false, DateComparerOperators.InvalidDate));
    }

    [Fact]
    public void Comparers_describe_themselves_and_operators_are_found_by_description()
    {
        // Comparer descriptions are checked by prefix and operator descriptions exactly. Parsing
        // goes from a description or a symbol back to the operator, and unknown text throws
        // Exception.
        Assert.StartsWith("in list (csv)", new TextComparer(StringComparerOperators.InList, new StringValuePart("a,b")).GetDescription(null));
        Assert.Equal("sequential from", new DateComparer(DateComparerOperators.Sequential).GetOperatorDescription());
        Assert.Equal(StringComparerOperators.IsUpperCase, Condition.ConvertStringToStringComparers("in UPPER case"));
        Assert.Equal(DateComparerOperators.GreaterThanOrEqualTo, Condition.ConvertStringToDateComparers(">="));
        Assert.Throws<Exception>(() => Condition.ConvertStringToDateComparers("after"));
    }

    [Fact]
    public void Condition_sets_are_saved_and_read_with_their_groups_and_comparers()
    {
        // Saves a negated date condition, an Or group and a sequential numeric condition.
        var sets = new List<ConditionSet> { new ConditionSet("Set", "", new List<Condition>
        {
            When("A", new DateComparer(DateComparerOperators.LessThan, new StringValuePart("20240101")), not: true),
            new ConditionGroup(Conjunctions.Or),
            When("B", new NumericComparer(DateComparerOperators.Sequential, new NumericValuePart(1))),
        }) };
        var converter = new ConditionSetListConverter();

        // The same converter is used to write and to read.
        var copy = JsonConvert.DeserializeObject<List<ConditionSet>>(JsonConvert.SerializeObject(sets, converter), converter);
        // The older JSON keys the comparer by its type name and gives no operator; it reads back
        // as a DateComparer with Equals.
        var legacy = JsonConvert.DeserializeObject<List<ConditionSet>>("[{\"Name\":\"Old\",\"Conditions\":[{\"From\":[],\"Comparer\":{\"DateComparer\":{}}}]}]", converter);

        // The set's Id, the Not flag, the group's conjunction, and each comparer's type and
        // operator survive the round trip.
        Assert.Equal(sets[0].Id, copy[0].Id);
        Assert.True(copy[0].Conditions[0].Not);
        Assert.Equal(DateComparerOperators.LessThan, Assert.IsType<DateComparer>(copy[0].Conditions[0].Comparer).Operator);
        Assert.Equal(Conjunctions.Or, Assert.IsType<ConditionGroup>(copy[0].Conditions[1]).Conjunction);
        Assert.Equal(DateComparerOperators.Sequential, Assert.IsType<NumericComparer>(copy[0].Conditions[2].Comparer).Operator);
        Assert.Equal(DateComparerOperators.Equals, Assert.IsType<DateComparer>(legacy[0].Conditions[0].Comparer).Operator);
    }

    /// <summary>
    /// Ignores the binding part: GetBindingValue gives the first value, or null when there are
    /// none.
    /// </summary>
    private sealed class Values : IValueSourceProvider
    {
        private readonly List<string> values;

        public Values(params string[] values) => this.values = values.ToList();

        public string GetBindingValue(IBindingValuePart part) => values.FirstOrDefault();

        public IReadOnlyList<string> GetBindingValues(IBindingValuePart part) => values;
    }
}
