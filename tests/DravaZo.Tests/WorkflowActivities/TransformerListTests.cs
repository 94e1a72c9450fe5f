/*
 * Tests list mutations on an activity's transformer, filter and variable hosts. Each command names
 * the activity and the id to use for a host that does not exist yet. It also carries the rows the
 * caller expects the host to hold now, as JSON, and a mutation object with a kind and row or gap
 * indexes. The constants build typed rows. The add tests check that the activity links to the new
 * host and that its first row has the expected type. The later tests run a session through adds,
 * edits, moves and deletes and the rules that reject them.
 */
using IntegrationHost.WorkflowDesigner.Core;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json.Linq;
using static DravaZo.Tests.WorkflowActivities.ActivityWorkflow;

namespace DravaZo.Tests.WorkflowActivities;

/// <summary>
/// Transformer and filter list edits on the MLLP sender, whose private hosts do not exist
/// yet: the first add creates them, Undo removes them again.
/// </summary>
public class TransformerListTests
{
    /// <summary>
    /// Suffix appended to every $type name below, so each type name carries an assembly part after
    /// the comma.
    /// </summary>
    private const string Workflow = ", DravaZoWorkflow";
    /// <summary>
    /// Source fields pointing at the MLLP receiver; the doubled braces put an empty FromNamespaces
    /// object into the interpolated string.
    /// </summary>
    private static readonly string ReceivedHl7Source =
        $"\"FromSetting\":\"{Receiver}\",\"FromDirection\":0,\"FromType\":1,\"FromNamespaces\":{{}}";
    /// <summary>
    /// Source fields used in these tests by rows whose FromPath holds literal text rather than a
    /// message path.
    /// </summary>
    private const string TextSource = "\"FromSetting\":\"00000000-0000-0000-0000-000000000000\",\"FromDirection\":2,\"FromType\":7,\"FromNamespaces\":{}";

    /// <summary>
    /// Builds a Set Variable row that reads MSH-10 into the named variable. Only the name varies,
    /// which the uniqueness tests rely on.
    /// </summary>
    private static string Variable(string name) =>
        $"{{\"$type\":\"DravaZo.Functions.Settings.CreateVariableTransformerAction{Workflow}\",\"VariableName\":\"{name}\",\"SampleVariableValue\":\"\",\"SampleValueIsDefaultValue\":false,\"FromPath\":\"MSH-10\",{ReceivedHl7Source}}}";

    private const string Comment = "{\"$type\":\"DravaZo.Functions.Settings.CommentTransformerAction" + Workflow + "\",\"Comment\":\"checked\"}";

    /// <summary>
    /// String condition whose Path reads the Ward variable and whose ToPath is ICU; later tests
    /// vary its FromFormatting, ToPath and IncludesRepeatFields.
    /// </summary>
    private const string StringCondition =
        "{\"$type\":\"DravaZo.MessageFilters.StringMessageFilter" + Workflow + "\",\"Path\":\"${Ward}\",\"Comparer\":0,\"Conjunction\":0,\"Not\":false,\"NotString\":\"is\"," +
        TextSource + ",\"ToPath\":\"ICU\",\"ToSetting\":\"00000000-0000-0000-0000-000000000000\",\"ToType\":7,\"ToDirection\":2,\"ToNamespaces\":{},\"IncludesRepeatFields\":true,\"IsValid\":true}";

    /// <summary>
    /// Filter group row with Conjunction 1; the editGroup tests change this value and IsValid.
    /// </summary>
    private const string Group = "{\"$type\":\"DravaZo.MessageFilters.FilterGroup" + Workflow + "\",\"Conjunction\":1,\"IsValid\":true}";

    /// <summary>
    /// Follows the activity's link property, Transformers by default, to the host setting's id and
    /// returns that host's Transformers array. Passing Filters returns the filter host's
    /// pre-transformers instead.
    /// </summary>
    private static JArray Actions(JObject document, Guid activity, string link = "Transformers") =>
        (JArray)Setting(document, Guid.Parse((string)Setting(document, activity)[link]!))["Transformers"]!;

    /// <summary>
    /// Shared check for the add tests. On a fresh session the first add makes the MLLP sender's
    /// Transformers link point at NewHost and puts the row at index 0. ExecuteThenUndo then
    /// requires Undo to remove the host again.
    /// </summary>
    private static void AddsFirstAction(Func<long, WorkflowCommandEnvelope> command, string expectedType)
    {
        ExecuteThenUndo(Load(), command, document =>
        {
            Assert.Equal(NewHost.ToString(), (string?)Setting(document, MllpSender)["Transformers"]);
            Assert.StartsWith(expectedType, (string?)Actions(document, MllpSender)[0]["$type"]);
        });
    }

