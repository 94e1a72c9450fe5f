/*
 * Checks that one template-text edit is fully explained by a small descriptor, records it as an
 * undoable change set, and rebuilds that change set from the stored descriptor on replay.
 * TryCreateChangeSet resolves the same setting in the base and final states and reads the edit's
 * text and allowed side effects. It rebuilds the final state from those values and requires an
 * exact match, then builds, canonicalizes and test-replays the operations before attaching a JSON
 * payload. TryBuildReplayChangeSet parses that payload with TryReadPayload, regenerates a final
 * state from it, runs TryCreateChangeSet again and requires the regenerated payload to equal the
 * stored one. No mutable state is shared; only the two constants are.
 */
using System;
using System.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>Immutable descriptor and canonical projection for one private full-value template-text gesture.</summary>
internal static class WorkflowTemplateTextGestureHistory
{
    /// <summary>
    /// Stamped as the command kind of every change set this class produces.
    /// </summary>
    internal const string CommandKind = "workflow.internal.templateTextGesture.v1";
    /// <summary>
    /// Written into each payload; TryReadPayload rejects any descriptor whose version is not
    /// exactly this value.
    /// </summary>
    internal const int DescriptorVersion = 1;

    /// <summary>
    /// Returns true with changeSet still null when the two states are identical, so callers must
    /// check changeSet as well as the result; every false return sets error.
    /// </summary>
    internal static bool TryCreateChangeSet(
        WorkflowDocumentState baseState,
        WorkflowDocumentState finalState,
        Guid gestureId,
        Guid settingId,
        WorkflowTemplateSlot slot,
        out WorkflowChangeSet? changeSet,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(baseState);
        ArgumentNullException.ThrowIfNull(finalState);

        changeSet = null;
        error = string.Empty;
        // The gesture ID is used as both command ID and history-group ID, so an empty one cannot
        // be accepted.
        if (gestureId == Guid.Empty)
        {
            error = "A private template gesture history unit requires a non-empty gesture ID.";
            return false;
        }

        if (!WorkflowTemplateTextSemantics.TryResolveTarget(baseState, settingId, slot,
                out WorkflowSettingEntry? baseEntry, out WorkflowDiagnostic resolutionDiagnostic) || baseEntry is null)
        {
            error = resolutionDiagnostic.Message;
            return false;
        }

        // The final target must resolve to the same pattern index and JSON pointer as the base;
        // when the final resolution diagnostic has no message, the fixed "target moved" text is
        // reported instead.
        if (!WorkflowTemplateTextSemantics.TryResolveTarget(finalState, settingId, slot,
                out WorkflowSettingEntry? finalEntry, out WorkflowDiagnostic finalResolutionDiagnostic) ||
            finalEntry is null || finalEntry.PatternIndex != baseEntry.PatternIndex ||
            !string.Equals(finalEntry.JsonPointer, baseEntry.JsonPointer, StringComparison.Ordinal))
        {
            error = string.IsNullOrWhiteSpace(finalResolutionDiagnostic.Message)
                ? "The private template gesture target moved during the gesture."
                : finalResolutionDiagnostic.Message;
            return false;
        }

        // A gesture that changed nothing succeeds without a change set.
        if (StatesExactlyMatch(baseState, finalState))
        {
            return true;
        }

        string propertyName = WorkflowTemplateTextSemantics.GetPropertyName(slot);
        // The text comes from the final entry's property for this slot; a JSON null value becomes
        // an empty string.
        string text = finalEntry.Setting[propertyName]!.Value<string>() ?? string.Empty;
        int? messageTypeEffect = null;
        bool normalizeCsvMessageTypeOptions = false;

        // Only directory-received targets may also change MessageType and MessageTypeOptions; for
        // any other target those changes fail the candidate comparison below.
        if (WorkflowTemplateTextSemantics.IsDirectoryReceivedTarget(baseEntry, slot))
        {
            JToken? baseMessageType = baseEntry.Setting["MessageType"];
            JToken? finalMessageType = finalEntry.Setting["MessageType"];
            if (!JToken.DeepEquals(baseMessageType, finalMessageType))
            {
                // A changed MessageType must be an integer token that fits an int and is a
                // detected type; a string such as "5" is rejected even though it looks numeric.
                if (finalMessageType is not JValue finalMessageTypeValue ||
                    finalMessageTypeValue.Type != JTokenType.Integer ||
                    !TryReadInt(finalMessageType, out int explicitMessageType) ||
                    !WorkflowTemplateTextSemantics.IsDetectedMessageType(explicitMessageType))
                {
                    error = "The private template gesture contains an invalid message-type effect.";
                    return false;
                }

                messageTypeEffect = explicitMessageType;
            }

            JToken? baseOptions = baseEntry.Setting["MessageTypeOptions"];
            JToken? finalOptions = finalEntry.Setting["MessageTypeOptions"];
            if (!JToken.DeepEquals(baseOptions, finalOptions))
            {
                // A change to the options is accepted only when it equals what normalization
                // produces on a clone of the base setting, so the base state itself is never
                // modified.
                JObject expected = (JObject)baseEntry.Setting.DeepClone();
                if (!WorkflowTemplateTextSemantics.TryNormalizeCsvMessageTypeOptions(expected, out error) ||
                    !JToken.DeepEquals(expected["MessageTypeOptions"], finalOptions))
                {
                    error = string.IsNullOrWhiteSpace(error)
                        ? "The private template gesture contains an invalid CSV-options effect."
                        : error;
                    return false;
                }

                normalizeCsvMessageTypeOptions = true;
            }
        }

        // Rebuilding the final state from text, effect and flag and requiring an exact match of
        // document and editor state makes sure the descriptor accounts for every difference, so a
        // replay can reproduce it.
        if (!WorkflowTemplateTextSemantics.TryCreateCandidateFromDescriptor(baseState, settingId, slot, text,
                messageTypeEffect, normalizeCsvMessageTypeOptions, out WorkflowDocumentState? candidateState,
                out error) || candidateState is null || !StatesExactlyMatch(candidateState, finalState))
        {
            error = string.IsNullOrWhiteSpace(error)
                ? "The private template gesture changes state outside its typed effects."
                : error;
            return false;
        }

        // Received-message templates also need a final text, message type and options that agree
        // with one another.
        if (slot == WorkflowTemplateSlot.ReceivedMessageTemplate &&
            !ValidateReachableEffectSequence(baseEntry, finalEntry, text, messageTypeEffect,
                normalizeCsvMessageTypeOptions, out error))
        {
            return false;
        }

        try
        {
            // The gesture ID fills both ID slots here, which is the pairing
            // TryBuildReplayChangeSet later requires.
            WorkflowChangeSet localChangeSet = WorkflowLegacyMutation.BuildChangeSet(
                gestureId,
                WorkflowTemplateTextSemantics.GetDescription(slot),
                gestureId,
                baseState.Document,
                baseState.EditorState,
                finalState.Document,
                finalState.EditorState);
            localChangeSet = WorkflowTemplateTextSemantics.CanonicalizeMessageTypeOptionsChange(
                localChangeSet, finalState, baseEntry);
            // An empty operation list is rejected, and the forward operations must rebuild the
            // final state exactly from the base when applied atomically.
            if (localChangeSet.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(baseState.Document, baseState.EditorState,
                    localChangeSet.ForwardOperations, out JObject replayedDocument,
                    out JObject replayedEditor, out error) ||
                !StatesExactlyMatch(WorkflowDocumentState.Create(replayedDocument, replayedEditor), finalState))
            {
                error = string.IsNullOrWhiteSpace(error)
                    ? "The private template gesture did not produce an exact change set."
                    : error;
                return false;
            }

            // The payload is stored as compact JSON alongside the canonicalized forward and
            // inverse operations.
            changeSet = new WorkflowChangeSet(
                gestureId,
                CommandKind,
                CreatePayload(settingId, slot, text, messageTypeEffect, normalizeCsvMessageTypeOptions).ToString(Formatting.None),
                WorkflowTemplateTextSemantics.GetDescription(slot),
                gestureId,
                localChangeSet.ForwardOperations,
                localChangeSet.InverseOperations,
                localChangeSet.AffectedSettingIds,
                localChangeSet.AffectedJsonPointers);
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
    /// Regenerates a gesture from its stored descriptor against the current state and returns both
    /// the change set and the state it leads to.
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
        // The history-group ID must be present and equal to the command ID, as written by
        // TryCreateChangeSet.
        if (commandId == Guid.Empty || historyGroupId is null || historyGroupId.Value != commandId)
        {
            error = "Private template gesture history requires one matching command and history-group ID.";
            return false;
        }

        if (!TryReadPayload(payloadJson, out Guid settingId, out WorkflowTemplateSlot slot, out string text,
                out int? messageTypeEffect, out bool normalizeCsvMessageTypeOptions,
                out JObject? payload, out error) || payload is null)
        {
            return false;
        }

        // A descriptor that produces no change leaves created null while TryCreateChangeSet
        // returns true, which is reported here as an error.
        if (!WorkflowTemplateTextSemantics.TryCreateCandidateFromDescriptor(currentState, settingId, slot, text,
                messageTypeEffect, normalizeCsvMessageTypeOptions, out WorkflowDocumentState? descriptorState, out error) ||
            descriptorState is null ||
            !TryCreateChangeSet(currentState, descriptorState, commandId, settingId, slot, out WorkflowChangeSet? created, out error) ||
            created is null)
        {
            error = string.IsNullOrWhiteSpace(error)
                ? "The private template gesture descriptor does not produce a change."
                : error;
            return false;
        }

        // Rejects descriptors that are valid but not canonical. Example: a stored
        // messageTypeEffect of 5 where the current MessageType is already 5 regenerates with a
        // null effect, so the payloads differ.
        JObject createdPayload = WorkflowJsonSemantics.ParseObject(created.CommandPayloadJson);
        if (!JToken.DeepEquals(payload, createdPayload))
        {
            error = "The private template gesture descriptor is not canonical for its base state.";
            return false;
        }

        changeSet = created;
        candidateState = descriptorState;
        return true;
    }

    /// <summary>
    /// Always writes all six properties, with an explicit JSON null for a missing effect, which
    /// matches the exact six-property shape TryReadPayload demands.
    /// </summary>
    private static JObject CreatePayload(Guid settingId, WorkflowTemplateSlot slot, string text, int? messageTypeEffect,
        bool normalizeCsvMessageTypeOptions) => new()
    {
        ["descriptorVersion"] = DescriptorVersion,
        ["settingId"] = settingId.ToString(),
        ["templateSlot"] = slot.ToString(),
        ["text"] = text,
        ["messageTypeEffect"] = messageTypeEffect is { } effect ? new JValue((long)effect) : JValue.CreateNull(),
        ["normalizeCsvMessageTypeOptions"] = normalizeCsvMessageTypeOptions
    };

    /// <summary>
    /// All out values are set to defaults first, so they are defined on every failure path.
    /// </summary>
    private static bool TryReadPayload(
        string payloadJson,
        out Guid settingId,
        out WorkflowTemplateSlot slot,
        out string text,
        out int? messageTypeEffect,
        out bool normalizeCsvMessageTypeOptions,
        out JObject? payload,
        out string error)
    {
        settingId = Guid.Empty;
        slot = WorkflowTemplateSlot.ReceivedMessageTemplate;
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

        // Requires exactly the six known property names with strict token types. Version must be
        // an integer equal to DescriptorVersion, and settingId must be a string holding a
        // non-empty GUID. templateSlot must be a case-sensitive name that maps to a defined slot;
        // a numeric string naming an undefined value parses but fails IsDefined.
        if (payload.Properties().Count() != 6 ||
            payload.Properties().Any(property => property.Name is not "descriptorVersion" and not "settingId" and
                not "templateSlot" and not "text" and not "messageTypeEffect" and not "normalizeCsvMessageTypeOptions") ||
            payload["descriptorVersion"] is not JValue version ||
            version.Type != JTokenType.Integer ||
            !TryReadInt(payload["descriptorVersion"], out int parsedDescriptorVersion) ||
            parsedDescriptorVersion != DescriptorVersion ||
            payload["settingId"] is not JValue settingIdValue ||
            settingIdValue.Type != JTokenType.String ||
            !Guid.TryParse((string?)payload["settingId"], out settingId) ||
            settingId == Guid.Empty ||
            payload["templateSlot"] is not JValue slotValue ||
            slotValue.Type != JTokenType.String ||
            !Enum.TryParse((string?)payload["templateSlot"], ignoreCase: false, out slot) ||
            !Enum.IsDefined(slot) ||
            payload["text"] is not JValue textValue ||
            textValue.Type != JTokenType.String ||
            payload["messageTypeEffect"] is not { Type: JTokenType.Null or JTokenType.Integer } ||
            payload["normalizeCsvMessageTypeOptions"] is not { Type: JTokenType.Boolean })
        {
            error = "The private template gesture descriptor has an invalid shape.";
            return false;
        }

        // An integer effect must fit an int and be a detected type; a value too large for an int
        // fails TryReadInt.
        if (payload["messageTypeEffect"]!.Type == JTokenType.Integer)
        {
            if (!TryReadInt(payload["messageTypeEffect"], out int effect) ||
                !WorkflowTemplateTextSemantics.IsDetectedMessageType(effect))
            {
                error = "The private template gesture descriptor has an invalid message-type effect.";
                return false;
            }

            messageTypeEffect = effect;
        }

        text = (string?)payload["text"] ?? string.Empty;
        normalizeCsvMessageTypeOptions = (bool?)payload["normalizeCsvMessageTypeOptions"] ?? false;
        return true;
    }

    /// <summary>
    /// Checks that the final values are ones the editor could have reached from the final text.
    /// Targets that are not directory-received skip every check.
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
        if (!WorkflowTemplateTextSemantics.IsDirectoryReceivedTarget(baseEntry, WorkflowTemplateSlot.ReceivedMessageTemplate))
        {
            return true;
        }

        // When the text contains a marker, the final MessageType must be an int equal to the
        // detected value.
        bool containsMarker = WorkflowTemplateTextSemantics.TryDetectMessageType(text, out int detected);
        if (containsMarker)
        {
            if (finalEntry.Setting["MessageType"] is not JValue messageType ||
                messageType.Type != JTokenType.Integer ||
                !TryReadInt(finalEntry.Setting["MessageType"], out int finalMessageType) ||
                finalMessageType != detected)
            {
                error = "The private template gesture final text and message type are inconsistent.";
                return false;
            }
        }

        // A detected marker value of 5 or an explicit effect of 5 requires the final options to
        // equal the normalized base options.
        if ((containsMarker && detected == 5) || messageTypeEffect == 5)
        {
            JObject expected = (JObject)baseEntry.Setting.DeepClone();
            if (!WorkflowTemplateTextSemantics.TryNormalizeCsvMessageTypeOptions(expected, out error) ||
                !JToken.DeepEquals(expected["MessageTypeOptions"], finalEntry.Setting["MessageTypeOptions"]))
            {
                error = string.IsNullOrWhiteSpace(error)
                    ? "The private template gesture omits the required CSV-options normalization."
                    : error;
                return false;
            }
        }

        // Normalizing the options without a message-type effect is only reachable when the base
        // MessageType is already a detected type.
        if (normalizeCsvMessageTypeOptions && messageTypeEffect is null)
        {
            if (baseEntry.Setting["MessageType"] is not JValue messageType ||
                messageType.Type != JTokenType.Integer ||
                !TryReadInt(baseEntry.Setting["MessageType"], out int baseMessageType) ||
                !WorkflowTemplateTextSemantics.IsDetectedMessageType(baseMessageType))
            {
                error = "The private template gesture CSV-options effect cannot reach its final message type.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Compares document and editor state by deep JSON equality.
    /// </summary>
    private static bool StatesExactlyMatch(WorkflowDocumentState left, WorkflowDocumentState right) =>
        JToken.DeepEquals(left.Document, right.Document) && JToken.DeepEquals(left.EditorState, right.EditorState);

    /// <summary>
    /// Converts a token to int, returning false with value 0 instead of throwing on non-integral,
    /// out-of-range or wrongly typed values.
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
