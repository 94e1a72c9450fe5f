/*
 * Exercises WorkflowConditionSetSemantics on a document built in code. A receiver carries a
 * registry of condition sets, and two filter hosts have WorkflowConditionSetUses entries that link
 * filter groups, by position, to a set id or to null. Each filter array is split into groups at
 * its FilterGroup rows. GetSets and GenerateName only read this state. SynchronizeDocumentEdits
 * compares a before and an after document and either writes a use's change into the registry and
 * the other uses, or registers new groups under ids that the same command id reproduces.
 */
using IntegrationHost.WorkflowDesigner.Core;
using Newtonsoft.Json.Linq;

namespace DravaZo.Tests.WorkflowDocumentation;

public class ConditionSetRuleTests
{
    private const string SetId = "5f0c3d4e-1111-4222-8333-944455556666";
    private const string Str = "DravaZo.MessageFilters.StringMessageFilter, DravaZoWorkflow";
    private const string Group = "DravaZo.MessageFilters.FilterGroup, DravaZoWorkflow";

    /// <summary>
    /// Builds a string filter row with Comparer 0; as the GenerateName test expects, Conjunction 0
    /// joins the row to the one before with "and" and 1 joins it with "or".
    /// </summary>
    private static JObject Row(string path, string value, int conjunction = 0) =>
        new() { ["$type"] = Str, ["Path"] = path, ["Comparer"] = 0, ["Value"] = value, ["Conjunction"] = conjunction };

    // A receiver holding the registry and two filter hosts that both use the set for their first group.
    private static JObject Document() => new()
    {
        ["WorkflowPattern"] = new JArray
        {
            new JObject
            {
                ["Id"] = "00000000-0000-0000-0000-0000000000a1",
                ["WorkflowConditionSets"] = new JObject
                {
                    ["Version"] = 1,
                    ["Sets"] = new JArray { new JObject { ["Id"] = SetId, ["Criteria"] = new JArray(Row("MSH-9", "ADT")) } },
                },
            },
            Host("00000000-0000-0000-0000-0000000000b1", new JArray(Row("MSH-9", "ADT"), new JObject { ["$type"] = Group, ["Conjunction"] = 1 }, Row("PID-8", "F"))),
            Host("00000000-0000-0000-0000-0000000000b2", new JArray(Row("MSH-9", "ADT"))),
        },
    };

    /// <summary>
    /// Every host lists two uses, the set for group 0 and null for group 1, whether or not it has a
    /// second group.
    /// </summary>
    private static JObject Host(string id, JArray filters) => new()
    {
        ["$type"] = "DravaZo.Functions.Settings.Filters.FilterHostSetting, DravaZoWorkflow",
        ["Id"] = id,
        ["Filters"] = filters,
        ["WorkflowConditionSetUses"] = new JArray(new JObject { ["SetId"] = SetId }, JValue.CreateNull()),
    };

    [Fact]
    public void GetSets_gives_one_view_per_group_with_its_set_use_count_and_drift()
    {
        var document = Document();
        var owner = (JObject)document["WorkflowPattern"]![1]!;
        var views = WorkflowConditionSetSemantics.GetSets(document, owner);

        Assert.Equal(2, views.Count);
        // Group 0 starts at row 0 and has one row; it is named from its criteria and counted as
        // used by both hosts.
        Assert.Equal((0, 0, 1, Guid.Parse(SetId), "MSH-9 = ADT", 2, false), (views[0].GroupIndex, views[0].StartIndex, views[0].Count, views[0].SetId, views[0].Name, views[0].UseCount, views[0].HasDrift));
        // Group 1 starts at row 2 because row 1 is the FilterGroup separator, and it links to no
        // set.
        Assert.Equal((1, 2, 1, (Guid?)null), (views[1].GroupIndex, views[1].StartIndex, views[1].Count, views[1].SetId));

        ((JArray)owner["Filters"]!)[0]!["Value"] = "ORU";
        Assert.True(WorkflowConditionSetSemantics.GetSets(document, owner)[0].HasDrift);
    }

