/*
 * Validates and builds the data used to manage named inbound templates on a workflow setting.
 * ComputeSettingHash fingerprints a setting with SHA-256 while ignoring its Name. TryResolveRole
 * takes the template role from the setting's $type and its place in the workflow rather than from
 * client text. CreatePayload and TryReadPayload turn a ManageWorkflowNamedTemplateV1 into and out
 * of a fixed nine-property JSON object, and the reader rejects any object whose shape or
 * per-action field rules fail. ResolveFormat maps numeric message-type fields to a template
 * format.
 */
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Pure validation and document construction for reusable inbound templates.
/// The engine-owned role prevents clients from selecting an arbitrary main-row
/// Peer bank or format by supplying a string.
/// </summary>
internal static class WorkflowNamedTemplateSemantics
{
    /// <summary>
    /// 256 * 1024 = 262144 UTF-8 bytes, checked only when a payload is present.
    /// </summary>
    internal const int MaximumPayloadUtf8Bytes = 256 * 1024;
    internal const int MaximumNameCharacters = 128;
    /// <summary>
    /// TryReadPayload also uses this value, 64, as the exact length of expectedSettingHash, which
    /// is the number of hex characters ComputeSettingHash returns.
    /// </summary>
    internal const int MaximumPeers = 64;

    internal static string ComputeSettingHash(JObject setting)
    {
        // The setting is cloned so that removing Name leaves the caller's object intact; a change
        // of name alone therefore leaves the hash the same.
        var document = (JObject)setting.DeepClone();
        document.Remove("Name");

        // Serialisation keeps the existing property order, so the same properties in a different
        // order give a different hash.
        var canonical = document.ToString(Formatting.None);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        // 32 digest bytes become 64 upper-case hex characters; Uri.IsHexDigit in TryReadPayload
        // accepts either case.
        return Convert.ToHexString(bytes);
    }

