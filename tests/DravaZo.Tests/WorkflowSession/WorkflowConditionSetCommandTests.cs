/*
 * Tests MutateWorkflowConditionSetV1, which edits the filter list of a host setting and keeps a
 * matching named set under the receiver's WorkflowConditionSets. Each command carries the host
 * JSON the caller last saw, so a copy that no longer matches the document is refused before any
 * change. Adding a group creates a set whose Id equals the command id, and the host then refers to
 * it by that id. Later edits to the group must reach the set. Invalid moves, unsupported criteria
 * and the rename shown are refused.
 */
using IntegrationHost.WorkflowDesigner.Core;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json.Linq;
using static DravaZo.Tests.WorkflowSession.WorkflowSessionTests;

namespace DravaZo.Tests.WorkflowSession;

public class WorkflowConditionSetCommandTests
{
    private static readonly Guid FilterHost = Guid.Parse("6b1f4c1e-0000-4000-8000-0000000000f1");

    /// <summary>
    /// Builds a one-element criteria array for a string filter on PID-8; only ToPath varies, so
    /// tests can tell edits apart by that value.
    /// </summary>
    private static string Criteria(string value) => new JArray(new JObject
    {
        ["$type"] = "DravaZo.MessageFilters.StringMessageFilter, DravaZoWorkflow",
        ["Path"] = "PID-8",
        ["Comparer"] = 0,
        ["Conjunction"] = 0,
        ["Not"] = false,
        ["NotString"] = "is",
        ["FromSetting"] = Receiver.ToString(),
        ["FromType"] = 1,
        ["FromDirection"] = 0,
        ["FromNamespaces"] = new JObject(),
        ["ToSetting"] = Guid.Empty.ToString(),
        ["ToType"] = 7,
        ["ToDirection"] = 2,
        ["ToNamespaces"] = new JObject(),
        ["IncludesRepeatFields"] = true,
        ["IsValid"] = true,
        ["ToPath"] = value,
    }).ToString();

    /// <summary>
    /// Reads the host JSON and version from the session at call time, so a command built here is
    /// never stale; it always targets group index 1 with conjunction 1.
    /// </summary>
    private static WorkflowCommandEnvelope Command(WorkflowDocumentSession session, string action, string? criteria = null, string? name = null) =>
        WorkflowCommandEnvelope.Create(new MutateWorkflowConditionSetV1(FilterHost, Setting(session, FilterHost).ToString(), action,
            GroupIndex: 1, CriteriaJson: criteria, Conjunction: 1, CustomName: name), session.Version);

    [Fact]
    public void A_new_group_becomes_a_named_set_and_its_edits_reach_the_set()
    {
        var session = Load();
        var added = session.Execute(Command(session, "add", Criteria("F"), "Female patients"));
        Assert.True(added.Status == WorkflowOperationStatus.Applied, string.Join("; ", added.Diagnostics.Select(d => d.Code + " " + d.Message)));

        var host = Setting(session, FilterHost);
        // Finds the set whose Id equals the add command's CommandId; Single fails if none or
        // several match.
        JToken Set() => Setting(session, Receiver)["WorkflowConditionSets"]!["Sets"]!.Single(set => set["Id"]!.ToString() == added.ChangeSet.CommandId.ToString());
        // After the add the host holds three filters, and its second WorkflowConditionSetUses
        // entry names the new set.
        Assert.Equal(3, ((JArray)host["Filters"]!).Count);
        Assert.Equal("Female patients", Set()["CustomName"]!.ToString());
        Assert.Equal(Set()["Id"]!.ToString(), host["WorkflowConditionSetUses"]![1]!["SetId"]!.ToString());

        Assert.Equal(WorkflowOperationStatus.Applied, session.Execute(Command(session, "edit", Criteria("M"))).Status);
        Assert.Equal("M", Set()["Criteria"]![0]!["ToPath"]!.ToString());

        // Two undos reverse the edit and the add, restoring the loaded document.
        session.Undo();
        session.Undo();
        Assert.True(JToken.DeepEquals(Load().GetSnapshot().GetDocumentClone(), session.GetSnapshot().GetDocumentClone()));
    }

    [Fact]
    public void A_criterion_move_that_leaves_a_group_separator_first_is_refused()
    {
        var session = Load();
        // Moving criterion 0 to gap 4 of this host's list would leave a group separator first, so
        // the move is refused.
        var labFilterHost = Guid.Parse("6b1f4c1e-0000-4000-8000-0000000000f2");
        var move = WorkflowCommandEnvelope.Create(new MutateWorkflowConditionSetV1(labFilterHost, Setting(session, labFilterHost).ToString(),
            "moveCriterion", CriterionIndex: 0, TargetGapIndex: 4), 0);

        Assert.Equal(WorkflowOperationStatus.Rejected, session.Execute(move).Status);
    }

    [Fact]
    public void A_stale_owner_or_an_unsupported_criterion_is_refused()
    {
        var session = Load();
        // An empty Filters list does not match the host in the document, so preview returns
        // conditionSet.owner.stale as its only diagnostic.
        var stale = WorkflowCommandEnvelope.Create(new MutateWorkflowConditionSetV1(FilterHost, "{\"Filters\":[]}", "add", CriteriaJson: Criteria("F")), 0);
        var group = WorkflowCommandEnvelope.Create(new MutateWorkflowConditionSetV1(FilterHost, Setting(session, FilterHost).ToString(), "add",
            CriteriaJson: "[{\"$type\":\"DravaZo.MessageFilters.FilterGroup, DravaZoWorkflow\"}]"), 0);

        Assert.Equal("conditionSet.owner.stale", session.Preview(stale).Diagnostics.Single().Code);
        Assert.Equal(WorkflowCommandPreviewStatus.Rejected, session.Preview(group).Status);
        // A rename on group index 1 with the name x is also rejected.
        Assert.Equal(WorkflowOperationStatus.Rejected, session.Execute(Command(session, "rename", name: "x")).Status);
    }
}