    [Fact]
    public void Mapping_add_creates_the_private_transformer_host()
    {
        // Mapping from the received MSH-3 to MSH-5 on the MLLP sender.
        var mapping = $"{{\"$type\":\"DravaZo.Functions.Settings.CreateMappingTransformerAction{Workflow}\",\"FromPath\":\"MSH-3\",{ReceivedHl7Source}," +
            $"\"ToPath\":\"MSH-5\",\"ToSetting\":\"{MllpSender}\",\"ToDirection\":1,\"ToType\":1,\"ToNamespaces\":{{}}}}";
        // The expected rows are [] because the host does not exist yet; gap 0 is the only gap in
        // an empty list.
        AddsFirstAction(version => WorkflowCommandEnvelope.Create(new MutateActivityMappingV1(MllpSender, NewHost, "[]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"mapping\":{mapping}}}"), version),
            "DravaZo.Functions.Settings.CreateMappingTransformerAction");
    }

    [Fact]
    public void Set_variable_add()
    {
        AddsFirstAction(version => WorkflowCommandEnvelope.Create(new MutateActivityVariableV1(MllpSender, NewHost, "[]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"variable\":{Variable("MessageId")}}}"), version),
            "DravaZo.Functions.Settings.CreateVariableTransformerAction");
    }

    [Fact]
    public void Append_line_add()
    {
        var line = $"{{\"$type\":\"DravaZo.Functions.Settings.AppendLineTransformerAction{Workflow}\",\"FromPath\":\"NTE|1||checked\",{TextSource},\"ToSetting\":\"{MllpSender}\",\"ToDirection\":1}}";
        AddsFirstAction(version => WorkflowCommandEnvelope.Create(new MutateActivityAppendLineV1(MllpSender, NewHost, "[]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"appendLine\":{line}}}"), version),
            "DravaZo.Functions.Settings.AppendLineTransformerAction");
    }

    [Fact]
    public void Notification_add()
    {
        var notification = $"{{\"$type\":\"DravaZo.Functions.Settings.NotificationTransformerAction{Workflow}\",\"FromPath\":\"Order received\",{TextSource},\"ToSetting\":\"{MllpSender}\",\"ToDirection\":1,\"Critical\":false}}";
        AddsFirstAction(version => WorkflowCommandEnvelope.Create(new MutateActivityNotificationV1(MllpSender, NewHost, "[]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"notification\":{notification}}}"), version),
            "DravaZo.Functions.Settings.NotificationTransformerAction");
    }

    [Fact]
    public void Comment_add()
    {
        AddsFirstAction(version => WorkflowCommandEnvelope.Create(new MutateActivityCommentV1(MllpSender, NewHost, "[]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"comment\":{Comment}}}"), version),
            "DravaZo.Functions.Settings.CommentTransformerAction");
    }

    [Fact]
    public void For_each_block_add()
    {
        // For Each and Next share PairId 1 and are added in one mutation, so the block is inserted
        // as a pair with the For Each row first.
        var forEach = $"{{\"$type\":\"DravaZo.Functions.Settings.ForEachTransformerAction{Workflow}\",\"PairId\":1,\"FromPath\":\"OBX\",{ReceivedHl7Source}}}";
        var next = $"{{\"$type\":\"DravaZo.Functions.Settings.NextTransformerAction{Workflow}\",\"PairId\":1}}";
        AddsFirstAction(version => WorkflowCommandEnvelope.Create(new MutateActivityForEachV1(MllpSender, NewHost, "[]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"forEach\":{forEach},\"next\":{next}}}"), version),
            "DravaZo.Functions.Settings.ForEachTransformerAction");
    }

    [Fact]
    public void Conditional_block_add()
    {
        // Begin and End Conditional share PairId 1 and go in together; the begin row starts with
        // an empty Filters list.
        var begin = $"{{\"$type\":\"DravaZo.Functions.Settings.BeginConditionalTransformerAction{Workflow}\",\"PairId\":1,\"Filters\":[]}}";
        var end = $"{{\"$type\":\"DravaZo.Functions.Settings.EndConditionalTransformerAction{Workflow}\",\"PairId\":1}}";
        AddsFirstAction(version => WorkflowCommandEnvelope.Create(new MutateActivityConditionalV1(MllpSender, NewHost, "[]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"beginConditional\":{begin},\"endConditional\":{end}}}"), version),
            "DravaZo.Functions.Settings.BeginConditionalTransformerAction");
    }