    [Fact]
    public void GenerateName_reads_left_to_right_and_shortens_long_names()
    {
        var document = Document();
        // A and B are joined by "or" and put in parentheses, then joined to C by "and".
        Assert.Equal("(A = 1 or B = 2) and C = 3",
            WorkflowConditionSetSemantics.GenerateName(document, new JArray(Row("A", "1"), Row("B", "2", 1), Row("C", "3"))));
        // Forty x's alone push the name past 60 characters, so it is cut short and ends in an
        // ellipsis.
        var name = WorkflowConditionSetSemantics.GenerateName(document, new JArray(Row("PID-5.1", new string('x', 40)), Row("PID-7", "19700101")));
        Assert.EndsWith("…", name);
        Assert.True(name.Length <= 60);
    }

    [Fact]
    public void Editing_one_use_of_a_set_updates_the_set_and_its_other_uses()
    {
        var before = Document();
        var after = (JObject)before.DeepClone();
        after["WorkflowPattern"]![1]!["Filters"]![0]!["Value"] = "ORU";

        // The first use matched its set before the edit, so the new value goes into the registry's
        // criteria and into host b2's first group.
        WorkflowConditionSetSemantics.SynchronizeDocumentEdits(before, after, Guid.NewGuid());

        Assert.Equal("ORU", (string?)after["WorkflowPattern"]![2]!["Filters"]![0]!["Value"]);
        Assert.Equal("ORU", (string?)after["WorkflowPattern"]![0]!["WorkflowConditionSets"]!["Sets"]![0]!["Criteria"]![0]!["Value"]);
    }

    [Fact]
    public void Editing_a_use_that_already_differed_from_its_set_leaves_the_set_and_the_other_uses_alone()
    {
        var before = Document();
        // This use already differs from the set before the edit, so the further edit stays local
        // to host b1.
        before["WorkflowPattern"]![1]!["Filters"]![0]!["Value"] = "ORU";
        var after = (JObject)before.DeepClone();
        after["WorkflowPattern"]![1]!["Filters"]![0]!["Value"] = "ORM";

        WorkflowConditionSetSemantics.SynchronizeDocumentEdits(before, after, Guid.NewGuid());

        Assert.Equal("ADT", (string?)after["WorkflowPattern"]![2]!["Filters"]![0]!["Value"]);
        Assert.Equal("ADT", (string?)after["WorkflowPattern"]![0]!["WorkflowConditionSets"]!["Sets"]![0]!["Criteria"]![0]!["Value"]);
    }

    [Fact]
    public void A_new_group_in_a_registered_owner_gets_its_own_set_with_an_id_from_the_command()
    {
        var before = Document();
        var second = (JObject)before["WorkflowPattern"]![1]!;
        // Links host b1's second group to the same set too.
        second["WorkflowConditionSetUses"]![1] = new JObject { ["SetId"] = SetId };
        var after = (JObject)before.DeepClone();
        var filters = (JArray)after["WorkflowPattern"]![1]!["Filters"]!;
        filters.Insert(0, Row("EVN-1", "A01"));
        // Inserting a row and a separator at the front shifts the old groups 0 and 1 to positions
        // 1 and 2.
        filters.Insert(1, new JObject { ["$type"] = Group });
        var commandId = Guid.NewGuid();
        var replay = (JObject)after.DeepClone();

        WorkflowConditionSetSemantics.SynchronizeDocumentEdits(before, after, commandId);
        // Runs the same edit again on an identical copy with the same command id, to show that the
        // new set id and registry come out the same.
        WorkflowConditionSetSemantics.SynchronizeDocumentEdits(before, replay, commandId);

        var uses = (JArray)after["WorkflowPattern"]![1]!["WorkflowConditionSetUses"]!;
        Assert.Equal(3, uses.Count);
        // The new front group gets a newly registered set, and the old first group keeps its set
        // id at its shifted position.
        Assert.NotEqual(SetId, (string?)uses[0]!["SetId"]);
        Assert.Equal(SetId, (string?)uses[1]!["SetId"]);
        Assert.Equal(2, ((JArray)after["WorkflowPattern"]![0]!["WorkflowConditionSets"]!["Sets"]!).Count);
        Assert.True(JToken.DeepEquals(after, replay));
    }
}
