/*
 * Tests the single-activity edit commands of a workflow document session: renaming, the save note,
 * documentation notes, disabling, moving, adding, retyping and deleting. Each test loads the
 * sample workflow through the static helpers of WorkflowSessionTests and executes commands with
 * the version each one expects. It then reads the result back from a fresh document clone. Four of
 * the five tests end by undoing to prove the loaded document returns exactly, so the undo count
 * before that helper must match the applied commands.
 */
using IntegrationHost.WorkflowDesigner.Core;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json.Linq;
using static DravaZo.Tests.WorkflowSession.WorkflowSessionTests;

namespace DravaZo.Tests.WorkflowSession;

public class WorkflowActivityCommandTests
{
    /// <summary>
    /// Fails the test unless the command was applied, and joins every diagnostic message into the
    /// failure text so a rejected command explains itself.
    /// </summary>
    private static WorkflowOperationResult Run(WorkflowDocumentSession session, WorkflowCommandEnvelope command)
    {
        var result = session.Execute(command);
        Assert.True(result.Status == WorkflowOperationStatus.Applied, string.Join("; ", result.Diagnostics.Select(d => d.Message)));
        return result;
    }

    /// <summary>
    /// Undoes one step, then compares the whole document with a freshly loaded sample by deep JSON
    /// equality, so callers must already have undone every earlier change.
    /// </summary>
    private static void AssertUndoRestoresLoadedDocument(WorkflowDocumentSession session)
    {
        Assert.Equal(WorkflowOperationStatus.Applied, session.Undo().Status);
        Assert.True(JToken.DeepEquals(Load().GetSnapshot().GetDocumentClone(), session.GetSnapshot().GetDocumentClone()));
    }

    [Fact]
    public void Set_workflow_name_renames_the_workflow_and_its_receiver_step()
    {
        var session = Load();
        // The second argument of Create is the version the command expects: a fresh session is at
        // 0, and after each applied command the tests pass the next number.
        Run(session, WorkflowCommandEnvelope.Create(new SetWorkflowNameV1("Lab feed"), 0));

        var document = session.GetSnapshot().GetDocumentClone();
        Assert.Equal("Lab feed", document["Name"]!.ToString());
        // The rename must reach the receiver setting's WorkflowPatternName as well as the
        // document's Name.
        Assert.Equal("Lab feed", Setting(session, Receiver)["WorkflowPatternName"]!.ToString());
        AssertUndoRestoresLoadedDocument(session);
    }

    [Fact]
    public void Save_note_is_kept_for_the_next_save_and_left_out_of_the_export()
    {
        var session = Load();
        Run(session, WorkflowCommandEnvelope.Create(new SetWorkflowSaveNoteV1("Routed to lab"), 0));

        // The note is held by the session rather than the document: it makes the session dirty,
        // yet it does not appear in the export, and undo resets it to an empty string.
        Assert.Equal("Routed to lab", session.GetWorkflowSaveNote());
        Assert.True(session.IsDirty);
        Assert.DoesNotContain("Routed to lab", session.ExportJson());
        AssertUndoRestoresLoadedDocument(session);
        Assert.Equal(string.Empty, session.GetWorkflowSaveNote());
    }

    [Fact]
    public void Documentation_note_is_set_on_an_activity_and_project_context_only_on_the_receiver()
    {
        var session = Load();
        Run(session, WorkflowCommandEnvelope.Create(new SetDocumentationNoteV1(Lab, false, "Sends every ADT to the lab."), 0));
        Run(session, WorkflowCommandEnvelope.Create(new SetDocumentationNoteV1(Receiver, true, "Hospital ADT feed."), 1));

        Assert.Equal("Sends every ADT to the lab.", Setting(session, Lab)["DocumentationNote"]!.ToString());
        Assert.Equal("Hospital ADT feed.", Setting(session, Receiver)["DocumentationOverview"]!.ToString());
        // Both rejected commands pass version 2, because a rejected command leaves the version
        // where it was; project context on a non-receiver activity and a note with a line break
        // are both refused.
        Assert.Equal(WorkflowOperationStatus.Rejected,
            session.Execute(WorkflowCommandEnvelope.Create(new SetDocumentationNoteV1(Lab, true, "x"), 2)).Status);
        Assert.Equal(WorkflowOperationStatus.Rejected,
            session.Execute(WorkflowCommandEnvelope.Create(new SetDocumentationNoteV1(Lab, false, "line\r\nbreak"), 2)).Status);
    }

