/*
 * Validates and applies commands that add, select, rename, delete or replace the payload of named
 * inbound message templates on one workflow activity setting. TryReadPayload parses a command
 * strictly, and CreatePayload writes the same nine-property shape. TryCreateChangeSet resolves the
 * target setting and re-derives its template role. It also requires the command's hash to equal
 * ComputeSettingHash of the current setting, so a command built against an older copy of the
 * setting fails. It then mutates a deep clone of the document and turns the difference into a
 * change set applied atomically to the original state.
 */
using System;
using System.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace IntegrationHost.WorkflowDesigner.Core;
internal static class WorkflowNamedTemplateSemantics
{
    /// <summary>
    /// Limits are checked on incoming commands and on the stored template set before and after each
    /// mutation; 262,144 bytes is 256 KiB of UTF-8.
    /// </summary>
    internal const int MaximumPayloadUtf8Bytes = 262_144;
    internal const int MaximumNameCharacters = 128;
    internal const int MaximumPeers = 64;
    /// <summary>
    /// Hashes the compact JSON text, so property order counts; ToHexString yields 64 uppercase hex
    /// characters, and the later ordinal comparison rejects a lowercase hash.
    /// </summary>
    internal static string ComputeSettingHash(JObject setting) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(setting.ToString(Newtonsoft.Json.Formatting.None))));
    /// <summary>
    /// On a false result, role still holds ReceiverInputMessage, so callers must check the return
    /// value; $type is matched by case-insensitive substring, not exact name.
    /// </summary>
    internal static bool TryResolveRole(JObject setting, WorkflowSettingRole settingRole, out WorkflowInboundTemplateRole role)
    {
        role = WorkflowInboundTemplateRole.ReceiverInputMessage;
        var type = setting["$type"]?.Value<string>() ?? string.Empty;
        if (settingRole == WorkflowSettingRole.RootActivity)
        {
            // A root activity only has a role when ReceivedMessageTemplate is a JSON string; timer
            // receivers are excluded even when they carry one.
            if (setting["ReceivedMessageTemplate"]?.Type != JTokenType.String
                || type.Contains("TimerReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (type.Contains("DatabaseReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                role = WorkflowInboundTemplateRole.DatabaseReceiverInputRow;
                return true;
            }
            if (new[] { "MllpReceiverSetting", "HttpReceiverSetting", "WebServiceReceiverSetting",
                "DirectoryScanReceiverSetting", "DicomReceiverSetting", "AzureServiceBusReceiverSetting" }
                .Any(name => type.Contains(name, StringComparison.OrdinalIgnoreCase)))
            {
                role = WorkflowInboundTemplateRole.ReceiverInputMessage;
                return true;
            }
            return false;
        }
        // Child activities qualify only through a string ResponseMessageTemplate, and the role
        // decision is left to WorkflowInboundTemplatePeers.
        if (settingRole == WorkflowSettingRole.ChildActivity
            && setting["ResponseMessageTemplate"]?.Type == JTokenType.String)
        {
            return WorkflowInboundTemplatePeers.TryResolveSenderInboundResponseRole(
                setting, type, out role);
        }
        return false;
    }
    /// <summary>
    /// Writes exactly the nine properties TryReadPayload demands, with GUIDs in "D" form and enums
    /// as names, so the two round-trip.
    /// </summary>
    internal static JObject CreatePayload(ManageWorkflowNamedTemplateV1 command) => new()
    {
        ["settingId"] = command.SettingId.ToString("D"), ["role"] = command.Role.ToString(),
        ["action"] = command.Action.ToString(), ["templateId"] = command.TemplateId,
        ["name"] = command.Name, ["payload"] = command.Payload,
        ["expectedSettingHash"] = command.ExpectedSettingHash,
        ["initialTemplateId"] = command.InitialTemplateId.ToString("D"),
        ["addedTemplateId"] = command.AddedTemplateId.ToString("D")
    };
    internal static bool TryReadPayload(JToken token, out ManageWorkflowNamedTemplateV1? command)
    {
        command = null;
        // JSON property names are unique, so a count of nine with no unknown name means every
        // expected property is present. Enum.TryParse also accepts numeric strings such as "99",
        // which IsDefined then rejects.
        if (token is not JObject p || p.Count != 9 || p.Properties().Any(property =>
                property.Name is not ("settingId" or "role" or "action" or "templateId" or "name"
                    or "payload" or "expectedSettingHash" or "initialTemplateId" or "addedTemplateId"))
            || !TryGuid(p, "settingId", out var settingId)
            || !TryGuid(p, "initialTemplateId", out var initial)
            || !TryGuid(p, "addedTemplateId", out var added)
            || initial == added || p["role"]?.Type != JTokenType.String
            || !Enum.TryParse(p["role"]!.Value<string>(), out WorkflowInboundTemplateRole role)
            || !Enum.IsDefined(role)
            || p["action"]?.Type != JTokenType.String
            || !Enum.TryParse(p["action"]!.Value<string>(), out WorkflowNamedTemplateAction action)
            || !Enum.IsDefined(action)
            || p["templateId"]?.Type != JTokenType.String
            || p["name"]?.Type != JTokenType.String
            || p["expectedSettingHash"]?.Type != JTokenType.String
            || p["payload"]?.Type is not null and not (JTokenType.String or JTokenType.Null))
            return false;
        var peerId = p["templateId"]!.Value<string>()!;
        var name = p["name"]!.Value<string>()!;
        var hash = p["expectedSettingHash"]!.Value<string>()!;
        var payload = p["payload"]?.Value<string>();
        // templateId must be empty for Add, and otherwise "__canonical__" or a non-empty GUID. A
        // name is allowed only for Add and Rename, and Rename requires one. A payload is allowed
        // only for Add and ReplacePayload, and ReplacePayload requires one. Example: Select with
        // templateId "__canonical__", name "" and null payload passes.
        if (name.Length > MaximumNameCharacters || name.Any(char.IsControl) || name.Trim() != name
            || hash.Length != 64 || !hash.All(Uri.IsHexDigit)
            || (payload is not null && System.Text.Encoding.UTF8.GetByteCount(payload) > MaximumPayloadUtf8Bytes)
            || action != WorkflowNamedTemplateAction.Add
                && (peerId != "__canonical__"
                    && (!Guid.TryParse(peerId, out var peer) || peer == Guid.Empty))
            || action == WorkflowNamedTemplateAction.Add && peerId.Length != 0
            || action is not (WorkflowNamedTemplateAction.Add or WorkflowNamedTemplateAction.Rename)
                && name.Length != 0
            || action == WorkflowNamedTemplateAction.Rename && name.Length == 0
            || action != WorkflowNamedTemplateAction.Add && payload is not null
                && action != WorkflowNamedTemplateAction.ReplacePayload
            || action == WorkflowNamedTemplateAction.ReplacePayload && payload is null)
            return false;
        command = new ManageWorkflowNamedTemplateV1(settingId, role, action, peerId, name,
            payload, hash, initial, added);
        return true;
    }
    /// <summary>
    /// Returns true with both out objects left null and an empty error when the mutation produces
    /// no operations; callers must treat that as a no-op rather than read changeSet.
    /// </summary>
    internal static bool TryCreateChangeSet(WorkflowDocumentState state, WorkflowCommandEnvelope envelope,
        Guid? historyGroupId, out WorkflowChangeSet changeSet, out WorkflowDocumentState candidateState,
        out string error)
    {
        changeSet = null!;
        candidateState = null!;
        error = "The named template command is invalid or its inspected template changed.";
        // The setting is resolved anew and its role recomputed, so a command naming the wrong role
        // or carrying a stale hash fails with the generic error.
        if (!TryReadPayload(envelope.GetPayloadClone(), out var command) || command is null
            || !state.Projection.TryResolveLogicalActivity(command.SettingId, false, out var entry, out var diagnostic)
            || entry is null || !TryResolveRole(entry.Setting, entry.Role, out var role) || role != command.Role
            || !string.Equals(ComputeSettingHash(entry.Setting), command.ExpectedSettingHash, StringComparison.Ordinal))
            return false;
        try
        {
            // Mutations target a clone so that state.Document stays intact as the "before" side of
            // the diff built later.
            var doc = (JObject)state.Document.DeepClone();
            var setting = (JObject)doc["WorkflowPattern"]![entry.PatternIndex]!;
            var peers = WorkflowInboundTemplatePeers.Read(setting, role);
            // An Add at 64 peers would make 65, so it is refused. An existing peer whose id equals
            // either command GUID is also refused, which keeps newly materialized or added ids
            // from colliding.
            if (peers.Templates.Count > MaximumPeers
                || command.Action == WorkflowNamedTemplateAction.Add && peers.Templates.Count >= MaximumPeers
                || peers.Templates.Any(peer =>
                    System.Text.Encoding.UTF8.GetByteCount(peer.Payload) > MaximumPayloadUtf8Bytes
                    || peer.Id == command.InitialTemplateId.ToString("D")
                    || peer.Id == command.AddedTemplateId.ToString("D")))
                return false;
            // Every action but Add must name an existing peer id as read before materialization.
            if (command.Action != WorkflowNamedTemplateAction.Add
                && !peers.Templates.Any(peer => peer.Id == command.TemplateId))
                return false;
            // ReplacePayload goes through UpdateActivePayload, which works on the active template,
            // so the target must already be the active one.
            if (command.Action == WorkflowNamedTemplateAction.ReplacePayload
                && peers.ActiveTemplate.Id != command.TemplateId)
            {
                error = "Select the named template before replacing its payload.";
                return false;
            }
            // Database row samples are projected before any change, giving a specific error
            // message instead of the generic one.
            if (role == WorkflowInboundTemplateRole.DatabaseReceiverInputRow
                && command.Action == WorkflowNamedTemplateAction.ReplacePayload
                && !WorkflowInboundTemplatePeers.TryProjectDatabaseRow(
                    command.Payload!, out _, out _, out _))
            {
                error = "The Database Receiver sample must be a valid JSON object.";
                return false;
            }
            // Peers that are not yet materialized are given InitialTemplateId, which is why
            // "__canonical__" maps to that id below.
            if (!peers.IsMaterialized)
                WorkflowInboundTemplatePeers.Materialize(setting, role, null, command.InitialTemplateId);
            // Example: TemplateId "__canonical__" with InitialTemplateId 1b2c…, shown in "D" form,
            // turns into that "D" string; any other id is used unchanged.
            var templateId = command.TemplateId == "__canonical__"
                ? command.InitialTemplateId.ToString("D") : command.TemplateId;
            WorkflowInboundTemplateMutationResult result = command.Action switch
            {
                WorkflowNamedTemplateAction.Add => WorkflowInboundTemplatePeers.Add(setting, role, command.Name,
                    ResolveFormat(setting, role), command.Payload!,
                    setting["MessageTypeOptions"]?["Delimiter"]?.Value<string>(), command.AddedTemplateId),
                WorkflowNamedTemplateAction.Select => WorkflowInboundTemplatePeers.Select(setting, role, templateId),
                WorkflowNamedTemplateAction.Rename => WorkflowInboundTemplatePeers.Rename(setting, role,
                    templateId, command.Name),
                WorkflowNamedTemplateAction.Delete => WorkflowInboundTemplatePeers.Delete(setting, role, templateId),
                WorkflowNamedTemplateAction.ReplacePayload => WorkflowInboundTemplatePeers.UpdateActivePayload(setting, role, command.Payload!),
                _ => throw new InvalidOperationException()
            };
            // Rechecks after the mutation: the active database row must still project, and no peer
            // may exceed the name or payload limits.
            if (!result.Succeeded || role == WorkflowInboundTemplateRole.DatabaseReceiverInputRow
                && !WorkflowInboundTemplatePeers.TryProjectDatabaseRow(
                    result.State.ActiveTemplate.Payload, out _, out _, out _)
                || result.State.Templates.Any(peer => peer.Name.Length > MaximumNameCharacters
                    || System.Text.Encoding.UTF8.GetByteCount(peer.Payload) > MaximumPayloadUtf8Bytes))
            {
                error = "The named template operation is not valid for the current template set.";
                return false;
            }
            // Editor state is passed unchanged on both sides, so the change set covers only
            // document edits between the original and the clone.
            var planned = WorkflowLegacyMutation.BuildChangeSet(envelope.CommandId,
                "Manage named template", historyGroupId, state.Document, state.EditorState, doc,
                state.EditorState);
            if (planned.ForwardOperations.Count == 0)
            {
                error = string.Empty;
                return true;
            }
            // Operations are replayed on the original state rather than taking the clone directly;
            // any applier error message is passed on through error.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState,
                    planned.ForwardOperations, out var document, out var editor, out error))
                return false;
            candidateState = WorkflowDocumentState.Create(document, editor);
            changeSet = new WorkflowChangeSet(envelope.CommandId, envelope.Kind, envelope.PayloadJson,
                "Manage named template", historyGroupId, planned.ForwardOperations,
                planned.InverseOperations, planned.AffectedSettingIds, planned.AffectedJsonPointers);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            error = "The named template operation is not valid for the current template set.";
            return false;
        }
    }
    /// <summary>
    /// Succeeds only for a string value that parses as a non-empty GUID; id is Guid.Empty on
    /// failure.
    /// </summary>
    private static bool TryGuid(JObject value, string property, out Guid id)
    {
        id = Guid.Empty;
        return value[property]?.Type == JTokenType.String
            && Guid.TryParse(value[property]!.Value<string>(), out id) && id != Guid.Empty;
    }
    /// <summary>
    /// A missing MessageType counts as 0 and maps to Text. Example: the sender response role with
    /// DifferentResponseMessageType true and ResponseMessageType 4 resolves to Xml. Any
    /// DicomReceiverSetting type is forced to 16 and so resolves to Json.
    /// </summary>
    private static WorkflowInboundTemplateFormat ResolveFormat(JObject setting, WorkflowInboundTemplateRole role)
    {
        int messageType = setting["MessageType"]?.Value<int>() ?? 0;
        int responseType = setting["ResponseMessageType"]?.Value<int>() ?? 0;
        if (role == WorkflowInboundTemplateRole.SenderInboundResponseMessage
            && setting["DifferentResponseMessageType"]?.Value<bool>() is true && responseType > 0)
            messageType = responseType;
        if (setting["$type"]?.Value<string>()?.Contains("DicomReceiverSetting",
                StringComparison.OrdinalIgnoreCase) is true)
            messageType = 16;
        return messageType switch
        {
            1 => WorkflowInboundTemplateFormat.Hl7V2,
            3 or 11 or 16 => WorkflowInboundTemplateFormat.Json,
            4 => WorkflowInboundTemplateFormat.Xml,
            5 => WorkflowInboundTemplateFormat.Csv,
            _ => WorkflowInboundTemplateFormat.Text
        };
    }
}