    [Fact]
    public void Code_transformer_add()
    {
        var code = $"{{\"$type\":\"DravaZo.Functions.Settings.CodeTransformerAction{Workflow}\",\"Code\":\"SetVariable(\\\"a\\\", \\\"1\\\");\",\"VariableNames\":[\"a\"],\"Comment\":null}}";
        AddsFirstAction(version => WorkflowCommandEnvelope.Create(new MutateActivityCodeTransformerV1(MllpSender, NewHost, "[]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"codeTransformer\":{code}}}"), version),
            "DravaZo.Functions.Settings.CodeTransformerAction");
    }

    private const string UpperCase = "{\"$type\":\"DravaZo.Functions.Settings.CustomTransformerAction" + Workflow + "\",\"CustomTransformerTypeName\":\"Acme.UpperCase\",\"CustomTransformerName\":\"Upper case\",\"Parameters\":{}}";

    [Fact]
    public void Custom_transformer_add_from_the_configured_catalogue()
    {
        var session = Load();
        // The catalogue is configured on the session before the add; its entry pairs a type name
        // with that transformer's row JSON.
        session.ConfigureCustomTransformerAddCatalog([new WorkflowCustomTransformerCatalogEntry("Acme.UpperCase", UpperCase)]);
        ExecuteThenUndo(session, version => WorkflowCommandEnvelope.Create(new MutateActivityCustomTransformerV1(MllpSender, NewHost, "[]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"customTransformer\":{UpperCase}}}"), version),
            document => Assert.Equal("Acme.UpperCase", (string?)Actions(document, MllpSender)[0]["CustomTransformerTypeName"]));

        // A transformer the catalogue does not offer is refused.
        var other = UpperCase.Replace("Acme.UpperCase", "Acme.Other");
        // The same row with a type name the catalogue lacks is Rejected, and Refused confirms the
        // document is untouched.
        Assert.Equal(WorkflowOperationStatus.Rejected, Refused(session, WorkflowCommandEnvelope.Create(new MutateActivityCustomTransformerV1(MllpSender, NewHost, "[]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"customTransformer\":{other}}}"), session.Version)));
    }

