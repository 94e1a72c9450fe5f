/*
 * Validates and builds Set Variable transformer mutations for an activity's private transformer
 * host inside a workflow document. TryReadPublicPayload checks the shape of a public JSON payload
 * and turns it into a command. Build then checks the command's IDs, parses the expected actions
 * and the mutation, and resolves the activity and host through the shared Mapping rules. It
 * compares the caller's snapshot with the current actions and applies the mutation to a clone.
 * Finally it turns the desired document into a change set and replays that change set to prove it
 * reproduces the desired state exactly. New rows and edited rows are checked property by property
 * against fixed name sets, and diagnostics built here always carry Error severity and the Command
 * source, even for Ready and NoChange results.
 */
using System.Reflection;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Holds no mutable state: the property-name sets are read-only, and each method works on its
/// arguments or on deep clones of them.
/// </summary>
internal static class ActivityVariableMutationSemantics
{
    /// <summary>
    /// The part of a "$type" value before its first comma must equal this text exactly, compared
    /// ordinally.
    /// </summary>
    private const string VariableType = "DravaZo.Functions.Settings.CreateVariableTransformerAction";
    /// <summary>
    /// Compared case-insensitively with the assembly name parsed from the part of "$type" after the
    /// first comma, so version, culture and key-token parts are ignored.
    /// </summary>
    private const string WorkflowAssembly = "DravaZoWorkflow";
    /// <summary>
    /// Properties an edit may change, and the ones whose values go through
    /// TryValidateEditableVariableProperty. "$type", Start, End and IsActivityBinding are absent,
    /// so an edit can never change them.
    /// </summary>
    private static readonly HashSet<string> EditableVariableProperties = new(StringComparer.Ordinal)
    {
        "VariableName",
        "SampleVariableValue",
        "SampleValueIsDefaultValue",
        "FromPath",
        "FromSetting",
        "FromDirection",
        "FromType",
        "FromNamespaces",
        "Encoding",
        "Format",
        "TextFormat",
        "Truncation",
        "TruncationLength",
        "PaddingLength",
        "Remove",
        "Replace",
        "ReplaceWith",
        "Lookup"
    };
    /// <summary>
    /// Allow-list for a new row: any other property name rejects an add. It is the editable set
    /// plus "$type", Start, End and IsActivityBinding.
    /// </summary>
    private static readonly HashSet<string> KnownVariableProperties = new(StringComparer.Ordinal)
    {
        "$type",
        "VariableName",
        "SampleVariableValue",
        "SampleValueIsDefaultValue",
        "FromPath",
        "FromSetting",
        "FromDirection",
        "FromType",
        "FromNamespaces",
        "Start",
        "End",
        "Encoding",
        "Format",
        "IsActivityBinding",
        "TextFormat",
        "Truncation",
        "TruncationLength",
        "PaddingLength",
        "Remove",
        "Replace",
        "ReplaceWith",
        "Lookup"
    };
    /// <summary>
    /// A new row must contain every one of these names; only their presence is checked here, and
    /// their values are checked later property by property.
    /// </summary>
    private static readonly string[] RequiredNewVariableProperties =
    [
        "$type",
        "VariableName",
        "SampleVariableValue",
        "SampleValueIsDefaultValue",
        "FromPath",
        "FromSetting",
        "FromDirection",
        "FromType",
        "FromNamespaces"
    ];

    /// <summary>
    /// Accepts only an object with exactly these four properties: two non-empty GUID strings, an
    /// array made only of objects, and a mutation object that TryParseMutation accepts. It does not
    /// compare the two IDs with each other; Build does that.
    /// </summary>
    internal static bool TryReadPublicPayload(JToken payloadToken, out MutateActivityVariableV1 command)
    {
        // Assigned first so the out value is defined on every failure path: empty GUIDs, "[]" and
        // "{}".
        command = new MutateActivityVariableV1(Guid.Empty, Guid.Empty, "[]", "{}");
        // The parsed mutation is thrown away here; Build parses MutationJson again from the stored
        // string.
        if (payloadToken is not JObject payload ||
            !HasExactProperties(payload, "activitySettingId", "transformerHostSettingId", "expectedActions", "mutation") ||
            !TryReadNonEmptyGuid(payload["activitySettingId"], out var activitySettingId) ||
            !TryReadNonEmptyGuid(payload["transformerHostSettingId"], out var transformerHostSettingId) ||
            payload["expectedActions"] is not JArray expectedActions ||
            expectedActions.Any(action => action is not JObject) ||
            payload["mutation"] is not JObject mutationValue ||
            !TryParseMutation(mutationValue, out _))
        {
            return false;
        }

        // Compact serialization keeps the command as plain strings, which Build parses back with
        // TryParseActions and TryParseMutation.
        command = new MutateActivityVariableV1(
            activitySettingId,
            transformerHostSettingId,
            expectedActions.ToString(Formatting.None),
            mutationValue.ToString(Formatting.None));
        return true;
    }