    [Fact]
    public void Disable_and_move_change_the_activity_and_its_place()
    {
        var session = Load();
        Run(session, WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Audit, true), 0));
        Run(session, WorkflowCommandEnvelope.Create(MoveActivityV1.Before(Audit, Lab), 1));

        Assert.True(Setting(session, Audit)["Disabled"]!.Value<bool>());
        Assert.Equal(new[] { Audit.ToString(), Lab.ToString() }, Activities(session));
        // After the move the order is already Audit then Lab, so asking for Lab after Audit
        // reports NoChange; moving the receiver itself is rejected.
        Assert.Equal(WorkflowOperationStatus.NoChange,
            session.Execute(WorkflowCommandEnvelope.Create(MoveActivityV1.After(Lab, Audit), 2)).Status);
        Assert.Equal(WorkflowOperationStatus.Rejected,
            session.Execute(WorkflowCommandEnvelope.Create(MoveActivityV1.Before(Receiver, Lab), 2)).Status);

        // This Undo reverses the move, and the helper's Undo reverses the disable.
        session.Undo();
        AssertUndoRestoresLoadedDocument(session);
    }

    [Fact]
    public void Add_after_delete_and_change_type_edit_the_activity_rail()
    {
        var session = Load();
        var added = Guid.NewGuid();
        // The new id is inserted directly after Lab, so the rail becomes Lab, new, Audit.
        Run(session, WorkflowCommandEnvelope.Create(new AddActivityAfterV1(Lab, added, WorkflowBuiltInActivityKind.HttpSender), 0));
        Assert.Equal(new[] { Lab.ToString(), added.ToString(), Audit.ToString() }, Activities(session));
        Assert.Contains("HttpSenderSetting", Setting(session, added)["$type"]!.ToString());

        // The replacement starts as the current setting JSON with only its $type swapped, and the
        // command carries the whole object as a string.
        var replacement = Setting(session, Audit);
        replacement["$type"] = "DravaZo.Functions.Settings.Senders.MLLPSenderSetting, DravaZoWorkflow";
        Run(session, WorkflowCommandEnvelope.Create(new ChangeActivityTypeV1(Audit, replacement.ToString()), 1));
        Assert.Contains("MLLPSenderSetting", Setting(session, Audit)["$type"]!.ToString());

        Run(session, WorkflowCommandEnvelope.Create(new DeleteActivityV1(added), 2));
        Assert.Equal(new[] { Lab.ToString(), Audit.ToString() }, Activities(session));
        // Deleting removes the id from the rail and also its entry from the snapshot index.
        Assert.DoesNotContain(session.GetSnapshot().Index.Settings, entry => entry.SettingId == added);

        // Two undos reverse the delete and the type change, leaving the helper to undo the add.
        session.Undo();
        session.Undo();
        AssertUndoRestoresLoadedDocument(session);

        var custom = Guid.NewGuid();
        // Passes session.Version because the applies and undos above have moved the version on;
        // the explicit setting JSON sets the container's own Id to the new id.
        Run(session, WorkflowCommandEnvelope.Create(new AddActivityAfterV1(Lab, custom, WorkflowBuiltInActivityKind.CustomActivityContainer, null,
            $"{{\"$type\":\"DravaZo.Functions.Settings.Activities.CustomActivityContainerSetting, DravaZoWorkflow\",\"Id\":\"{custom}\",\"CustomActivityTypeName\":\"Acme.CodeLookup\",\"Parameters\":{{\"Since\":\"2024-01-01T10:00:00+02:00\"}}}}"), session.Version));
        // The Parameters timestamp must come back as the same string, offset included, not
        // rewritten into another form.
        Assert.Equal("2024-01-01T10:00:00+02:00", (string?)Setting(session, custom)["Parameters"]!["Since"]);
    }
}
