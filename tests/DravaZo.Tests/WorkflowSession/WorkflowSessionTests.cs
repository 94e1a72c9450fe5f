/*
 * Holds the shared fixtures for the session tests and tests loading, the command wire form,
 * preview and apply, undo and redo, staleness and rejection. Other test classes import the helpers
 * statically: the three setting ids, the sample JSON, Load, Setting and Activities. Setting and
 * Activities read from GetDocumentClone on every call, so each call shows the session as it stands
 * at that moment.
 */
using IntegrationHost.WorkflowDesigner.Core;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json.Linq;

namespace DravaZo.Tests.WorkflowSession;

public class WorkflowSessionTests
{
    // The shipped example workflow: an MLLP receiver with an MLLP sender to the lab and an audit database sender.
    internal static readonly Guid Receiver = Guid.Parse("6b1f4c1e-0000-4000-8000-000000000001");
    internal static readonly Guid Lab = Guid.Parse("6b1f4c1e-0000-4000-8000-000000000002");
    internal static readonly Guid Audit = Guid.Parse("6b1f4c1e-0000-4000-8000-000000000003");

    internal static string SampleJson()
    {
        // Walks up from the test binary's directory through each parent until it finds the sample,
        // so tests run at any build output depth; throws if no ancestor has it.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            var path = Path.Combine(directory.FullName, "examples", "WorkflowDesignerExample", "sample-workflow.json");
            if (File.Exists(path)) return File.ReadAllText(path);
        }