    internal static bool TryResolveRole(
        JObject setting,
        WorkflowSettingRole settingRole,
        out WorkflowInboundTemplateRole role)
    {
        // The out value must be set before any return, so false results leave it at this value.
        role = WorkflowInboundTemplateRole.ReceiverInputMessage;
        // A missing $type becomes an empty string, which contains none of the names tested below.
        var type = setting["$type"]?.Value<string>() ?? string.Empty;

        if (settingRole == WorkflowSettingRole.MainActivity)
        {
            // Main activities need a string ReceivedMessageTemplate, and timer receivers are
            // refused even when they have one; every test is a case-insensitive substring match on
            // the type.
            if (setting["ReceivedMessageTemplate"] is not { Type: JTokenType.String }
                || type.Contains("TimerReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Database receivers are checked before the general list and get the row role.
            if (type.Contains("DatabaseReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                role = WorkflowInboundTemplateRole.DatabaseReceiverInputRow;
                return true;
            }

            if (new[]
                {
                    "MllpReceiverSetting",
                    "HttpReceiverSetting",
                    "WebServiceReceiverSetting",
                    "DirectoryScanReceiverSetting",
                    "DicomReceiverSetting",
                    "AzureServiceBusReceiverSetting"
                }.Any(name => type.Contains(name, StringComparison.OrdinalIgnoreCase)))
            {
                role = WorkflowInboundTemplateRole.ReceiverInputMessage;
                return true;
            }

            return false;
        }

        // Child activities need a string ResponseMessageTemplate, and WorkflowInboundTemplatePeers
        // decides and sets the sender role; any other setting role returns false.
        if (settingRole == WorkflowSettingRole.ChildActivity
            && setting["ResponseMessageTemplate"] is { Type: JTokenType.String }
            && WorkflowInboundTemplatePeers.TryResolveSenderInboundResponseRole(
                setting, type, out role))
        {
            return true;
        }

        return false;
    }

    internal static JObject CreatePayload(ManageWorkflowNamedTemplateV1 command)
    {
        // Guids are written in "D" form and enums by member name, giving exactly the nine
        // properties TryReadPayload requires.
        return new JObject
        {
            ["settingId"] = command.SettingId.ToString("D"),
            ["role"] = command.Role.ToString(),
            ["action"] = command.Action.ToString(),
            ["templateId"] = command.TemplateId,
            ["name"] = command.Name,
            ["payload"] = command.Payload,
            ["expectedSettingHash"] = command.ExpectedSettingHash,
            ["initialTemplateId"] = command.InitialTemplateId.ToString("D"),
            ["addedTemplateId"] = command.AddedTemplateId.ToString("D")
        };
    }

    internal static bool TryReadPayload(JToken token, out ManageWorkflowNamedTemplateV1? command)
    {
        // Shape is checked first and the per-action rules second; any failure returns false with
        // command left null.
        command = null;
        // The object needs exactly nine properties from the allowed set, so none can be missing or
        // extra. The three Guids must parse and be non-empty, and the two template ids must
        // differ. Enum.TryParse also accepts a numeric string such as "99", which Enum.IsDefined
        // then rejects when no member has that value.
        if (token is not JObject value || value.Count != 9
            || value.Properties().Any(property => property.Name is not
                ("settingId" or "role" or "action" or "templateId" or "name" or "payload"
                or "expectedSettingHash" or "initialTemplateId" or "addedTemplateId"))
            || !TryGuid(value, "settingId", out var settingId)
            || !TryGuid(value, "initialTemplateId", out var firstId)
            || !TryGuid(value, "addedTemplateId", out var secondId)
            || firstId == secondId
            || value["role"] is not { Type: JTokenType.String }
            || !Enum.TryParse<WorkflowInboundTemplateRole>(value["role"]!.Value<string>(), out var role)
            || !Enum.IsDefined(role)
            || value["action"] is not { Type: JTokenType.String }
            || !Enum.TryParse<WorkflowNamedTemplateAction>(
                value["action"]!.Value<string>(), out var action)
            || !Enum.IsDefined(action)
            || value["templateId"] is not { Type: JTokenType.String }
            || value["name"] is not { Type: JTokenType.String }
            || value["expectedSettingHash"] is not { Type: JTokenType.String }
            || value["payload"]?.Type is not (JTokenType.String or JTokenType.Null))
        {
            return false;
        }

        var templateId = value["templateId"]!.Value<string>()!;
        var name = value["name"]!.Value<string>()!;
        var expectedHash = value["expectedSettingHash"]!.Value<string>()!;
        // A JSON null payload reads as a null string here, and later rules treat that as "no
        // payload".
        var payload = value["payload"]!.Value<string>();

        // A name may have at most 128 characters, no control characters and no surrounding
        // whitespace. Add and AddPreservingMain need an empty templateId; every other action needs
        // "__canonical__" or a non-empty Guid. Only Add, Rename and AddPreservingMain may carry a
        // name, and Rename must. A payload is forbidden for Rename, Demote, Delete,
        // AddPreservingMain and Duplicate and required for both Replace actions. For example,
        // Rename with "__canonical__", name "Inbound A" and a null payload passes.
        if (name.Length > MaximumNameCharacters
            || name.Any(char.IsControl)
            || name != name.Trim()
            || expectedHash.Length != MaximumPeers
            || !expectedHash.All(Uri.IsHexDigit)
            || (payload is not null
                && Encoding.UTF8.GetByteCount(payload) > MaximumPayloadUtf8Bytes)
            || ((action == WorkflowNamedTemplateAction.Add
                    || action == WorkflowNamedTemplateAction.AddPreservingMain)
                ? templateId.Length != 0
                : templateId != "__canonical__"
                && (!Guid.TryParse(templateId, out var parsedTemplateId)
                    || parsedTemplateId == Guid.Empty))
            || (action is not (WorkflowNamedTemplateAction.Add
                    or WorkflowNamedTemplateAction.Rename
                    or WorkflowNamedTemplateAction.AddPreservingMain)
                && name.Length != 0)
            || (action == WorkflowNamedTemplateAction.Rename && name.Length == 0)
            || ((action is WorkflowNamedTemplateAction.Rename
                    or WorkflowNamedTemplateAction.Demote
                    or WorkflowNamedTemplateAction.Delete
                    or WorkflowNamedTemplateAction.AddPreservingMain
                    or WorkflowNamedTemplateAction.Duplicate)
                && payload is not null)
            || ((action is WorkflowNamedTemplateAction.ReplacePayload
                    or WorkflowNamedTemplateAction.ReplacePeerPayload)
                && payload is null))
        {
            return false;
        }

        command = new ManageWorkflowNamedTemplateV1(
            settingId,
            role,
            action,
            templateId,
            name,
            payload,
            expectedHash,
            firstId,
            secondId);
        return true;
    }

    /// <summary>
    /// A missing, non-string, unparsable or all-zero Guid all give false.
    /// </summary>
    private static bool TryGuid(JObject value, string property, out Guid id)
    {
        id = Guid.Empty;
        return value[property] is { Type: JTokenType.String }
            && Guid.TryParse(value[property]!.Value<string>(), out id)
            && id != Guid.Empty;
    }

    /// <summary>
    /// A sender response uses ResponseMessageType only when DifferentResponseMessageType is true
    /// and the value is positive. For example, MessageType 4 with response type 1 and the flag on
    /// gives Hl7V2; with the flag off it gives Xml. Missing types read as 0 and give Text.
    /// </summary>
    private static WorkflowInboundTemplateFormat ResolveFormat(
        JObject setting,
        WorkflowInboundTemplateRole role)
    {
        var sourceMessageType = setting["MessageType"]?.Value<int>() ?? 0;
        var responseMessageType = setting["ResponseMessageType"]?.Value<int>() ?? 0;
        var type = role == WorkflowInboundTemplateRole.SenderInboundResponseMessage
            && setting["DifferentResponseMessageType"]?.Value<bool>() == true
            && responseMessageType > 0
            ? responseMessageType
            : sourceMessageType;

        if (setting["$type"]?.Value<string>()?.Contains(
            "DicomReceiverSetting",
            StringComparison.OrdinalIgnoreCase) == true)
        {
            // DICOM receivers are forced to 16 whatever their fields say, which the switch below
            // maps to Json.
            type = 16;
        }

        return type switch
        {
            1 => WorkflowInboundTemplateFormat.Hl7V2,
            3 or 11 or 16 => WorkflowInboundTemplateFormat.Json,
            4 => WorkflowInboundTemplateFormat.Xml,
            5 => WorkflowInboundTemplateFormat.Csv,
            _ => WorkflowInboundTemplateFormat.Text
        };
    }
}
