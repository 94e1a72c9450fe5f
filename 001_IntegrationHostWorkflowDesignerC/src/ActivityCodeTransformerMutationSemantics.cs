/*
 * Validates and applies one add, edit, delete or move of a Code Transformer action in an
 * activity's private transformer host inside a workflow document, and turns it into a change set
 * that can be replayed. TryReadPublicPayload checks the shape of an incoming JSON payload and
 * packs it into a command that holds the expected action list and the mutation as compact JSON
 * strings. Build parses those strings again, resolves the activity and its host, and compares the
 * host's current actions with the expected preimage. It then applies the mutation to a copy,
 * checks that the trace step is unique, writes the result into a cloned document (creating the
 * host if it is missing), diffs the states into a change set and replays it atomically. Validation
 * failures come back as Rejected results with an error diagnostic; only a null state or command
 * throws.
 */
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Text;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Holds only constants and static methods with no shared mutable state, so its methods can be
/// called in any order and from any thread.
/// </summary>
internal static class ActivityCodeTransformerMutationSemantics
{
    /// <summary>
    /// Compared ordinally with the trimmed text before the first comma of an action's "$type".
    /// </summary>
    private const string CodeTransformerType = "DravaZo.Functions.Settings.CodeTransformerAction";
    /// <summary>
    /// Compared case-insensitively with the Name parsed from the text after the first comma of
    /// "$type", so version, culture or key parts after the name do not affect the match.
    /// </summary>
    private const string WorkflowAssembly = "DravaZoWorkflow";
    /// <summary>
    /// Source text with CRLF line breaks; the escaped quotes belong to the C# snippet itself.
    /// </summary>
    internal const string RuntimeDefaultCode = "//The following code is just a indication for getting started for transformers. Edit or delete as you wish.\r\n//CurrentHL7 is the message this transformer edits, as HL7, and ReceivedHL7 is the message the workflow received.\r\n//CurrentActivity.Message and ReceivedMessage are the same messages for any message type.\r\n\r\n//Copy a value from the received message (MSH-3)\r\nstring value = ReceivedHL7.GetValueAtPath(\"MSH-3\");\r\n\r\n//Write the value to this message (MSH-3)\r\nCurrentHL7.SetValueAtPath(\"MSH-3\", value);\r\n\r\n//Loop over the received message's OBX segments\r\nforeach (IHL7Segment obx in ReceivedHL7.GetSegments(\"OBX\"))\r\n{\r\n    string observationValue = obx.GetFieldValue(5);\r\n}\r\n\r\n//Set a variable value\r\nSetVariable(\"MyVariable\", \"ValueOfMyVariable\");\r\n\r\n//Get a variable value\r\nstring myVariable = GetVariable(\"MyVariable\");";

    /// <summary>
    /// Returns false if the payload is not an object with exactly these four keys, if either GUID
    /// is missing, malformed or empty, if expectedActions is not an array of objects, or if the
    /// mutation fails TryParseMutation. On success both parts are serialized again as compact JSON,
    /// and the parsed mutation is discarded because Build parses the strings itself.
    /// </summary>
    internal static bool TryReadPublicPayload(JToken? payloadToken, out MutateActivityCodeTransformerV1 command)
    {
        // The out value is a placeholder with empty GUIDs, "[]" and "{}" so callers never get
        // null, even when the method returns false.
        command = new MutateActivityCodeTransformerV1(Guid.Empty, Guid.Empty, "[]", "{}");
        // The checks short-circuit from left to right, so each pattern variable is used only after
        // the check that binds it has passed. Equal activity and host IDs are not rejected here;
        // Build rejects them.
        if (payloadToken is not JObject payload
            || !HasExactProperties(payload, "activitySettingId", "transformerHostSettingId", "expectedActions", "mutation")
            || !TryReadNonEmptyGuid(payload["activitySettingId"], out var activitySettingId)
            || !TryReadNonEmptyGuid(payload["transformerHostSettingId"], out var transformerHostSettingId)
            || payload["expectedActions"] is not JArray expectedActions
            || expectedActions.Any(action => action is not JObject)
            || payload["mutation"] is not JObject mutation
            || !TryParseMutation(mutation, out _))
        {
            return false;
        }

        // Formatting.None writes compact text; an empty expected list becomes "[]".
        command = new MutateActivityCodeTransformerV1(
            activitySettingId,
            transformerHostSettingId,
            expectedActions.ToString(Formatting.None),
            mutation.ToString(Formatting.None));
        return true;
    }

