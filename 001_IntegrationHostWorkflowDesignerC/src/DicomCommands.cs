/*
 * Validates one edit to a DICOM receiver or sender setting and turns it into an undoable change
 * set for the workflow document. TryReadPublicPayload checks the command payload's shape and
 * yields a setting id plus a cloned changes object. Build then checks the edit against the
 * target's type, the JSON type of each property and the allowed values, all before applying
 * anything. Build writes the accepted changes into deep clones of the document and editor state
 * and keeps generated receiver names in sync. FinalizeChange diffs those clones against the
 * original state and replays the forward operations on it to confirm they reproduce the edit. Each
 * outcome is a result record with status Rejected, NoChange or Ready and one diagnostic.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Outcome of Build; ChangeSet and CandidateState are set only on the Ready path and are null for
/// Rejected and NoChange.
/// </summary>
internal sealed record DicomSettingBuildResult(
    DicomSettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic Diagnostic);

internal static class DicomSettingSemantics
{
    /// <summary>
    /// Pseudo-property accepted in changes that is written to editorState.nameModes, keyed by
    /// setting id, instead of into the setting itself.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";

    /// <summary>
    /// Compared with the part of an entry's TypeName before any comma, ignoring case, so
    /// assembly-qualified names still match.
    /// </summary>
    private const string ReceiverType = "DravaZo.Functions.Settings.Receivers.DicomReceiverSetting";
    private const string SenderType = "DravaZo.Functions.Settings.Senders.DicomSenderSetting";
    /// <summary>
    /// MessageType values a sender edit may set; any other integer is rejected.
    /// </summary>
    private static readonly HashSet<int> WpfMessageTypes = [1, 4, 5, 11, 13, 14, 16];
    /// <summary>
    /// Allowed JSON token types per editable property; a property missing from both this shared
    /// table and the role's table is rejected. Keys compare ordinally, so casing must match
    /// exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SharedPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Name"] = [JTokenType.String],
            [NameModeChangeProperty] = [JTokenType.String],
            ["OurAET"] = [JTokenType.String]
        };
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ReceiverPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Port"] = [JTokenType.Integer],
            ["AcceptedCallingAETs"] = [JTokenType.String]
        };
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SenderPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["RemoteHost"] = [JTokenType.String],
            ["RemotePort"] = [JTokenType.Integer],
            ["RemoteAET"] = [JTokenType.String],
            ["MessageType"] = [JTokenType.Integer]
        };

    /// <summary>
    /// Accepts only an object with exactly the two properties settingId and changes, a parsable
    /// non-empty GUID string and a non-empty changes object; an empty changes object or any third
    /// property makes it return false.
    /// </summary>
    internal static bool TryReadPublicPayload(JToken? payloadToken, out Guid settingId, out JObject changes)
    {
        settingId = Guid.Empty;
        changes = new JObject();
        if (payloadToken is not JObject payload ||
            payload.Properties().Count() != 2 ||
            payload.Properties().Any(property => property.Name is not ("settingId" or "changes")) ||
            payload["settingId"] is not { Type: JTokenType.String } settingIdToken ||
            !Guid.TryParse(settingIdToken.Value<string>(), out settingId) ||
            settingId == Guid.Empty ||
            payload["changes"] is not JObject { } publicChanges ||
            !publicChanges.Properties().Any())
        {
            // Reset because Guid.TryParse may have written a value before a later check failed, so
            // callers see Guid.Empty on every false return.
            settingId = Guid.Empty;
            return false;
        }

        // The clone detaches the returned changes from the caller's payload token.
        changes = (JObject)publicChanges.DeepClone();
        return true;
    }

    internal static DicomSettingBuildResult Build(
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
        // A supplied group id is refused outright, so these edits always stand alone in history.
        if (historyGroupId is not null)
        {
            return Rejected("command.dicom.group.invalid", "A DICOM setting edit is one discrete history item and cannot join a history group.", settingId);
        }
        // A failed lookup returns the resolver's own diagnostic instead of a DICOM-specific one.
        if (!state.Projection.TryResolveLogicalActivity(settingId, false, out var entry, out var lookup) || entry is null)
        {
            return new DicomSettingBuildResult(DicomSettingBuildStatus.Rejected, null, null, lookup!);
        }
        var isReceiver = IsExactSettingType(entry.TypeName, ReceiverType);
        var isSender = IsExactSettingType(entry.TypeName, SenderType);
        if (!isReceiver && !isSender)
        {
            return Rejected("command.dicom.target.unsupported", $"Setting '{settingId:D}' is not a DICOM receiver or sender.", settingId, entry.JsonPointer);
        }
        // Every property is checked before any edit, so a rejected command leaves no partial
        // change in the clones.
        foreach (var change in changes.Properties())
        {
            if (!TryGetAllowedTypes(change.Name, isReceiver, out var allowedTypes) || !allowedTypes.Contains(change.Value.Type))
            {
                return Rejected(
                    "command.dicom.change.invalid",
                    $"DICOM {(isReceiver ? "receiver" : "sender")} property '{change.Name}' is not editable by this command or has an invalid JSON type.",
                    settingId,
                    entry.JsonPointer + "/" + change.Name);
            }
        }
        // Value<string> is valid here because the loop above already required this property to be
        // a string.
        var nameMode = changes[NameModeChangeProperty]?.Value<string>();
        if (nameMode is not null and not ("auto" or "custom"))
        {
            return Rejected("command.dicom.nameMode.invalid", "__workflowDesignerNameMode must be 'auto' or 'custom'.", settingId, entry.JsonPointer);
        }
        // The port field depends on the role: {"Port":0} on a receiver fails the 1 to 65535 range
        // while {"Port":104} passes; a sender sending Port was already rejected above.
        var portName = isReceiver ? "Port" : "RemotePort";
        if (changes[portName] is { } portToken &&
            (!TryReadInt(portToken, out var port) || port is < 1 or > 65535))
        {
            return Rejected("command.dicom.port.invalid", $"{portName} must be between 1 and 65535.", settingId, entry.JsonPointer + "/" + portName);
        }
        if (isSender && changes["MessageType"] is { } messageTypeToken &&
            (!TryReadInt(messageTypeToken, out var messageType) || !WpfMessageTypes.Contains(messageType)))
        {
            return Rejected("command.dicom.messageType.invalid", "MessageType is not selectable for DICOM senders in the WPF designer.", settingId, entry.JsonPointer + "/MessageType");
        }

        // Edits go into deep clones so the original state remains the baseline for diffing and
        // replay.
        var document = (JObject)state.Document.DeepClone();
        var editorState = (JObject)state.EditorState.DeepClone();
        var patternSetting = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        var changed = false;
        foreach (var change in changes.Properties())
        {
            if (change.Name == NameModeChangeProperty)
            {
                continue;
            }
            // The |= keeps the flag true once any property has changed; SetIfDifferent returns
            // false for values already equal.
            changed |= SetIfDifferent(patternSetting, change.Name, change.Value);
        }
        if (changes[NameModeChangeProperty] is { } nameModeToken)
        {
            // The nameModes object is created on demand the first time a mode is stored.
            if (editorState["nameModes"] is not JObject nameModes)
            {
                nameModes = new JObject();
                editorState["nameModes"] = nameModes;
            }
            changed |= SetIfDifferent(nameModes, settingId.ToString("D"), nameModeToken);
        }
        if (isReceiver)
        {
            // A receiver edit may change generated names elsewhere in the document, and that also
            // counts as a change.
            changed |= WorkflowReceiverNameSemantics.SynchronizeGeneratedNamesAfterReceiverChange(entry.Setting, patternSetting, document);
        }
        // When every value already matched, the result is NoChange with an empty-message
        // diagnostic and no change set.
        if (!changed)
        {
            return new DicomSettingBuildResult(
                DicomSettingBuildStatus.NoChange,
                null,
                null,
                Diagnostic("command.dicom.noChange", string.Empty, settingId, entry.JsonPointer));
        }
        return FinalizeChange(state, commandId, commandKind, commandPayloadJson, historyGroupId, settingId, entry, document, editorState);
    }

    /// <summary>
    /// Turns the edited clones into a change set by diffing them against the original state. It
    /// then replays the forward operations on that original state, and the change set is accepted
    /// only if the replay equals the requested state in both document and editor state.
    /// </summary>
    private static DicomSettingBuildResult FinalizeChange(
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
            // Built through the same Create call as the replayed candidate so the two states below
            // are compared like with like.
            var requestedState = WorkflowDocumentState.Create(document, editorState);
            var generated = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                "Update DICOM setting",
                historyGroupId,
                state.Document,
                state.EditorState,
                document,
                editorState);
            // An empty forward list even though Build saw a change means the diff could not
            // express the edit.
            if (generated.ForwardOperations.Count == 0)
            {
                return Rejected("command.dicom.changeSet.invalid", "The DICOM setting command did not produce an exact change set.", settingId, entry.JsonPointer);
            }
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                state.Document,
                state.EditorState,
                generated.ForwardOperations,
                out var finalDocument,
                out var finalEditorState,
                out var changeSetError))
            {
                // Uses the generic message when the applier gave no error text.
                return Rejected(
                    "command.dicom.changeSet.invalid",
                    string.IsNullOrWhiteSpace(changeSetError)
                        ? "The DICOM setting command did not produce an exact change set."
                        : changeSetError,
                    settingId,
                    entry.JsonPointer);
            }
            var candidateState = WorkflowDocumentState.Create(finalDocument!, finalEditorState!);
            if (!JToken.DeepEquals(candidateState.Document, requestedState.Document) ||
                !JToken.DeepEquals(candidateState.EditorState, requestedState.EditorState))
            {
                return Rejected("command.dicom.replay.mismatch", "The DICOM setting command could not reproduce its requested state exactly.", settingId, entry.JsonPointer);
            }
            // The setting id is recorded as the single affected activity.
            var changeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                commandPayloadJson,
                "Update DICOM setting",
                historyGroupId,
                generated.ForwardOperations,
                generated.InverseOperations,
                [settingId],
                generated.AffectedJsonPointers);
            return new DicomSettingBuildResult(
                DicomSettingBuildStatus.Ready,
                changeSet,
                candidateState,
                Diagnostic("command.dicom.ready", string.Empty, settingId, entry.JsonPointer));
        }
        catch (Exception exception) when (exception is Newtonsoft.Json.JsonException or ArgumentException or InvalidOperationException or OverflowException)
        {
            // Only the listed JSON, argument, invalid-operation and overflow exceptions become a
            // rejection; any other exception propagates.
            return Rejected("command.dicom.change.invalid", exception.Message, settingId, entry.JsonPointer);
        }
    }

    /// <summary>
    /// Returns false only when the property exists and is deep-equal to the value, so a missing
    /// property is always written; a clone is stored so the target does not share the caller's
    /// token.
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
    /// Parses the raw integer text as a long first, so a value such as 3000000000 fails the range
    /// check and returns false; tokens such as 80.0 or "80" fail the type check.
    /// </summary>
    private static bool TryReadInt(JToken token, out int value)
    {
        value = 0;
        if (token.Type != JTokenType.Integer ||
            !long.TryParse(token.ToString(Newtonsoft.Json.Formatting.None), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ||
            parsed is < int.MinValue or > int.MaxValue)
        {
            return false;
        }
        value = (int)parsed;
        return true;
    }

    /// <summary>
    /// Shared properties are checked first; the role table is consulted only on a miss.
    /// </summary>
    private static bool TryGetAllowedTypes(string propertyName, bool isReceiver, out JTokenType[] allowedTypes)
    {
        if (SharedPropertyTypes.TryGetValue(propertyName, out allowedTypes))
        {
            return true;
        }
        return (isReceiver ? ReceiverPropertyTypes : SenderPropertyTypes).TryGetValue(propertyName, out allowedTypes);
    }

    /// <summary>
    /// Example: "Ns.DicomSenderSetting, SomeAssembly" reduces to "Ns.DicomSenderSetting" before the
    /// comparison.
    /// </summary>
    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        var comma = typeName.IndexOf(',');
        var actualName = (comma < 0 ? typeName : typeName[..comma]).Trim();
        return string.Equals(actualName, expectedFullName, StringComparison.OrdinalIgnoreCase);
    }

    private static DicomSettingBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) =>
        new(DicomSettingBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Each diagnostic built here, including the ready and no-change ones, has Error severity and
    /// source "Core".
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Core");
}