    [Fact]
    public void Filter_condition_from_a_binding_creates_the_filter_host()
    {
        var binding = $"{{\"FromPath\":\"PV1-3.1\",{ReceivedHl7Source}}}";
        // addFromBinding turns a bare path and source into a condition. The filter host is created
        // under NewHost, and the sender's Filters link points at it.
        ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new MutateActivityFilterCriteriaV1(MllpSender, NewHost, "[]", "[]", $"{{\"kind\":\"addFromBinding\",\"gapIndex\":0,\"binding\":{binding}}}"), version), document =>
        {
            var condition = (JObject)Setting(document, NewHost)["Filters"]![0]!;
            Assert.Equal(NewHost.ToString(), (string?)Setting(document, MllpSender)["Filters"]);
            Assert.Equal("PV1-3.1", (string?)condition["Path"]);
            // The condition keeps the binding's source, the MLLP receiver.
            Assert.Equal(Receiver.ToString(), (string?)condition["FromSetting"]);
        });
    }

    [Fact]
    public void First_filter_pre_transformer_creates_the_filter_host()
    {
        // The third argument matches the row kind the mutation carries, here a comment, which goes
        // into the filter host's Transformers.
        ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new MutateActivityFilterTransformerV1(MllpSender, NewHost, "comment", $"{{\"kind\":\"add\",\"gapIndex\":0,\"comment\":{Comment}}}"), version), document =>
        {
            Assert.Equal(NewHost.ToString(), (string?)Setting(document, MllpSender)["Filters"]);
            Assert.Equal("checked", (string?)Actions(document, MllpSender, "Filters")[0]["Comment"]);
        });
    }

    [Fact]
    public void First_receiver_workflow_variable_creates_the_variable_host()
    {
        var session = Load();
        // The receiver's current compact JSON travels with the command alongside the expected
        // rows.
        var receiver = Setting(session, Receiver).ToString(Newtonsoft.Json.Formatting.None);
        // On a receiver the host is linked through VariableTransformers rather than Transformers.
        ExecuteThenUndo(session, version => WorkflowCommandEnvelope.Create(new MutateReceiverWorkflowVariableTransformerV1(Receiver, NewHost, receiver, "[]", "variable", $"{{\"kind\":\"add\",\"gapIndex\":0,\"variable\":{Variable("MessageId")}}}"), version),
            document => Assert.Equal("MessageId", (string?)Actions(document, Receiver, "VariableTransformers")[0]["VariableName"]));

        // The Receiver Workflow Variables catalogue offers Append Line only to HL7 V2 and text receivers.
        var timer = Setting(session, TimerReceiver).ToString(Newtonsoft.Json.Formatting.None);
        var line = $"{{\"$type\":\"DravaZo.Functions.Settings.AppendLineTransformerAction{Workflow}\",\"FromPath\":\"x\",{TextSource},\"ToSetting\":\"{TimerReceiver}\",\"ToDirection\":0}}";
        Assert.Equal(WorkflowOperationStatus.Rejected, Refused(session, WorkflowCommandEnvelope.Create(new MutateReceiverWorkflowVariableTransformerV1(TimerReceiver, NewHost, timer, "[]", "appendLine", $"{{\"kind\":\"add\",\"gapIndex\":0,\"appendLine\":{line}}}"), session.Version)));
    }

    [Fact]
    public void Stale_or_changed_transformer_snapshots_are_rejected_and_a_move_in_place_is_no_change()
    {
        var session = Load();
        WorkflowCommandEnvelope Comments(string expected, string mutation) =>
            WorkflowCommandEnvelope.Create(new MutateActivityCommentV1(MllpSender, NewHost, expected, mutation), session.Version);

        // The host does not exist yet, so only an empty snapshot matches.
        Assert.Equal(WorkflowOperationStatus.Rejected, Refused(session, Comments($"[{Comment}]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"comment\":{Comment}}}")));
        // The first add, with the matching empty snapshot, creates the host; the second puts a
        // "sent" comment at gap 1, after "checked".
        Assert.Equal(WorkflowOperationStatus.Applied, session.Execute(Comments("[]", $"{{\"kind\":\"add\",\"gapIndex\":0,\"comment\":{Comment}}}")).Status);
        Assert.Equal(WorkflowOperationStatus.Applied, session.Execute(Comments($"[{Comment}]", $"{{\"kind\":\"add\",\"gapIndex\":1,\"comment\":{Comment.Replace("checked", "sent")}}}")).Status);

        // Compact JSON of the two current rows, used as the expected snapshot for the next three
        // mutations.
        var current = Actions(session.GetSnapshot().GetDocumentClone(), MllpSender).ToString(Newtonsoft.Json.Formatting.None);
        // Gaps lie between rows. With rows 0 and 1, moving row 0 to gap 0 or 1 leaves it in place,
        // so gap 1 is NoChange, while gap 2 moves it after "sent".
        Assert.Equal(WorkflowOperationStatus.NoChange, Refused(session, Comments(current, "{\"kind\":\"move\",\"rowIndex\":0,\"targetGapIndex\":1}")));
        // A one-row snapshot no longer matches the two stored rows, so the delete is Rejected.
        Assert.Equal(WorkflowOperationStatus.Rejected, Refused(session, Comments($"[{Comment}]", "{\"kind\":\"delete\",\"rowIndex\":0}")));
        Assert.Equal(WorkflowOperationStatus.Applied, session.Execute(Comments(current, "{\"kind\":\"move\",\"rowIndex\":0,\"targetGapIndex\":2}")).Status);
        // After the move to gap 2 the order is "sent" then "checked".
        Assert.Equal(new[] { "sent", "checked" }, Actions(session.GetSnapshot().GetDocumentClone(), MllpSender).Select(action => (string?)action["Comment"]));
    }

    [Fact]
    public void Set_variable_rows_are_added_in_batches_edited_and_deleted_with_unique_names()
    {
        var session = Load();
        string Current() => Actions(session.GetSnapshot().GetDocumentClone(), MllpSender).ToString(Newtonsoft.Json.Formatting.None);
        WorkflowOperationStatus Run(string expected, string mutation) =>
            session.Execute(WorkflowCommandEnvelope.Create(new MutateActivityVariableV1(MllpSender, NewHost, expected, mutation), session.Version)).Status;

        // Id and ID differ only by case, and the batch holding both is Rejected as a whole.
        Assert.Equal(WorkflowOperationStatus.Rejected, Run("[]", $"{{\"kind\":\"addBatch\",\"gapIndex\":0,\"variables\":[{Variable("Id")},{Variable("ID")}]}}"));
        // A valid batch of two inserts Id and Ward as rows 0 and 1 in one step.
        Assert.Equal(WorkflowOperationStatus.Applied, Run("[]", $"{{\"kind\":\"addBatch\",\"gapIndex\":0,\"variables\":[{Variable("Id")},{Variable("Ward")}]}}"));
        // Row index 2 is past the last of the two rows.
        Assert.Equal(WorkflowOperationStatus.Rejected, Run(Current(), "{\"kind\":\"delete\",\"rowIndex\":2}"));
        Assert.Equal(WorkflowOperationStatus.Applied, Run(Current(), $"{{\"kind\":\"edit\",\"rowIndex\":1,\"variable\":{Variable("Room")}}}"));
        // Repeating the edit on the already updated row gives NoChange.
        Assert.Equal(WorkflowOperationStatus.NoChange, Run(Current(), $"{{\"kind\":\"edit\",\"rowIndex\":1,\"variable\":{Variable("Room")}}}"));
        // Deleting row 0 removes Id, leaving only Room.
        Assert.Equal(WorkflowOperationStatus.Applied, Run(Current(), "{\"kind\":\"delete\",\"rowIndex\":0}"));
        Assert.Equal(new[] { "Room" }, Actions(session.GetSnapshot().GetDocumentClone(), MllpSender).Select(action => (string?)action["VariableName"]));
        // Editing or deleting needs an existing host.
        Assert.Equal(WorkflowOperationStatus.Rejected, session.Execute(WorkflowCommandEnvelope.Create(new MutateActivityVariableV1(CodeSender, Id(101), "[]", "{\"kind\":\"delete\",\"rowIndex\":0}"), session.Version)).Status);
    }

    [Fact]
    public void Filter_rows_keep_groups_between_conditions_and_variable_conditions_add_their_pre_transformer()
    {
        var session = Load();
        // Finds the NewHost setting, or null while it does not exist yet.
        JObject? Host() => session.GetSnapshot().GetDocumentClone()["WorkflowPattern"]!.OfType<JObject>().SingleOrDefault(setting => (string?)setting["Id"] == NewHost.ToString());
        // Each call sends the host's current Filters and Transformers as the expected snapshots,
        // or empty arrays before the host exists.
        WorkflowOperationStatus Run(string mutation) => session.Execute(WorkflowCommandEnvelope.Create(new MutateActivityFilterCriteriaV1(MllpSender, NewHost,
            (Host()?["Filters"] ?? new JArray()).ToString(), (Host()?["Transformers"] ?? new JArray()).ToString(), mutation), session.Version)).Status;

        // A condition reading a variable brings the Set Variable pre-transformer that sets it.
        Assert.Equal(WorkflowOperationStatus.Applied, Run($"{{\"kind\":\"addFromBindingWithVariable\",\"gapIndex\":0,\"variable\":{Variable("Ward")}}}"));
        // The new condition reads the variable through the path ${Ward}, and the Set Variable row
        // is the first of the host's Transformers.
        Assert.Equal("${Ward}", (string?)Host()!["Filters"]![0]!["Path"]);
        Assert.Equal("Ward", (string?)Host()!["Transformers"]![0]!["VariableName"]);
        // Binding row 0 to a new variable ward, which differs from the existing Ward only by case,
        // is Rejected.
        Assert.Equal(WorkflowOperationStatus.Rejected, Run($"{{\"kind\":\"setStringBindingWithVariable\",\"rowIndex\":0,\"variable\":{Variable("ward")}}}"));

        // A group starts with its first condition, is never last, and only its Conjunction is editable.
        Assert.Equal(WorkflowOperationStatus.Applied, Run($"{{\"kind\":\"addGroupWithStarter\",\"gapIndex\":1,\"group\":{Group},\"starter\":{StringCondition}}}"));
        // Row 2 is the group's only condition; deleting it would leave the group as the last row.
        Assert.Equal(WorkflowOperationStatus.Rejected, Run("{\"kind\":\"delete\",\"rowIndex\":2}"));
        Assert.Equal(WorkflowOperationStatus.Rejected, Run($"{{\"kind\":\"addString\",\"gapIndex\":3,\"filter\":{Group}}}"));
        // Changing the group's Conjunction from 1 to 0 is applied.
        Assert.Equal(WorkflowOperationStatus.Applied, Run($"{{\"kind\":\"editGroup\",\"rowIndex\":1,\"group\":{Group.Replace("\"Conjunction\":1", "\"Conjunction\":0")}}}"));
        Assert.Equal(WorkflowOperationStatus.Rejected, Run($"{{\"kind\":\"editGroup\",\"rowIndex\":1,\"group\":{Group.Replace("\"IsValid\":true", "\"IsValid\":false")}}}"));
        Assert.Equal(WorkflowOperationStatus.Rejected, Run("{\"kind\":\"move\",\"rowIndex\":0,\"targetGapIndex\":3}"));
        // The short type names, cut before the assembly part, show the order condition, group,
        // condition survived the refused steps.
        Assert.Equal(new[] { "StringMessageFilter", "FilterGroup", "StringMessageFilter" }, Host()!["Filters"]!.Select(row => ((string)row["$type"]!).Split(',')[0].Split('.').Last()));
    }

    [Fact]
    public void Filter_condition_values_and_canonical_conditions_are_checked()
    {
        var session = Load();
        JObject? Host() => session.GetSnapshot().GetDocumentClone()["WorkflowPattern"]!.OfType<JObject>().SingleOrDefault(setting => (string?)setting["Id"] == NewHost.ToString());
        // The pre-transformer snapshot is always empty here, since none of these mutations adds a
        // pre-transformer.
        WorkflowOperationStatus Run(string mutation) => session.Execute(WorkflowCommandEnvelope.Create(new MutateActivityFilterCriteriaV1(MllpSender, NewHost,
            (Host()?["Filters"] ?? new JArray()).ToString(), "[]", mutation), session.Version)).Status;
        // Inserts a FromFormatting object into the string condition just before its closing brace.
        string Formatted(string formatting) => StringCondition.Replace("\"IsValid\":true}", $"\"IsValid\":true,\"FromFormatting\":{formatting}}}");

        // A TextFormat of 9 and an unknown Colour key are both Rejected; TextFormat 1 with a
        // Format string is applied.
        Assert.Equal(WorkflowOperationStatus.Rejected, Run($"{{\"kind\":\"addString\",\"gapIndex\":0,\"filter\":{Formatted("{\"TextFormat\":9}")}}}"));
        Assert.Equal(WorkflowOperationStatus.Rejected, Run($"{{\"kind\":\"addString\",\"gapIndex\":0,\"filter\":{Formatted("{\"Colour\":\"red\"}")}}}"));
        Assert.Equal(WorkflowOperationStatus.Applied, Run($"{{\"kind\":\"addString\",\"gapIndex\":0,\"filter\":{Formatted("{\"TextFormat\":1,\"Format\":\"yyyy\"}")}}}"));

        // A canonical Date condition must read a source the activity can see; a Valid one reads none.
        var date = $"{{\"$type\":\"DravaZo.MessageFilters.DateMessageFilter{Workflow}\",\"Path\":\"EVN-2\",\"Comparer\":5,{ReceivedHl7Source}}}";
        // Changing FromType from 1 to 4 gets the Date condition Rejected, while the one reading
        // the received message is applied at gap 1.
        Assert.Equal(WorkflowOperationStatus.Rejected, Run($"{{\"kind\":\"addCanonical\",\"gapIndex\":1,\"filter\":{date.Replace("\"FromType\":1", "\"FromType\":4")}}}"));
        Assert.Equal(WorkflowOperationStatus.Applied, Run($"{{\"kind\":\"addCanonical\",\"gapIndex\":1,\"filter\":{date}}}"));
        // Row 1 is replaced by a Valid condition, which carries no source fields.
        Assert.Equal(WorkflowOperationStatus.Applied, Run($"{{\"kind\":\"editCanonical\",\"rowIndex\":1,\"filter\":{{\"$type\":\"DravaZo.MessageFilters.ValidMessageFilter{Workflow}\",\"Comparer\":1}}}}"));
        // Turning IncludesRepeatFields off on the string condition is Rejected, while changing its
        // ToPath to ER is applied.
        Assert.Equal(WorkflowOperationStatus.Rejected, Run($"{{\"kind\":\"editString\",\"rowIndex\":0,\"filter\":{StringCondition.Replace("\"IncludesRepeatFields\":true", "\"IncludesRepeatFields\":false")}}}"));
        Assert.Equal(WorkflowOperationStatus.Applied, Run($"{{\"kind\":\"editString\",\"rowIndex\":0,\"filter\":{StringCondition.Replace("ICU", "ER")}}}"));
        Assert.Equal("ER", (string?)Host()!["Filters"]![0]!["ToPath"]);
    }
}
