/*
 * Validates and builds the command that adds the first Transformer to a receiver's Workflow
 * Variables slot. TryReadPublicPayload turns a raw JSON payload into the command record and
 * applies strict shape checks. Build re-checks that command against the current
 * WorkflowDocumentState and compares the preimages with the live receiver. It then works on deep
 * clones: it inserts an empty host, links it from the receiver and delegates the Transformer add
 * to ActivityFilterTransformerBootstrapSemantics. The combined difference becomes one change set,
 * which is replayed on the original state and must match exactly. Validation failures and caught
 * JSON, argument or invalid-operation exceptions become Rejected results carrying an error
 * diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class ReceiverWorkflowVariableTransformerBootstrapSemantics
{
    /// <summary>
    /// Assembly-qualified type name written as the "$type" of the empty host setting that Build
    /// inserts into WorkflowPattern.
    /// </summary>
    private const string CanonicalTransformerSettingType =
        "DravaZo.Functions.Settings.TransformerSetting, DravaZoWorkflow";

    /// <summary>
    /// Families accepted by both the payload reader and Build; the comparer is ordinal, so
    /// "AppendLine" or "Mapping" are rejected. IsFamilyAllowedForReceiver narrows "appendLine"
    /// further by message type.
    /// </summary>
    private static readonly HashSet<string> SupportedFamilies = new(
    [
        "mapping", "variable", "appendLine", "notification",
        "comment", "forEach", "conditional", "code",
    ], StringComparer.Ordinal);

    /// <summary>
    /// Empty, shared map handed to DelegateAdd, so the delegated add is given no custom transformer
    /// actions.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoCustomTransformerActions =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Strict reader for the public payload. The object must hold exactly the six named properties,
    /// and both IDs must be non-empty GUID strings. expectedActions must be an array of objects
    /// only, the family must be a supported string, and mutation must be an object whose kind is
    /// the string "add". On success the JSON parts are re-serialized compactly into the command; on
    /// failure false is returned and the out command holds placeholder values.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken? payloadToken,
        out MutateReceiverWorkflowVariableTransformerV1 command)
    {
        // Set before any check because an out parameter must be assigned on the false path too.
        command = new MutateReceiverWorkflowVariableTransformerV1(
            Guid.Empty, Guid.Empty, "{}", "[]", string.Empty, "{}");
        // Checks short-circuit in order. Example: a payload with all six valid properties plus an
        // extra "note" fails HasExactProperties before any value is read.
        if (payloadToken is not JObject payload || !HasExactProperties(
                payload,
                "receiverSettingId", "variableTransformerHostSettingId", "expectedReceiver",
                "expectedActions", "transformerFamily", "mutation")
            || !TryReadNonEmptyGuid(payload["receiverSettingId"], out var receiverId)
            || !TryReadNonEmptyGuid(payload["variableTransformerHostSettingId"], out var hostId)
            || payload["expectedReceiver"] is not JObject expectedReceiver
            || payload["expectedActions"] is not JArray expectedActions
            || expectedActions.Any(action => action is not JObject)
            || payload["transformerFamily"]?.Type != JTokenType.String
            || !SupportedFamilies.Contains(
                (string?)payload["transformerFamily"] ?? string.Empty)
            || payload["mutation"] is not JObject mutation
            || mutation["kind"]?.Type != JTokenType.String
            || !string.Equals((string?)mutation["kind"], "add", StringComparison.Ordinal))
        {
            return false;
        }

        // Formatting.None stores compact JSON text; Build parses these strings back and does not
        // trust this reader to have run.
        command = new MutateReceiverWorkflowVariableTransformerV1(
            receiverId,
            hostId,
            expectedReceiver.ToString(Formatting.None),
            expectedActions.ToString(Formatting.None),
            (string?)payload["transformerFamily"] ?? string.Empty,
            mutation.ToString(Formatting.None));
        return true;
    }

    /// <summary>
    /// Build checks run in this order: arguments, history group, identities, preimage parsing, the
    /// empty actions preimage, mutation kind, receiver resolution and eligibility, the
    /// stale-receiver comparison, family, WorkflowPattern shape, the unlinked slot, and host
    /// collisions. Only after all of these does it build the candidate state on clones. A Ready
    /// result carries the change set and candidate state; a Rejected result carries only a
    /// diagnostic.
    /// </summary>
    internal static ReceiverWorkflowVariableTransformerBootstrapBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateReceiverWorkflowVariableTransformerV1 command
    )
    {
        ArgumentNullException.ThrowIfNull(state, nameof(state));
        ArgumentNullException.ThrowIfNull(command, nameof(command));
        // The bootstrap must be its own undo item, so any group ID is rejected, even an otherwise
        // valid one.
        if (historyGroupId is not null)
        {
            return Rejected(
                "command.receiverWorkflowVariables.group.invalid",
                "A first Receiver Workflow Variables action is one discrete history item and cannot join a history group.",
                command.ReceiverSettingId);
        }
        // Re-checked because a command can be constructed without TryReadPublicPayload. The two
        // IDs must differ because the host becomes a separate setting linked from the receiver.
        if (command.ReceiverSettingId == Guid.Empty
            || command.VariableTransformerHostSettingId == Guid.Empty
            || command.ReceiverSettingId == command.VariableTransformerHostSettingId
            || !SupportedFamilies.Contains(command.TransformerFamily))
        {
            return Rejected(
                "command.receiverWorkflowVariables.identity.invalid",
                "The receiver, variable transformer host, and transformer family are invalid.",
                command.ReceiverSettingId);
        }

        // Exact preimages feed a temporary Transformer add. The one resulting
        // change set is committed with the receiver's VariableTransformers link.
        JObject expectedReceiver;
        JArray expectedActions;
        JObject mutation;
        try
        {
            expectedReceiver = WorkflowJsonSemantics.ParseObject(
                command.ExpectedReceiverJson);
            // A non-array, or an array holding any non-object, is raised as JsonReaderException so
            // the same catch reports it as an invalid preimage.
            if (WorkflowJsonSemantics.ParseToken(command.ExpectedActionsJson)
                    is not JArray array || array.Any(action => action is not JObject))
            {
                throw new JsonReaderException("ExpectedActionsJson must contain an array of objects.");
            }
            expectedActions = array;
        }
        catch (Exception error) when (error is JsonException or ArgumentException)
        {
            return Rejected(
                "command.receiverWorkflowVariables.preimage.invalid",
                "The expected receiver and actions preimages are invalid.",
                command.ReceiverSettingId);
        }
        // Only an empty actions preimage fits a first action. This diagnostic points at the host
        // ID rather than the receiver.
        if (expectedActions.Count != 0)
        {
            return Rejected(
                "command.receiverWorkflowVariables.preimage.actions.invalid",
                "A first Receiver Workflow Variables action requires an exact empty actions preimage.",
                command.VariableTransformerHostSettingId);
        }
        try
        {
            // Parsed separately from the preimages so a bad mutation gets its own mutation.invalid
            // code.
            mutation = WorkflowJsonSemantics.ParseObject(command.MutationJson);
        }
        catch (Exception error) when (error is JsonException or ArgumentException)
        {
            return Rejected(
                "command.receiverWorkflowVariables.mutation.invalid",
                "MutationJson must contain one exact built-in Transformer add mutation.",
                command.VariableTransformerHostSettingId);
        }
        // Repeats the payload reader's kind check for commands built directly. Example: a kind of
        // "Add" fails the ordinal comparison.
        if (mutation["kind"]?.Type != JTokenType.String
            || !string.Equals((string?)mutation["kind"], "add", StringComparison.Ordinal))
        {
            return Rejected(
                "command.receiverWorkflowVariables.mutation.invalid",
                "The bootstrap command accepts only an exact built-in Transformer add mutation.",
                command.VariableTransformerHostSettingId);
        }

        // requireChild: false lets the root receiver resolve.
        if (!state.Projection.TryResolveLogicalActivity(
                command.ReceiverSettingId,
                requireChild: false,
                out var receiverEntry,
                out var diag)
            || receiverEntry is null)
        {
            // The resolver's own diagnostic is passed through unchanged.
            return new ReceiverWorkflowVariableTransformerBootstrapBuildResult(
                ReceiverWorkflowVariableTransformerBootstrapBuildStatus.Rejected,
                null,
                null,
                diag);
        }
        if (!ActivityTransformerHostMutationSemantics
                .TryValidateReceiverWorkflowVariableEligibility(receiverEntry, out diag))
        {
            // The eligibility check's diagnostic is likewise passed through.
            return new ReceiverWorkflowVariableTransformerBootstrapBuildResult(
                ReceiverWorkflowVariableTransformerBootstrapBuildStatus.Rejected,
                null,
                null,
                diag);
        }
        // The whole receiver setting, including its VariableTransformers value, must deep-equal
        // the preimage; otherwise it counts as stale.
        if (!JToken.DeepEquals(receiverEntry.Setting, expectedReceiver))
        {
            return Rejected(
                "command.receiverWorkflowVariables.preimage.stale",
                "The receiver or its VariableTransformers link changed after this first action was prepared.",
                command.ReceiverSettingId,
                receiverEntry.JsonPointer);
        }
        // The family is checked against the live receiver setting, which at this point equals the
        // preimage.
        if (!IsFamilyAllowedForReceiver(
                receiverEntry.Setting, command.TransformerFamily))
        {
            return Rejected(
                "command.receiverWorkflowVariables.family.unavailable",
                "The requested Transformer family is not available for this receiver message type in the WPF catalogue.",
                command.ReceiverSettingId,
                receiverEntry.JsonPointer + "/MessageType");
        }
        // The raw pattern array is needed for the host collision scans and for reading the
        // document version.
        if (state.Document["WorkflowPattern"] is not JArray patternSettings)
        {
            return Rejected(
                "command.receiverWorkflowVariables.document.invalid",
                "WorkflowPattern must be an array.",
                command.ReceiverSettingId, "/WorkflowPattern");
        }
        // The slot counts as free when the link is missing, null, blank or the empty GUID; any
        // other value rejects with the helper's diagnostic.
        if (!IsUnlinkedVariableTransformerSlot(receiverEntry, out diag))
        {
            return new ReceiverWorkflowVariableTransformerBootstrapBuildResult(
                ReceiverWorkflowVariableTransformerBootstrapBuildStatus.Rejected,
                null,
                null,
                diag);
        }
        // Rejects the host ID if any setting already has it or any setting already links to it.
        // This keeps the new host from duplicating or being shared with existing settings.
        if (ActivityTransformerHostMutationSemantics.FindSettingsById(
                patternSettings, command.VariableTransformerHostSettingId).Count != 0
            || ActivityTransformerHostMutationSemantics.FindSettingsLinkingHost(
                patternSettings, command.VariableTransformerHostSettingId).Count != 0)
        {
            return Rejected(
                "command.receiverWorkflowVariables.host.collision",
                "The requested Receiver Workflow Variables host ID is already present or linked.",
                command.VariableTransformerHostSettingId, "/WorkflowPattern");
        }

        // Insert an empty host with the requested ID and the document version,
        // link it from Receiver.VariableTransformers, then delegate the add.
        try
        {
            // Later steps mutate only these clones, so the live state stays unchanged whether a
            // step rejects or throws.
            var doc = (JObject)state.Document.DeepClone();
            var editor = (JObject)state.EditorState.DeepClone();
            var candidatePatternSettings = (JArray)doc["WorkflowPattern"]!;
            var receiverJson = WorkflowTemplateTextSemantics.GetPatternSetting(
                doc, receiverEntry.PatternIndex);
            // The host starts with an empty Transformers array. Its Version comes from the live
            // pattern array before the insert.
            var preInsertHost = new JObject
            {
                ["$type"] = CanonicalTransformerSettingType,
                ["Transformers"] = new JArray(),
                ["Id"] = command.VariableTransformerHostSettingId.ToString(),
                ["Version"] = ActivityTransformerHostMutationSemantics
                    .GetDocumentVersion(patternSettings),
            };
            // The host is appended to the end of the cloned WorkflowPattern, and the receiver is
            // linked to it.
            candidatePatternSettings.Add(preInsertHost);
            receiverJson["VariableTransformers"] =
                command.VariableTransformerHostSettingId.ToString();
            // DelegateAdd receives the clone with the host already present and linked, so it
            // handles the add as an ordinary add into that host.
            var delegatedAdd = ActivityFilterTransformerBootstrapSemantics.DelegateAdd(
                WorkflowDocumentState.Create(doc, editor),
                commandId,
                command.ReceiverSettingId,
                command.VariableTransformerHostSettingId,
                command.TransformerFamily,
                command.MutationJson,
                NoCustomTransformerActions,
                false);
            if (!delegatedAdd.Ready || delegatedAdd.CandidateState is null)
            {
                return new ReceiverWorkflowVariableTransformerBootstrapBuildResult(
                    ReceiverWorkflowVariableTransformerBootstrapBuildStatus.Rejected,
                    null,
                    null,
                    delegatedAdd.Diagnostic);
            }
            // Falls back to a fixed text when the delegated add supplies no usable description.
            var description = string.IsNullOrWhiteSpace(delegatedAdd.Description)
                ? "Add first Receiver Workflow Variables action"
                : delegatedAdd.Description;
            // Diffs the live state against the delegated candidate, so the host insert, the link
            // and the added Transformer end up in one set of operations.
            var temporaryChange = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                description,
                null,
                state.Document,
                state.EditorState,
                delegatedAdd.CandidateState.Document,
                delegatedAdd.CandidateState.EditorState);
            var applyError = string.Empty;
            // An empty operation list also counts as failure. Applying the operations to the
            // untouched live state shows whether they alone rebuild the candidate.
            if (temporaryChange.ForwardOperations.Count == 0
                || !WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    temporaryChange.ForwardOperations,
                    out var finalDocument,
                    out var finalEditor,
                    out applyError))
            {
                return Rejected(
                    "command.receiverWorkflowVariables.changeSet.invalid",
                    string.IsNullOrWhiteSpace(applyError)
                        ? "The first Receiver Workflow Variables action did not produce an exact change set."
                        : applyError,
                    command.ReceiverSettingId,
                    receiverEntry.JsonPointer);
            }

            // The replayed result, not the delegated candidate, becomes the returned candidate
            // state.
            var candidateState = WorkflowDocumentState.Create(finalDocument, finalEditor);
            // Document and editor state must both deep-equal the delegated candidate; any
            // difference means the recorded operations would not reproduce the previewed state.
            if (!JToken.DeepEquals(candidateState.Document, delegatedAdd.CandidateState.Document)
                || !JToken.DeepEquals(
                    candidateState.EditorState,
                    delegatedAdd.CandidateState.EditorState))
            {
                return Rejected(
                    "command.receiverWorkflowVariables.replay.mismatch",
                    "The first Receiver Workflow Variables action could not reproduce its requested state exactly.",
                    command.ReceiverSettingId,
                    receiverEntry.JsonPointer);
            }

            // The stored payload is rebuilt from the parsed values. Its GUIDs use Guid.ToString's
            // default hyphenated lowercase form whatever formatting the input used.
            var canonicalCommandPayload = new JObject
            {
                ["receiverSettingId"] = command.ReceiverSettingId.ToString(),
                ["variableTransformerHostSettingId"] =
                    command.VariableTransformerHostSettingId.ToString(),
                ["expectedReceiver"] = expectedReceiver.DeepClone(),
                ["expectedActions"] = expectedActions.DeepClone(),
                ["transformerFamily"] = command.TransformerFamily,
                ["mutation"] = mutation.DeepClone(),
            };
            // Keeps the temporary operations, inverses and affected IDs and pointers, but records
            // the caller's command kind and the canonical payload.
            var change = new WorkflowChangeSet(
                commandId,
                commandKind,
                canonicalCommandPayload.ToString(Formatting.None),
                description,
                null,
                temporaryChange.ForwardOperations,
                temporaryChange.InverseOperations,
                temporaryChange.AffectedSettingIds,
                temporaryChange.AffectedJsonPointers,
                null);
            // Even the Ready result carries a diagnostic, with the ready code and an empty
            // message.
            return new ReceiverWorkflowVariableTransformerBootstrapBuildResult(
                ReceiverWorkflowVariableTransformerBootstrapBuildStatus.Ready,
                change,
                candidateState,
                Diagnostic(
                    "command.receiverWorkflowVariables.ready",
                    string.Empty,
                    command.ReceiverSettingId,
                    receiverEntry.JsonPointer));
        }
        catch (Exception error)
            when (error is JsonException or ArgumentException or InvalidOperationException)
        {
            // The exception's message becomes the diagnostic message; other exception types
            // propagate.
            return Rejected(
                "command.receiverWorkflowVariables.change.invalid",
                error.Message,
                command.ReceiverSettingId,
                receiverEntry.JsonPointer);
        }
    }

    /// <summary>
    /// Returns true for any supported family except appendLine. appendLine additionally needs an
    /// integer MessageType of 1 or 13. Examples: MessageType 13 with "appendLine" gives true,
    /// MessageType 2 gives false, and the string "13" gives false because its token type is String.
    /// </summary>
    internal static bool IsFamilyAllowedForReceiver(
        JObject receiver, string transformerFamily)
    {
        if (!SupportedFamilies.Contains(transformerFamily)) return false;
        if (!string.Equals(transformerFamily, "appendLine", StringComparison.Ordinal)) return true;

        // Append Line is available only for the message types that support it.
        if (receiver["MessageType"]?.Type != JTokenType.Integer) return false;
        try
        {
            // The cast can overflow for large integers; for example 2^40 throws OverflowException,
            // which the catch turns into false.
            return (int)receiver["MessageType"]! switch
            {
                1 or 13 => true,
                _ => false,
            };
        }
        catch (Exception error)
            when (error is FormatException or OverflowException or InvalidCastException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true with a link.valid diagnostic when the slot counts as empty. Otherwise it
    /// returns false with link.invalid for a non-string or non-GUID link, or host.exists for a real
    /// GUID.
    /// </summary>
    private static bool IsUnlinkedVariableTransformerSlot(
        WorkflowSettingEntry receiverEntry, out WorkflowDiagnostic diagnostic)
    {
        diagnostic = Diagnostic("command.receiverWorkflowVariables.link.valid", string.Empty);
        var link = receiverEntry.Setting["VariableTransformers"];
        if (link is null || link.Type == JTokenType.Null) return true;
        if (link.Type != JTokenType.String)
        {
            diagnostic = Diagnostic(
                "command.receiverWorkflowVariables.link.invalid",
                "VariableTransformers must be a GUID string when present.",
                receiverEntry.SettingId, receiverEntry.JsonPointer + "/VariableTransformers");
            return false;
        }
        // A cast of a string token is non-null here; the fallback only keeps the type
        // non-nullable.
        var linkText = (string?)link ?? string.Empty;
        if (string.IsNullOrWhiteSpace(linkText)
            || (Guid.TryParse(linkText, out var emptyLink) && emptyLink == Guid.Empty))
        {
            return true;
        }
        // A link that parses as a non-empty GUID means a host is already attached; any other text
        // is an invalid link.
        diagnostic = Guid.TryParse(linkText, out _)
            ? Diagnostic(
                "command.receiverWorkflowVariables.host.exists",
                "The bootstrap command is valid only while the receiver has no linked VariableTransformers host.",
                receiverEntry.SettingId, receiverEntry.JsonPointer + "/VariableTransformers")
            : Diagnostic(
                "command.receiverWorkflowVariables.link.invalid",
                "VariableTransformers is not a GUID.",
                receiverEntry.SettingId, receiverEntry.JsonPointer + "/VariableTransformers");
        return false;
    }

    private static bool HasExactProperties(JObject value, params string[] propertyNames)
    {
        // The counts must match and every actual name must be expected. Example: properties {a, b}
        // against names {a, c} have equal counts, but b is missing from the expected set, so the
        // result is false.
        if (value.Properties().Count() != propertyNames.Length) return false;
        var expected = new HashSet<string>(propertyNames, StringComparer.Ordinal);
        return value.Properties().All(property => expected.Contains(property.Name));
    }

    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        // Only string tokens are accepted, and the empty GUID fails even though it parses.
        return token != null && token.Type == JTokenType.String
            && Guid.TryParse((string?)token, out value) && value != Guid.Empty;
    }

    /// <summary>
    /// Shorthand for a rejection with no change set and no candidate state.
    /// </summary>
    private static ReceiverWorkflowVariableTransformerBootstrapBuildResult Rejected(
        string code, string message, Guid? settingId = null, string? jsonPointer = null)
    {
        return new ReceiverWorkflowVariableTransformerBootstrapBuildResult(
            ReceiverWorkflowVariableTransformerBootstrapBuildStatus.Rejected,
            null,
            null,
            Diagnostic(code, message, settingId, jsonPointer));
    }

    /// <summary>
    /// Every diagnostic built here has Error severity and the "Command" source, whatever its code.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code, string message, Guid? settingId = null, string? jsonPointer = null)
    {
        return new WorkflowDiagnostic(
            code,
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId,
            jsonPointer,
            null,
            "Command");
    }
}