        throw new FileNotFoundException("examples/WorkflowDesignerExample/sample-workflow.json");
    }

    internal static WorkflowDocumentSession Load() => WorkflowDocumentSession.Load(SampleJson());

    /// <summary>
    /// Single throws when the id is missing or appears more than once; OfType skips entries that
    /// are not objects.
    /// </summary>
    internal static JObject Setting(WorkflowDocumentSession session, Guid id) =>
        session.GetSnapshot().GetDocumentClone()["WorkflowPattern"]!.OfType<JObject>()
            .Single(setting => Guid.Parse(setting["Id"]!.ToString()) == id);

    /// <summary>
    /// Returns the receiver's Activities entries as strings in rail order, which the move and add
    /// tests compare against.
    /// </summary>
    internal static string[] Activities(WorkflowDocumentSession session) =>
        Setting(session, Receiver)["Activities"]!.Select(token => token.ToString()).ToArray();

    [Fact]
    public void Load_reads_the_document_and_indexes_its_activities()
    {
        var session = Load();
        var snapshot = session.GetSnapshot();

        Assert.Equal("lab-orders", session.WorkflowId);
        // A fresh load starts at version 0, clean, with nothing to undo.
        Assert.Equal(0, snapshot.SessionVersion);
        Assert.False(snapshot.IsDirty);
        Assert.False(session.CanUndo);
        Assert.DoesNotContain(snapshot.Diagnostics, diagnostic => diagnostic.Severity == WorkflowDiagnosticSeverity.Error);
        // The receiver is indexed as the root, exactly two settings as children, and the activity
        // references keep the order Lab then Audit.
        Assert.Equal(WorkflowSettingRole.RootActivity, snapshot.Index.Settings.Single(entry => entry.SettingId == Receiver).Role);
        Assert.Equal(2, snapshot.Index.Settings.Count(entry => entry.Role == WorkflowSettingRole.ChildActivity));
        Assert.Equal(new[] { Lab, Audit }, snapshot.Index.ActivityReferences.Select(reference => reference.ChildSettingId));
    }

    [Fact]
    public void Load_rejects_duplicate_keys_and_a_bad_history_limit()
    {
        // A repeated key throws a JsonException instead of letting the last value win, and a
        // HistoryLimit of 0 throws out of range.
        Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => WorkflowDocumentSession.Load("{\"a\":1,\"a\":2}"));
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            WorkflowDocumentSession.Load(SampleJson(), new WorkflowSessionLoadOptions { HistoryLimit = 0 }));
    }

    [Fact]
    public void Command_round_trips_through_its_wire_form_and_a_malformed_one_is_refused()
    {
        var envelope = WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Lab, true), 0);

        // The round trip must keep kind, command id and payload.
        var json = WorkflowCommandSerialization.Serialize(envelope);
        var read = WorkflowCommandSerialization.Deserialize(json);

        Assert.Equal(WorkflowCommandEnvelope.SetActivityDisabledKind, read.Kind);
        Assert.Equal(envelope.CommandId, read.CommandId);
        Assert.True(JToken.DeepEquals(envelope.GetPayloadClone(), read.GetPayloadClone()));
        // A payload holding only a numeric kind throws WorkflowCommandFormatException, while
        // PreviewSerialized reports Rejected instead of throwing.
        Assert.Throws<WorkflowCommandFormatException>(() => WorkflowCommandSerialization.Deserialize("{\"kind\":1}"));
        Assert.Equal(WorkflowCommandPreviewStatus.Rejected, Load().PreviewSerialized("not json").Status);
    }

    [Fact]
    public void Preview_changes_nothing_until_applied_then_undo_and_redo_walk_the_history()
    {
        var session = Load();
        // Preview leaves Disabled absent in the document; only Apply changes it and raises the
        // version to 1.
        var preview = session.Preview(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Lab, true), session.Version));

        Assert.Equal(WorkflowCommandPreviewStatus.Ready, preview.Status);
        Assert.Null(Setting(session, Lab)["Disabled"]);

        var applied = session.Apply(preview);
        Assert.Equal(WorkflowOperationStatus.Applied, applied.Status);
        Assert.Equal(1, session.Version);
        Assert.True(Setting(session, Lab)["Disabled"]!.Value<bool>());
        Assert.True(session.IsDirty);

        // Undoing back to the loaded state makes the session clean again and enables redo.
        Assert.Equal(WorkflowOperationStatus.Applied, session.Undo().Status);
        Assert.Null(Setting(session, Lab)["Disabled"]);
        Assert.False(session.IsDirty);
        Assert.True(session.CanRedo);

        Assert.Equal(WorkflowOperationStatus.Applied, session.Redo().Status);
        Assert.True(Setting(session, Lab)["Disabled"]!.Value<bool>());
        // Redo at the end of history reports NoChange rather than failing.
        Assert.Equal(WorkflowOperationStatus.NoChange, session.Redo().Status);
    }

    [Fact]
    public void Stale_commands_and_previews_are_refused()
    {
        var session = Load();
        // This preview is made at version 0, so it goes stale once the next command applies.
        var early = session.Preview(WorkflowCommandEnvelope.Create(new SetWorkflowSaveNoteV1("first"), 0));
        session.Execute(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Audit, true), 0));

        // Both the early preview and a new command at version 0 are refused as StaleVersion, and
        // the save note stays empty.
        Assert.Equal(WorkflowOperationStatus.StaleVersion, session.Apply(early).Status);
        Assert.Equal(WorkflowOperationStatus.StaleVersion,
            session.Execute(WorkflowCommandEnvelope.Create(new SetWorkflowSaveNoteV1("second"), 0)).Status);
        Assert.Equal(string.Empty, session.GetWorkflowSaveNote());
    }

    [Fact]
    public void Invalid_payloads_are_rejected_without_a_change()
    {
        var session = Load();

        // An unknown id, a padded note and a move whose last two arguments name the same activity
        // are all rejected.
        Assert.Equal(WorkflowOperationStatus.Rejected,
            session.Execute(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Guid.NewGuid(), true), 0)).Status);
        Assert.Equal(WorkflowOperationStatus.Rejected,
            session.Execute(WorkflowCommandEnvelope.Create(new SetWorkflowSaveNoteV1(" padded "), 0)).Status);
        Assert.Equal(WorkflowOperationStatus.Rejected,
            session.Execute(WorkflowCommandEnvelope.Create(new MoveActivityV1(Lab, Audit, Audit), 0)).Status);
        // Lab has no Disabled value, so setting it to false is NoChange; the version stays 0 and
        // there is nothing to undo.
        Assert.Equal(WorkflowOperationStatus.NoChange,
            session.Execute(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Lab, false), 0)).Status);
        Assert.Equal(0, session.Version);
        Assert.False(session.CanUndo);
    }
}
