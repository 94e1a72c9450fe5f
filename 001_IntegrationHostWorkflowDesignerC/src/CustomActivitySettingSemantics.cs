/*
 * Turns a public payload of a setting id and a changes object into one validated edit of a Custom
 * Activity container setting. TryReadPublicPayload checks the payload's shape. Build then resolves
 * the target, checks its type and each change's JSON type, and applies the changes to deep copies
 * of the document and editor state. It diffs the original state against that candidate into a
 * change set, replays the set on the original, and returns Ready only when the replay equals the
 * candidate exactly. The name mode is kept in the editor state's nameModes map, keyed by setting
 * id, and never in the setting JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Validates and builds one Custom Activity container edit as an exact change set, or returns a
/// rejection or no-change diagnostic. The container's identity ($type, Id, Version,
/// CustomActivityTypeName) and its declared template flag are not editable here.
/// </summary>
internal static class CustomActivitySettingSemantics
{
    /// <summary>
    /// A change key that is never written to the setting; Build checks it is "auto" or "custom" and
    /// stores it under nameModes.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";
    private const string CustomActivityType = "DravaZo.Functions.Settings.Activities.CustomActivityContainerSetting";

    /// <summary>
    /// Allowlist of change keys and their accepted JSON types; an unlisted key or another type,
    /// such as 2.5 for MessageType, rejects the whole edit.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> PropertyTypes = new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
    {
        ["Name"] = [JTokenType.String],
        [NameModeChangeProperty] = [JTokenType.String],
        ["CustomActivityName"] = [JTokenType.String],
        ["Parameters"] = [JTokenType.Object],
        ["MessageType"] = [JTokenType.Integer],
        ["InboundMessageNotAvailable"] = [JTokenType.Boolean],
        ["ResponseNotAvailable"] = [JTokenType.Boolean],
        ["ResponseMessageType"] = [JTokenType.Integer],
        ["DifferentResponseMessageType"] = [JTokenType.Boolean]
    };

    /// <summary>
    /// Requires exactly "settingId" (a non-empty GUID string) and "changes" (a non-empty object).
    /// </summary>
    internal static bool TryReadPublicPayload(JToken? payloadToken, out Guid settingId, out JObject changes)
    {
        // Out values are set first because every return path must assign them.
        settingId = Guid.Empty;
        changes = new JObject();
        // Refuses extra or missing keys, a settingId sent as a non-string, an empty GUID and an
        // empty changes object.
        if (payloadToken is not JObject payload ||
            payload.Properties().Count() != 2 ||
            payload.Properties().Any(property => property.Name is not ("settingId" or "changes")) ||
            payload["settingId"] is not { Type: JTokenType.String } settingIdToken ||
            !Guid.TryParse(settingIdToken.Value<string>(), out settingId) ||
            settingId == Guid.Empty ||
            payload["changes"] is not JObject publicChanges ||
            !publicChanges.Properties().Any())
        {
            // Guid.TryParse may already have filled settingId before a later check failed, so it
            // is reset.
            settingId = Guid.Empty;
            return false;
        }

        // The returned changes are a copy, separate from the caller's payload.
        changes = (JObject)publicChanges.DeepClone();
        return true;
    }

    internal static CustomActivitySettingBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        Guid? historyGroupId,
        Guid settingId,
        JObject changes)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(changes);
        // A non-null group id is refused before any lookup, so a grouped request never reaches the
        // document.
        if (historyGroupId is not null)
        {
            return Rejected("command.customActivity.group.invalid", "A Custom Activity setting edit is one discrete history item and cannot join a history group.", settingId);
        }

        if (!state.Projection.TryResolveLogicalActivity(settingId, false, out var entry, out var lookup) || entry is null)
        {
            // The lookup's own diagnostic is returned as the rejection reason.
            return new CustomActivitySettingBuildResult(CustomActivitySettingBuildStatus.Rejected, null, null, lookup);
        }

        // TypeName may be assembly-qualified: "…CustomActivityContainerSetting, Asm" is cut at the
        // comma and trimmed, then compared ignoring case.
        var comma = entry.TypeName.IndexOf(',');
        if (!string.Equals((comma < 0 ? entry.TypeName : entry.TypeName[..comma]).Trim(), CustomActivityType, StringComparison.OrdinalIgnoreCase))
        {
            return Rejected("command.customActivity.target.unsupported", $"Setting '{settingId:D}' is not a Custom Activity.", settingId, entry.JsonPointer);
        }

        // Every key is checked before anything is applied, so a bad key leaves no partial edit.
        foreach (var property in changes.Properties())
        {
            if (!PropertyTypes.TryGetValue(property.Name, out var types) || !types.Contains(property.Value.Type))
            {
                return Rejected("command.customActivity.change.invalid", $"Custom Activity property '{property.Name}' is not editable by this command or has an invalid JSON type.", settingId, entry.JsonPointer + "/" + property.Name);
            }
        }

        if (changes[NameModeChangeProperty]?.Value<string>() is { } nameMode && nameMode is not ("auto" or "custom"))
        {
            return Rejected("command.customActivity.nameMode.invalid", NameModeChangeProperty + " must be 'auto' or 'custom'.", settingId, entry.JsonPointer);
        }

        // Edits go to copies so the original state stays intact for diffing and replay.
        var document = (JObject)state.Document.DeepClone();
        var editorState = (JObject)state.EditorState.DeepClone();
        var setting = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        var changed = false;
        foreach (var property in changes.Properties())
        {
            // These two keys are handled below: Parameters is merged and the name mode goes to
            // editor state.
            if (property.Name is NameModeChangeProperty or "Parameters")
            {
                continue;
            }

            // The compound assignment runs SetIfDifferent for every property, even after one has
            // already changed.
            changed |= SetIfDifferent(setting, property.Name, property.Value);
        }

        // Parameter values are merged by name, so a panel may send only the parameter it edited.
        if (changes["Parameters"] is JObject parameterChanges)
        {
            // Merge by name: current {A:1, B:2} with changes {B:3} gives {A:1, B:3}; parameters
            // are only added or replaced, never removed.
            var parameters = setting["Parameters"] is JObject current ? (JObject)current.DeepClone() : new JObject();
            foreach (var parameter in parameterChanges.Properties())
            {
                parameters[parameter.Name] = parameter.Value.DeepClone();
            }

            changed |= SetIfDifferent(setting, "Parameters", parameters);
        }

        if (changes[NameModeChangeProperty] is { } nameModeToken)
        {
            // A missing or non-object nameModes is replaced with a new object.
            if (editorState["nameModes"] is not JObject nameModes)
            {
                nameModes = new JObject();
                editorState["nameModes"] = nameModes;
            }

            changed |= SetIfDifferent(nameModes, settingId.ToString("D"), nameModeToken);
        }

        // Every sent value already matched, for example a Name equal to the current one, so no
        // history entry is made.
        if (!changed)
        {
            return new CustomActivitySettingBuildResult(CustomActivitySettingBuildStatus.NoChange, null, null, Diagnostic("command.customActivity.noChange", string.Empty, settingId, entry.JsonPointer));
        }

        try
        {
            // The change set is replayed on the untouched state and must rebuild the candidate exactly.
            var requested = WorkflowDocumentState.Create(document, editorState);
            // Both sides pass through WorkflowDocumentState.Create, so the comparison below sees
            // them built the same way.
            var forward = WorkflowLegacyMutation.BuildChangeSet(commandId, "Update Custom Activity setting", historyGroupId, state.Document, state.EditorState, document, editorState);
            // An empty operation list counts as failure even though a change was detected above.
            if (forward.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState, forward.ForwardOperations, out var appliedDocument, out var appliedEditorState, out _))
            {
                return Rejected("command.customActivity.changeSet.invalid", "The Custom Activity setting command did not produce an exact change set.", settingId, entry.JsonPointer);
            }

            var applied = WorkflowDocumentState.Create(appliedDocument, appliedEditorState);
            if (!JToken.DeepEquals(applied.Document, requested.Document) || !JToken.DeepEquals(applied.EditorState, requested.EditorState))
            {
                return Rejected("command.customActivity.replay.mismatch", "The Custom Activity setting command could not reproduce its requested state exactly.", settingId, entry.JsonPointer);
            }

            // Only the edited setting is listed as affected; the command kind and raw payload
            // travel with the change set.
            var changeSet = new WorkflowChangeSet(commandId, commandKind, commandPayloadJson, "Update Custom Activity setting", historyGroupId, forward.ForwardOperations, forward.InverseOperations, [settingId], forward.AffectedJsonPointers);
            return new CustomActivitySettingBuildResult(CustomActivitySettingBuildStatus.Ready, changeSet, applied, Diagnostic("command.customActivity.ready", string.Empty, settingId, entry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            // Only JSON, argument and invalid-operation failures become a rejection; any other
            // exception propagates to the caller.
            return Rejected("command.customActivity.change.invalid", exception.Message, settingId, entry.JsonPointer);
        }
    }

    /// <summary>
    /// An absent property counts as different, so sending null for it adds an explicit JSON null
    /// and reports a change.
    /// </summary>
    private static bool SetIfDifferent(JObject target, string propertyName, JToken value)
    {
        if (target[propertyName] is { } current && JToken.DeepEquals(current, value))
        {
            return false;
        }

        // The stored value is a copy, not the token from changes.
        target[propertyName] = value.DeepClone();
        return true;
    }

    private static CustomActivitySettingBuildResult Rejected(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(CustomActivitySettingBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic, including ready and no-change, has Error severity and source "Core".
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Core");
}