    /// <summary>
    /// Runs the checks in a fixed order and returns Rejected, NoChange or Ready. Only Ready carries
    /// a change set and a replayed state. The incoming state's document and editor state are only
    /// read; every write goes to deep clones.
    /// </summary>
    internal static ActivityCodeTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityCodeTransformerV1 command)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);
        // A mutation must be its own history entry, so any history group ID is rejected before the
        // other checks run.
        if (historyGroupId is not null) return Rejected("command.codeTransformer.group.invalid", "A Code Transformer mutation is one discrete history item and cannot join a history group.", command.ActivitySettingId);
        // Equal IDs would make the activity its own host, so all three conditions are rejected
        // with the same code.
        if (command.ActivitySettingId == Guid.Empty || command.TransformerHostSettingId == Guid.Empty || command.ActivitySettingId == command.TransformerHostSettingId)
            return Rejected("command.codeTransformer.identity.invalid", "The activity and transformer host must have distinct, non-empty setting IDs.", command.ActivitySettingId);
        // The command's JSON strings are parsed again here, so commands built without
        // TryReadPublicPayload are held to the same shape rules.
        if (!TryParseActions(command.ExpectedActionsJson, out var expectedActions))
            return Rejected("command.codeTransformer.preimage.invalid", "ExpectedActionsJson must contain one JSON array whose entries are all objects.", command.TransformerHostSettingId);
        // The null check is there because the out value is nullable, even though a true result
        // always sets it.
        if (!TryParseMutation(command.MutationJson, out var mutation) || mutation is null)
            return Rejected("command.codeTransformer.mutation.invalid", "MutationJson must contain exactly one supported Code Transformer add, edit, delete, or move operation.", command.TransformerHostSettingId);

        // A root activity or a reachable child activity may own the Code Transformer host.
        if (!state.Projection.TryResolveLogicalActivity(command.ActivitySettingId, requireChild: false, out WorkflowSettingEntry? activity, out WorkflowDiagnostic? failure) || activity is null)
            return new ActivityCodeTransformerMutationBuildResult(ActivityCodeTransformerMutationBuildStatus.Rejected, null, null, failure);
        // Every later write and pointer depends on WorkflowPattern being an array, so any other
        // shape is rejected at the /WorkflowPattern pointer.
        if (state.Document["WorkflowPattern"] is not JArray workflowPattern) return Rejected("command.codeTransformer.document.invalid", "WorkflowPattern must be an array.", command.ActivitySettingId, "/WorkflowPattern");
        // Host resolution is shared with the mapping semantics. Its diagnostic is translated: for
        // example, a code that contains "mapping" is reported with "codeTransformer" in its place.
        if (!ActivityMappingMutationSemantics.TryResolvePrivateActivityTransformerHost(workflowPattern, activity, command.TransformerHostSettingId, out var host, out var hostFailure) || host is null)
            return Rejected(TranslateSharedCode(hostFailure!.Code), TranslateSharedMessage(hostFailure!.Message), hostFailure.SettingId, hostFailure.JsonPointer);

        // HostIndex locates the host in WorkflowPattern for the update and for pointers.
        // CreateHost is set when the activity does not have a host yet.
        var hostIndex = host.HostIndex;
        var existingHost = host.Host;
        var createHost = host.CreateHost;
        // Delete, move and edit all need an existing row, so when there is no host they are
        // rejected with a host-specific diagnostic instead of a row-index error.
        if (createHost && mutation.Kind != ActivityCodeTransformerMutationKind.Add)
            return Rejected("command.codeTransformer.host.create.invalid", "A missing transformer host can be created only by adding one Code Transformer action.", command.ActivitySettingId, activity.JsonPointer);
        // With no host, the current list is empty, so expectedActions must be "[]" to pass the
        // stale check that follows.
        JArray currentActions = createHost ? [] : (JArray)existingHost["Transformers"]!;
        // This is the optimistic concurrency check: any difference between the stored actions and
        // the preimage the client saw, including a change in row order, rejects the command as
        // stale.
        if (!JToken.DeepEquals(currentActions, expectedActions))
            return Rejected("command.codeTransformer.preimage.stale", "The transformer actions changed after this Code Transformer mutation was prepared.", command.TransformerHostSettingId, createHost ? activity.JsonPointer : $"/WorkflowPattern/{hostIndex}/Transformers");

        // TryApplyMutation works on a clone of currentActions. Its diagnostic is passed back as is
        // when it fails.
        if (!TryApplyMutation(currentActions, mutation, command.ActivitySettingId, out JArray desiredActions, out string description, out bool noChange, out WorkflowDiagnostic? mutationFailure))
            return new ActivityCodeTransformerMutationBuildResult(ActivityCodeTransformerMutationBuildStatus.Rejected, null, null, mutationFailure);
        // The uniqueness check runs only when the mutation's action has a TraceStepId that parses
        // to a non-empty GUID; add and edit are the only kinds that carry an action.
        if (mutation.CodeTransformer?["TraceStepId"] is { } candidateTraceStepId
            && Guid.TryParse(candidateTraceStepId.Value<string>(), out var candidateStepId)
            && candidateStepId != Guid.Empty)
        {
            // For an edit within range, the row being replaced is excluded, so an edit that keeps
            // its own TraceStepId does not collide with itself. For an add there is no such row,
            // so every existing Code Transformer counts.
            JObject? retainedRow = mutation.Kind == ActivityCodeTransformerMutationKind.Edit && mutation.RowIndex >= 0 && mutation.RowIndex < currentActions.Count
                ? currentActions[mutation.RowIndex] as JObject : null;
            // The search covers every descendant of the whole WorkflowPattern, not just this host,
            // so a step identity is unique across the workflow. Parsed GUIDs are compared, so the
            // same GUID written in different letter case or format still counts as a duplicate.
            // The row exclusion compares references.
            if (workflowPattern.Descendants().OfType<JObject>().Any(row => row != retainedRow
                && IsCodeTransformer(row)
                && row["TraceStepId"]?.Value<string>() is { } rowTrace
                && Guid.TryParse(rowTrace, out var rowTraceStepId)
                && rowTraceStepId == candidateStepId))
                return Rejected("command.codeTransformer.traceStep.duplicate", "A Code step identity must be unique in this workflow.", command.ActivitySettingId);
        }
        // A no-op is reported only after validation and the uniqueness check pass, so an invalid
        // no-op request is still rejected.
        if (noChange)
            return new ActivityCodeTransformerMutationBuildResult(ActivityCodeTransformerMutationBuildStatus.NoChange, null, null,
                Diagnostic("command.codeTransformer.noChange", string.Empty, settingId: command.ActivitySettingId, jsonPointer: createHost ? activity.JsonPointer : $"/WorkflowPattern/{hostIndex}/Transformers"));

        // The catch turns JSON, argument and invalid-operation exceptions from cloning, indexing
        // and change-set building into a rejection; other exceptions propagate.
        try
        {
            // Both document and editor state are cloned so the originals can stay the "before"
            // side of the diff and the replay base.
            var updated = (JObject)state.Document.DeepClone();
            var updatedEditorState = (JObject)state.EditorState.DeepClone();
            var updatedPattern = (JArray)updated["WorkflowPattern"]!;
            // The activity is looked up in the clone by its PatternIndex, so setting its
            // Transformers property changes only the copy.
            JObject updatedActivity = WorkflowTemplateTextSemantics.GetPatternSetting(updated, activity.PatternIndex);
            if (createHost)
            {
                // The new host is appended to the end of the pattern and takes the document
                // version read from the original pattern.
                updatedPattern.Add(ActivityMappingMutationSemantics.CreatePrivateActivityTransformerHost(
                    command.TransformerHostSettingId,
                    ActivityMappingMutationSemantics.GetWorkflowDocumentVersion(workflowPattern),
                    desiredActions));
                // The activity's Transformers property is set to the new host's ID string, which
                // links the activity to the host just added.
                updatedActivity["Transformers"] = command.TransformerHostSettingId.ToString();
            }
            else
            {
                ((JObject)updatedPattern[hostIndex])["Transformers"] = desiredActions.DeepClone();
            }
            // The desired state is the target that the change set must reproduce.
            WorkflowDocumentState desired = WorkflowDocumentState.Create(updated, updatedEditorState);
            // Diffs the original state against the desired one. The payload is null here and
            // replaced below by the normalized public payload.
            WorkflowChangeSet changes = WorkflowLegacyMutation.BuildChangeSet(commandId, description, null, state.Document, state.EditorState, desired.Document, desired.EditorState);
            string failureMessage = string.Empty;
            // An empty forward list means the diff found nothing even though the mutation reported
            // a change, so it is rejected. Otherwise the forward operations are replayed
            // atomically on the original state.
            if (changes.ForwardOperations.Count == 0
                || !WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState, changes.ForwardOperations, out JObject replayedDocument, out JObject replayedEditorState, out failureMessage))
                return Rejected("command.codeTransformer.changeSet.invalid", string.IsNullOrWhiteSpace(failureMessage) ? "The Code Transformer mutation did not produce an exact change set." : failureMessage, command.ActivitySettingId, activity.JsonPointer);
            WorkflowDocumentState replayed = WorkflowDocumentState.Create(replayedDocument, replayedEditorState);
            // The replay must match the desired state exactly, so the stored forward operations
            // alone are enough to rebuild the result.
            if (!JToken.DeepEquals(replayed.Document, desired.Document)
                || !JToken.DeepEquals(replayed.EditorState, desired.EditorState))
                return Rejected("command.codeTransformer.replay.mismatch", "The Code Transformer mutation could not reproduce its requested state exactly.", command.ActivitySettingId, activity.JsonPointer);

            // The stored payload is rebuilt from the parsed expected actions and the mutation's
            // own object, with commandKind attached. Operations, inverses and affected IDs and
            // pointers are kept from the diff.
            var normalized = new WorkflowChangeSet(commandId, commandKind, CreatePublicPayload(command, expectedActions, mutation.Payload).ToString(Formatting.None), description, null,
                changes.ForwardOperations, changes.InverseOperations, changes.AffectedSettingIds, changes.AffectedJsonPointers);
            // Ready returns the replayed state, not the desired one, so callers get exactly what
            // the operations produce.
            return new ActivityCodeTransformerMutationBuildResult(ActivityCodeTransformerMutationBuildStatus.Ready, normalized, replayed,
                Diagnostic("command.codeTransformer.ready", string.Empty, settingId: command.ActivitySettingId, jsonPointer: activity.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            // The exception message becomes the diagnostic message, reported against the activity.
            return Rejected("command.codeTransformer.change.invalid", exception.Message, command.ActivitySettingId, activity.JsonPointer);
        }
    }

    /// <summary>
    /// Reads currentActions and writes only to desiredActions, a deep clone. Row indexes address
    /// existing rows (0 to Count-1); gap indexes address positions between rows (0 to Count). With
    /// three rows, gap 0 inserts before the first row and gap 3 appends.
    /// </summary>
    private static bool TryApplyMutation(
        JArray currentActions,
        ParsedActivityCodeTransformerMutation mutation,
        Guid activitySettingId,
        out JArray desiredActions,
        out string description,
        out bool noChange,
        out WorkflowDiagnostic? diagnostic)
    {
        desiredActions = (JArray)currentActions.DeepClone();
        // The description is chosen before validation; Build uses it only on success.
        description = GetDescription(mutation.Kind);
        noChange = false;
        // On success the diagnostic stays a placeholder that Build never reads; each failure
        // branch replaces it.
        diagnostic = Diagnostic("command.codeTransformer.mutation.valid", string.Empty);
        switch (mutation.Kind)
        {
            case ActivityCodeTransformerMutationKind.Add:
                // Gap Count is accepted and appends. An add does not care which kinds of action
                // sit next to the gap.
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic("command.codeTransformer.add.gap.invalid", "The Code Transformer insertion gap is outside the current transformer action list.", settingId: activitySettingId);
                    return false;
                }
                var addError = string.Empty;
                // addError starts as empty so it is assigned even when CodeTransformer is null and
                // validation is skipped.
                if (mutation.CodeTransformer is null || !TryValidateNewCodeTransformer(mutation.CodeTransformer, out addError))
                {
                    diagnostic = Diagnostic("command.codeTransformer.add.value.invalid", mutation.CodeTransformer is null ? "A Code Transformer add requires one action object." : addError, settingId: activitySettingId);
                    return false;
                }
                // A clone is inserted so the desired list does not share a node with the parsed
                // mutation.
                desiredActions.Insert(mutation.RowIndex, mutation.CodeTransformer.DeepClone());
                return true;
            case ActivityCodeTransformerMutationKind.Delete:
                // Only rows that are Code Transformer actions can be deleted; other action kinds
                // in the list are refused.
                if (!TryGetCodeTransformerAt(currentActions, mutation.RowIndex, out _, out var deleteError))
                {
                    diagnostic = Diagnostic("command.codeTransformer.delete.row.invalid", deleteError, settingId: activitySettingId);
                    return false;
                }
                desiredActions.RemoveAt(mutation.RowIndex);
                return true;
            case ActivityCodeTransformerMutationKind.Move:
                // Moves also apply only to Code Transformer rows; the row is checked before the
                // gap.
                if (!TryGetCodeTransformerAt(currentActions, mutation.RowIndex, out _, out var moveError))
                {
                    diagnostic = Diagnostic("command.codeTransformer.move.row.invalid", moveError, settingId: activitySettingId);
                    return false;
                }
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic("command.codeTransformer.move.gap.invalid", "The Code Transformer destination gap is outside the current transformer action list.", settingId: activitySettingId);
                    return false;
                }
                // The moving token is taken from the clone, so removing it and inserting it again
                // leaves currentActions untouched.
                JToken moving = desiredActions[mutation.RowIndex];
                desiredActions.RemoveAt(mutation.RowIndex);
                // Removing the row shifts later rows down by one, so a gap after the source drops
                // by one. With four rows, moving row 1 to gap 3 gives destination 2, between the
                // original rows 2 and 3. Gaps 1 and 2 both give destination 1, the same place.
                var destination = mutation.TargetGapIndex > mutation.RowIndex ? mutation.TargetGapIndex - 1 : mutation.TargetGapIndex;
                desiredActions.Insert(destination, moving);
                // When the row lands at its own index the list is unchanged, and Build reports
                // NoChange.
                noChange = destination == mutation.RowIndex;
                return true;
            case ActivityCodeTransformerMutationKind.Edit:
                // The edit target must be an existing Code Transformer row, and its current form
                // is needed for the property-by-property comparison.
                if (!TryGetCodeTransformerAt(currentActions, mutation.RowIndex, out JObject? currentRow, out var editRowError) || currentRow is null)
                {
                    diagnostic = Diagnostic("command.codeTransformer.edit.row.invalid", editRowError, settingId: activitySettingId);
                    return false;
                }
                var editError = string.Empty;
                if (mutation.CodeTransformer is null || !TryValidateEditedCodeTransformer(currentRow, mutation.CodeTransformer, out editError))
                {
                    diagnostic = Diagnostic("command.codeTransformer.edit.value.invalid", mutation.CodeTransformer is null ? "A Code Transformer edit requires one full replacement action object." : editError, settingId: activitySettingId);
                    return false;
                }
                // A replacement identical to the current row is a no-op, and the list is left as
                // the unchanged clone.
                noChange = JToken.DeepEquals(currentRow, mutation.CodeTransformer);
                // A clone is stored so the desired list does not share the mutation's object.
                if (!noChange) desiredActions[mutation.RowIndex] = mutation.CodeTransformer.DeepClone();
                return true;
            default:
                diagnostic = Diagnostic("command.codeTransformer.mutation.unsupported", "The Code Transformer mutation kind is unsupported.", settingId: activitySettingId);
                return false;
        }
    }

    /// <summary>
    /// Checks run in this order: type, allowed and required properties, trace and JavaScript
    /// settings, Code, VariableNames, Comment. The first failure sets error and returns false.
    /// </summary>
    private static bool TryValidateNewCodeTransformer(JObject action, out string error)
    {
        error = string.Empty;
        if (!IsCodeTransformer(action))
        {
            error = "A Code Transformer add must contain the exact CodeTransformerAction type and DravaZoWorkflow assembly.";
            return false;
        }
        // Any property outside the allowed set is rejected, and $type, Code, VariableNames and
        // Comment must all be present, even if Comment is null.
        if (action.Properties().Any(property => property.Name is not ("$type" or "Code" or "VariableNames" or "Comment" or "TraceCode" or "TraceStepId" or "JavaScriptCode" or "CodeLanguage"))
            || !new[] { "$type", "Code", "VariableNames", "Comment" }.All(name => action.Property(name) is not null))
        {
            error = "A new Code Transformer requires $type, Code, VariableNames and Comment, with optional TraceCode and TraceStepId.";
            return false;
        }
        // TryValidateTraceCodeProperties fills error itself, so its message is returned unchanged.
        if (!TryValidateTraceCodeProperties(action, out error)) return false;
        var code = action["Code"];
        // Code must be a string of at most 65,536 UTF-8 bytes, so multi-byte characters count more
        // than once: 30,000 two-byte characters are 60,000 bytes and pass.
        if (code?.Type != JTokenType.String || Encoding.UTF8.GetByteCount(action["Code"]!.Value<string>() ?? string.Empty) > 65_536)
        {
            error = "A new Code Transformer must contain bounded source text.";
            return false;
        }
        // VariableNames must be an array of at most 512 entries, each a non-blank string of at
        // most 200 UTF-16 characters; an empty array passes.
        if (action["VariableNames"] is not JArray variableNames || variableNames.Count > 512 || variableNames.Any(name => name.Type != JTokenType.String || string.IsNullOrWhiteSpace(name.Value<string>()) || name.Value<string>()!.Length > 200))
        {
            error = "A new Code Transformer must contain bounded string variable metadata.";
            return false;
        }
        // A null Comment token passes; a string Comment is limited to 2,048 UTF-8 bytes.
        if (action["Comment"] is { } comment && comment.Type != JTokenType.Null && (comment.Type != JTokenType.String || Encoding.UTF8.GetByteCount(comment.Value<string>() ?? string.Empty) > 2_048))
        {
            error = "A new Code Transformer Comment must be bounded text or null.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Compares the current row with a full replacement over the union of both property-name sets.
    /// A difference in a non-editable property rejects the edit; differences in editable ones are
    /// collected in changed and then checked by group.
    /// </summary>
    private static bool TryValidateEditedCodeTransformer(JObject current, JObject replacement, out string error)
    {
        error = string.Empty;
        if (!IsCodeTransformer(replacement))
        {
            error = "A Code Transformer edit must retain the exact CodeTransformerAction type and DravaZoWorkflow assembly.";
            return false;
        }
        // Ordinal comparison treats names that differ only in letter case as different properties.
        var names = new HashSet<string>(current.Properties().Select(property => property.Name), StringComparer.Ordinal);
        names.UnionWith(replacement.Properties().Select(property => property.Name));
        var changed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            var currentProperty = current.Property(name, StringComparison.Ordinal);
            var replacementProperty = replacement.Property(name, StringComparison.Ordinal);
            // A property present in both with equal values is unchanged and skipped.
            if (currentProperty is not null && replacementProperty is not null && JToken.DeepEquals(currentProperty.Value, replacementProperty.Value)) continue;
            // Any differing property outside the editable set fails, $type included, so even a
            // change to the assembly version text in $type is refused.
            if (name is not ("Comment" or "Code" or "VariableNames" or "TraceCode" or "TraceStepId" or "JavaScriptCode" or "CodeLanguage")) { error = $"A Code Transformer edit cannot alter, add, or remove the preserved property '{name}'."; return false; }
            // Editable properties cannot be removed, but one missing from the current row may be
            // added, since only a missing replacement value is refused.
            if (replacementProperty is null) { error = $"A Code Transformer edit cannot remove the editable property '{name}'; set its explicit value instead."; return false; }
            changed.Add(name);
        }
        // Validates the replacement's JavaScript, TraceCode and TraceStepId values whether or not
        // they changed.
        if (!TryValidateTraceCodeProperties(replacement, out error)) return false;
        var currentTrace = current["TraceStepId"]?.Value<string>();
        // An existing non-empty, valid TraceStepId must stay identical. A row with none, or with
        // an unparsable or empty one, may gain a new one.
        if (currentTrace is not null && Guid.TryParse(currentTrace, out var currentTraceStepId) && currentTraceStepId != Guid.Empty && !JToken.DeepEquals(current["TraceStepId"], replacement["TraceStepId"])) { error = "A Code edit must retain its stable TraceStepId."; return false; }
        // An empty changed set also satisfies All, so a no-op edit returns here. Edits limited to
        // these properties need only the Comment bound check.
        if (changed.All(property => property is "TraceCode" or "TraceStepId" or "Comment" or "JavaScriptCode" or "CodeLanguage"))
        {
            if (replacement["Comment"] is { } traceComment
                && (traceComment.Type is not (JTokenType.Null or JTokenType.String) || (traceComment.Type == JTokenType.String && Encoding.UTF8.GetByteCount(traceComment.Value<string>() ?? string.Empty) > 2_048)))
            {
                error = "Comment must be bounded text or null.";
                return false;
            }
            return true;
        }
        if (changed.Count == 0) return true;
        if (changed.SetEquals(["Comment"]))
        {
            JToken? requestedComment = replacement["Comment"];
            if (requestedComment!.Type is not (JTokenType.Null or JTokenType.String) || (requestedComment.Type == JTokenType.String && Encoding.UTF8.GetByteCount(requestedComment.Value<string>() ?? string.Empty) > 2_048))
            {
                error = "Code Transformer Comment must be a string or null.";
                return false;
            }
            return true;
        }
        // From here on, the changed set includes Code or VariableNames.
        if (changed.Any(property => property is not ("Code" or "VariableNames" or "Comment" or "TraceCode" or "TraceStepId" or "JavaScriptCode" or "CodeLanguage")))
        {
            error = "Only Code, derived VariableNames and Comment may be edited.";
            return false;
        }
        // When Code or VariableNames changes, both must be valid together under the same limits as
        // an add, and Comment must also be null or bounded text.
        var code = replacement["Code"];
        if (code?.Type != JTokenType.String
            || Encoding.UTF8.GetByteCount(replacement["Code"]!.Value<string>() ?? string.Empty) > 65_536
            || replacement["VariableNames"] is not JArray variableNames
            || variableNames.Count > 512
            || variableNames.Any(name => name.Type != JTokenType.String || string.IsNullOrWhiteSpace(name.Value<string>()) || name.Value<string>()!.Length > 200)
            || (replacement["Comment"] is { } comment
                && (comment.Type is not (JTokenType.Null or JTokenType.String)
                    || (comment.Type == JTokenType.String && Encoding.UTF8.GetByteCount(comment.Value<string>() ?? string.Empty) > 2_048))))
        {
            error = "A Code Transformer code edit must carry one string Code value and one string-only VariableNames array together.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// A missing CodeLanguage passes; a present one must be the exact, case-sensitive string
    /// "CSharp" or "JavaScript". JavaScriptCode must be missing, or a string that
    /// WorkflowJavaScriptSource.Fits accepts.
    /// </summary>
    internal static bool ValidJavaScriptSettings(JObject value)
    {
        JToken? language = value["CodeLanguage"];
        if (language is not null
            && (language.Type != JTokenType.String
                || language.Value<string>() is not ("CSharp" or "JavaScript")))
        { return false; }
        JToken? javaScript = value["JavaScriptCode"];
        // && binds tighter than ||, so a missing JavaScriptCode passes without calling Fits.
        return javaScript is null || javaScript.Type == JTokenType.String && WorkflowJavaScriptSource.Fits(javaScript.Value<string>());
    }

    /// <summary>
    /// Properties that are missing pass. TraceCode is limited to 65,536 UTF-8 bytes, and
    /// TraceStepId must be a string that parses to a non-empty GUID.
    /// </summary>
    private static bool TryValidateTraceCodeProperties(JObject value, out string error)
    {
        error = string.Empty;
        if (!ValidJavaScriptSettings(value)) { error = "Choose C# or JavaScript and use up to 32 KiB of UTF-8 JavaScript source."; return false; }
        if (value["TraceCode"] is { } trace && (trace.Type != JTokenType.String || Encoding.UTF8.GetByteCount(trace.Value<string>() ?? string.Empty) > 65_536)) { error = "TraceCode must be bounded text."; return false; }
        if (value["TraceStepId"] is { } stepId && (stepId.Type != JTokenType.String || !Guid.TryParse(stepId.Value<string>(), out var guid) || guid == Guid.Empty)) { error = "TraceStepId must be a nonempty stable identity."; return false; }
        return true;
    }

    /// <summary>
    /// Produces the same four keys that TryReadPublicPayload requires, with GUIDs in their default
    /// hyphenated text form, so a stored payload can be read back through that method.
    /// </summary>
    private static JObject CreatePublicPayload(MutateActivityCodeTransformerV1 command, JArray expectedActions, JObject mutation)
        => new()
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["transformerHostSettingId"] = command.TransformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions.DeepClone(),
            ["mutation"] = mutation.DeepClone()
        };

    /// <summary>
    /// A null string is treated as empty. Any parse result that is not an array of objects returns
    /// false, and JSON or argument exceptions from parsing also return false.
    /// </summary>
    private static bool TryParseActions(string actionsJson, out JArray actions)
    {
        actions = [];
        try
        {
            if (WorkflowJsonSemantics.ParseToken(actionsJson ?? string.Empty) is not JArray parsed || parsed.Any(action => action is not JObject)) return false;
            actions = (JArray)parsed.DeepClone();
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Parses the text and hands a resulting object to the JObject overload; anything else, or a
    /// JSON or argument exception, returns false.
    /// </summary>
    private static bool TryParseMutation(string mutationJson, out ParsedActivityCodeTransformerMutation? mutation)
    {
        mutation = null;
        try { return WorkflowJsonSemantics.ParseToken(mutationJson ?? string.Empty) is JObject value && TryParseMutation(value, out mutation); }
        catch (Exception exception) when (exception is JsonException or ArgumentException) { return false; }
    }

    /// <summary>
    /// The kind is matched ordinally and case-sensitively, and each kind needs its exact key set.
    /// Add stores gapIndex as RowIndex, and every kind except move stores -1 as the target gap. The
    /// action and the whole mutation object are cloned, so later changes to the input do not reach
    /// the parsed record.
    /// </summary>
    private static bool TryParseMutation(JObject value, out ParsedActivityCodeTransformerMutation? mutation)
    {
        mutation = null;
        // A missing or non-string kind fails before any kind is tried.
        if (value["kind"]?.Type != JTokenType.String) return false;
        var kind = value["kind"]!.Value<string>() ?? string.Empty;
        if (string.Equals(kind, "add", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "gapIndex", "codeTransformer")
            && TryReadInt32(value["gapIndex"], out var gap)
            && value["codeTransformer"] is JObject action)
        {
            mutation = new ParsedActivityCodeTransformerMutation(ActivityCodeTransformerMutationKind.Add, gap, -1, (JObject)action.DeepClone(), (JObject)value.DeepClone());
            return true;
        }
        if (string.Equals(kind, "delete", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "rowIndex")
            && TryReadInt32(value["rowIndex"], out var deleteRow))
        { mutation = new ParsedActivityCodeTransformerMutation(ActivityCodeTransformerMutationKind.Delete, deleteRow, -1, null, (JObject)value.DeepClone()); return true; }
        if (string.Equals(kind, "move", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "rowIndex", "targetGapIndex")
            && TryReadInt32(value["rowIndex"], out var moveRow)
            && TryReadInt32(value["targetGapIndex"], out var destination))
        { mutation = new ParsedActivityCodeTransformerMutation(ActivityCodeTransformerMutationKind.Move, moveRow, destination, null, (JObject)value.DeepClone()); return true; }
        if (string.Equals(kind, "edit", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "rowIndex", "codeTransformer")
            && TryReadInt32(value["rowIndex"], out var editRow)
            && value["codeTransformer"] is JObject action2)
        { mutation = new ParsedActivityCodeTransformerMutation(ActivityCodeTransformerMutationKind.Edit, editRow, -1, (JObject)action2.DeepClone(), (JObject)value.DeepClone()); return true; }
        // An unknown kind, or a known kind with missing, extra or mistyped keys, ends here.
        return false;
    }

    /// <summary>
    /// JSON object property names are unique, so matching the count and having every name in the
    /// expected set means the property set equals the given names.
    /// </summary>
    private static bool HasExactProperties(JObject value, params string[] propertyNames)
    {
        if (value.Properties().Count() != propertyNames.Length) return false;
        var expected = new HashSet<string>(propertyNames, StringComparer.Ordinal);
        return value.Properties().All(property => expected.Contains(property.Name));
    }

    /// <summary>
    /// Fails with a message if the index is outside the list or the row there is not a Code
    /// Transformer object; otherwise returns that row.
    /// </summary>
    private static bool TryGetCodeTransformerAt(JArray actions, int index, out JObject? action, out string error)
    {
        action = null;
        error = string.Empty;
        if (index < 0 || index >= actions.Count) { error = "The Code Transformer row index is outside the current transformer action list."; return false; }
        if (actions[index] is not JObject candidate || !IsCodeTransformer(candidate)) { error = "The selected transformer action row is not an exact Code Transformer action and cannot be changed by this command."; return false; }
        action = candidate;
        return true;
    }

    /// <summary>
    /// "$type" must be a string token; a missing or non-string value is not a Code Transformer.
    /// </summary>
    private static bool IsCodeTransformer(JObject value)
        => value["$type"]?.Type == JTokenType.String && IsExactWorkflowType(value["$type"]!.Value<string>() ?? string.Empty, CodeTransformerType);

    private static bool IsExactWorkflowType(string rawTypeName, string expectedTypeName)
    {
        var comma = rawTypeName.IndexOf(',');
        if (comma < 0 || !string.Equals(rawTypeName[..comma].Trim(), expectedTypeName, StringComparison.Ordinal)) return false;
        try { return string.Equals(new AssemblyName(rawTypeName[(comma + 1)..].Trim()).Name, WorkflowAssembly, StringComparison.OrdinalIgnoreCase); }
        catch (Exception exception) when (exception is ArgumentException or FileLoadException) { return false; }
    }

    /// <summary>
    /// Only string tokens are read; a GUID that parses to the empty value is refused like a
    /// malformed one.
    /// </summary>
    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return token?.Type == JTokenType.String && Guid.TryParse(token.Value<string>(), out value) && value != Guid.Empty;
    }

    /// <summary>
    /// Only integer tokens are accepted, so 1.0 or "1" fail. Integers outside the Int32 range fail
    /// inside the try and return false with value reset to 0.
    /// </summary>
    private static bool TryReadInt32(JToken? token, out int value)
    {
        value = 0;
        if (token?.Type != JTokenType.Integer) return false;
        try { value = token.Value<int>(); return true; }
        catch (Exception exception) when (exception is FormatException or OverflowException or InvalidCastException) { value = 0; return false; }
    }

    /// <summary>
    /// Any case of "mapping" in a shared diagnostic code becomes "codeTransformer".
    /// </summary>
    private static string TranslateSharedCode(string code) => code.Replace("mapping", "codeTransformer", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The longer phrase is replaced first so it gets its own wording before the generic "Mapping"
    /// and "mapping" replacements reach it.
    /// </summary>
    private static string TranslateSharedMessage(string message) => message.Replace("private Mapping list", "private transformer list", StringComparison.Ordinal).Replace("Mapping", "Code Transformer", StringComparison.Ordinal).Replace("mapping", "Code Transformer", StringComparison.Ordinal);
    private static string GetDescription(ActivityCodeTransformerMutationKind kind) => kind switch { ActivityCodeTransformerMutationKind.Add => "Add Code transformer", ActivityCodeTransformerMutationKind.Delete => "Delete Code transformer", ActivityCodeTransformerMutationKind.Move => "Move Code transformer", ActivityCodeTransformerMutationKind.Edit => "Edit Code transformer", _ => "Mutate Code transformer" };
    /// <summary>
    /// A rejection never carries a change set or a state.
    /// </summary>
    private static ActivityCodeTransformerMutationBuildResult Rejected(string code, string message, Guid? settingId = null, string? jsonPointer = null) => new(ActivityCodeTransformerMutationBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));
    /// <summary>
    /// Every diagnostic built here has Error severity and source "Command", including those
    /// attached to Ready and NoChange results.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string? jsonPointer = null)
        => new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, Source: "Command");
}
