/*
 * Validates one edit to a directory-scan receiver or file-writer sender setting and builds an
 * undoable change set for it. TryReadPublicPayload checks the payload shape and returns a cloned
 * changes object. Build then checks the target type, the JSON type of each property, the name mode
 * and ErrorAction before changing anything. Accepted edits are written into deep clones of the
 * document and editor state. The name mode goes into editorState.nameModes, and receiver edits
 * also resync generated names. The clones are diffed against the original state and the forward
 * operations are replayed on it, and Ready is returned only if the replay matches exactly.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// ChangeSet and CandidateState are null except when Status is Ready.
/// </summary>
internal sealed record DirectoryFileSettingBuildResult(
    DirectoryFileSettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic Diagnostic);

/// <summary>
/// Validates and builds one Directory Scan receiver or File Writer sender edit as an exact change
/// set, or returns a rejection or no-change diagnostic.
/// </summary>
internal static class DirectoryFileSettingSemantics
{
    /// <summary>
    /// A changes property stored per setting id in editorState.nameModes rather than on the setting
    /// itself.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";

    /// <summary>
    /// Matched against the type name up to its first comma, ignoring case.
    /// </summary>
    private const string ReceiverType = "DravaZo.Functions.Settings.Receivers.DirectoryScanReceiverSetting";
    private const string SenderType = "DravaZo.Functions.Settings.Senders.FileWriterSenderSetting";

    /// <summary>
    /// Properties editable in both roles, with the JSON token types each accepts; lookups are
    /// ordinal and case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SharedPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Name"] = [JTokenType.String],
            [NameModeChangeProperty] = [JTokenType.String],
            ["MessageType"] = [JTokenType.Integer],
            ["MoveIntoDirectoryOnComplete"] = [JTokenType.Boolean],
            ["DirectoryToMoveInto"] = [JTokenType.String]
        };

    /// <summary>
    /// "LineSeperator" is spelled as the stored setting spells it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ReceiverPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["DirectoryPath"] = [JTokenType.String],
            ["DirectoryFilter"] = [JTokenType.String],
            ["SearchForNewFiles"] = [JTokenType.Boolean],
            ["EndAfterProcessing"] = [JTokenType.Boolean],
            ["DeleteFileOnComplete"] = [JTokenType.Boolean],
            ["ErrorAction"] = [JTokenType.Integer],
            ["DirectoryToMoveIntoOnError"] = [JTokenType.String],
            ["LineSeperator"] = [JTokenType.Integer]
        };

    /// <summary>
    /// Properties editable only on a file-writer sender.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SenderPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["FilePathToWrite"] = [JTokenType.String],
            ["MaxRecordsPerFile"] = [JTokenType.Integer]
        };

    /// <summary>
    /// Requires exactly "settingId" (a non-empty GUID string) and "changes" (a non-empty object).
    /// </summary>
    internal static bool TryReadPublicPayload(JToken? payloadToken, out Guid settingId, out JObject changes)
    {
        // Outputs start empty so a failing call still assigns both out parameters.
        settingId = Guid.Empty;
        changes = new JObject();
        if (payloadToken is not JObject payload ||
            payload.Properties().Count() != 2 ||
            payload.Properties().Any(property => property.Name is not ("settingId" or "changes")) ||
            payload["settingId"] is not { Type: JTokenType.String } settingIdToken ||
            !Guid.TryParse(settingIdToken.Value<string>(), out settingId) ||
            settingId == Guid.Empty ||
            payload["changes"] is not JObject publicChanges ||
            !publicChanges.Properties().Any())
        {
            // Reset because Guid.TryParse may already have written a value before a later check
            // failed.
            settingId = Guid.Empty;
            return false;
        }

        // The clone keeps the returned changes independent of the caller's payload token.
        changes = (JObject)publicChanges.DeepClone();
        return true;
    }

    internal static DirectoryFileSettingBuildResult Build(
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
        // A supplied group id is refused, so each such edit is its own history entry.
        if (historyGroupId is not null)
        {
            return Rejected("command.directoryFile.group.invalid", "A Directory/File setting edit is one discrete history item and cannot join a history group.", settingId);
        }

        // A failed lookup passes the resolver's diagnostic through as the rejection.
        if (!state.Projection.TryResolveLogicalActivity(settingId, false, out var entry, out var lookup) || entry is null)
        {
            return new DirectoryFileSettingBuildResult(DirectoryFileSettingBuildStatus.Rejected, null, null, lookup);
        }

        // Every other type is rejected next, so after this check isReceiver being false means the
        // target is the sender.
        var isReceiver = IsExactSettingType(entry.TypeName, ReceiverType);
        if (!isReceiver && !IsExactSettingType(entry.TypeName, SenderType))
        {
            return Rejected("command.directoryFile.target.unsupported", $"Setting '{settingId:D}' is not a Directory Scan receiver or File Writer sender.", settingId, entry.JsonPointer);
        }

        // Every change is validated before anything is applied.
        foreach (var change in changes.Properties())
        {
            // The shared table is checked first, then the role's table; for example
            // FilePathToWrite sent to a receiver is in neither and is rejected.
            var allowed = SharedPropertyTypes.TryGetValue(change.Name, out var types) ||
                (isReceiver ? ReceiverPropertyTypes : SenderPropertyTypes).TryGetValue(change.Name, out types);
            // types is non-null whenever allowed is true, because one of the lookups succeeded.
            if (!allowed || !types!.Contains(change.Value.Type))
            {
                return Rejected(
                    "command.directoryFile.change.invalid",
                    $"{(isReceiver ? "Directory Scan receiver" : "File Writer sender")} property '{change.Name}' is not editable by this command or has an invalid JSON type.",
                    settingId,
                    entry.JsonPointer + "/" + change.Name);
            }
        }

        // The type check above guarantees this property is a string when it is present.
        if (changes[NameModeChangeProperty]?.Value<string>() is { } nameMode && nameMode is not ("auto" or "custom"))
        {
            return Rejected("command.directoryFile.nameMode.invalid", NameModeChangeProperty + " must be 'auto' or 'custom'.", settingId, entry.JsonPointer);
        }

        // ErrorAction is StopWorkflow, Retry, MoveToDirectory or Delete.
        if (changes["ErrorAction"] is { } errorAction && (!TryReadInt(errorAction, out var action) || action is < 0 or > 3))
        {
            // For example, an ErrorAction of 4 or -1 reaches here, and so does a value too large
            // for int.
            return Rejected("command.directoryFile.errorAction.invalid", "ErrorAction must be between 0 and 3.", settingId, entry.JsonPointer + "/ErrorAction");
        }

        // Edits go into deep clones so the original state stays the baseline for the diff and the
        // replay.
        var document = (JObject)state.Document.DeepClone();
        var editorState = (JObject)state.EditorState.DeepClone();
        var setting = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        var changed = false;
        foreach (var change in changes.Properties())
        {
            if (change.Name != NameModeChangeProperty)
            {
                // Only properties whose stored value differs are written and set the changed flag.
                changed |= SetIfDifferent(setting, change.Name, change.Value);
            }
        }

        if (changes[NameModeChangeProperty] is { } nameModeToken)
        {
            if (editorState["nameModes"] is not JObject nameModes)
            {
                // The nameModes object is created the first time any setting gets a mode.
                nameModes = new JObject();
                editorState["nameModes"] = nameModes;
            }

            changed |= SetIfDifferent(nameModes, settingId.ToString("D"), nameModeToken);
        }

        // Generated names follow a new directory path.
        if (isReceiver)
        {
            changed |= WorkflowReceiverNameSemantics.SynchronizeGeneratedNamesAfterReceiverChange(entry.Setting, setting, document);
        }

        // When every value already matched, NoChange is returned with no change set.
        if (!changed)
        {
            return new DirectoryFileSettingBuildResult(DirectoryFileSettingBuildStatus.NoChange, null, null, Diagnostic("command.directoryFile.noChange", string.Empty, settingId, entry.JsonPointer));
        }

        try
        {
            // The change set is replayed on the untouched state and must rebuild the candidate exactly.
            var requested = WorkflowDocumentState.Create(document, editorState);
            // Diffing the original state against the edited clones yields both forward and inverse
            // operations.
            var forward = WorkflowLegacyMutation.BuildChangeSet(commandId, "Update Directory/File setting", historyGroupId, state.Document, state.EditorState, document, editorState);
            // An empty diff and a failed atomic apply give the same rejection; the applier's error
            // text is discarded.
            if (forward.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState, forward.ForwardOperations, out var appliedDocument, out var appliedEditorState, out _))
            {
                return Rejected("command.directoryFile.changeSet.invalid", "The Directory/File setting command did not produce an exact change set.", settingId, entry.JsonPointer);
            }

            // Built through Create like the requested state, so the comparison below is like with
            // like.
            var applied = WorkflowDocumentState.Create(appliedDocument, appliedEditorState);
            if (!JToken.DeepEquals(applied.Document, requested.Document) || !JToken.DeepEquals(applied.EditorState, requested.EditorState))
            {
                return Rejected("command.directoryFile.replay.mismatch", "The Directory/File setting command could not reproduce its requested state exactly.", settingId, entry.JsonPointer);
            }

            // The setting id is recorded as the only affected activity.
            var changeSet = new WorkflowChangeSet(commandId, commandKind, commandPayloadJson, "Update Directory/File setting", historyGroupId, forward.ForwardOperations, forward.InverseOperations, [settingId], forward.AffectedJsonPointers);
            return new DirectoryFileSettingBuildResult(DirectoryFileSettingBuildStatus.Ready, changeSet, applied, Diagnostic("command.directoryFile.ready", string.Empty, settingId, entry.JsonPointer));
        }
        catch (Exception exception) when (exception is Newtonsoft.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            // Only JSON, argument and invalid-operation exceptions are turned into a rejection;
            // any other exception propagates to the caller.
            return Rejected("command.directoryFile.change.invalid", exception.Message, settingId, entry.JsonPointer);
        }
    }

    /// <summary>
    /// Returns false only for an existing, deep-equal value; otherwise it stores a clone and
    /// reports a change.
    /// </summary>
    private static bool SetIfDifferent(JObject target, string propertyName, JToken value)
    {
        if (target[propertyName] is { } current && JToken.DeepEquals(current, value))
        {
            return false;
        }

        target[propertyName] = value.DeepClone();
        return true;
    }

    /// <summary>
    /// int.TryParse on the token's raw text returns false for values outside int range, and a
    /// non-integer token fails before parsing; either way value ends as 0.
    /// </summary>
    private static bool TryReadInt(JToken token, out int value)
    {
        value = 0;
        return token.Type == JTokenType.Integer &&
            int.TryParse(token.ToString(Newtonsoft.Json.Formatting.None), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Example: "Ns.FileWriterSenderSetting, SomeAssembly" is cut at the comma and trimmed before
    /// the comparison.
    /// </summary>
    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        var comma = typeName.IndexOf(',');
        return string.Equals((comma < 0 ? typeName : typeName[..comma]).Trim(), expectedFullName, StringComparison.OrdinalIgnoreCase);
    }

    private static DirectoryFileSettingBuildResult Rejected(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(DirectoryFileSettingBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Each diagnostic built here, including the ready and no-change ones, has Error severity and
    /// source "Core".
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Core");
}
