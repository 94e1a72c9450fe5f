/*
 * Validates an edit to one Code Activity setting in a workflow document and turns it into a change
 * set that can be undone. TryReadPublicPayload splits the command payload into a setting id and a
 * detached change object. Build then checks the target setting and each change against
 * per-property type and value rules, and applies the changes to deep clones of the document and
 * editor state. It asks the change-set builder for forward and inverse operations, replays the
 * forward operations on the original state, and returns Ready only if the replay matches the
 * edited clones exactly. Any failed check yields a Rejected diagnostic, and an edit that alters
 * nothing yields NoChange.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record CodeActivitySettingBuildResult(CodeActivitySettingBuildStatus Status, WorkflowChangeSet? ChangeSet, WorkflowDocumentState? CandidateState, WorkflowDiagnostic Diagnostic);

internal static class CodeActivitySettingSemantics
{
    /// <summary>
    /// A pseudo-property that callers may send in changes; Build stores it in the editor state
    /// under "nameModes", keyed by setting id, and never on the setting itself.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";
    private const string CodeActivityType = "DravaZo.Functions.Settings.Senders.CodeSenderSetting";
    /// <summary>
    /// MessageType values outside this set are rejected by Build.
    /// </summary>
    private static readonly HashSet<int> WpfMessageTypes = new() { 1, 3, 4, 5, 11, 13, 14, 16 };
    /// <summary>
    /// Lists the editable properties and the JSON token type each must have. Any change key missing
    /// from this list, or carrying another token type, rejects the whole command. The ordinal
    /// comparer makes keys case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> PropertyTypes = new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
    {
        ["Name"] = [JTokenType.String],
        [NameModeChangeProperty] = [JTokenType.String],
        ["MessageType"] = [JTokenType.Integer],
        ["Code"] = [JTokenType.String],
        ["TraceCode"] = [JTokenType.String],
        ["CodeLanguage"] = [JTokenType.String],
        ["JavaScriptCode"] = [JTokenType.String],
        ["VariableNames"] = [JTokenType.Array],
        ["UseResponse"] = [JTokenType.Boolean]
    };

    /// <summary>
    /// Accepts only an object with exactly the two properties "settingId" (a non-empty GUID string)
    /// and "changes" (an object with at least one property). For example, a payload whose changes
    /// is {} fails. On failure, settingId is Guid.Empty and changes is an empty object.
    /// </summary>
    internal static bool TryReadPublicPayload(JToken? payloadToken, out Guid settingId, out JObject changes)
    {
        settingId = Guid.Empty;
        changes = new JObject();
        if (payloadToken is not JObject payload
            || payload.Properties().Count() != 2
            || payload.Properties().Any(property => property.Name != "settingId" && property.Name != "changes")
            || payload["settingId"]?.Type != JTokenType.String
            || !Guid.TryParse(payload["settingId"]!.Value<string>(), out settingId)
            || settingId == Guid.Empty
            || payload["changes"] is not JObject changeObject
            || !changeObject.Properties().Any())
        {
            // Reset here because Guid.TryParse may already have written a valid id before a later
            // check failed.
            settingId = Guid.Empty;
            return false;
        }
        // DeepClone gives the caller a change object detached from the payload token.
        changes = (JObject)changeObject.DeepClone();
        return true;
    }

    internal static CodeActivitySettingBuildResult Build(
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
        if (historyGroupId is not null)
            return Rejected(
                "command.codeActivity.group.invalid",
                "A Code Activity setting edit is one discrete history item and cannot join a history group.",
                settingId);
        // The projection's own diagnostic is passed through unchanged when the id does not resolve
        // to a logical activity.
        if (!state.Projection.TryResolveLogicalActivity(settingId, false, out var entry, out var diagnostic) || entry is null)
            return new CodeActivitySettingBuildResult(CodeActivitySettingBuildStatus.Rejected, null, null, diagnostic!);
        if (!IsExactSettingType(entry.TypeName, CodeActivityType))
            return Rejected("command.codeActivity.target.unsupported", $"Setting '{settingId:D}' is not a Code Activity.", settingId, entry.JsonPointer);

        // Every change is type-checked before any value check, so the later Value<string>() and
        // Value<bool>() reads work on tokens of known type.
        foreach (var property in changes.Properties())
            if (PropertyTypes.TryGetValue(property.Name, out var expectedTypes) == false || !expectedTypes.Contains(property.Value.Type))
                return Rejected("command.codeActivity.change.invalid", $"Code Activity property '{property.Name}' is not editable by this command or has an invalid JSON type.", settingId, entry.JsonPointer + "/" + property.Name);

        var nameMode = changes[NameModeChangeProperty]?.Value<string>();
        if (nameMode is not null && nameMode is not ("auto" or "custom"))
            return Rejected("command.codeActivity.nameMode.invalid", $"{NameModeChangeProperty} must be 'auto' or 'custom'.", settingId, entry.JsonPointer);
        // The limit counts UTF-8 bytes, not characters. For example, 30,000 three-byte characters
        // come to 90,000 bytes and are rejected.
        if (changes["TraceCode"] is JToken trace && Encoding.UTF8.GetByteCount(trace.Value<string>() ?? string.Empty) > 65536)
            return Rejected("command.codeActivity.traceCode.invalid", "TraceCode exceeds its source bound.", settingId, entry.JsonPointer);
        if (!ActivityCodeTransformerMutationSemantics.ValidJavaScriptSettings(changes))
            return Rejected("command.codeActivity.script.invalid", "Choose C# or JavaScript and use up to 32 KiB of UTF-8 JavaScript source.", settingId, entry.JsonPointer);
        // Code and VariableNames must arrive together or not at all.
        var changesCode = changes["Code"] is not null;
        var changesVariables = changes["VariableNames"] is not null;
        if (changesCode != changesVariables)
            return Rejected("command.codeActivity.codeVariables.incomplete", "Code and VariableNames must be updated together.", settingId, entry.JsonPointer);
        if (changes["MessageType"] is JToken messageType && (!TryReadInt(messageType, out var intMessageType) || !WpfMessageTypes.Contains(intMessageType)))
            return Rejected("command.codeActivity.messageType.invalid", "MessageType is not selectable for Code Activity in the WPF designer.", settingId, entry.JsonPointer + "/MessageType");
        if (changes["VariableNames"] is JArray variableNames && !ValidateVariableNames(variableNames))
            return Rejected("command.codeActivity.variableNames.invalid", "VariableNames must contain unique, non-empty strings.", settingId, entry.JsonPointer + "/VariableNames");

        // All edits go to clones, so a rejection or NoChange leaves the caller's state untouched.
        var document = (JObject)state.Document.DeepClone();
        var editorState = (JObject)state.EditorState.DeepClone();
        var setting = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        var changed = false;
        // The name mode and UseResponse are skipped here because they need special handling below.
        foreach (var property in changes.Properties())
            if (property.Name != NameModeChangeProperty && property.Name != "UseResponse")
                changed |= SetIfDifferent(setting, property.Name, property.Value);
        // UseResponse also writes ResponseNotAvailable as its negation. For example, true sets
        // UseResponse true and ResponseNotAvailable false.
        if (changes["UseResponse"] is JToken useResponse)
        {
            var enabled = useResponse.Value<bool>();
            changed |= SetIfDifferent(setting, "UseResponse", new JValue(enabled));
            changed |= SetIfDifferent(setting, "ResponseNotAvailable", new JValue(!enabled));
        }
        if (changes[NameModeChangeProperty] is { } changedNameMode)
        {
            // A missing nameModes entry, or one that is not an object, is replaced with an empty
            // object before the mode is recorded.
            if (editorState["nameModes"] is not JObject modes)
            {
                modes = new JObject();
                editorState["nameModes"] = modes;
            }
            changed |= SetIfDifferent(modes, settingId.ToString("D"), changedNameMode);
        }
        // Every requested value already matched the stored one.
        if (!changed)
            return new CodeActivitySettingBuildResult(
                CodeActivitySettingBuildStatus.NoChange,
                null,
                null,
                Diagnostic("command.codeActivity.noChange", string.Empty, settingId, entry.JsonPointer));

        try
        {
            var candidate = WorkflowDocumentState.Create(document, editorState);
            var computedChange = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                "Update Code Activity setting",
                historyGroupId,
                state.Document,
                state.EditorState,
                document,
                editorState);
            // Rejected even though the clones changed, because an empty operation list could not
            // reproduce the edit.
            if (computedChange.ForwardOperations.Count == 0)
                return Rejected("command.codeActivity.changeSet.invalid", "The Code Activity setting command did not produce an exact change set.", settingId, entry.JsonPointer);
            // Replays the computed operations on the original state to confirm that the change set
            // alone reaches the edited state.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState, computedChange.ForwardOperations, out var forwardDocument, out var forwardEditorState, out var error))
                return Rejected("command.codeActivity.changeSet.invalid", string.IsNullOrWhiteSpace(error) ? "The Code Activity setting command did not produce an exact change set." : error, settingId, entry.JsonPointer);
            var normalizedCandidate = WorkflowDocumentState.Create(forwardDocument, forwardEditorState);
            // Both the document and the editor state must match the directly edited clones token
            // for token.
            if (!JToken.DeepEquals(normalizedCandidate.Document, candidate.Document) || !JToken.DeepEquals(normalizedCandidate.EditorState, candidate.EditorState))
                return Rejected("command.codeActivity.replay.mismatch", "The Code Activity setting command could not reproduce its requested state exactly.", settingId, entry.JsonPointer);
            // The change set carries the caller's command kind and payload, and lists only this
            // setting as affected.
            var signedChange = new WorkflowChangeSet(
                commandId,
                commandKind,
                commandPayloadJson,
                "Update Code Activity setting",
                historyGroupId,
                computedChange.ForwardOperations,
                computedChange.InverseOperations,
                [settingId],
                computedChange.AffectedJsonPointers);
            return new CodeActivitySettingBuildResult(
                CodeActivitySettingBuildStatus.Ready,
                signedChange,
                normalizedCandidate,
                Diagnostic("command.codeActivity.ready", string.Empty, settingId, entry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or OverflowException)
        {
            // Only these exception types become a rejection; any other exception propagates to the
            // caller.
            return Rejected("command.codeActivity.change.invalid", exception.Message, settingId, entry.JsonPointer);
        }
    }

    /// <summary>
    /// Duplicates are compared case-insensitively, so ["a","A"] fails, as do non-strings and empty
    /// or whitespace-only names.
    /// </summary>
    private static bool ValidateVariableNames(JArray variableNames)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var variableName in variableNames)
            if (variableName.Type != JTokenType.String
                || string.IsNullOrWhiteSpace(variableName.Value<string>())
                || !seen.Add(variableName.Value<string>()!))
                return false;
        return true;
    }

    /// <summary>
    /// Writes a clone of value and returns true only when the property is absent or differs deeply.
    /// Callers OR the results together to learn whether anything changed.
    /// </summary>
    private static bool SetIfDifferent(JObject target, string propertyName, JToken value)
    {
        var current = target[propertyName];
        if (current is not null && JToken.DeepEquals(current, value))
            return false;
        target[propertyName] = value.DeepClone();
        return true;
    }

    /// <summary>
    /// Succeeds only for integer tokens within int range. For example, 4 yields 4, while 3000000000
    /// parses as a long but fails the range check. The final pattern only assigns value and always
    /// matches.
    /// </summary>
    private static bool TryReadInt(JToken token, out int value)
    {
        value = 0; return token.Type == JTokenType.Integer && long.TryParse(token.ToString(Formatting.None), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number)
            && number is >= int.MinValue and <= int.MaxValue
            && (value = (int)number) is var _;
    }

    /// <summary>
    /// Compares the text before the first comma, trimmed and case-insensitively, so an
    /// assembly-qualified name like "N.T, Asm" matches "N.T".
    /// </summary>
    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        var comma = typeName.IndexOf(',');
        return string.Equals((comma < 0 ? typeName : typeName[..comma]).Trim(), expectedFullName, StringComparison.OrdinalIgnoreCase);
    }

    private static CodeActivitySettingBuildResult Rejected(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(CodeActivitySettingBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic is built with Error severity and source "Core", including those for Ready
    /// and NoChange results.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Core");
}
