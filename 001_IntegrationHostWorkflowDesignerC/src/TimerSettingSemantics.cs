/*
 * Checks and builds an edit to one Timer receiver setting in a workflow document, and produces an
 * undoable change set. TryReadPublicPayload checks the shape of the command payload and copies out
 * the setting id and the requested changes. Build resolves the target setting and checks every
 * change against a table of editable properties. It then normalizes Interval, checks Iterations
 * and applies the edits to deep clones of the document and the editor state. FinalizeChange turns
 * the difference into forward and inverse operations and replays the forward ones on the original
 * state. It accepts the change only when the replay reproduces the candidate exactly, and
 * otherwise returns a Rejected result with a diagnostic.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class TimerSettingSemantics
{
    /// <summary>
    /// A pseudo-property that is never written to the setting itself; Build stores its value in the
    /// editor state's "nameModes" object, keyed by the setting id.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";
    private const string TimerType = "DravaZo.Functions.Settings.Receivers.TimerReceiverSetting";

    /// <summary>
    /// Lists the only keys a change may carry and the JSON token types each may have; any other key
    /// rejects the whole command. The comparer is ordinal, so "interval" is rejected while
    /// "Interval" is accepted.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> PropertyTypes = new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
    {
        ["Interval"] = [JTokenType.String, JTokenType.Integer, JTokenType.Float],
        ["Iterations"] = [JTokenType.Integer],
        ["EndAfterProcessing"] = [JTokenType.Boolean],
        ["Name"] = [JTokenType.String, JTokenType.Null],
        ["Description"] = [JTokenType.String, JTokenType.Null],
        ["Enabled"] = [JTokenType.Boolean],
        ["GeneratedNameBase"] = [JTokenType.String, JTokenType.Null],
        [NameModeChangeProperty] = [JTokenType.String],
    };

    /// <summary>
    /// Accepts only an object with exactly the two properties settingId and changes, where
    /// settingId is a non-empty GUID string and changes is a non-empty object. The changes are
    /// deep-cloned, so later edits never touch the caller's token.
    /// </summary>
    internal static bool TryReadPublicPayload(JToken payloadToken, out Guid settingId, out JObject changes)
    {
        settingId = Guid.Empty;
        changes = [];
        if (payloadToken is not JObject payload ||
            payload.Properties().Count() != 2 ||
            payload.Properties().Any(property => property.Name is not ("settingId" or "changes")) ||
            payload["settingId"] is not { Type: JTokenType.String } identifier ||
            !Guid.TryParse(identifier.Value<string>(), out settingId) ||
            settingId == Guid.Empty ||
            payload["changes"] is not JObject requested ||
            !requested.Properties().Any())
        {
            // Reset here because Guid.TryParse may already have filled settingId before a later
            // check failed.
            settingId = Guid.Empty;
            return false;
        }

        changes = (JObject)requested.DeepClone();
        return true;
    }

    internal static TimerSettingBuildResult Build(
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
        if (historyGroupId.HasValue)
        {
            return Rejected("command.timer.group.invalid", "A Timer setting edit is one discrete history item and cannot join a history group.", settingId);
        }

        // The resolver's own diagnostic is passed through unchanged as the rejection reason.
        if (!state.Projection.TryResolveLogicalActivity(settingId, false, out WorkflowSettingEntry? entry, out WorkflowDiagnostic? target) || entry is null)
        {
            return new TimerSettingBuildResult(TimerSettingBuildStatus.Rejected, null, null, target);
        }
        if (!IsExactSettingType(entry.TypeName, TimerType))
        {
            return Rejected("command.timer.target.unsupported", $"Setting '{settingId:D}' is not a Timer receiver.", settingId, entry.JsonPointer);
        }

        // The first property that fails stops the check, and the diagnostic pointer names that
        // property, for example the setting's pointer followed by "/Enabled".
        foreach (JProperty property in changes.Properties())
        {
            if (!PropertyTypes.TryGetValue(property.Name, out JTokenType[]? allowed) || !allowed.Contains(property.Value.Type))
            {
                return Rejected("command.timer.change.invalid", "Timer property '" + property.Name + "' is not editable by this command or has an invalid JSON type.", settingId, entry.JsonPointer + "/" + property.Name);
            }
        }

        // The type table has already restricted this key to String tokens, so reading it as a
        // string cannot fail here.
        string? nameMode = changes[NameModeChangeProperty]?.Value<string>();
        if (nameMode is not null and not ("auto" or "custom"))
        {
            return Rejected("command.timer.nameMode.invalid", NameModeChangeProperty + " must be 'auto' or 'custom'.", settingId, entry.JsonPointer);
        }

        string? canonicalInterval = null;
        if (changes["Interval"] is { } intervalToken && !TryParseNonNegativeTimeSpan(intervalToken, out canonicalInterval))
        {
            return Rejected("command.timer.interval.invalid", "Interval must be a non-negative time span or seconds value.", settingId, entry.JsonPointer + "/Interval");
        }

        // Iterations passed the type table as an Integer, but it may still exceed the int range;
        // such a value is rejected just as 0 or a negative value is.
        if (changes["Iterations"] is { } iterationsToken && (!TryReadInt(iterationsToken, out int requestedIterations) || requestedIterations < 1))
        {
            return Rejected("command.timer.iterations.invalid", "Iterations must be at least one.", settingId, entry.JsonPointer + "/Iterations");
        }

        JObject currentSetting = WorkflowTemplateTextSemantics.GetPatternSetting(state.Document, entry.PatternIndex);
        bool endAfterProcessing = changes["EndAfterProcessing"]?.Value<bool>() ?? false;
        // Uses the requested Iterations if there is one, otherwise the setting's current integer
        // value, otherwise 1.
        int targetIterations = changes["Iterations"] is { } requested && TryReadInt(requested, out int nextIterations)
            ? nextIterations
            : currentSetting["Iterations"] is { } current && TryReadInt(current, out int currentIterations) ? currentIterations : 1;

        JObject candidateDocument = (JObject)state.Document.DeepClone();
        JObject candidateEditorState = (JObject)state.EditorState.DeepClone();
        JObject candidateSetting = WorkflowTemplateTextSemantics.GetPatternSetting(candidateDocument, entry.PatternIndex);
        bool changed = false;
        // Interval is skipped so that only its canonical form is written further below; the name
        // mode belongs to the editor state, not the setting.
        foreach (JProperty change in changes.Properties())
        {
            if (change.Name is NameModeChangeProperty or "Interval")
            {
                continue;
            }

            changed |= SetIfDifferent(candidateSetting, change.Name, change.Value);
        }

        if (changes[NameModeChangeProperty] is { } mode)
        {
            JObject? nameModes = candidateEditorState["nameModes"] as JObject;
            if (nameModes is null)
            {
                nameModes = new JObject();
                candidateEditorState["nameModes"] = nameModes;
            }

            changed |= SetIfDifferent(nameModes, settingId.ToString("D"), mode);
        }

        if (canonicalInterval is not null)
        {
            changed |= SetIfDifferent(candidateSetting, "Interval", new JValue(canonicalInterval));
        }

        // Requested Iterations were already checked to be at least 1, and the fallback is 1, so
        // this case arises only when the stored setting already holds 0 or less.
        if (endAfterProcessing && targetIterations < 1)
        {
            // End After Processing must leave a one-iteration receiver that can fulfill that promise.
            changed |= SetIfDifferent(candidateSetting, "Iterations", new JValue(1));
        }

        // Compares the resolved setting with the edited candidate and may rename generated names
        // elsewhere in the candidate document; any such rename counts as a change.
        bool syncedGeneratedNames = WorkflowReceiverNameSemantics.SynchronizeGeneratedNamesAfterReceiverChange(
            entry.Setting,
            candidateSetting,
            candidateDocument);
        changed |= syncedGeneratedNames;

        if (!changed)
        {
            // An edit whose values are all equal to the current ones yields NoChange, with no
            // change set and no candidate state.
            return new TimerSettingBuildResult(TimerSettingBuildStatus.NoChange, null, null, Diagnostic("command.timer.noChange", string.Empty, settingId, entry.JsonPointer));
        }

        return FinalizeChange(state, commandId, commandKind, commandPayloadJson, historyGroupId, settingId, entry, candidateDocument, candidateEditorState);
    }

    /// <summary>
    /// String tokens are tried first as a TimeSpan and then as seconds, while numeric tokens are
    /// always read as seconds. For example, the string "90" parses as 90 days and becomes
    /// "90.00:00:00", while the integer 90 becomes "00:01:30".
    /// </summary>
    private static bool TryParseNonNegativeTimeSpan(JToken token, out string canonical)
    {
        canonical = string.Empty;
        double totalSeconds;
        if (token.Type == JTokenType.String)
        {
            string text = token.Value<string>()?.Trim() ?? string.Empty;
            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out TimeSpan parsed))
            {
                totalSeconds = parsed.TotalSeconds;
            }
            else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out totalSeconds))
            {
                return false;
            }
        }
        else if (!double.TryParse(token.ToString(Formatting.None), NumberStyles.Float, CultureInfo.InvariantCulture, out totalSeconds))
        {
            return false;
        }

        // Rejects NaN, infinity and negative values, and any value above what TimeSpan can hold.
        if (!double.IsFinite(totalSeconds) || totalSeconds < 0 || totalSeconds > TimeSpan.MaxValue.TotalSeconds)
        {
            return false;
        }

        try
        {
            // The "c" format gives, for example, 1.5 seconds as "00:00:01.5000000". Values very
            // near the maximum can still overflow after rounding, which the catch below handles.
            canonical = TimeSpan.FromSeconds(totalSeconds).ToString("c", CultureInfo.InvariantCulture);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the edit as operations and verifies it by replay, so that the stored change set,
    /// and not the hand-edited clones, defines the result.
    /// </summary>
    private static TimerSettingBuildResult FinalizeChange(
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
            WorkflowChangeSet forward = WorkflowLegacyMutation.BuildChangeSet(commandId, "Update Timer setting", historyGroupId, state.Document, state.EditorState, document, editorState);
            // A candidate that differs from the original but yields no operations cannot be
            // recorded as history, so it is rejected.
            if (forward.ForwardOperations.Count == 0)
            {
                return Rejected("command.timer.changeSet.invalid", "The Timer setting command did not produce an exact change set.", settingId, entry.JsonPointer);
            }

            if (!WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState, forward.ForwardOperations, out JObject appliedDocument, out JObject appliedEditorState, out string? error))
            {
                return Rejected("command.timer.changeSet.invalid", string.IsNullOrWhiteSpace(error) ? "The Timer setting command did not produce an exact change set." : error, settingId, entry.JsonPointer);
            }

            WorkflowDocumentState applied = WorkflowDocumentState.Create(appliedDocument, appliedEditorState);
            // The candidate passes only if applying the forward operations to the original state
            // reproduces both the document and the editor state exactly.
            if (!JToken.DeepEquals(applied.Document, candidate.Document) || !JToken.DeepEquals(applied.EditorState, candidate.EditorState))
            {
                return Rejected("command.timer.replay.mismatch", "The Timer setting command could not reproduce its requested state exactly.", settingId, entry.JsonPointer);
            }

            // Rebuilt with the caller's command kind and payload, and with only this setting
            // listed as affected.
            var changeSet = new WorkflowChangeSet(commandId, commandKind, commandPayloadJson, "Update Timer setting", historyGroupId, forward.ForwardOperations, forward.InverseOperations, [settingId], forward.AffectedJsonPointers);
            return new TimerSettingBuildResult(TimerSettingBuildStatus.Ready, changeSet, applied, Diagnostic("command.timer.ready", string.Empty, settingId, entry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            return Rejected("command.timer.change.invalid", exception.Message, settingId, entry.JsonPointer);
        }
    }

    /// <summary>
    /// Returns false only when the property exists and deep-equals the value; a missing property is
    /// always set, even to null. A clone is stored, so the target never shares a token with the
    /// change object.
    /// </summary>
    private static bool SetIfDifferent(JObject target, string propertyName, JToken value)
    {
        if (target[propertyName] is JToken current && JToken.DeepEquals(current, value))
        {
            return false;
        }

        target[propertyName] = value.DeepClone();
        return true;
    }

    private static bool TryReadInt(JToken token, out int value)
    {
        value = 0;
        // Only Integer tokens within the int range pass; for example, 3000000000 fails and value
        // is left as 0.
        return token.Type == JTokenType.Integer && int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Drops any assembly part after the first comma and compares the rest case-insensitively, so
    /// "A.B, Lib" matches "a.b".
    /// </summary>
    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        int comma = typeName.IndexOf(',');
        string fullName = (comma < 0 ? typeName : typeName[..comma]).Trim();
        return string.Equals(fullName, expectedFullName, StringComparison.OrdinalIgnoreCase);
    }

    private static TimerSettingBuildResult Rejected(string code, string message, Guid? settingId = null, string? jsonPointer = null)
    {
        return new TimerSettingBuildResult(TimerSettingBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));
    }

    /// <summary>
    /// Every diagnostic built here has Error severity, including the ready and no-change ones.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string? jsonPointer = null)
    {
        return new WorkflowDiagnostic(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Core");
    }
}
