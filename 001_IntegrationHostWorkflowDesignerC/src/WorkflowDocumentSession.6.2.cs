/*
 * Builds previews for several workflow editing commands on the session. Each method checks the
 * command payload, reads the current state, and returns a preview that is Rejected with a
 * diagnostic, NoChange, or Ready with a change set. The four activity transformer and filter
 * commands hand payload reading and change building to per-command semantics types, and only map
 * the resulting status onto a preview status. The Save Note command edits a cloned document and
 * diffs it with the legacy change-set builder. The name and disabled commands write paired forward
 * and inverse JSON-pointer operations by hand, then pass the change set to BuildReadyPreview.
 */
using System.Collections.Frozen;
using DravaZo.Utilities;
using DravaZo.WorkflowExpressions;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using IntegrationHost.WorkflowDesigner.Core.DiffMap;
using IntegrationHost.WorkflowDesigner.Core.References;
using IntegrationHost.WorkflowDesigner.Core.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// The approved catalog actions and the historical replay flag are passed unchanged to the
    /// semantics build.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityCustomTransformer(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // A payload the semantics reader cannot parse is rejected before Build runs, with a
        // generic payload diagnostic rather than one from the semantics type.
        if (!ActivityCustomTransformerMutationSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(), out var payload))
        {
            return CreatePreview(
                envelope, options, WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null,
                Diagnostic("command.payload.invalid", "MutateActivityCustomTransformerV1 payload is invalid."));
        }

        var result = ActivityCustomTransformerMutationSemantics.Build(
            state, envelope.CommandId, envelope.Kind, options.HistoryGroupId, payload,
            approvedCustomTransformerCatalogActions,
            allowHistoricalCustomTransformerCatalogReplay);
        // Ready is honoured only when both the change set and the candidate state are present. A
        // Ready result that lacks either falls to the last arm and is reported as Rejected with
        // the result's own diagnostic. A Ready preview carries the candidate projection's
        // diagnostics.
        return result.Status switch
        {
            ActivityCustomTransformerMutationBuildStatus.Ready when
                result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope, options, WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet, result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            ActivityCustomTransformerMutationBuildStatus.NoChange =>
                CreatePreview(
                    envelope, options, WorkflowCommandPreviewStatus.NoChange,
                    null, null),
            _ => CreatePreview(
                envelope, options, WorkflowCommandPreviewStatus.Rejected,
                null, null, result.Diagnostic)
        };
    }

    /// <summary>
    /// Same mapping as the custom-transformer preview, but the filter-criteria build takes no
    /// catalog inputs.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityFilterCriteria(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!ActivityFilterCriteriaMutationSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(), out var payload))
        {
            return CreatePreview(
                envelope, options, WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null,
                Diagnostic("command.payload.invalid",
                    "MutateActivityFilterCriteriaV1 payload is invalid."));
        }

        var result = ActivityFilterCriteriaMutationSemantics.Build(
            state, envelope.CommandId, envelope.Kind, options.HistoryGroupId, payload);
        return result.Status switch
        {
            ActivityFilterCriteriaMutationBuildStatus.Ready when
                result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope, options, WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet, result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            ActivityFilterCriteriaMutationBuildStatus.NoChange =>
                CreatePreview(
                    envelope, options, WorkflowCommandPreviewStatus.NoChange,
                    null, null),
            _ => CreatePreview(
                envelope, options, WorkflowCommandPreviewStatus.Rejected,
                null, null, result.Diagnostic)
        };
    }

    /// <summary>
    /// Unlike the mutation previews above, this bootstrap mapping has no NoChange outcome, so every
    /// status other than a complete Ready becomes Rejected.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityFilterTransformer(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!ActivityFilterTransformerBootstrapSemantics.TryReadPublicPayload(
            envelope.GetPayloadClone(), out var payload))
            return CreatePreview(
                envelope, options,
                WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null,
                Diagnostic(
                    "command.payload.invalid",
                    "MutateActivityFilterTransformerV1 payload is invalid."));

        var result = ActivityFilterTransformerBootstrapSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            payload,
            approvedCustomTransformerCatalogActions,
            allowHistoricalCustomTransformerCatalogReplay);
        // Rejected carries result.Diagnostic, while Ready carries the candidate projection's
        // diagnostics.
        return result.Status != ActivityFilterTransformerBootstrapBuildStatus.Ready
               || result.ChangeSet is null || result.CandidateState is null
            ? CreatePreview(
                envelope, options,
                WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null,
                result.Diagnostic)
            : CreatePreview(
                envelope, options,
                WorkflowCommandPreviewStatus.Ready,
                result.ChangeSet, result.CandidateState,
                result.CandidateState.Projection.Diagnostics);
    }

    /// <summary>
    /// Same bootstrap mapping as the filter-transformer preview, without the catalog inputs.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateReceiverWorkflowVariableTransformer(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!ReceiverWorkflowVariableTransformerBootstrapSemantics.TryReadPublicPayload(
            envelope.GetPayloadClone(), out var payload))
            return CreatePreview(
                envelope, options,
                WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null,
                Diagnostic(
                    "command.payload.invalid",
                    "MutateReceiverWorkflowVariableTransformerV1 payload is invalid."));

        var result = ReceiverWorkflowVariableTransformerBootstrapSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            payload);
        return result.Status != ReceiverWorkflowVariableTransformerBootstrapBuildStatus.Ready
               || result.ChangeSet is null || result.CandidateState is null
            ? CreatePreview(
                envelope, options,
                WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null,
                result.Diagnostic)
            : CreatePreview(
                envelope, options,
                WorkflowCommandPreviewStatus.Ready,
                result.ChangeSet, result.CandidateState,
                result.CandidateState.Projection.Diagnostics);
    }

    private WorkflowCommandPreview PreviewSetWorkflowSaveNote(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // The note command must be ungrouped, with no history group id. Its payload must be an
        // object with exactly one property, a string named note, so {"note":"x","extra":1} fails
        // the count check.
        if (options.HistoryGroupId is not null
            || envelope.GetPayloadClone() is not JObject payload
            || payload.Count != 1
            || payload["note"] is not { Type: JTokenType.String })
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                changeSet: null,
                candidate: null,
                Diagnostic(
                    "command.saveNote.payload.invalid",
                    "SetWorkflowSaveNoteV1 requires one ungrouped string note."));
        }

        var note = payload["note"]!.Value<string>() ?? string.Empty;
        // The note may have at most 240 characters and no control characters, and a trimmed copy
        // must equal it ordinally. So " a" and "a\n" are rejected, while an empty string passes
        // and means clear the note.
        if (note.Length > 240 || !string.Equals(note, note.Trim(), StringComparison.Ordinal)
            || note.Any(character => char.IsControl(character)))
            return CreatePreview(
                envelope, options, WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null,
                Diagnostic(
                    "command.saveNote.value.invalid",
                    "The workflow Save Note must be trimmed, contain no control characters, and contain at most 240 characters."));

        // The comparison uses the stored note as GetWorkflowSaveNoteUnderLock reads it. A stored
        // note that breaks the value rules therefore counts as empty, and an empty request against
        // it yields NoChange.
        if (string.Equals(GetWorkflowSaveNoteUnderLock(), note, StringComparison.Ordinal))
            return CreatePreview(
                envelope, options, WorkflowCommandPreviewStatus.NoChange,
                changeSet: null, candidate: null);

        // Only the clone is edited, and an empty note removes WorkflowDesignerSaveNote instead of
        // storing an empty string.
        var candidateDocument = (JObject)state.Document.DeepClone();
        if (string.IsNullOrEmpty(note))
            candidateDocument.Remove("WorkflowDesignerSaveNote");
        else
            candidateDocument["WorkflowDesignerSaveNote"] = note;
        // The editor state is cloned unchanged, so the candidate and the diff see the same editor
        // state as the session.
        var editorState = (JObject)state.EditorState.DeepClone();
        // Only JSON, argument and invalid-operation exceptions become a Rejected preview carrying
        // the exception message. Any other exception propagates to the caller.
        try
        {
            // The session-owned Document is the exact original baseline.
            var candidate = WorkflowDocumentState.Create(candidateDocument, editorState);
            // The draft supplies the forward and inverse operations and the affected JSON
            // pointers. The command kind and raw payload JSON, which BuildChangeSet is not given,
            // are added when the final change set is built.
            var draft = WorkflowLegacyMutation.BuildChangeSet(
                envelope.CommandId,
                "Set workflow Save Note",
                groupId: null,
                state.Document,
                state.EditorState,
                candidateDocument,
                editorState);
            // Save Note is neither data-flow nor entity-reference-bearing. Re-materialize
            // the operations with no affected entities so a previously referenced entity
            // is released.
            var changeSet = new WorkflowChangeSet(
                envelope.CommandId,
                envelope.Kind,
                envelope.PayloadJson,
                "Set workflow Save Note",
                groupId: null,
                draft.ForwardOperations,
                draft.InverseOperations,
                Array.Empty<Guid>(),
                draft.AffectedJsonPointers);
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Ready,
                changeSet,
                candidate,
                candidate.Projection.Diagnostics);
        }
        catch (Exception error) when (error is JsonException or ArgumentException
                                          or InvalidOperationException)
        {
            return CreatePreview(
                envelope, options, WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null,
                Diagnostic("command.saveNote.failed", error.Message));
        }
    }

    /// <summary>The exact invalid-reader fallback, computed while the session lock is held.</summary>
    private string GetWorkflowSaveNoteUnderLock()
    {
        // A missing WorkflowDesignerSaveNote, or a non-string value there, reads as an empty
        // string.
        if (state.Document["WorkflowDesignerSaveNote"] is not { Type: JTokenType.String } token)
            return string.Empty;
        var note = token.Value<string>() ?? string.Empty;
        // The same three rules as the save-note command apply here. A stored value that fails any
        // of them reads as empty; for example, a 300-character note comes back as an empty string.
        return note.Length <= 240
            && string.Equals(note, note.Trim(), StringComparison.Ordinal)
            && !note.Any(character => char.IsControl(character))
            ? note
            : string.Empty;
    }

    /// <summary>
    /// Renames the workflow by writing up to three string properties: the root receiver's Name
    /// (automatic naming mode only), its WorkflowPatternName, and the document-level Name.
    /// </summary>
    private WorkflowCommandPreview PreviewSetWorkflowName(
        WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // The payload must be an object with exactly one property, a string named name. Any extra
        // property is rejected.
        if (envelope.GetPayloadClone() is not JObject payload || payload.Count != 1
            || payload["name"] is not { Type: JTokenType.String })
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                changeSet: null,
                candidate: null,
                Diagnostic("command.payload.invalid",
                    "SetWorkflowNameV1 requires one string name."));
        // Exactly one receiver root must appear in the projection's public index. Its PatternIndex
        // must address a JSON object inside the document's WorkflowPattern array, and the root
        // setting is read from there.
        var rootEntries = state.Projection.CreatePublicIndex().Settings
            .Where(entry => entry.Role == WorkflowSettingRole.RootActivity).ToArray();
        if (rootEntries.Length != 1 || rootEntries[0].SettingId is not { } rootSettingId
            || state.Document["WorkflowPattern"] is not JArray pattern
            || rootEntries[0].PatternIndex is < 0 || rootEntries[0].PatternIndex >= pattern.Count
            || pattern[rootEntries[0].PatternIndex] is not JObject rootSetting)
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null,
                Diagnostic("command.workflowName.root.invalid",
                    "The workflow must have one unambiguous receiver root before its name can be changed."));
        var rootSettingGuid = rootSettingId;
        var receiverToken = rootSetting["Name"];
        var receiverPatternNameToken = rootSetting["WorkflowPatternName"];
        var documentNameToken = state.Document["Name"];
        // Each of the three name properties may be missing, but a present one must be a JSON
        // string. The later Value<string>() reads and ordinal comparisons rely on this.
        if ((receiverToken is not null && receiverToken.Type != JTokenType.String)
            || (receiverPatternNameToken is not null
                && receiverPatternNameToken.Type != JTokenType.String)
            || (documentNameToken is not null && documentNameToken.Type != JTokenType.String))
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                changeSet: null,
                candidate: null,
                Diagnostic(
                    "command.workflowName.value.invalid",
                    "Workflow and receiver names must be JSON strings.",
                    rootSettingGuid,
                    rootEntries[0].JsonPointer));

        // The name mode lives in editor state under nameModes, keyed by the root id in D format.
        // It is copied into a cloned setting as WorkflowDesignerNameMode, so the name helpers see
        // it while the document stays untouched.
        var revalidationSetting = (JObject)rootSetting.DeepClone();
        if (state.EditorState["nameModes"]?[rootSettingGuid.ToString("D")]?.Type
            == JTokenType.String)
            revalidationSetting["WorkflowDesignerNameMode"] =
                state.EditorState["nameModes"]![rootSettingGuid.ToString("D")]!.DeepClone();
        var currentEffectiveName =
            WorkflowReceiverNameSemantics.DeriveEffectiveName(revalidationSetting);
        var currentAutomaticName =
            WorkflowReceiverNameSemantics.DeriveAutomaticName(revalidationSetting);
        var requestedPublicName =
            payload["name"]!.Value<string>() ?? string.Empty;
        // Automatic mode is assumed when the stored mode is auto in any letter case. It is also
        // assumed when IsGeneratedName matches either the pattern name or the receiver name
        // against the current automatic name.
        var autoModeDetected = string.Equals(
            revalidationSetting["WorkflowDesignerNameMode"]?.ToString(),
            "auto", StringComparison.OrdinalIgnoreCase)
            || WorkflowReceiverNameSemantics.IsGeneratedName(
                receiverPatternNameToken?.ToString(), currentAutomaticName)
            || WorkflowReceiverNameSemantics.IsGeneratedName(
                receiverToken?.ToString(), currentAutomaticName);
        // Outside automatic mode, the effective name stays as it is currently derived.
        var desiredEffectiveName = currentEffectiveName;
        if (autoModeDetected)
        {
            // In automatic mode, the effective name is re-derived from the pattern name when that
            // name is itself generated, and from the receiver Name otherwise.
            var retainedReceiverName = receiverPatternNameToken?.ToString() ?? string.Empty;
            desiredEffectiveName = WorkflowReceiverNameSemantics.IsGeneratedName(
                retainedReceiverName, currentAutomaticName)
                ? WorkflowReceiverNameSemantics.DeriveAutomaticWorkflowName(
                    revalidationSetting, retainedReceiverName)
                : WorkflowReceiverNameSemantics.DeriveAutomaticWorkflowName(
                    revalidationSetting, receiverToken?.ToString());
        }
        // A blank request, or one equal to the effective name, clears the pattern name. For
        // example, with effective name Orders, a request of Orders gives an empty pattern name and
        // the label Use receiver name for workflow. A request of Billing gives the pattern name
        // Billing and the label Rename workflow.
        var desiredDocumentName = string.IsNullOrWhiteSpace(requestedPublicName)
                                   || string.Equals(
                                       requestedPublicName,
                                       desiredEffectiveName,
                                       StringComparison.Ordinal)
            ? string.Empty
            : requestedPublicName;
        // When the pattern name is cleared, the document-level Name takes the effective name
        // instead (Orders in the example above). Otherwise it takes the requested name.
        var fallbackDocumentName = string.IsNullOrEmpty(desiredDocumentName)
            ? desiredEffectiveName
            : desiredDocumentName;

        // Operations are appended in the order receiver Name, pattern name, document Name. Each
        // inverse is appended alongside its forward operation.
        var forward = new List<WorkflowChangeOperation>();
        var inverse = new List<WorkflowChangeOperation>();
        // The receiver Name is written only in automatic mode, where it follows the derived
        // effective name.
        if (autoModeDetected)
            AppendStringPropertyChange(
                receiverToken,
                rootEntries[0].JsonPointer + "/Name",
                desiredEffectiveName,
                forward,
                inverse);
        AppendStringPropertyChange(
            receiverPatternNameToken,
            rootEntries[0].JsonPointer + "/WorkflowPatternName",
            desiredDocumentName,
            forward,
            inverse);
        AppendStringPropertyChange(
            documentNameToken,
            "/Name",
            fallbackDocumentName,
            forward,
            inverse);
        // If all three properties already hold their desired values, no operation was appended and
        // the command is NoChange.
        if (forward.Count == 0)
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange,
                changeSet: null, candidate: null);

        // The stored payload is rebuilt from the requested name alone rather than copied from the
        // envelope. The root setting is the only affected entity, and the affected pointers are
        // exactly those of the forward operations.
        var changeSet = new WorkflowChangeSet(
            envelope.CommandId,
            envelope.Kind,
            new JObject { ["name"] = requestedPublicName }.ToString(Formatting.None),
            string.IsNullOrEmpty(desiredDocumentName)
                ? "Use receiver name for workflow"
                : "Rename workflow",
            options.HistoryGroupId,
            forward,
            inverse,
            [rootSettingGuid],
            forward.Select(operation => operation.JsonPointer));
        return BuildReadyPreview(envelope, options, changeSet);
    }

    /// <summary>
    /// Appends one forward operation and a matching inverse when the property differs from
    /// desiredValue, and nothing when it already matches. Values are written as compact JSON text,
    /// so Billing becomes the quoted string "Billing".
    /// </summary>
    private static void AppendStringPropertyChange(
        JToken? currentToken,
        string jsonPointer,
        string desiredValue,
        ICollection<WorkflowChangeOperation> forward,
        ICollection<WorkflowChangeOperation> inverse)
    {
        var desiredToken = new JValue(desiredValue).ToString(Formatting.None);
        // A missing property is added even when the desired value is empty, with a Remove as its
        // inverse.
        if (currentToken is null)
        {
            forward.Add(new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Add,
                jsonPointer,
                desiredToken,
                null));
            inverse.Add(new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Remove,
                jsonPointer,
                null,
                desiredToken));
            return;
        }
        // A present token is compared as a string, with null read as empty. The only caller in
        // this file checks that the token is a string before calling.
        if (string.Equals(
            currentToken.Value<string>() ?? string.Empty,
            desiredValue,
            StringComparison.Ordinal))
            return;

        // The current value is captured as compact JSON so the inverse Replace can restore it. The
        // two value slots are swapped between the forward and inverse operations.
        var currentText = currentToken.ToString(Formatting.None);
        forward.Add(new WorkflowChangeOperation(
            WorkflowChangeScope.Document,
            WorkflowChangeKind.Replace,
            jsonPointer,
            desiredToken,
            currentText));
        inverse.Add(new WorkflowChangeOperation(
            WorkflowChangeScope.Document,
            WorkflowChangeKind.Replace,
            jsonPointer,
            currentText,
            desiredToken));
    }

    /// <summary>
    /// Sets or clears an activity's Disabled flag. It first checks that the activity resolves, that
    /// it allows toggling, that its flags are well typed, and, when enabling, that its receiver
    /// type may be enabled.
    /// </summary>
    private WorkflowCommandPreview PreviewSetDisabled(WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // settingId must be a string that parses as a Guid, and disabled must be a JSON boolean.
        // Unlike the name and note commands, extra payload properties are not rejected.
        if (envelope.GetPayloadClone() is not JObject payload
            || payload["settingId"] is not { Type: JTokenType.String }
            || !Guid.TryParse(payload["settingId"]!.Value<string>(), out var settingId)
            || payload["disabled"] is not { Type: JTokenType.Boolean })
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null, Diagnostic("command.payload.invalid",
                    "SetActivityDisabledV1 payload is invalid."));
        // A resolution failure is returned as the rejection diagnostic that the projection
        // supplied.
        if (!state.Projection.TryResolveLogicalActivity(settingId, false,
                out var target, out var resolveFailure) || target is null)
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null, resolveFailure);
        // DisableNotAvailable is optional but must be a boolean when present. When true, the
        // activity cannot be toggled in either direction.
        var currentUnavailable = target.Setting["DisableNotAvailable"];
        if (currentUnavailable is not null && currentUnavailable.Type != JTokenType.Boolean)
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null, Diagnostic(
                    "command.disabledCapability.invalid",
                    "DisableNotAvailable must be a JSON boolean.",
                    settingId, target.JsonPointer + "/DisableNotAvailable"));
        if (currentUnavailable is not null && currentUnavailable.Value<bool>())
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null, Diagnostic(
                    "command.disabledCapability.unavailable",
                    "This activity does not support enable/disable.",
                    settingId, target.JsonPointer + "/DisableNotAvailable"));
        var currentToken = target.Setting["Disabled"];
        if (currentToken is not null && currentToken.Type != JTokenType.Boolean)
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected,
                changeSet: null, candidate: null, Diagnostic(
                    "command.disabledValue.invalid", "Disabled must be a JSON boolean.",
                    settingId, target.JsonPointer + "/Disabled"));
        var desired = payload["disabled"]!.Value<bool>();
        // Only enabling is blocked for the unsupported web service receiver type. Disabling such a
        // receiver still proceeds.
        if (!desired && WorkflowActivityRailSemantics.IsUnsupportedWebServiceReceiverType(
                target.TypeName))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                changeSet: null,
                candidate: null,
                Diagnostic(
                    "command.disabledCapability.webServiceReceiver.unsupported",
                    "The legacy WCF/Web Service Receiver cannot be enabled in this version. Change it to a supported receiver type.",
                    settingId,
                    target.JsonPointer));
        }
        // A missing Disabled property counts as false. So asking to enable an activity that has no
        // Disabled property yields NoChange rather than an Add.
        var current = currentToken is not null && currentToken.Value<bool>();
        if (desired == current)
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange,
                changeSet: null, candidate: null);
        // A missing Disabled property becomes an Add with a Remove inverse. A present one becomes
        // a Replace pair that carries its current compact JSON, so the inverse restores it.
        var pointer = target.JsonPointer + "/Disabled";
        var desiredText = desired ? "true" : "false";
        WorkflowChangeOperation forward, inverse;
        if (currentToken is null)
        {
            forward = new WorkflowChangeOperation(WorkflowChangeScope.Document,
                WorkflowChangeKind.Add, pointer, desiredText, null);
            inverse = new WorkflowChangeOperation(WorkflowChangeScope.Document,
                WorkflowChangeKind.Remove, pointer, null, desiredText);
        }
        else
        {
            var currentText = currentToken.ToString(Formatting.None);
            forward = new WorkflowChangeOperation(WorkflowChangeScope.Document,
                WorkflowChangeKind.Replace, pointer, desiredText, currentText);
            inverse = new WorkflowChangeOperation(WorkflowChangeScope.Document,
                WorkflowChangeKind.Replace, pointer, currentText, desiredText);
        }
        // The stored payload is rebuilt from the parsed Guid in its default string form and the
        // boolean, dropping any other payload properties. The label follows the requested
        // direction.
        var changeSet = new WorkflowChangeSet(envelope.CommandId, envelope.Kind,
            new JObject
            {
                ["settingId"] = settingId.ToString(),
                ["disabled"] = desired
            }.ToString(Formatting.None),
            desired ? "Disable activity" : "Enable activity", options.HistoryGroupId,
            [forward], [inverse], [settingId], [pointer]);
        return BuildReadyPreview(envelope, options, changeSet);
    }
}