    /// <summary>
    /// The checks run from cheap to costly: group, IDs, JSON parsing, then document lookups, the
    /// snapshot comparison, the mutation and the replay. Only a Ready result carries a change set
    /// and a replayed state; Rejected and NoChange results carry only a diagnostic.
    /// </summary>
    internal static ActivityVariableMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityVariableV1 command)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);
        // Every Set Variable mutation is its own undo step, so a history group is always rejected.
        if (historyGroupId is not null)
        {
            return Rejected("command.variable.group.invalid", "A Set Variable mutation is one discrete history item and cannot join a history group.", command.ActivitySettingId);
        }

        // The two IDs must both be non-empty and must differ, because the activity and its host
        // are separate settings in the pattern.
        if (command.ActivitySettingId == Guid.Empty ||
            command.TransformerHostSettingId == Guid.Empty ||
            command.ActivitySettingId == command.TransformerHostSettingId)
        {
            return Rejected("command.variable.identity.invalid", "The activity and transformer host must have distinct, non-empty setting IDs.", command.ActivitySettingId);
        }

        // An empty array "[]" is valid here and is what a caller must send when the host does not
        // exist yet.
        if (!TryParseActions(command.ExpectedActionsJson, out var expectedActions))
        {
            return Rejected("command.variable.preimage.invalid", "ExpectedActionsJson must contain one JSON array whose entries are all objects.", command.TransformerHostSettingId);
        }

        if (!TryParseMutation(command.MutationJson, out var mutation) || mutation is null)
        {
            return Rejected("command.variable.mutation.invalid", "MutationJson must contain exactly one supported Set Variable add, addBatch, delete, move, or edit operation.", command.TransformerHostSettingId);
        }

        // The resolver's own diagnostic is passed through unchanged, unlike the host diagnostic
        // below.
        if (!state.Projection.TryResolveLogicalActivity(command.ActivitySettingId, false, out var activityEntry, out var activityDiagnostic) ||
            activityEntry is null)
        {
            return new ActivityVariableMutationBuildResult(ActivityVariableMutationBuildStatus.Rejected, null, null, activityDiagnostic);
        }

        // The host lookup and the later pattern edits both index into this array, so a document
        // without it cannot be mutated.
        if (state.Document["WorkflowPattern"] is not JArray workflowPattern)
        {
            return Rejected("command.variable.document.invalid", "WorkflowPattern must be an array.", command.ActivitySettingId, "/WorkflowPattern");
        }

        // The host rules are shared with Mapping, so their diagnostics are reworded for this family.
        if (!ActivityMappingMutationSemantics.TryResolvePrivateActivityTransformerHost(workflowPattern, activityEntry, command.TransformerHostSettingId, out var host, out var hostDiagnostic) ||
            host is null)
        {
            return Rejected(TranslateSharedCode(hostDiagnostic.Code), TranslateSharedMessage(hostDiagnostic.Message), hostDiagnostic.SettingId, hostDiagnostic.JsonPointer);
        }

        // Only Add and AddBatch can create a missing host; Delete, Move and Edit would address
        // rows in a list that does not exist yet.
        var addsRows = mutation.Kind is ActivityVariableMutationKind.Add or ActivityVariableMutationKind.AddBatch;
        if (host.CreateHost && !addsRows)
        {
            return Rejected("command.variable.host.create.invalid", "A missing transformer host can be created only by adding Set Variable actions.", command.ActivitySettingId, activityEntry.JsonPointer);
        }

        // A host that still has to be created has no pattern entry, so the activity's own pointer
        // stands in for its location in diagnostics.
        var hostPointer = host.CreateHost ? activityEntry.JsonPointer : $"/WorkflowPattern/{host.HostIndex}/Transformers";
        // A missing host counts as an empty list, so the snapshot check passes only when
        // expectedActions is "[]".
        var currentActions = host.CreateHost ? new JArray() : (JArray)host.Host["Transformers"]!;
        // The caller's snapshot must still match, or the row and gap indexes could address other rows.
        if (!JToken.DeepEquals(currentActions, expectedActions))
        {
            return Rejected("command.variable.preimage.stale", "The transformer actions changed after this Set Variable mutation was prepared.", command.TransformerHostSettingId, hostPointer);
        }

        // The mutation works on a clone, and its row and gap indexes are checked against
        // currentActions, which the snapshot check has just matched.
        if (!TryApplyMutation(state, activityEntry, currentActions, mutation, command.ActivitySettingId, out var desiredActions, out var description, out var noChange, out var mutationDiagnostic))
        {
            return new ActivityVariableMutationBuildResult(ActivityVariableMutationBuildStatus.Rejected, null, null, mutationDiagnostic);
        }

        // NoChange covers a move back into its own slot and an edit whose merged row equals the
        // existing one; no change set is built for either.
        if (noChange)
        {
            return new ActivityVariableMutationBuildResult(
                ActivityVariableMutationBuildStatus.NoChange,
                null,
                null,
                Diagnostic("command.variable.noChange", "The Set Variable mutation leaves the private transformer host unchanged.", command.ActivitySettingId, hostPointer));
        }

        // JSON, argument and invalid-operation exceptions raised while building or replaying
        // become a rejection that uses the exception message.
        try
        {
            // The stored state is never modified; the diff below compares the untouched originals
            // against these clones.
            var desiredDocument = (JObject)state.Document.DeepClone();
            var desiredEditorState = (JObject)state.EditorState.DeepClone();
            var desiredPattern = (JArray)desiredDocument["WorkflowPattern"]!;
            // For a new host, the host entry is appended to the end of the pattern, built with the
            // document version read from the current pattern. The activity's Transformers setting
            // is then set to the host ID as a string, linking the two.
            if (host.CreateHost)
            {
                desiredPattern.Add(ActivityMappingMutationSemantics.CreatePrivateActivityTransformerHost(
                    command.TransformerHostSettingId,
                    ActivityMappingMutationSemantics.GetWorkflowDocumentVersion(workflowPattern),
                    desiredActions));
                WorkflowTemplateTextSemantics.GetPatternSetting(desiredDocument, activityEntry.PatternIndex)["Transformers"] = command.TransformerHostSettingId.ToString();
            }
            else
            {
                ((JObject)desiredPattern[host.HostIndex])["Transformers"] = desiredActions.DeepClone();
            }

            // The desired state is built with the same factory as the replayed state below, so the
            // two are compared in the same form.
            var desiredState = WorkflowDocumentState.Create(desiredDocument, desiredEditorState);
            var diff = WorkflowLegacyMutation.BuildChangeSet(commandId, description, null, state.Document, state.EditorState, desiredState.Document, desiredState.EditorState);
            // Replaying the diff on the untouched state must rebuild the desired state exactly.
            if (diff.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState, diff.ForwardOperations, out var replayedDocument, out var replayedEditorState, out var applyError))
            {
                return Rejected("command.variable.changeSet.invalid", "The Set Variable mutation did not produce an exact change set.", command.ActivitySettingId, activityEntry.JsonPointer);
            }

            var replayed = WorkflowDocumentState.Create(replayedDocument, replayedEditorState);
            // Both the document and the editor state must match; a difference in either one means
            // the diff would not reproduce the mutation.
            if (!JToken.DeepEquals(replayed.Document, desiredState.Document) ||
                !JToken.DeepEquals(replayed.EditorState, desiredState.EditorState))
            {
                return Rejected("command.variable.replay.mismatch", "The Set Variable mutation could not reproduce its requested state exactly.", command.ActivitySettingId, activityEntry.JsonPointer);
            }

            // The stored payload is rebuilt from the parsed snapshot and the mutation's own copy
            // of its JSON, so it has the same compact form as other payloads. The history group is
            // null because groups were rejected above.
            var changeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                CreatePublicPayload(command, expectedActions, mutation.Payload).ToString(Formatting.None),
                description,
                null,
                diff.ForwardOperations,
                diff.InverseOperations,
                diff.AffectedSettingIds,
                diff.AffectedJsonPointers);
            // The replayed state is returned rather than the desired one, because it is what the
            // applier produces from these operations.
            return new ActivityVariableMutationBuildResult(
                ActivityVariableMutationBuildStatus.Ready,
                changeSet,
                replayed,
                Diagnostic("command.variable.ready", "The Set Variable mutation is ready to apply.", command.ActivitySettingId, activityEntry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            return Rejected("command.variable.change.invalid", exception.Message, command.ActivitySettingId, activityEntry.JsonPointer);
        }
    }

    /// <summary>
    /// Applies one parsed mutation to a deep clone of currentActions. Indexes are checked against
    /// currentActions, which is never modified. Returns false with a specific diagnostic on the
    /// first failed check, and sets noChange when the result equals the original list.
    /// </summary>
    private static bool TryApplyMutation(
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        JArray currentActions,
        ParsedActivityVariableMutation mutation,
        Guid activitySettingId,
        out JArray desiredActions,
        out string description,
        out bool noChange,
        out WorkflowDiagnostic diagnostic)
    {
        desiredActions = (JArray)currentActions.DeepClone();
        description = GetDescription(mutation.Kind);
        noChange = false;
        // Build reads the diagnostic only when this method returns false, so on success it is just
        // a non-null placeholder.
        diagnostic = Diagnostic("command.variable.mutation.valid", string.Empty);

        switch (mutation.Kind)
        {
            case ActivityVariableMutationKind.Add:
                // Gaps run from 0 to Count inclusive, and gap Count appends. With three rows, gaps
                // 0 to 3 are valid and gap 4 is rejected.
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        "command.variable.add.gap.invalid",
                        "The Set Variable insertion gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }

                // This default message is used only when Variable is null, because the
                // short-circuit then skips the validator that would overwrite it.
                string newError = "A Set Variable add requires one Variable object.";
                if (mutation.Variable is null ||
                    !TryValidateNewVariable(mutation.Variable, state, activityEntry, activitySettingId, out newError))
                {
                    diagnostic = Diagnostic("command.variable.add.value.invalid", newError, activitySettingId);
                    return false;
                }

                desiredActions.Insert(mutation.RowIndex, mutation.Variable.DeepClone());
                return true;

            case ActivityVariableMutationKind.AddBatch:
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        "command.variable.addBatch.gap.invalid",
                        "The Set Variable batch insertion gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }

                // A batch must hold two to eight objects; the parser enforces the same bounds.
                if (mutation.Variables is null ||
                    mutation.Variables.Count is < 2 or > 8 ||
                    mutation.Variables.Any(value => value is not JObject))
                {
                    diagnostic = Diagnostic(
                        "command.variable.addBatch.value.invalid",
                        "A Set Variable batch requires two to eight Variable objects.",
                        activitySettingId);
                    return false;
                }

                // The set holds the names of existing Set Variable rows, compared
                // case-insensitively; rows of other types and blank names are left out. Each batch
                // name is then added, so a clash with an existing row or an earlier batch entry
                // fails. For example, an existing "Total" rejects a batch entry "total", and two
                // blank names collide on the second one.
                var existingNames = currentActions
                    .OfType<JObject>()
                    .Where(IsVariable)
                    .Select(value => value["VariableName"]?.Value<string>() ?? string.Empty)
                    .Where(value => value.Length > 0)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Every entry is validated before anything is inserted, so a failing batch never
                // inserts part of its rows.
                foreach (var variableToken in mutation.Variables.OfType<JObject>())
                {
                    string batchError = "A Set Variable batch contains an invalid Variable object.";
                    if (!TryValidateNewVariable(variableToken, state, activityEntry, activitySettingId, out batchError))
                    {
                        diagnostic = Diagnostic("command.variable.addBatch.value.invalid", batchError, activitySettingId);
                        return false;
                    }

                    string variableName = variableToken["VariableName"]?.Value<string>() ?? string.Empty;
                    if (!existingNames.Add(variableName))
                    {
                        diagnostic = Diagnostic(
                            "command.variable.addBatch.name.duplicate",
                            "The Set Variable batch contains a case-insensitive variable-name collision.",
                            activitySettingId);
                        return false;
                    }
                }

                // Entries go into consecutive slots in batch order: gap 1 with [A, B] on [x, y]
                // gives [x, A, B, y].
                int insertIndex = mutation.RowIndex;
                foreach (var variableToken in mutation.Variables.OfType<JObject>())
                {
                    desiredActions.Insert(insertIndex++, variableToken.DeepClone());
                }
                return true;

            case ActivityVariableMutationKind.Delete:
                // The row must be an exact Set Variable action, so this command cannot delete
                // other transformer rows.
                if (!TryGetVariableAt(currentActions, mutation.RowIndex, out _, out var deleteError))
                {
                    diagnostic = Diagnostic("command.variable.delete.row.invalid", deleteError, activitySettingId);
                    return false;
                }

                desiredActions.RemoveAt(mutation.RowIndex);
                return true;

            case ActivityVariableMutationKind.Move:
                if (!TryGetVariableAt(currentActions, mutation.RowIndex, out _, out var moveError))
                {
                    diagnostic = Diagnostic("command.variable.move.row.invalid", moveError, activitySettingId);
                    return false;
                }

                // Gap semantics match Add: 0 to Count inclusive, checked against the list before
                // the row is removed.
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        "command.variable.move.gap.invalid",
                        "The Set Variable destination gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }

                // Removing the row shifts every later gap down by one, which is why a gap after
                // the row is reduced. Moving row 1 (B) of [A, B, C, D] to gap 3 removes it to give
                // [A, C, D], adjusts the gap to 2 and inserts it to give [A, C, B, D]. Gaps 1 and
                // 2 both adjust to 1 for row 1, which is a no-op.
                JToken moved = desiredActions[mutation.RowIndex];
                desiredActions.RemoveAt(mutation.RowIndex);
                var adjustedGap = mutation.TargetGapIndex > mutation.RowIndex
                    ? mutation.TargetGapIndex - 1
                    : mutation.TargetGapIndex;
                desiredActions.Insert(adjustedGap, moved);
                // The clone has been changed but holds the same content, so Build reports NoChange
                // instead of building a change set.
                noChange = adjustedGap == mutation.RowIndex;
                return true;

            case ActivityVariableMutationKind.Edit:
                // The existing row must be a Set Variable action; its editable properties are then
                // overlaid with the replacement's values.
                if (!TryGetVariableAt(currentActions, mutation.RowIndex, out var existing, out var editError) ||
                    existing is null)
                {
                    diagnostic = Diagnostic("command.variable.edit.row.invalid", editError, activitySettingId);
                    return false;
                }

                string replacementError = "A Set Variable edit requires one replacement Variable object.";
                if (mutation.Variable is null ||
                    !TryValidateEditedVariable(
                        existing,
                        mutation.Variable,
                        state,
                        activityEntry,
                        activitySettingId,
                        out replacementError))
                {
                    diagnostic = Diagnostic(
                        "command.variable.edit.value.invalid",
                        replacementError,
                        activitySettingId);
                    return false;
                }

                var merged = MergeEditableVariableProperties(existing, mutation.Variable);
                // Validation has already rejected changes to non-editable properties, so merged
                // differs from existing only when an editable value is new or different.
                noChange = JToken.DeepEquals(existing, merged);
                if (!noChange)
                {
                    desiredActions[mutation.RowIndex] = merged;
                }
                return true;

            default:
                diagnostic = Diagnostic(
                    "command.variable.mutation.unsupported",
                    "The Set Variable mutation kind is unsupported.",
                    activitySettingId);
                return false;
        }
    }

    /// <summary>
    /// Checks run in this order, and the first failure sets the error: exact type and assembly,
    /// unknown property names, required property names, each value, and finally the shared
    /// source-identity rule. A blank VariableName is allowed here but not in an edit.
    /// </summary>
    internal static bool TryValidateNewVariable(
        JObject variable,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        Guid activitySettingId,
        out string error)
    {
        error = string.Empty;
        if (!IsVariable(variable))
        {
            error = "A Set Variable add must contain the exact CreateVariableTransformerAction type and DravaZoWorkflow assembly.";
            return false;
        }

        // Only the first unknown property, in document order, is reported.
        var unknown = variable.Properties().FirstOrDefault(property => !KnownVariableProperties.Contains(property.Name));
        if (unknown is not null)
        {
            error = $"A new Set Variable action cannot introduce the unsupported property '{unknown.Name}'.";
            return false;
        }

        var missing = RequiredNewVariableProperties.FirstOrDefault(
            propertyName => variable.Property(propertyName, StringComparison.Ordinal) is null);
        if (missing is not null)
        {
            error = $"A new Set Variable action requires the property '{missing}'.";
            return false;
        }

        // "$type" is skipped because IsVariable has already checked it; every other property goes
        // through TryValidateNewVariableProperty.
        foreach (var property in variable.Properties())
        {
            if (property.Name == "$type")
            {
                continue;
            }
            if (!TryValidateNewVariableProperty(property.Name, property.Value, activitySettingId, out error))
            {
                return false;
            }
        }

        // The source-identity rule is shared with Mapping, so its message is reworded for this
        // family.
        if (!ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                variable,
                state,
                activityEntry,
                out error))
        {
            error = TranslateSharedMessage(error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks the union of the two rows' property names and skips any name whose value is the same
    /// in both. A changed, added or removed non-editable property fails, including a "$type" that
    /// still names the type but with different text. A removed editable property also fails, so the
    /// replacement must carry every property of the current row. Added or changed editable values
    /// are validated with blank names disallowed. The source identity is checked again only if
    /// FromSetting, FromDirection or FromType changed.
    /// </summary>
    private static bool TryValidateEditedVariable(
        JObject current,
        JObject replacement,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        Guid activitySettingId,
        out string error)
    {
        error = string.Empty;
        if (!IsVariable(replacement))
        {
            error = "A Set Variable edit must retain the exact CreateVariableTransformerAction type and DravaZoWorkflow assembly.";
            return false;
        }

        var propertyNames = current.Properties()
            .Select(property => property.Name)
            .ToHashSet(StringComparer.Ordinal);
        propertyNames.UnionWith(replacement.Properties().Select(property => property.Name));

        bool sourceChanged = false;
        foreach (string propertyName in propertyNames)
        {
            JProperty? currentProperty = current.Property(propertyName, StringComparison.Ordinal);
            JProperty? replacementProperty = replacement.Property(propertyName, StringComparison.Ordinal);
            if (currentProperty is not null &&
                replacementProperty is not null &&
                JToken.DeepEquals(currentProperty.Value, replacementProperty.Value))
            {
                continue;
            }

            if (!EditableVariableProperties.Contains(propertyName))
            {
                error = $"A Set Variable edit cannot alter or remove the preserved property '{propertyName}'.";
                return false;
            }

            if (replacementProperty is null)
            {
                error = $"A Set Variable edit cannot remove the editable property '{propertyName}'; set its explicit value instead.";
                return false;
            }

            if (!TryValidateEditableVariableProperty(
                    propertyName,
                    replacementProperty.Value,
                    activitySettingId,
                    allowBlankVariableName: false,
                    out error))
            {
                return false;
            }

            // Only changes to these three properties can alter which source the row reads from, so
            // only they trigger the costlier identity check.
            sourceChanged |= propertyName is "FromSetting" or "FromDirection" or "FromType";
        }

        if (sourceChanged &&
            !ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                replacement,
                state,
                activityEntry,
                out error))
        {
            error = TranslateSharedMessage(error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Starts from a deep clone of current and copies in each editable property of the replacement
    /// that is new or has a different value. Non-editable properties of the replacement are
    /// ignored; validation has already required them to equal current. Assigning to an existing
    /// name replaces its value in place, while a new name is appended to the end.
    /// </summary>
    private static JObject MergeEditableVariableProperties(JObject current, JObject replacement)
    {
        var merged = (JObject)current.DeepClone();
        foreach (var property in replacement.Properties())
        {
            string name = property.Name;
            if (!EditableVariableProperties.Contains(name))
            {
                continue;
            }

            JProperty? currentProperty = current.Property(name, StringComparison.Ordinal);
            if (currentProperty is null || !JToken.DeepEquals(currentProperty.Value, property.Value))
            {
                merged[name] = property.Value.DeepClone();
            }
        }

        return merged;
    }

    /// <summary>
    /// Editable names are delegated with blank names allowed. Start and End must be the integer 0,
    /// and IsActivityBinding, when present, must be the Boolean false. Any other name is rejected.
    /// </summary>
    private static bool TryValidateNewVariableProperty(
        string propertyName,
        JToken value,
        Guid activitySettingId,
        out string error)
    {
        if (EditableVariableProperties.Contains(propertyName))
        {
            return TryValidateEditableVariableProperty(
                propertyName,
                value,
                activitySettingId,
                allowBlankVariableName: true,
                out error);
        }

        error = string.Empty;
        switch (propertyName)
        {
            case "Start":
            case "End":
                // Only a JSON integer token is read, so 0.0 or "0" fails the rule even though the
                // number is zero.
                if (!TryReadInt32(value, out int defaultValue) || defaultValue != 0)
                {
                    error = $"A new Set Variable property '{propertyName}' must be the canonical value 0.";
                    return false;
                }
                return true;

            case "IsActivityBinding":
                if (value.Type != JTokenType.Boolean || value.Value<bool>())
                {
                    error = "A new Set Variable IsActivityBinding value must be false when present.";
                    return false;
                }
                return true;

            default:
                error = $"A new Set Variable property '{propertyName}' is unsupported.";
                return false;
        }
    }

    /// <summary>
    /// Checks only a value's JSON type or integer range for each editable property; every range
    /// check is inclusive. Names outside the editable set fall to the default case and are
    /// rejected.
    /// </summary>
    private static bool TryValidateEditableVariableProperty(
        string propertyName,
        JToken value,
        Guid activitySettingId,
        bool allowBlankVariableName,
        out string error)
    {
        error = string.Empty;
        switch (propertyName)
        {
            case "VariableName":
                return TryValidateVariableName(value, allowBlankVariableName, out error);

            case "SampleVariableValue":
            case "FromPath":
            case "Format":
            case "Remove":
            case "Lookup":
            case "Replace":
            case "ReplaceWith":
                if (value.Type != JTokenType.String)
                {
                    error = $"Set Variable property '{propertyName}' must be a string.";
                    return false;
                }
                return true;

            case "SampleValueIsDefaultValue":
                if (value.Type != JTokenType.Boolean)
                {
                    error = "Set Variable SampleValueIsDefaultValue must be a Boolean.";
                    return false;
                }
                return true;

            // Any GUID string that Guid.TryParse accepts passes, including the empty GUID.
            case "FromSetting":
                if (!TryReadGuid(value, out _))
                {
                    error = "Set Variable FromSetting must be a GUID string.";
                    return false;
                }
                return true;

            case "FromDirection":
                return TryValidateIntegerRange(value, 0, 2, propertyName, out error);

            case "FromType":
                return TryValidateIntegerRange(value, 0, 16, propertyName, out error);

            case "Encoding":
                return TryValidateIntegerRange(value, 0, 12, propertyName, out error);

            case "TextFormat":
                return TryValidateIntegerRange(value, 0, 4, propertyName, out error);

            case "Truncation":
                return TryValidateIntegerRange(value, 0, 3, propertyName, out error);

            case "PaddingLength":
            case "TruncationLength":
                // Only a lower bound applies; any integer up to the Int32 maximum passes.
                if (!TryReadInt32(value, out int length) || length < 0)
                {
                    error = $"Set Variable property '{propertyName}' must be a non-negative integer.";
                    return false;
                }
                return true;

            case "FromNamespaces":
                // An empty object passes, since All is true when there are no properties.
                if (!TryValidateNamespaceObject(value))
                {
                    error = "Set Variable FromNamespaces must be an object containing only string values.";
                    return false;
                }
                return true;

            default:
                error = $"Set Variable property '{propertyName}' is not editable by this command.";
                return false;
        }
    }

    /// <summary>
    /// A JSON null or a number is rejected because the token must be a string. The empty string
    /// passes only when allowBlank is set, as it is for new rows. Whitespace-only names and names
    /// with leading or trailing whitespace always fail. For example, "" is allowed for a new row, "
    /// " and " Total" fail in both cases, and "Total" passes.
    /// </summary>
    private static bool TryValidateVariableName(JToken value, bool allowBlank, out string error)
    {
        error = string.Empty;
        if (value.Type != JTokenType.String)
        {
            error = "Set Variable VariableName must be a string.";
            return false;
        }

        var raw = value.Value<string>() ?? string.Empty;
        if (allowBlank && raw.Length == 0)
        {
            return true;
        }
        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "Set Variable VariableName must not be blank once edited.";
            return false;
        }
        if (!string.Equals(raw, raw.Trim(), StringComparison.Ordinal))
        {
            error = "Set Variable VariableName must be trimmed before the edit is committed.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Writes the same four properties that TryReadPublicPayload reads. Build has already checked
    /// every part of it, so the stored payload can be read back by that method.
    /// </summary>
    private static JObject CreatePublicPayload(
        MutateActivityVariableV1 command,
        JArray expectedActions,
        JObject mutation)
        => new()
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["transformerHostSettingId"] = command.TransformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions.DeepClone(),
            ["mutation"] = mutation.DeepClone()
        };

    /// <summary>
    /// Succeeds only for a JSON array whose every entry is an object; "[]" succeeds. A null string
    /// is read as empty text, and parse exceptions of the two listed types give false.
    /// </summary>
    private static bool TryParseActions(string actionsJson, out JArray actions)
    {
        actions = [];
        try
        {
            if (WorkflowJsonSemantics.ParseToken(actionsJson ?? string.Empty) is not JArray parsed ||
                parsed.Any(action => action is not JObject))
            {
                return false;
            }

            actions = (JArray)parsed.DeepClone();
            return true;
        }
        catch (Exception error) when (error is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null string is read as empty text; the text must parse to an object, which the JObject
    /// overload then checks.
    /// </summary>
    private static bool TryParseMutation(string mutationJson, out ParsedActivityVariableMutation mutation)
    {
        mutation = null!;
        try
        {
            return WorkflowJsonSemantics.ParseToken(mutationJson ?? string.Empty) is JObject value &&
                   TryParseMutation(value, out mutation);
        }
        catch (Exception error) when (error is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// "kind" must be a string, matched case-sensitively, and each kind demands its exact property
    /// set with JSON integer indexes. Index ranges are not checked here; TryApplyMutation checks
    /// them against the current list. The target gap is -1 for every kind except move, and Payload
    /// keeps a clone of the whole object.
    /// </summary>
    private static bool TryParseMutation(JObject value, out ParsedActivityVariableMutation mutation)
    {
        mutation = null!;
        if (value["kind"]?.Type is not JTokenType.String)
        {
            return false;
        }
        string kind = value["kind"]?.Value<string>() ?? string.Empty;

        if (string.Equals(kind, "add", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "gapIndex", "variable") &&
            TryReadInt32(value["gapIndex"], out int add) &&
            value["variable"] is JObject variable)
        {
            mutation = new ParsedActivityVariableMutation(
                ActivityVariableMutationKind.Add, add, -1, (JObject)variable.DeepClone(), null, (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "addBatch", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "gapIndex", "variables") &&
            TryReadInt32(value["gapIndex"], out int batchGap) &&
            value["variables"] is JArray variables &&
            variables.Count is >= 2 and <= 8 &&
            variables.All(item => item is JObject))
        {
            mutation = new ParsedActivityVariableMutation(
                ActivityVariableMutationKind.AddBatch, batchGap, -1, null, (JArray)variables.DeepClone(), (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "delete", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "rowIndex") &&
            TryReadInt32(value["rowIndex"], out int delete))
        {
            mutation = new ParsedActivityVariableMutation(
                ActivityVariableMutationKind.Delete, delete, -1, null, null, (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "move", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "rowIndex", "targetGapIndex") &&
            TryReadInt32(value["rowIndex"], out int move) &&
            TryReadInt32(value["targetGapIndex"], out int gap))
        {
            mutation = new ParsedActivityVariableMutation(
                ActivityVariableMutationKind.Move, move, gap, null, null, (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "edit", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "rowIndex", "variable") &&
            TryReadInt32(value["rowIndex"], out int edit) &&
            value["variable"] is JObject edited)
        {
            mutation = new ParsedActivityVariableMutation(
                ActivityVariableMutationKind.Edit, edit, -1, (JObject)edited.DeepClone(), null, (JObject)value.DeepClone());
            return true;
        }

        return false;
    }

    /// <summary>
    /// JObject property names are unique and the callers pass distinct names, so an equal count
    /// plus containment means the two name sets match exactly. For example, {kind, rowIndex, extra}
    /// fails against (kind, rowIndex) because 3 differs from 2.
    /// </summary>
    private static bool HasExactProperties(JObject value, params string[] propertyNames)
    {
        if (value.Properties().Count() != propertyNames.Length)
        {
            return false;
        }
        var expected = new HashSet<string>(propertyNames, StringComparer.Ordinal);
        return value.Properties().All(property => expected.Contains(property.Name));
    }

    /// <summary>
    /// Valid row indexes run from 0 to Count - 1, which differs from gap indexes, and the row must
    /// be an exact Set Variable action.
    /// </summary>
    private static bool TryGetVariableAt(
        JArray actions,
        int index,
        out JObject? variable,
        out string error)
    {
        variable = null;
        error = string.Empty;
        if (index < 0 || index >= actions.Count)
        {
            error = "The Set Variable row index is outside the current transformer action list.";
            return false;
        }
        if (actions[index] is not JObject value || !IsVariable(value))
        {
            error = "The selected transformer action row is not an exact Set Variable action and cannot be changed by this command.";
            return false;
        }
        variable = value;
        return true;
    }

    /// <summary>
    /// A "$type" that is missing or is not a string token fails before any name parsing.
    /// </summary>
    private static bool IsVariable(JObject value)
        => value["$type"]?.Type == JTokenType.String &&
           IsExactWorkflowType(value["$type"]?.Value<string>() ?? string.Empty, VariableType);

    /// <summary>
    /// Splits at the first comma, compares the trimmed type part ordinally, and parses the rest as
    /// an assembly name, of which only the simple name is compared, case-insensitively. A value
    /// with no comma fails, and a descriptor that AssemblyName cannot parse gives false instead of
    /// throwing.
    /// </summary>
    private static bool IsExactWorkflowType(string rawTypeName, string expectedTypeName)
    {
        int separator = rawTypeName.IndexOf(',');
        if (separator < 0 ||
            !string.Equals(rawTypeName[..separator].Trim(), expectedTypeName, StringComparison.Ordinal))
        {
            return false;
        }

        string rawDescriptor = rawTypeName[(separator + 1)..].Trim();
        try
        {
            var parsed = new AssemblyName(rawDescriptor);
            return string.Equals(parsed.Name, WorkflowAssembly, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is ArgumentException or FileLoadException)
        {
            return false;
        }
    }

    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        // Guid.Empty counts as missing, so a payload cannot name an unset setting.
        return TryReadGuid(token, out value) && value != Guid.Empty;
    }

    /// <summary>
    /// Only string tokens are read; a JSON number or null gives false.
    /// </summary>
    private static bool TryReadGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return token?.Type == JTokenType.String &&
               Guid.TryParse(token.Value<string>(), out value);
    }

    /// <summary>
    /// Requires a JSON integer token, so floats and numeric strings fail. Integers outside the
    /// Int32 range throw during conversion and give false; 3000000000, for example, is rejected.
    /// </summary>
    private static bool TryReadInt32(JToken? token, out int value)
    {
        value = 0;
        if (token?.Type != JTokenType.Integer)
        {
            return false;
        }

        try
        {
            value = token.Value<int>();
            return true;
        }
        catch (Exception error) when (error is FormatException or OverflowException or InvalidCastException)
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Both bounds are inclusive: FromDirection with range 0 to 2 accepts 0, 1 and 2 and rejects -1
    /// and 3.
    /// </summary>
    private static bool TryValidateIntegerRange(
        JToken value,
        int minimum,
        int maximum,
        string propertyName,
        out string error)
    {
        error = string.Empty;
        if (!TryReadInt32(value, out int number) || number < minimum || number > maximum)
        {
            error = $"Set Variable property '{propertyName}' must be an integer from {minimum} to {maximum}.";
            return false;
        }
        return true;
    }

    private static bool TryValidateNamespaceObject(JToken value)
        => value is JObject namespaces &&
           namespaces.Properties().All(property => property.Value.Type == JTokenType.String);

    /// <summary>
    /// The replacement ignores case, so both "mapping" and "Mapping" in a shared code become
    /// "variable".
    /// </summary>
    private static string TranslateSharedCode(string code)
        => code.Replace("mapping", "variable", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The longest phrase is replaced first, so "private Mapping list" becomes "private transformer
    /// list" and not "private Variable transformer list". The later case-sensitive replacements
    /// handle the remaining capitalized and lower-case forms.
    /// </summary>
    private static string TranslateSharedMessage(string message)
        => message.Replace("private Mapping list", "private transformer list", StringComparison.Ordinal)
                  .Replace("Mapping", "Variable transformer", StringComparison.Ordinal)
                  .Replace("mapping", "variable transformer", StringComparison.Ordinal);

    /// <summary>
    /// This text becomes the change set's description; the fallback covers kind values with no case
    /// of their own.
    /// </summary>
    private static string GetDescription(ActivityVariableMutationKind kind) => kind switch
    {
        ActivityVariableMutationKind.Add => "Add Set Variable transformer",
        ActivityVariableMutationKind.AddBatch => "Add Set Variable transformers",
        ActivityVariableMutationKind.Delete => "Delete Set Variable transformer",
        ActivityVariableMutationKind.Move => "Move Set Variable transformer",
        ActivityVariableMutationKind.Edit => "Edit Set Variable transformer",
        _ => "Mutate Set Variable transformer"
    };

    /// <summary>
    /// A rejection never carries a change set or a state, only the diagnostic.
    /// </summary>
    private static ActivityVariableMutationBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
        => new(
            ActivityVariableMutationBuildStatus.Rejected,
            null,
            null,
            Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Severity is always Error and the source always "Command", so a diagnostic's code, not its
    /// severity, tells Ready and NoChange results apart from failures.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
        => new(
            code,
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId,
            jsonPointer,
            null,
            "Command");
}
