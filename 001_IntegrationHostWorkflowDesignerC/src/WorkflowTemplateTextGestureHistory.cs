/*
 * Records a template text gesture as one undoable history unit and rebuilds that unit on replay.
 * TryCreateChangeSet takes the state before and after the gesture and requires the target setting
 * and slot to resolve to the same pattern index and JSON pointer in both. It also requires the
 * final state to be exactly rebuildable from a small descriptor: the final text, an optional
 * message-type effect and a CSV-options normalization flag. It then diffs the two states into
 * operations, canonicalizes them, reapplies them to the base state to confirm the result, and
 * stores the descriptor as the command payload. TryBuildReplayChangeSet parses such a payload,
 * rebuilds the candidate state from the current state, runs it back through TryCreateChangeSet,
 * and accepts it only if the regenerated payload equals the stored one.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class WorkflowTemplateTextGestureHistory
{
    /// <summary>
    /// Kind tag written on every change set this class builds.
    /// </summary>
    internal const string CommandKind = "workflow.internal.templateTextGesture.v1";
    /// <summary>
    /// Written into each payload; TryReadPayload rejects any other value.
    /// </summary>
    internal const int DescriptorVersion = 1;

    /// <summary>
    /// Returns true with a change set, or false with an error. It also returns true with changeSet
    /// left null when the two states are identical, so callers must check for null as well as the
    /// result.
    /// </summary>
    internal static bool TryCreateChangeSet(WorkflowDocumentState baseState, WorkflowDocumentState finalState, Guid gestureId, Guid settingId, Commands.WorkflowTemplateSlot slot, out WorkflowChangeSet? changeSet, out string error)
    {
        ArgumentNullException.ThrowIfNull(baseState);
        ArgumentNullException.ThrowIfNull(finalState);
        changeSet = null;
        error = string.Empty;
        if (gestureId == Guid.Empty)
        {
            error = "A private template gesture history unit requires a non-empty gesture ID.";
            return false;
        }

        if (!WorkflowTemplateTextSemantics.TryResolveTarget(baseState, settingId, slot, out var baseEntry, out var diagnostic) || baseEntry is null)
        {
            error = diagnostic.Message;
            return false;
        }

        // If the target moved between base and final, the gesture is rejected. When resolution
        // succeeded but the index or pointer differs, the diagnostic message can be blank, so a
        // fixed message is used instead.
        if (!WorkflowTemplateTextSemantics.TryResolveTarget(finalState, settingId, slot, out var finalEntry, out diagnostic) ||
            finalEntry is null || finalEntry.PatternIndex != baseEntry.PatternIndex ||
            !string.Equals(finalEntry.JsonPointer, baseEntry.JsonPointer, StringComparison.Ordinal))
        {
            error = string.IsNullOrWhiteSpace(diagnostic.Message)
                ? "The private template gesture target moved during the gesture."
                : diagnostic.Message;
            return false;
        }

        // A gesture that changed nothing yields success with no change set.
        if (StatesExactlyMatch(baseState, finalState))
        {
            return true;
        }

        var propertyName = WorkflowTemplateTextSemantics.GetPropertyName(slot);
        // The descriptor text is the slot's final value, and a JSON null becomes an empty string.
        var text = finalEntry.Setting[propertyName]!.Value<string>() ?? string.Empty;
        int? messageTypeEffect = null;
        bool normalizeCsvMessageTypeOptions = false;
        // Only directory-received targets may change MessageType or MessageTypeOptions as side
        // effects of editing text. For other targets, any such change is caught later by the
        // exact-match check on the rebuilt candidate.
        if (WorkflowTemplateTextSemantics.IsDirectoryReceivedTarget(baseEntry, slot))
        {
            var baseMessageTypeToken = baseEntry.Setting["MessageType"];
            var finalMessageTypeToken = finalEntry.Setting["MessageType"];
            if (!JToken.DeepEquals(baseMessageTypeToken, finalMessageTypeToken))
            {
                // A changed MessageType must be an integer that counts as a detected message type.
                // An unchanged one leaves messageTypeEffect null.
                if (finalMessageTypeToken is not { Type: JTokenType.Integer } ||
                    !TryReadInt(finalMessageTypeToken, out var effect) ||
                    !WorkflowTemplateTextSemantics.IsDetectedMessageType(effect))
                {
                    error = "The private template gesture contains an invalid message-type effect.";
                    return false;
                }

                messageTypeEffect = effect;
            }

            var baseOptions = baseEntry.Setting["MessageTypeOptions"];
            var finalOptions = finalEntry.Setting["MessageTypeOptions"];
            if (!JToken.DeepEquals(baseOptions, finalOptions))
            {
                // An options change is accepted only if normalizing a clone of the base setting
                // produces exactly the final options. The clone keeps the base state from being
                // mutated.
                var normalized = (JObject)baseEntry.Setting.DeepClone();
                if (!WorkflowTemplateTextSemantics.TryNormalizeCsvMessageTypeOptions(normalized, out error) ||
                    !JToken.DeepEquals(normalized["MessageTypeOptions"], finalOptions))
                {
                    error = string.IsNullOrWhiteSpace(error)
                        ? "The private template gesture contains an invalid CSV-options effect."
                        : error;
                    return false;
                }

                normalizeCsvMessageTypeOptions = true;
            }
        }

        // Rebuilding the final state from the descriptor alone and requiring an exact match
        // ensures the gesture changed nothing beyond its text and the two typed effects.
        if (!WorkflowTemplateTextSemantics.TryCreateCandidateFromDescriptor(
                baseState,
                settingId,
                slot,
                text,
                messageTypeEffect,
                normalizeCsvMessageTypeOptions,
                out var composedCandidate,
                out error) ||
            composedCandidate is null || !StatesExactlyMatch(composedCandidate, finalState))
        {
            error = string.IsNullOrWhiteSpace(error)
                ? "The private template gesture changes state outside its typed effects."
                : error;
            return false;
        }

        // Checks that the descriptor's effects form a sequence the editor could have reached.
        if (WorkflowTemplateTextSemantics.IsDirectoryReceivedTarget(baseEntry, slot) &&
            !ValidateReachableEffectSequence(baseEntry, finalEntry, text, messageTypeEffect, normalizeCsvMessageTypeOptions, out error))
        {
            return false;
        }

        try
        {
            // The gesture ID is passed both as command ID and as history-group ID, which is the
            // pairing TryBuildReplayChangeSet later requires.
            var composed = WorkflowLegacyMutation.BuildChangeSet(
                gestureId,
                WorkflowTemplateTextSemantics.GetDescription(slot),
                gestureId,
                baseState.Document,
                baseState.EditorState,
                finalState.Document,
                finalState.EditorState);
            composed = WorkflowTemplateTextSemantics.CanonicalizeMessageTypeOptionsChange(composed, finalState, baseEntry);
            // An empty diff is rejected. Applying the forward operations to the base must
            // reproduce the final state exactly, which confirms the canonicalized change set is
            // faithful.
            if (composed.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(baseState.Document, baseState.EditorState, composed.ForwardOperations, out var document, out var editor, out error) ||
                !StatesExactlyMatch(WorkflowDocumentState.Create(document, editor), finalState))
            {
                error = string.IsNullOrWhiteSpace(error)
                    ? "The private template gesture did not produce an exact change set."
                    : error;
                return false;
            }

            changeSet = new WorkflowChangeSet(
                gestureId,
                CommandKind,
                CreatePayload(settingId, slot, text, messageTypeEffect, normalizeCsvMessageTypeOptions).ToString(Formatting.None),
                WorkflowTemplateTextSemantics.GetDescription(slot),
                gestureId,
                composed.ForwardOperations,
                composed.InverseOperations,
                composed.AffectedSettingIds,
                composed.AffectedJsonPointers);
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            changeSet = null;
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Rebuilds a recorded gesture against the current state. On success it returns both the change
    /// set and the state it produces.
    /// </summary>
    internal static bool TryBuildReplayChangeSet(
        WorkflowDocumentState currentState,
        Guid commandId,
        Guid? historyGroupId,
        string payloadJson,
        out WorkflowChangeSet? changeSet,
        out WorkflowDocumentState? candidateState,
        out string error)
    {
        changeSet = null;
        candidateState = null;
        error = string.Empty;
        // The history-group ID must be present and equal to the command ID, as in every change set
        // built above.
        if (commandId == Guid.Empty || !historyGroupId.HasValue || historyGroupId.Value != commandId)
        {
            error = "Private template gesture history requires one matching command and history-group ID.";
            return false;
        }

        if (!TryReadPayload(payloadJson, out var settingId, out var slot, out var text, out var messageTypeEffect, out var normalizeCsvMessageTypeOptions, out var payload, out error) ||
            payload is null)
        {
            return false;
        }

        // If the descriptor leaves the current state unchanged, TryCreateChangeSet succeeds with a
        // null change set, and that case is reported here as producing no change.
        if (!WorkflowTemplateTextSemantics.TryCreateCandidateFromDescriptor(
                currentState,
                settingId,
                slot,
                text,
                messageTypeEffect,
                normalizeCsvMessageTypeOptions,
                out var candidate,
                out error) ||
            candidate is null ||
            !TryCreateChangeSet(currentState, candidate, commandId, settingId, slot, out var replayChangeSet, out error) ||
            replayChangeSet is null)
        {
            error = string.IsNullOrWhiteSpace(error)
                ? "The private template gesture descriptor does not produce a change."
                : error;
            return false;
        }

        // The canonical check rejects payloads that say more than the state change requires. For
        // example, a stored normalize flag of true when the options are already normalized
        // regenerates as false. Likewise, a message-type effect equal to the current value
        // regenerates as null, so DeepEquals fails.
        var normalizedPayload = WorkflowJsonSemantics.ParseObject(replayChangeSet.CommandPayloadJson);
        if (!JToken.DeepEquals(payload, normalizedPayload))
        {
            error = "The private template gesture descriptor is not canonical for its base state.";
            return false;
        }

        changeSet = replayChangeSet;
        candidateState = candidate;
        return true;
    }

    /// <summary>
    /// All six keys are always written, which matches the exact-count check in TryReadPayload. A
    /// missing effect is an explicit JSON null, never an absent key.
    /// </summary>
    private static JObject CreatePayload(
        Guid settingId,
        Commands.WorkflowTemplateSlot slot,
        string text,
        int? messageTypeEffect,
        bool normalizeCsvMessageTypeOptions) =>
        new()
        {
            ["descriptorVersion"] = DescriptorVersion,
            ["settingId"] = settingId.ToString(),
            ["templateSlot"] = slot.ToString(),
            ["text"] = text,
            ["messageTypeEffect"] = messageTypeEffect is int effect ? new JValue((long)effect) : JValue.CreateNull(),
            ["normalizeCsvMessageTypeOptions"] = normalizeCsvMessageTypeOptions,
        };

    /// <summary>
    /// Parses and strictly validates a descriptor. On any failure, every out value keeps the
    /// default set below.
    /// </summary>
    private static bool TryReadPayload(string payloadJson, out Guid settingId, out Commands.WorkflowTemplateSlot slot, out string text, out int? messageTypeEffect, out bool normalizeCsvMessageTypeOptions, out JObject? payload, out string error)
    {
        settingId = Guid.Empty;
        slot = Commands.WorkflowTemplateSlot.ReceivedMessageTemplate;
        text = string.Empty;
        messageTypeEffect = null;
        normalizeCsvMessageTypeOptions = false;
        payload = null;
        error = string.Empty;
        try
        {
            payload = WorkflowJsonSemantics.ParseObject(payloadJson);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            error = "The private template gesture descriptor is not valid JSON.";
            return false;
        }

        // The payload must have exactly the six known keys with the expected JSON types. Extra or
        // renamed keys, a wrong version, or an empty setting ID all fail here.
        if (payload.Properties().Count() != 6 ||
            payload.Properties().Any(property => property.Name is not ("descriptorVersion" or "settingId" or "templateSlot" or "text" or "messageTypeEffect" or "normalizeCsvMessageTypeOptions")) ||
            payload["descriptorVersion"] is not { Type: JTokenType.Integer } ||
            !TryReadInt(payload["descriptorVersion"], out var version) ||
            version != DescriptorVersion ||
            payload["settingId"] is not { Type: JTokenType.String } ||
            !Guid.TryParse(payload["settingId"]!.Value<string>(), out settingId) ||
            settingId == Guid.Empty ||
            payload["templateSlot"] is not { Type: JTokenType.String } ||
            !Enum.TryParse(payload["templateSlot"]!.Value<string>(), false, out slot) ||
            !Enum.IsDefined(slot) ||
            payload["text"] is not { Type: JTokenType.String } ||
            payload["messageTypeEffect"] is not { Type: JTokenType.Null or JTokenType.Integer } ||
            payload["normalizeCsvMessageTypeOptions"] is not { Type: JTokenType.Boolean })
        {
            error = "The private template gesture descriptor has an invalid shape.";
            return false;
        }

        // An integer effect must also be a detected message type; null means no effect.
        if (payload["messageTypeEffect"]!.Type == JTokenType.Integer)
        {
            if (!TryReadInt(payload["messageTypeEffect"], out var effect) ||
                !WorkflowTemplateTextSemantics.IsDetectedMessageType(effect))
            {
                error = "The private template gesture descriptor has an invalid message-type effect.";
                return false;
            }

            messageTypeEffect = effect;
        }

        text = payload["text"]!.Value<string>() ?? string.Empty;
        normalizeCsvMessageTypeOptions = payload["normalizeCsvMessageTypeOptions"]!.Value<bool>();
        return true;
    }

    /// <summary>
    /// Rejects descriptors whose effects could not have arisen from the final text. Each check adds
    /// a condition, so passing the earlier ones does not skip the later ones.
    /// </summary>
    private static bool ValidateReachableEffectSequence(
        WorkflowSettingEntry baseEntry,
        WorkflowSettingEntry finalEntry,
        string text,
        int? messageTypeEffect,
        bool normalizeCsvMessageTypeOptions,
        out string error)
    {
        error = string.Empty;
        // Checks run only if the base entry is a directory-received target for the
        // received-message slot, whatever slot the gesture itself used.
        if (!WorkflowTemplateTextSemantics.IsDirectoryReceivedTarget(baseEntry, Commands.WorkflowTemplateSlot.ReceivedMessageTemplate))
        {
            return true;
        }

        // If the text yields a detected type, the final MessageType must be an integer equal to
        // it.
        var detected = WorkflowTemplateTextSemantics.TryDetectMessageType(text, out var detectedType);
        if (detected &&
            (finalEntry.Setting["MessageType"] is not { Type: JTokenType.Integer } ||
             !TryReadInt(finalEntry.Setting["MessageType"], out var finalDetectedType) ||
             finalDetectedType != detectedType))
        {
            error = "The private template gesture final text and message type are inconsistent.";
            return false;
        }

        // Because && binds tighter than ||, this holds when the text detects type 5 or when the
        // effect is 5. In either case the final options must equal the normalized base options.
        if (detected && detectedType == 5 || messageTypeEffect == 5)
        {
            var normalized = (JObject)baseEntry.Setting.DeepClone();
            if (!WorkflowTemplateTextSemantics.TryNormalizeCsvMessageTypeOptions(normalized, out error) ||
                !JToken.DeepEquals(normalized["MessageTypeOptions"], finalEntry.Setting["MessageTypeOptions"]))
            {
                error = string.IsNullOrWhiteSpace(error)
                    ? "The private template gesture omits the required CSV-options normalization."
                    : error;
                return false;
            }
        }

        // Normalizing options without changing the message type is allowed only when the base
        // MessageType is already an integer that counts as a detected type.
        if (normalizeCsvMessageTypeOptions && messageTypeEffect is null &&
            (baseEntry.Setting["MessageType"] is not { Type: JTokenType.Integer } ||
             !TryReadInt(baseEntry.Setting["MessageType"], out var baseDetectedType) ||
             !WorkflowTemplateTextSemantics.IsDetectedMessageType(baseDetectedType)))
        {
            error = "The private template gesture CSV-options effect cannot reach its final message type.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Equality means deep JSON equality of both the document and the editor state.
    /// </summary>
    private static bool StatesExactlyMatch(WorkflowDocumentState left, WorkflowDocumentState right) =>
        JToken.DeepEquals(left.Document, right.Document) && JToken.DeepEquals(left.EditorState, right.EditorState);

    /// <summary>
    /// Conversion failures return false with value 0. For example, an integer token holding
    /// 3000000000 overflows int and is rejected.
    /// </summary>
    private static bool TryReadInt(JToken? token, out int value)
    {
        value = 0;
        try
        {
            value = token!.Value<int>();
            return true;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or InvalidCastException)
        {
            return false;
        }
    }

}
