/*
 * Tests the save, server-adoption and draft paths of a workflow document session. The tests expect
 * the session to be clean when its current save fingerprint equals the baseline. That baseline is
 * set by AcceptCurrentAsSaveBaseline or by an accepted TryAdoptServerSave. Adoption takes the
 * submitted JSON with the version and fingerprint captured at submission: an unchanged session
 * accepts it and keeps undo, while a server copy that differs rebases and drops history. A later
 * local edit is reported as a concurrent change. Drafts carry document, history and audit state,
 * and restoring them refuses edited, forged, malformed or newer-schema input.
 */
using IntegrationHost.WorkflowDesigner.Core;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json.Linq;
using static DravaZo.Tests.WorkflowSession.WorkflowSessionTests;

namespace DravaZo.Tests.WorkflowSession;

public class WorkflowSaveAndDraftTests
{
    [Fact]
    public void Export_then_save_baseline_makes_the_session_clean()
    {
        var session = Load();
        session.Execute(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Lab, true), 0));
        Assert.True(session.IsDirty);

        // The compact export must already carry the disabled flag before the baseline is accepted.
        var exported = JObject.Parse(session.ExportJson(WorkflowJsonFormatting.None));
        Assert.True(exported.SelectToken($"$.WorkflowPattern[?(@.Id == '{Lab}')].Disabled")!.Value<bool>());
        // Accepting the export as the baseline clears dirtiness, records the server revision and
        // makes both fingerprints equal.
        session.AcceptCurrentAsSaveBaseline("rev-2");

        Assert.False(session.IsDirty);
        Assert.Equal("rev-2", session.BaseServerRevision);
        Assert.Equal(session.CurrentSaveFingerprint, session.BaselineSaveFingerprint);
    }

    [Fact]
    public void Server_save_is_adopted_only_when_nothing_changed_since_it_was_submitted()
    {
        var session = WorkflowDocumentSession.Load(SampleJson(), new WorkflowSessionLoadOptions { BaseServerRevision = "rev-1" });
        session.Execute(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Lab, true), 0));
        var submitted = session.ExportJson();
        // Version and fingerprint are captured right after export, so together they describe
        // exactly what was submitted.
        var (version, fingerprint) = (session.Version, session.CurrentSaveFingerprint);

        // Accepted because nothing changed since submission; the session turns clean, but undo
        // history is kept.
        Assert.Equal(WorkflowServerSaveAdoptionStatus.Accepted,
            session.TryAdoptServerSave(submitted, version, fingerprint, "rev-1", "rev-2"));
        Assert.False(session.IsDirty);
        Assert.True(session.CanUndo);
        Assert.Equal("rev-2", session.BaseServerRevision);

        // Another edit after submission means replaying the same submission returns
        // ConcurrentLocalChange, and the session stays dirty.
        session.Execute(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Audit, true), session.Version));
        Assert.Equal(WorkflowServerSaveAdoptionStatus.ConcurrentLocalChange,
            session.TryAdoptServerSave(submitted, version, fingerprint, "rev-2", "rev-3"));
        Assert.True(session.IsDirty);
    }

    [Fact]
    public void A_server_save_with_a_pending_note_keeps_undo_and_drafts_working()
    {
        var session = WorkflowDocumentSession.Load(SampleJson(), new WorkflowSessionLoadOptions { BaseServerRevision = "rev-1" });
        session.Execute(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Lab, true), 0));
        // The save note command also counts as a version step, which is why the submission below
        // claims version 2.
        session.Execute(WorkflowCommandEnvelope.Create(new SetWorkflowSaveNoteV1("Routed to lab"), 1));

        Assert.Equal(WorkflowServerSaveAdoptionStatus.Accepted,
            session.TryAdoptServerSave(session.ExportJson(), 2, session.CurrentSaveFingerprint, "rev-1", "rev-2"));
        // After adoption with a pending note, a draft still round-trips and undo still applies.
        var draft = session.CreateDraftEnvelope(DateTimeOffset.UtcNow).Serialize();
        Assert.Equal(WorkflowDraftReadStatus.Success, WorkflowDocumentSession.RestoreDraftEnvelope(draft).Status);
        Assert.Equal(WorkflowOperationStatus.Applied, session.Undo().Status);
    }

    [Fact]
    public void A_server_copy_that_differs_rebases_the_session()
    {
        var session = WorkflowDocumentSession.Load(SampleJson(), new WorkflowSessionLoadOptions { BaseServerRevision = "rev-1" });
        session.Execute(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Lab, true), 0));
        var stored = JObject.Parse(session.ExportJson());
        // The stored copy differs from the local export only in the Audit setting's name.
        stored.SelectToken($"$.WorkflowPattern[?(@.Id == '{Audit}')]")!["Name"] = "Audit by the server";

        // AcceptedAndRebased takes the server's content, clears undo history and leaves the
        // session clean.
        Assert.Equal(WorkflowServerSaveAdoptionStatus.AcceptedAndRebased,
            session.TryAdoptServerSave(stored.ToString(), 1, session.CurrentSaveFingerprint, "rev-1", "rev-2"));
        Assert.Equal("Audit by the server", Setting(session, Audit)["Name"]!.ToString());
        Assert.False(session.CanUndo);
        Assert.False(session.IsDirty);
    }

    [Fact]
    public void Draft_restores_document_history_and_undo()
    {
        var session = Load();
        session.Execute(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Lab, true), 0));
        session.Execute(WorkflowCommandEnvelope.Create(MoveActivityV1.Before(Audit, Lab), 1));
        // Two applies and one undo give version 3 with two history entries and the cursor at 1,
        // which the restored copy must reproduce.
        session.Undo();

        var draft = session.CreateDraftEnvelope(DateTimeOffset.UtcNow).Serialize();
        var restored = WorkflowDocumentSession.RestoreDraftEnvelope(draft);

        Assert.Equal(WorkflowDraftReadStatus.Success, restored.Status);
        var copy = restored.Session!;
        Assert.Equal(session.GetSnapshot().DocumentJson, copy.GetSnapshot().DocumentJson);
        Assert.Equal((3L, 1, 2), (copy.Version, copy.HistoryCursor, copy.HistoryCount));
        Assert.True(copy.IsDirty);
        // Redo on the restored copy replays the move, proving history entries survive the draft
        // and not just the document.
        Assert.Equal(WorkflowOperationStatus.Applied, copy.Redo().Status);
        Assert.Equal(new[] { Audit.ToString(), Lab.ToString() }, Activities(copy));
    }

    [Fact]
    public void Tampered_or_malformed_drafts_are_refused()
    {
        var session = Load();
        session.Execute(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(Lab, true), 0));
        var draft = JObject.Parse(session.CreateDraftEnvelope(DateTimeOffset.UtcNow).Serialize());

        // One copy changes the stored document and the other changes a recorded history operation;
        // restore marks both Invalid.
        var edited = (JObject)draft.DeepClone();
        edited["document"]!.SelectToken($"WorkflowPattern[?(@.Id == '{Lab}')]")!["Disabled"] = false;
        var forged = (JObject)draft.DeepClone();
        forged["history"]![0]!["forwardOperations"]![0]!["valueJson"] = "false";

        Assert.Equal(WorkflowDraftReadStatus.Invalid, WorkflowDocumentSession.RestoreDraftEnvelope(edited.ToString()).Status);
        Assert.Equal(WorkflowDraftReadStatus.Invalid, WorkflowDocumentSession.RestoreDraftEnvelope(forged.ToString()).Status);
        // Text that is not JSON is Malformed, while valid JSON with schemaVersion 2 is
        // UnsupportedSchema.
        Assert.Equal(WorkflowDraftReadStatus.Malformed, WorkflowDocumentSession.RestoreDraftEnvelope("{").Status);
        draft["schemaVersion"] = 2;
        Assert.Equal(WorkflowDraftReadStatus.UnsupportedSchema, WorkflowDocumentSession.RestoreDraftEnvelope(draft.ToString()).Status);
    }

    [Fact]
    public void Mcp_audit_evidence_travels_in_the_draft_from_pending_to_completed()
    {
        // Builds a 64-character string of one repeated character to fill the hash-shaped and
        // id-shaped fields.
        static string Hex(char c) => new(c, 64);
        var (turn, request) = (Guid.NewGuid(), Guid.NewGuid());
        var pending = new WorkflowDraftMcpPendingAuditOutboxEntry(turn, request, "ai.command.activity.delete", "sha256:" + Hex('a'),
            "wdmcp_audit_outbox_v1_" + Hex('b'), "wdmcp_audit_event_v1_" + Hex('c'), WorkflowDraftMcpPendingAuditOutcome.AppliedAndStored,
            1, 2, DateTimeOffset.UtcNow);
        var receipt = new WorkflowDraftMcpApplicationAuditReceipt(pending.OutboxId, pending.AuthorizationEventId,
            "wdmcp_audit_event_v1_" + Hex('d'), "sha256:" + Hex('e'), "wdmcp_audit_receipt_v1_" + Hex('f'), pending.OccurredAtUtc.AddSeconds(1));
        var session = Load();
        // The audit state is built by chaining calls from Empty, each call returning the state
        // used next.
        var audit = WorkflowDraftMcpApplicationAuditState.Empty.AddPending(pending);

        // One call stores the audit state in the session and produces the draft that carries it.
        var draft = session.ReplaceMcpApplicationAuditStateAndCreateDraftEnvelope(audit, DateTimeOffset.UtcNow).Serialize();
        var restored = WorkflowDocumentSession.RestoreDraftEnvelope(draft).Session!.GetMcpApplicationAuditState();
        // A matching key returns the very pending entry; the same key with a different hash throws
        // InvalidOperationException rather than returning null.
        Assert.Same(restored.PendingOutbox[0], restored.FindPendingRequest(turn, request, "ai.command.activity.delete", "sha256:" + Hex('a')));
        Assert.Throws<InvalidOperationException>(() => restored.FindPendingRequest(turn, request, "ai.command.activity.delete", "sha256:" + Hex('0')));

        // Recording the receipt and adding the completed request empties the pending outbox after
        // the round trip.
        var completed = restored.RecordReceipt(receipt).AddCompletedRequest(new WorkflowDraftMcpCompletedRequest(
            turn, request, "ai.command.activity.delete", "sha256:" + Hex('a'), WorkflowDraftMcpCompletedRequestStatus.AppliedAndStored, receipt));
        draft = session.ReplaceMcpApplicationAuditStateAndCreateDraftEnvelope(completed, DateTimeOffset.UtcNow).Serialize();
        restored = WorkflowDocumentSession.RestoreDraftEnvelope(draft).Session!.GetMcpApplicationAuditState();
        Assert.Empty(restored.PendingOutbox);
        Assert.Equal(receipt.ReceiptId, restored.FindCompletedRequest(turn, request, "ai.command.activity.delete", "sha256:" + Hex('a'))!.ReceiptId);

        var broken = JObject.Parse(draft);
        // A receipt id of the wrong shape makes the whole draft Invalid.
        broken["mcpApplicationAudit"]!["receipts"]![0]!["receiptId"] = "wdmcp_audit_receipt_v1_x";
        Assert.Equal(WorkflowDraftReadStatus.Invalid, WorkflowDocumentSession.RestoreDraftEnvelope(broken.ToString()).Status);
    }

    [Fact]
    public void A_name_mode_change_alters_the_export_so_it_makes_the_session_dirty()
    {
        var session = Load();
        // Switching the name mode to auto changes the exported Name, so the session must be dirty
        // and its fingerprint must equal one computed from the export.
        var result = session.Execute(WorkflowCommandEnvelope.Create(
            new UpdateMllpSettingV1(Lab, "{\"WorkflowDesignerNameMode\":\"auto\"}"), 0));
        Assert.Equal(WorkflowOperationStatus.Applied, result.Status);

        var exported = WorkflowJsonSemantics.ParseObject(session.ExportJson());
        Assert.NotEqual("Send to the lab", exported.SelectToken($"$.WorkflowPattern[?(@.Id == '{Lab}')].Name")!.ToString());
        Assert.True(session.IsDirty);
        Assert.Equal(WorkflowJsonSemantics.GetSaveFingerprint(exported), session.CurrentSaveFingerprint);
    }
}
