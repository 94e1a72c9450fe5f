/*
 * Validates and applies one edit to a single MLLP receiver or sender setting, and produces an
 * undoable change set. TryReadPublicPayload splits a command payload into a setting id and a
 * cloned changes object. Build then resolves the setting and checks every key against the shared
 * and per-role type tables and the range rules. It writes the edits into deep clones of the
 * document and editor state, and passes them to FinalizeChange. FinalizeChange diffs the clones
 * against the original state, replays the forward operations on that original, and accepts only if
 * the replay matches the clones exactly.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class MllpSettingSemantics
{
    /// <summary>
    /// The designer's name mode ("auto"/"custom"); it is stored under editorState.nameModes keyed
    /// by setting id, never on the setting itself.
    /// </summary>
    private const string NameModeChangeProperty = "WorkflowDesignerNameMode";
    /// <summary>
    /// Compared with the setting's type name after assembly qualification is stripped and case is
    /// ignored; a setting matching neither constant is refused.
    /// </summary>
    private const string ReceiverType = "DravaZo.Functions.Settings.Receivers.MLLPReceiverSetting";
    private const string SenderType = "DravaZo.Functions.Settings.Senders.MLLPSenderSetting";

    /// <summary>
    /// Keys editable on both receivers and senders, each mapped to the only JSON token types it
    /// accepts. Lookup is ordinal, so "port" is refused where "Port" is accepted.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SharedPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Name"] = [JTokenType.String],
            [NameModeChangeProperty] = [JTokenType.String],
            ["Server"] = [JTokenType.String],
            ["Port"] = [JTokenType.Integer],
            ["MessageType"] = [JTokenType.Integer],
            ["UseSsl"] = [JTokenType.Boolean],
            ["AuthenticationType"] = [JTokenType.Integer],
            ["KeepConnectionOpen"] = [JTokenType.Boolean],
        };

    /// <summary>
    /// Consulted only when the target is a receiver; a key must match exactly as written here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ReceiverPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["UseDefaultSSLCertificate"] = [JTokenType.Boolean],
            ["CertificateThumbPrint"] = [JTokenType.String],
            ["ClientCertificateThumbPrint"] = [JTokenType.String],
            ["ReturnApplicationAccept"] = [JTokenType.Boolean],
            ["ReturnApplicationError"] = [JTokenType.Boolean],
            ["ReturnApplicationReject"] = [JTokenType.Boolean],
            ["ReturnCustomResponse"] = [JTokenType.Boolean],
            ["ReturnNoResponse"] = [JTokenType.Boolean],
            ["ReturnResponseFromActivity"] = [JTokenType.Boolean],
            ["ReturnResponseFromActivityId"] = [JTokenType.String],
            ["ReturnResponseFromActivityName"] = [JTokenType.String],
            ["TransformersNotAvailable"] = [JTokenType.Boolean],
            ["ReponsePriority"] = [JTokenType.Integer],
            ["ErrorMessage"] = [JTokenType.String],
            ["RejectMessage"] = [JTokenType.String],
            ["ResponseMessageTemplate"] = [JTokenType.String],
        };

    /// <summary>
    /// Consulted only for senders; ResponseMessageTemplate is in both role tables, so either role
    /// may edit it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SenderPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["AuthenticationCertificateThumbprint"] = [JTokenType.String],
            ["TimeoutSeconds"] = [JTokenType.Integer],
            ["Encoding"] = [JTokenType.String],
            ["WaitForResponse"] = [JTokenType.Boolean],
            ["UseResponse"] = [JTokenType.Boolean],
            ["ResponseMessageTemplate"] = [JTokenType.String],
        };

    /// <summary>
    /// Returns a deep clone of "changes", so later edits never reach the caller's token.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken payloadToken,
        out Guid settingId,
        out JObject changes)
    {
        // Outputs are set first, so every false return leaves an empty id and an empty changes
        // object.
        settingId = Guid.Empty;
        changes = new JObject();
        // Property names in a JObject are unique, so a count of two plus the name check means
        // exactly settingId and changes; a third key such as "x" fails the count.
        if (payloadToken is not JObject payloadObject
            || payloadObject.Properties().Count() != 2
            || payloadObject.Properties().Any(property =>
                property.Name is not ("settingId" or "changes")))
        {
            return false;
        }

        var settingIdToken = payloadObject["settingId"];
        // A numeric id fails the type check; an all-zero Guid or an empty changes object is also
        // refused.
        if (settingIdToken?.Type is not JTokenType.String
            || !Guid.TryParse(settingIdToken.Value<string>(), out settingId)
            || settingId == Guid.Empty
            || payloadObject["changes"] is not JObject changesObject
            || !changesObject.Properties().Any())
        {
            // Guid.TryParse may already have written a valid id before the changes check failed,
            // so it is cleared again.
            settingId = Guid.Empty;
            return false;
        }

        changes = (JObject)changesObject.DeepClone();
        return true;
    }

    /// <summary>
    /// Yields Rejected, NoChange, or the result of FinalizeChange; only null arguments throw from
    /// this method itself.
    /// </summary>
    internal static MllpSettingBuildResult Build(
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
        // An MLLP edit is always its own undo step, so any group id is refused.
        if (historyGroupId is not null)
        {
            return Rejected("command.mllp.group.invalid", "An MLLP setting edit is one discrete history item and cannot join a history group.", settingId);
        }

        if (!state.Projection.TryResolveLogicalActivity(settingId, false, out var entry, out var lookup) || entry is null)
        {
            // The projection's own lookup diagnostic is returned unchanged.
            return new MllpSettingBuildResult(MllpSettingBuildStatus.Rejected, null, null, lookup);
        }

        var isReceiver = IsExactSettingType(entry.TypeName, ReceiverType);
        if (!isReceiver && !IsExactSettingType(entry.TypeName, SenderType))
        {
            return Rejected("command.mllp.target.unsupported", $"Setting '{settingId:D}' is not an MLLP receiver or sender.", settingId, entry.JsonPointer);
        }

        // Every change is checked before anything is applied, so one bad key rejects the whole edit.
        foreach (var change in changes.Properties())
        {
            // Token types must match exactly: a Port of "2575" (string), 2575.0 (float) or null is
            // refused here, before any range check runs.
            if (!TryGetAllowedTypes(change.Name, isReceiver, out var allowedTypes) || !allowedTypes.Contains(change.Value.Type))
            {
                return Rejected(
                    "command.mllp.change.invalid",
                    $"MLLP {(isReceiver ? "receiver" : "sender")} property '{change.Name}' is not editable by this command or has an invalid JSON type.",
                    settingId,
                    entry.JsonPointer + "/" + change.Name);
            }
        }

        // Value<string>() is safe because the type loop above already required a String token.
        if (changes[NameModeChangeProperty]?.Value<string>() is { } nameMode && nameMode is not ("auto" or "custom"))
        {
            return Rejected("command.mllp.nameMode.invalid", NameModeChangeProperty + " must be 'auto' or 'custom'.", settingId, entry.JsonPointer);
        }

        // The token is already Integer-typed; TryReadInt additionally refuses values beyond int,
        // so 4294967296 and 70000 are both rejected.
        if (changes["Port"] is { } port && (!TryReadInt(port, out var portValue) || portValue is < 1 or > 65535))
        {
            return Rejected("command.mllp.port.invalid", "Port must be between 1 and 65535.", settingId, entry.JsonPointer + "/Port");
        }

        if (changes["ReponsePriority"] is { } priority && (!TryReadInt(priority, out var priorityValue) || priorityValue is < 0 or > 2))
        {
            return Rejected("command.mllp.priority.invalid", "ReponsePriority must be between 0 and 2.", settingId, entry.JsonPointer + "/ReponsePriority");
        }

        // Edits go into clones, so a rejection leaves the caller's state as it was, and
        // FinalizeChange can still diff against the originals.
        var document = (JObject)state.Document.DeepClone();
        var editorState = (JObject)state.EditorState.DeepClone();
        var setting = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        var changed = false;
        foreach (var change in changes.Properties())
        {
            if (change.Name != NameModeChangeProperty)
            {
                // The non-short-circuit |= applies every property even after one has already set
                // changed.
                changed |= SetIfDifferent(setting, change.Name, change.Value);
            }
        }

        if (changes[NameModeChangeProperty] is { } nameModeToken)
        {
            // A missing or non-object nameModes entry is replaced by a fresh object.
            if (editorState["nameModes"] is not JObject nameModes)
            {
                nameModes = new JObject();
                editorState["nameModes"] = nameModes;
            }

            // The key is the lowercase hyphenated "D" form of the id.
            changed |= SetIfDifferent(nameModes, settingId.ToString("D"), nameModeToken);
        }

        // Runs after the edits so generated names follow the new server or port.
        if (isReceiver)
        {
            // Gets the setting from the entry and the edited setting, so generated names can be
            // compared; its result also counts as a change.
            changed |= WorkflowReceiverNameSemantics.SynchronizeGeneratedNamesAfterReceiverChange(entry.Setting, setting, document);
        }

        if (!changed)
        {
            // Identical values give NoChange with an empty-message diagnostic and no change set.
            return new MllpSettingBuildResult(MllpSettingBuildStatus.NoChange, null, null, Diagnostic("command.mllp.noChange", string.Empty, settingId, entry.JsonPointer));
        }

        return FinalizeChange(state, commandId, commandKind, commandPayloadJson, historyGroupId, settingId, entry, document, editorState);
    }

    /// <summary>
    /// The change set is replayed on the untouched state and must rebuild the candidate exactly.
    /// </summary>
    private static MllpSettingBuildResult FinalizeChange(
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
        // historyGroupId is always null here, because Build refuses any group id.
        try
        {
            // The requested state is built from the clones before the diff, so an invalid document
            // fails through the catch below.
            var requested = WorkflowDocumentState.Create(document, editorState);
            var forward = WorkflowLegacyMutation.BuildChangeSet(commandId, "Update MLLP setting", historyGroupId, state.Document, state.EditorState, document, editorState);
            // An empty diff is refused even when Build saw a change; the replay runs on the
            // original state.
            if (forward.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState, forward.ForwardOperations, out var appliedDocument, out var appliedEditorState, out var error))
            {
                return Rejected("command.mllp.changeSet.invalid", "The MLLP setting command did not produce an exact change set.", settingId, entry.JsonPointer);
            }

            var applied = WorkflowDocumentState.Create(appliedDocument, appliedEditorState);
            // Both sides go through WorkflowDocumentState.Create before comparison, so the replay
            // result is checked in the same built form as the request.
            if (!JToken.DeepEquals(applied.Document, requested.Document) || !JToken.DeepEquals(applied.EditorState, requested.EditorState))
            {
                return Rejected("command.mllp.replay.mismatch", "The MLLP setting command could not reproduce its requested state exactly.", settingId, entry.JsonPointer);
            }

            // The candidate returned is the replayed state, and the affected-id list holds only
            // this setting.
            var changeSet = new WorkflowChangeSet(commandId, commandKind, commandPayloadJson, "Update MLLP setting", historyGroupId, forward.ForwardOperations, forward.InverseOperations, [settingId], forward.AffectedJsonPointers);
            return new MllpSettingBuildResult(MllpSettingBuildStatus.Ready, changeSet, applied, Diagnostic("command.mllp.ready", string.Empty, settingId, entry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            return Rejected("command.mllp.change.invalid", exception.Message, settingId, entry.JsonPointer);
        }
    }

    /// <summary>
    /// Returns true and stores a clone when the property is missing or differs; an equal existing
    /// value, including an equal JSON null, returns false.
    /// </summary>
    private static bool SetIfDifferent(JObject target, string propertyName, JToken value)
    {
        if (target[propertyName] is { } current && JToken.DeepEquals(current, value))
        {
            return false;
        }

        // Cloning keeps the stored value independent of the changes object.
        target[propertyName] = value.DeepClone();
        return true;
    }

    /// <summary>
    /// Integer tokens outside the int range fail instead of wrapping.
    /// </summary>
    private static bool TryReadInt(JToken token, out int value)
    {
        value = 0;
        // Parses the token's text, so 2147483648 fails instead of wrapping to a negative int.
        return token.Type == JTokenType.Integer &&
            int.TryParse(token.ToString(Formatting.None), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        // For "A.B.Type, SomeAssembly" only "A.B.Type" is kept; a name without a comma is used
        // whole.
        var comma = typeName.IndexOf(',');
        var fullName = (comma < 0 ? typeName : typeName[..comma]).Trim();
        return string.Equals(fullName, expectedFullName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The shared table is tried first, then the table for the target's role; an unknown key
    /// returns false.
    /// </summary>
    private static bool TryGetAllowedTypes(
        string propertyName,
        bool isReceiver,
        out JTokenType[] allowedTypes) =>
        SharedPropertyTypes.TryGetValue(propertyName, out allowedTypes)
        || (isReceiver ? ReceiverPropertyTypes : SenderPropertyTypes)
            .TryGetValue(propertyName, out allowedTypes);

    /// <summary>
    /// A rejection never carries a change set or candidate state.
    /// </summary>
    private static MllpSettingBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) => new(
        MllpSettingBuildStatus.Rejected,
        null,
        null,
        Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic gets Error severity and the "Core" source, even the ready and no-change
    /// ones.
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
