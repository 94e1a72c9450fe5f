/*
 * Builds command previews for four document edits: a receiver variable-transformer mutation
 * (handed to a semantics helper), the workflow Save Note, documentation text on the receiver or
 * its activities, and the workflow name. Each preview checks the payload shape strictly and
 * returns NoChange when the current value already matches. Otherwise it returns a change set with
 * forward and inverse operations, and none of them writes to `state`. The note and documentation
 * paths edit a deep clone and let WorkflowLegacyMutation diff old against new. The name path
 * builds its operations itself through AppendStringPropertyChange and passes them to
 * BuildReadyPreview.
 */
using DravaZo.MessageParsers;



using IntegrationHost.WorkflowDesigner.Core.Commands;

using Newtonsoft.Json;

using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core
{
    /// <summary>
    /// Represents the synchronized designer document/editor-state pair and active atomic command coordinator.
    /// </summary>
    public sealed partial class WorkflowDocumentSession
    {
        /// <summary>
        /// Reads the typed payload and lets the bootstrap semantics build the change set and
        /// candidate state from the current `state`, the command identity and the options' history
        /// group.
        /// </summary>
        private WorkflowCommandPreview PreviewMutateReceiverWorkflowVariableTransformer(WorkflowCommandEnvelope? envelope, WorkflowExecutionOptions options)
        {
            WorkflowCommandEnvelope value = envelope!;
            // A payload that cannot be read as MutateReceiverWorkflowVariableTransformerV1 is
            // rejected with the generic invalid-payload code before any build is attempted.
            if (!ReceiverWorkflowVariableTransformerBootstrapSemantics.TryReadPublicPayload(value.GetPayloadClone(), out MutateReceiverWorkflowVariableTransformerV1 payload))
            {
                return CreatePreview(value, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new WorkflowDiagnostic[]
                {
                    Diagnostic("command.payload.invalid", "MutateReceiverWorkflowVariableTransformerV1 payload is invalid.")
                });
            }

            ReceiverWorkflowVariableTransformerBootstrapBuildResult result = ReceiverWorkflowVariableTransformerBootstrapSemantics.Build(
                state,
                value.CommandId,
                value.Kind,
                options.HistoryGroupId,
                payload);

            // A Ready status alone is not enough: a missing change set or candidate state also
            // rejects, using the build result's own diagnostic.
            if (result.Status != ReceiverWorkflowVariableTransformerBootstrapBuildStatus.Ready || result.ChangeSet == null || result.CandidateState == null)
                return CreatePreview(value, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new[] { result.Diagnostic! });

            // The candidate projection's diagnostics are returned with the ready preview.
            return CreatePreview(value, options, WorkflowCommandPreviewStatus.Ready, result.ChangeSet, result.CandidateState, result.CandidateState.Projection.Diagnostics);
        }

        /// <summary>
        /// Previews setting or clearing the document-level Save Note; grouped commands are refused.
        /// </summary>
        private WorkflowCommandPreview PreviewSetWorkflowSaveNote(WorkflowCommandEnvelope? envelope, WorkflowExecutionOptions options)
        {
            // The payload must be an object with exactly one property, a string "note", so
            // {"note":"x","extra":1} is rejected because its Count is 2.
            if (options.HistoryGroupId != null || envelope?.GetPayloadClone() is not JObject payloadProbe || payloadProbe.Count != 1 ||
                payloadProbe["note"]?.Type != JTokenType.String)
            {
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new[]
                {
                    Diagnostic("command.saveNote.payload.invalid", "SetWorkflowSaveNoteV1 requires one ungrouped string note.")
                });
            }
            string note = payloadProbe["note"]!.Value<string>() ?? string.Empty;
            // The note may have at most 240 characters and no leading or trailing whitespace. It
            // may contain no control characters, newlines included, so " draft" is rejected
            // because trimming changes it.
            if (note.Length > 240 || !string.Equals(note, note.Trim(), StringComparison.Ordinal) || note.Any(character => char.IsControl(character)))
            {
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new[]
                {
                    Diagnostic("command.saveNote.value.invalid", "The workflow Save Note must be trimmed, contain no control characters, and contain at most 240 characters.")
                });
            }
            // The comparison uses the stored note as normalized by GetWorkflowSaveNoteUnderLock,
            // so sending "" when no valid note is stored gives NoChange.
            if (string.Equals(GetWorkflowSaveNoteUnderLock(), note, StringComparison.Ordinal))
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.NoChange, changeSet: null, stateAfterPreview: null, Array.Empty<WorkflowDiagnostic>());
            JObject candidateDocument = (JObject)state.Document.DeepClone();
            // An empty note removes the property rather than storing an empty string.
            if (string.IsNullOrEmpty(note))
                candidateDocument.Remove("WorkflowDesignerSaveNote");
            else
                candidateDocument["WorkflowDesignerSaveNote"] = note;
            JObject candidateEditorState = (JObject)state.EditorState.DeepClone();
            try
            {
                // Building the candidate state can throw; the catch below turns the listed
                // exception types into a rejection.
                WorkflowDocumentState candidateState = WorkflowDocumentState.Create(candidateDocument, candidateEditorState);
                // Diffs the original and candidate document and editor state to get the forward
                // and inverse operations.
                WorkflowChangeSet changeSet = WorkflowLegacyMutation.BuildChangeSet(
                    envelope!.CommandId,
                    "Set workflow Save Note",
                    historyGroupId: null,
                    state.Document,
                    state.EditorState,
                    candidateDocument,
                    candidateEditorState);
                // The diffed operations are re-wrapped so the recorded change set keeps the
                // envelope's kind and raw payload JSON, with no affected setting IDs because the
                // note belongs to the document.
                WorkflowChangeSet recordedChangeSet = new WorkflowChangeSet(
                    envelope.CommandId,
                    envelope.Kind,
                    envelope.PayloadJson,
                    "Set workflow Save Note",
                    historyGroupId: null,
                    changeSet.ForwardOperations,
                    changeSet.InverseOperations,
                    Array.Empty<Guid>(),
                    changeSet.AffectedJsonPointers);
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Ready, recordedChangeSet, candidateState, candidateState.Projection.Diagnostics);
            }
            catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
            {
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new[]
                {
                    Diagnostic("command.saveNote.failed", exception.Message)
                });
            }
        }

        /// <summary>
        /// Previews editing either the receiver's project-context overview or a documentation note
        /// on the receiver or one of its listed activities.
        /// </summary>
        private WorkflowCommandPreview PreviewSetDocumentationNote(WorkflowCommandEnvelope? envelope, WorkflowExecutionOptions options)
        {
            // The payload needs exactly three properties: a string "settingId" that parses as a
            // GUID, a boolean "projectContext" and a string "text". Grouped commands are refused.
            if (options.HistoryGroupId != null || envelope?.GetPayloadClone() is not JObject payloadProbe || payloadProbe.Count != 3 ||
                payloadProbe["settingId"]?.Type != JTokenType.String ||
                !Guid.TryParse(payloadProbe["settingId"]!.Value<string>(), out Guid settingId) ||
                payloadProbe["projectContext"]?.Type != JTokenType.Boolean ||
                payloadProbe["text"]?.Type != JTokenType.String)
            {
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new[]
                {
                    Diagnostic("command.documentationNote.payload.invalid", "SetDocumentationNoteV1 requires an ungrouped setting ID, project-context flag, and text.")
                });
            }
            bool projectContext = payloadProbe["projectContext"]!.Value<bool>();
            string text = payloadProbe["text"]!.Value<string>() ?? string.Empty;
            // Text is capped at 4000 characters and must already be trimmed. Line feeds are
            // allowed, but carriage returns and other control characters are not, so "a\r\nb" is
            // rejected.
            if (text.Length > 4000 || !string.Equals(text, text.Trim(), StringComparison.Ordinal) || text.Contains('\r') ||
                text.Any(character => char.IsControl(character) && character != '\n'))
            {
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new[]
                {
                    Diagnostic("command.documentationNote.value.invalid", "Documentation text must be trimmed, use line feeds only, contain no other control characters, and contain at most 4000 characters.")
                });
            }
            // The target objects below are found inside this clone, so assigning to them edits the
            // candidate and leaves the live document alone.
            JObject candidateDocument = (JObject)state.Document.DeepClone();
            JArray? settings = candidateDocument["WorkflowPattern"] as JArray;
            // The receiver is taken to be the first object in WorkflowPattern.
            JObject? receiver = settings?.OfType<JObject>().FirstOrDefault();
            // The target is the first setting whose "Id" parses to the requested GUID.
            JObject? target = settings?.OfType<JObject>().FirstOrDefault(setting =>
                Guid.TryParse(setting["Id"]?.ToString(), out Guid id) && id == settingId);
            JArray? receiverActivities = receiver?["Activities"] as JArray;
            // True when the receiver's Activities array holds an entry whose text parses to the
            // requested GUID.
            bool activityTarget = receiverActivities?.Any(activity =>
                Guid.TryParse(activity.ToString(), out Guid id) && id == settingId) == true;
            // With projectContext the target must be the receiver itself; otherwise it may be the
            // receiver or a listed activity. A setting found in WorkflowPattern but absent from
            // Activities is therefore rejected.
            if (target == null || (projectContext ? target != receiver : target != receiver && !activityTarget))
            {
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new[]
                {
                    Diagnostic("command.documentationNote.target.invalid", "Documentation text can be set on the receiver or one of its activities; project context belongs to the receiver.")
                });
            }

            // The project-context flag selects which property is written: DocumentationOverview or
            // DocumentationNote.
            string field = projectContext ? "DocumentationOverview" : "DocumentationNote";
            // A missing or non-string field counts as empty, so sending "" against a non-string
            // field gives NoChange and leaves that field as it is.
            string currentValue = target[field]?.Type == JTokenType.String ? target[field]!.Value<string>() ?? string.Empty : string.Empty;
            if (string.Equals(currentValue, text, StringComparison.Ordinal))
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.NoChange, changeSet: null, stateAfterPreview: null, Array.Empty<WorkflowDiagnostic>());
            // Empty text removes the field instead of storing "".
            if (text.Length == 0)
                target.Remove(field);
            else
                target[field] = text;
            string commandLabel = projectContext ? "Edit documentation project context" : "Edit documentation note";
            JObject candidateEditorState = (JObject)state.EditorState.DeepClone();
            try
            {
                WorkflowDocumentState candidateState = WorkflowDocumentState.Create(candidateDocument, candidateEditorState);
                WorkflowChangeSet changeSet = WorkflowLegacyMutation.BuildChangeSet(
                    envelope!.CommandId,
                    commandLabel,
                    historyGroupId: null,
                    state.Document,
                    state.EditorState,
                    candidateDocument,
                    candidateEditorState);
                // Records the edited setting's GUID as the affected setting, next to the
                // envelope's kind and raw payload.
                WorkflowChangeSet recordedChangeSet = new WorkflowChangeSet(
                    envelope.CommandId,
                    envelope.Kind,
                    envelope.PayloadJson,
                    commandLabel,
                    historyGroupId: null,
                    changeSet.ForwardOperations,
                    changeSet.InverseOperations,
                    new[] { settingId },
                    changeSet.AffectedJsonPointers);
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Ready, recordedChangeSet, candidateState, candidateState.Projection.Diagnostics);
            }
            catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
            {
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new[]
                {
                    Diagnostic("command.documentationNote.failed", exception.Message)
                });
            }
        }

        /// <summary>
        /// Returns the stored Save Note, or empty when it is missing, not a string, or fails the
        /// same length, trim and control-character rules applied to new notes.
        /// </summary>
        private string GetWorkflowSaveNoteUnderLock()
        {
            JToken? value = state.Document["WorkflowDesignerSaveNote"];
            if (value?.Type != JTokenType.String)
                return string.Empty;
            string note = value.Value<string>() ?? string.Empty;
            if (note.Length > 240 || !string.Equals(note, note.Trim(), StringComparison.Ordinal) || note.Any(character => char.IsControl(character)))
                return string.Empty;
            return note;
        }

        /// <summary>
        /// Previews renaming the workflow, which can touch the receiver's Name, its
        /// WorkflowPatternName and the document's top-level Name. Unlike the note previews, this
        /// one accepts a history group and passes it into the change set.
        /// </summary>
        private WorkflowCommandPreview PreviewSetWorkflowName(WorkflowCommandEnvelope? envelope, WorkflowExecutionOptions options)
        {
            // The payload must be an object with exactly one string property, "name".
            if (envelope?.GetPayloadClone() is not JObject payloadProbe || payloadProbe.Count != 1 || payloadProbe["name"]?.Type != JTokenType.String)
            {
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new[]
                {
                    Diagnostic("command.payload.invalid", "SetWorkflowNameV1 requires one string name.")
                });
            }

            // Takes the root-activity entries from the projection's public index. A rename needs
            // exactly one, with an ID and a PatternIndex that points at an object inside
            // WorkflowPattern.
            IEnumerable<WorkflowSettingIndexEntry> receiverRoots = state.Projection.CreatePublicIndex().Settings
                .Where(entry => entry.Role == WorkflowSettingRole.RootActivity);
            WorkflowSettingIndexEntry[] receiverRootArray = receiverRoots.ToArray();
            if (receiverRootArray.Length != 1 || receiverRootArray[0].SettingId == null ||
                state.Document["WorkflowPattern"] is not JArray rootSettings || receiverRootArray[0].PatternIndex < 0 ||
                receiverRootArray[0].PatternIndex >= rootSettings.Count || rootSettings[receiverRootArray[0].PatternIndex] is not JObject receiver)
            {
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new[]
                {
                    Diagnostic("command.workflowName.root.invalid", "The workflow must have one unambiguous receiver root before its name can be changed.")
                });
            }

            Guid receiverId = receiverRootArray[0].SettingId!.Value;
            JToken? currentReceiverName = receiver["Name"];
            JToken? currentWorkflowStepName = receiver["WorkflowPatternName"];
            JToken? currentDocumentName = state.Document["Name"];
            // Each of the three name properties must be absent or a JSON string; any other type
            // rejects and points at the receiver.
            if (currentReceiverName?.Type is not (null or JTokenType.String) ||
                currentWorkflowStepName?.Type is not (null or JTokenType.String) ||
                currentDocumentName?.Type is not (null or JTokenType.String))
            {
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.Rejected, changeSet: null, stateAfterPreview: null, new[]
                {
                    Diagnostic("command.workflowName.value.invalid", "Workflow and receiver names must be JSON strings.", receiverId, receiverRootArray[0].JsonPointer)
                });
            }

            // Name derivation works on a copy of the receiver. When the editor state's nameModes
            // has a string entry keyed by the receiver GUID in "D" format, that entry replaces the
            // copy's WorkflowDesignerNameMode.
            JObject receiverAfterRemovingStaleMode = (JObject)receiver.DeepClone();
            if (state.EditorState["nameModes"] is JToken knownNameModes &&
                knownNameModes[receiverId.ToString("D")]?.Type == JTokenType.String)
            {
                receiverAfterRemovingStaleMode["WorkflowDesignerNameMode"] =
                    state.EditorState["nameModes"]![receiverId.ToString("D")]!.DeepClone();
            }
            // The automatic name is derived from the copied receiver and is used only to decide
            // whether the receiver's current names were generated.
            string generatedName = WorkflowReceiverNameSemantics.DeriveAutomaticName(receiverAfterRemovingStaleMode);
            string explicitName = payloadProbe["name"]!.Value<string>() ?? string.Empty;
            // The receiver's own Name is rewritten only when its mode is "auto" (any letter case)
            // or when its current WorkflowPatternName or Name matches the generated name.
            bool updateReceiverName =
                string.Equals(receiverAfterRemovingStaleMode["WorkflowDesignerNameMode"]?.ToString(), "auto", StringComparison.OrdinalIgnoreCase) ||
                WorkflowReceiverNameSemantics.IsGeneratedName(currentWorkflowStepName?.ToString(), generatedName) ||
                WorkflowReceiverNameSemantics.IsGeneratedName(currentReceiverName?.ToString(), generatedName);
            string receiverName = WorkflowReceiverNameSemantics.DeriveWorkflowFallbackName(receiverAfterRemovingStaleMode);
            // An explicit name that is blank or equal to the receiver's fallback name is stored as
            // empty. For example, with fallback "Orders" and explicit "Orders",
            // WorkflowPatternName becomes "" and the document Name becomes "Orders".
            string workflowStepName = string.IsNullOrWhiteSpace(explicitName) || string.Equals(explicitName, receiverName, StringComparison.Ordinal)
                ? string.Empty
                : explicitName;
            // The document name is the explicit step name when there is one, otherwise the
            // receiver's fallback name.
            string documentName = string.IsNullOrEmpty(workflowStepName) ? receiverName : workflowStepName;
            var forward = new List<WorkflowChangeOperation>();
            var inverse = new List<WorkflowChangeOperation>();
            if (updateReceiverName)
                AppendStringPropertyChange(currentReceiverName, receiverRootArray[0].JsonPointer + "/Name", receiverName, forward, inverse);
            AppendStringPropertyChange(currentWorkflowStepName, receiverRootArray[0].JsonPointer + "/WorkflowPatternName", workflowStepName, forward, inverse);
            AppendStringPropertyChange(currentDocumentName, "/Name", documentName, forward, inverse);
            // If none of the three properties differ, nothing is recorded and the preview reports
            // NoChange.
            if (forward.Count == 0)
                return CreatePreview(envelope!, options, WorkflowCommandPreviewStatus.NoChange, changeSet: null, stateAfterPreview: null, Array.Empty<WorkflowDiagnostic>());

            //  The semantic payload keeps the typed command's visible name; the generation changes are explicit undoable operations.
            WorkflowChangeSet changeSet = new WorkflowChangeSet(
                envelope!.CommandId,
                envelope.Kind,
                new JObject { ["name"] = explicitName }.ToString(Formatting.None),
                string.IsNullOrEmpty(workflowStepName) ? "Use receiver name for workflow" : "Rename workflow",
                options.HistoryGroupId,
                forward,
                inverse,
                new[] { receiverId },
                forward.Select(operation => operation.JsonPointer));
            // No candidate document is built here; the hand-built change set goes straight to
            // BuildReadyPreview.
            return BuildReadyPreview(envelope!, options, changeSet);
        }

        /// <summary>
        /// Appends a forward operation and its matching inverse that move one document string
        /// property to the desired value, or appends nothing when the values already match.
        /// </summary>
        private static void AppendStringPropertyChange(
            JToken? currentToken,
            string jsonPointer,
            string desiredValue,
            ICollection<WorkflowChangeOperation> forward,
            ICollection<WorkflowChangeOperation> inverse)
        {
            // The desired value is stored as serialized JSON, so Orders becomes the quoted literal
            // "Orders".
            string desiredSerialized = new JValue(desiredValue).ToString(Formatting.None);
            if (currentToken == null)
            {
                // A missing property is added even when the desired value is empty, and undo
                // removes it again.
                forward.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Add, jsonPointer, desiredSerialized, null));
                inverse.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Remove, jsonPointer, null, desiredSerialized));
                return;
            }

            // A JSON null token compares as empty, so a null current value against a desired ""
            // produces no operation.
            bool sameValue = string.Equals(currentToken.Value<string>() ?? string.Empty, desiredValue, StringComparison.Ordinal);
            if (sameValue)
                return;

            // The previous token is kept in its raw serialized form so that undo restores exactly
            // what was there before.
            string previousSerialized = currentToken.ToString(Formatting.None);
            forward.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Replace, jsonPointer, desiredSerialized, previousSerialized));
            inverse.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Replace, jsonPointer, previousSerialized, desiredSerialized));
        }
    }
}
