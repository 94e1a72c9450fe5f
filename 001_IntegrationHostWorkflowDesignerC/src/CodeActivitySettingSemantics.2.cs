/*
 * Validates an edit to one Code Activity setting and turns it into a change set plus a candidate
 * document state, or into a rejection diagnostic. TryReadPublicPayload splits a raw payload into a
 * setting id and a changes object. Build resolves that setting and checks every change against an
 * allow-list and several cross-field rules before any write. It then applies the changes to deep
 * clones of the document and editor state. FinalizeChange diffs the clones against the original
 * state, replays the forward operations on the original, and accepts only when the replay
 * deep-equals the candidate.
 */
using System.Globalization;
using System.Text;
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace IntegrationHost.WorkflowDesigner.Core;
/// <summary>
/// Rejected and NoChange results built in this class carry null ChangeSet and CandidateState; only
/// Ready carries both, and each result built here carries a diagnostic.
/// </summary>
internal sealed record CodeActivitySettingBuildResult(
    CodeActivitySettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);
internal static class CodeActivitySettingSemantics
{
    /// <summary>
    /// Matched case-insensitively against only the part of a setting's type name before the first
    /// comma, so any assembly suffix is ignored.
    /// </summary>
    private const string CodeActivityType = "DravaZo.Functions.Settings.Senders.CodeSenderSetting";
    /// <summary>
    /// Pseudo-property that is never written to the setting; its value goes to the editor state's
    /// nameModes object, keyed by the setting id.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";
    /// <summary>
    /// Only these MessageType values are accepted; any other integer is rejected by Build.
    /// </summary>
    private static readonly HashSet<int> WpfMessageTypes = new() { 1, 3, 4, 5, 11, 13, 14, 16 };
    /// <summary>
    /// Allow-list of editable properties with their accepted JSON token types. A change whose name
    /// is missing here, or whose type differs, is rejected; for example "MessageType": "3" fails
    /// because a string is not an Integer.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> PropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Name"] = [JTokenType.String],
            [NameModeChangeProperty] = [JTokenType.String],
            ["MessageType"] = [JTokenType.Integer],
            ["Code"] = [JTokenType.String],
            ["TraceCode"] = [JTokenType.String],
            ["VariableNames"] = [JTokenType.Array],
            ["UseResponse"] = [JTokenType.Boolean]
        };
    /// <summary>
    /// Accepts only an object with exactly the two properties settingId and changes. settingId must
    /// be a string holding a non-empty Guid, and changes must be a non-empty object. On success
    /// changes is a deep clone, so later edits leave the payload untouched.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken payloadToken,
        out Guid settingId,
        out JObject changes)
    {
        settingId = Guid.Empty;
        changes = new JObject();
        if (payloadToken is not JObject payload
            || payload.Properties().Count() != 2
            || payload.Properties().Any(property => property.Name is not ("settingId" or "changes"))
            || payload["settingId"] is not { Type: JTokenType.String } id
            || !Guid.TryParse(payload["settingId"]!.Value<string>(), out settingId)
            || settingId == Guid.Empty
            || payload["changes"] is not JObject values
            || !values.Properties().Any())
        {
            // Guid.TryParse may already have filled settingId before a later check failed, so it
            // is reset here; changes stays the empty object set above.
            settingId = Guid.Empty;
            return false;
        }
        changes = (JObject)values.DeepClone();
        return true;
    }
    /// <summary>
    /// Checks run in a fixed order and the first failure returns a rejection, so no copy is made
    /// until every change has passed. Only after that are the changes applied to clones.
    /// </summary>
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
        // Any non-null group is rejected here, so FinalizeChange always receives a null
        // historyGroupId.
        if (historyGroupId is not null)
        {
            return Rejected(
                "command.codeActivity.group.invalid",
                "A Code Activity setting edit is one discrete history item and cannot join a history group.",
                settingId);
        }
        if (!state.Projection.TryResolveLogicalActivity(
                settingId,
                allowLegacyIndex: false,
                out WorkflowSettingEntry? entry,
                out WorkflowDiagnostic? resolveFailure)
            || entry is null)
        {
            // The resolver's own diagnostic is passed through unchanged instead of building a new
            // one.
            return new CodeActivitySettingBuildResult(
                CodeActivitySettingBuildStatus.Rejected,
                null,
                null,
                resolveFailure);
        }
        if (!IsExactSettingType(entry.TypeName, CodeActivityType))
        {
            return Rejected(
                "command.codeActivity.target.unsupported",
                $"Setting '{settingId:D}' is not a Code Activity.",
                settingId,
                entry.JsonPointer);
        }

        // Runs over every change before any write. An unknown or mistyped property therefore
        // rejects the whole command instead of applying part of it.
        foreach (JProperty change in changes.Properties())
        {
            if (!PropertyTypes.TryGetValue(change.Name, out JTokenType[]? expectedTypes)
                || !expectedTypes.Contains(change.Value.Type))
            {
                return Rejected(
                    "command.codeActivity.change.invalid",
                    $"Code Activity property '{change.Name}' is not editable by this command or has an invalid JSON type.",
                    settingId,
                    entry.JsonPointer + "/" + change.Name);
            }
        }
        string? nameMode = changes[NameModeChangeProperty]?.Value<string>();
        // Null means the mode was not supplied. The type check above already ensured any supplied
        // value is a string.
        if (nameMode is not (null or "auto" or "custom"))
        {
            return Rejected(
                "command.codeActivity.nameMode.invalid",
                "__workflowDesignerNameMode must be 'auto' or 'custom'.",
                settingId,
                entry.JsonPointer);
        }
        // The limit counts UTF-8 bytes, not characters; 30,000 three-byte characters make 90,000
        // bytes and are rejected.
        if (changes["TraceCode"] is { } traceCode
            && Encoding.UTF8.GetByteCount(traceCode.Value<string>() ?? string.Empty) > 65536)
        {
            return Rejected(
                "command.codeActivity.traceCode.invalid",
                "TraceCode exceeds its source bound.",
                settingId,
                entry.JsonPointer);
        }
        // Both keys must be present or both absent; sending Code alone, or VariableNames alone, is
        // rejected.
        if ((changes["Code"] is null) != (changes["VariableNames"] is null))
        {
            return Rejected(
                "command.codeActivity.codeVariables.incomplete",
                "Code and VariableNames must be updated together.",
                settingId,
                entry.JsonPointer);
        }
        // The token is already known to be an Integer, but TryReadInt still rejects values outside
        // the int range before the set lookup.
        if (changes["MessageType"] is { } messageType
            && (!TryReadInt(messageType, out int value) || !WpfMessageTypes.Contains(value)))
        {
            return Rejected(
                "command.codeActivity.messageType.invalid",
                "MessageType is not selectable for Code Activity in the WPF designer.",
                settingId,
                entry.JsonPointer + "/MessageType");
        }
        if (changes["VariableNames"] is JArray variableNames
            && !ValidateVariableNames(variableNames))
        {
            return Rejected(
                "command.codeActivity.variableNames.invalid",
                "VariableNames must contain unique, non-empty strings.",
                settingId,
                entry.JsonPointer + "/VariableNames");
        }

        // All writes below go to these clones; state itself is only read again in FinalizeChange.
        JObject documentCopy = (JObject)state.Document.DeepClone();
        JObject editorCopy = (JObject)state.EditorState.DeepClone();
        JObject setting = WorkflowTemplateTextSemantics.GetPatternSetting(documentCopy, entry.PatternIndex);
        bool changed = false;
        foreach (JProperty change in changes.Properties())
        {
            // Both are skipped here because they are handled separately below: the name mode goes
            // to editor state, and UseResponse writes two properties.
            if (change.Name is NameModeChangeProperty or "UseResponse")
            {
                continue;
            }
            // The |= keeps changed true once any single write happens.
            changed |= SetIfDifferent(setting, change.Name, change.Value);
        }
        if (changes["UseResponse"] is { } useResponseToken)
        {
            // ResponseNotAvailable is always written as the negation; UseResponse true stores
            // ResponseNotAvailable false.
            bool useResponse = useResponseToken.Value<bool>();
            changed |= SetIfDifferent(setting, "UseResponse", new JValue(useResponse));
            changed |= SetIfDifferent(setting, "ResponseNotAvailable", new JValue(!useResponse));
        }
        if (changes[NameModeChangeProperty] is { } modeValue)
        {
            // A missing nameModes entry, or one that is not an object, is replaced by a new empty
            // object.
            JObject? modes = editorCopy["nameModes"] as JObject;
            if (modes is null)
            {
                modes = new JObject();
                editorCopy["nameModes"] = modes;
            }
            changed |= SetIfDifferent(
                modes,
                settingId.ToString("D"),
                modeValue);
        }
        // When every value already matched, the result is NoChange with an empty-message
        // diagnostic and no change set.
        if (!changed)
        {
            return new CodeActivitySettingBuildResult(
                CodeActivitySettingBuildStatus.NoChange,
                null,
                null,
                Diagnostic("command.codeActivity.noChange", string.Empty, settingId, entry.JsonPointer));
        }
        return FinalizeChange(
            state,
            commandId,
            commandKind,
            commandPayloadJson,
            historyGroupId,
            settingId,
            entry,
            documentCopy,
            editorCopy);
    }
    /// <summary>
    /// Produces the candidate from the edited clones, derives forward and inverse operations by
    /// diffing against the original state, and then replays them on the original. The result is
    /// Ready only if the replay reproduces the candidate exactly.
    /// </summary>
    private static CodeActivitySettingBuildResult FinalizeChange(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        Guid? historyGroupId,
        Guid settingId,
        WorkflowSettingEntry entry,
        JObject document,
        JObject editorState)
    {
        try
        {
            WorkflowDocumentState candidate = WorkflowDocumentState.Create(document, editorState);
            WorkflowChangeSet changeSet = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                "Update Code Activity setting",
                historyGroupId,
                state.Document,
                state.EditorState,
                document,
                editorState);
            // An edit that changed values but yields no forward operations is treated as an
            // inexact change set.
            if (changeSet.ForwardOperations.Count == 0)
            {
                return Rejected(
                    "command.codeActivity.changeSet.invalid",
                    "The Code Activity setting command did not produce an exact change set.",
                    settingId,
                    entry.JsonPointer);
            }
            // Replays against the original, untouched state to prove the forward operations alone
            // reach the edited document and editor state.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    changeSet.ForwardOperations,
                    out JObject replayedDocument,
                    out JObject replayedEditor,
                    out string? replayFailure))
            {
                return Rejected(
                    "command.codeActivity.changeSet.invalid",
                    string.IsNullOrWhiteSpace(replayFailure)
                        ? "The Code Activity setting command did not produce an exact change set."
                        : replayFailure,
                    settingId,
                    entry.JsonPointer);
            }

            WorkflowDocumentState replayed = WorkflowDocumentState.Create(
                replayedDocument, replayedEditor);
            // Both states are compared after passing through WorkflowDocumentState.Create, so the
            // candidate and the replay are built the same way.
            if (!JToken.DeepEquals(replayed.Document, candidate.Document)
                || !JToken.DeepEquals(replayed.EditorState, candidate.EditorState))
            {
                return Rejected(
                    "command.codeActivity.replay.mismatch",
                    "The Code Activity setting command could not reproduce its requested state exactly.",
                    settingId,
                    entry.JsonPointer);
            }

            // Keeps the diffed operations and pointers but records the caller's command kind and
            // payload, with this setting as the only affected id.
            WorkflowChangeSet finalChangeSet = new(
                commandId,
                commandKind,
                commandPayloadJson,
                "Update Code Activity setting",
                historyGroupId,
                changeSet.ForwardOperations,
                changeSet.InverseOperations,
                [settingId],
                changeSet.AffectedJsonPointers,
                null);
            // The replayed state is returned; at this point it deep-equals the candidate.
            return new CodeActivitySettingBuildResult(
                CodeActivitySettingBuildStatus.Ready,
                finalChangeSet,
                replayed,
                Diagnostic("command.codeActivity.ready", string.Empty, settingId, entry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException
                                              or InvalidOperationException or OverflowException)
        {
            // Failures of the listed kinds from any step above become a rejection carrying the
            // exception message; other exception types propagate.
            return Rejected("command.codeActivity.change.invalid", exception.Message, settingId, entry.JsonPointer);
        }
    }
    /// <summary>
    /// Names are compared ignoring case, so ["Total", "total"] fails. Any non-string or
    /// whitespace-only entry also fails, while an empty array passes.
    /// </summary>
    private static bool ValidateVariableNames(JArray variableNames)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (JToken item in variableNames)
        {
            if (item is not { Type: JTokenType.String }
                || string.IsNullOrWhiteSpace(item.Value<string>())
                || !seen.Add(item.Value<string>()!))
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Returns true when it writes. A missing property counts as different, and the stored token is
    /// a clone, so the target never shares a token with the changes object.
    /// </summary>
    private static bool SetIfDifferent(
        JObject target,
        string propertyName,
        JToken value)
    {
        if (target[propertyName] is { } existing && JToken.DeepEquals(existing, value))
        {
            return false;
        }
        target[propertyName] = value.DeepClone();
        return true;
    }
    /// <summary>
    /// Parses the token's JSON text as a long, then range-checks it. 3000000000 parses as a long
    /// but exceeds int.MaxValue, so the result is false with value left at 0.
    /// </summary>
    private static bool TryReadInt(JToken token, out int value)
    {
        value = 0;
        long raw = 0;
        bool integral = token.Type == JTokenType.Integer
                        && long.TryParse(
                            token.ToString(Formatting.None),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out raw);
        if (!integral || raw is < int.MinValue or > int.MaxValue)
        {
            return false;
        }
        value = (int)raw;
        return true;
    }
    /// <summary>
    /// For "DravaZo.Functions.Settings.Senders.CodeSenderSetting, SomeAssembly", the text before
    /// the comma is trimmed and compared ignoring case, so it matches.
    /// </summary>
    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        int comma = typeName.IndexOf(',');
        string fullName = (comma < 0 ? typeName : typeName[..comma]).Trim();
        return string.Equals(fullName, expectedFullName, StringComparison.OrdinalIgnoreCase);
    }
    private static CodeActivitySettingBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) => new(
        CodeActivitySettingBuildStatus.Rejected,
        null,
        null,
        Diagnostic(code, message, settingId, jsonPointer));
    /// <summary>
    /// Every diagnostic built here, including Ready and NoChange, has Error severity and source
    /// "Core".
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) => new(
        code,
        WorkflowDiagnosticSeverity.Error,
        message,
        settingId,
        jsonPointer,
        null,
        "Core");
}
