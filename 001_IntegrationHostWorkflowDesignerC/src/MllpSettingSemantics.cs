using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Validation rules for requests that change a receiver or sender setting; every failure becomes a
/// Rejected result carrying one error diagnostic.
/// </summary>
internal static class MllpSettingSemantics
{
    /// <summary>
    /// Keys every setting accepts whichever side it is; lookups are ordinal, so property names are
    /// case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SharedPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Name"] = [JTokenType.String],
            ["WorkflowDesignerNameMode"] = [JTokenType.String],
            ["Server"] = [JTokenType.String],
            ["Port"] = [JTokenType.Integer],
            ["MessageType"] = [JTokenType.Integer],
            ["UseSsl"] = [JTokenType.Boolean],
            ["AuthenticationType"] = [JTokenType.Integer],
            ["KeepConnectionOpen"] = [JTokenType.Boolean],
        };

    /// <summary>
    /// Receiver-only keys. "ReponsePriority" is spelled as the payload must send it, so a corrected
    /// spelling would be rejected.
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
    /// Sender-only keys; "ResponseMessageTemplate" appears on both sides but is not shared, so each
    /// side lists it.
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
    /// Accepts only an object with exactly the two keys "settingId" and "changes"; extra, missing
    /// or misnamed keys fail.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken payloadToken,
        out Guid settingId,
        out JObject changes)
    {
        // Outputs are set first so a false return always leaves an empty id and an empty changes
        // object.
        settingId = Guid.Empty;
        changes = new JObject();
        if (payloadToken is not JObject payloadObject
            || payloadObject.Properties().Count() != 2
            || payloadObject.Properties().Any(property =>
                property.Name is not ("settingId" or "changes")))
        {
            return false;
        }

        var settingIdToken = payloadObject["settingId"];
        // The id must be a JSON string, not a bare token, parse as a Guid and be non-empty;
        // changes must be a non-empty object.
        if (settingIdToken?.Type is not JTokenType.String
            || !Guid.TryParse(settingIdToken.Value<string>(), out settingId)
            || settingId == Guid.Empty
            || payloadObject["changes"] is not JObject changesObject
            || !changesObject.Properties().Any())
        {
            settingId = Guid.Empty;
            return false;
        }

        // Cloned so later edits to the changes never alter the caller's payload.
        changes = (JObject)changesObject.DeepClone();
        return true;
    }

    /// <summary>
    /// Shared keys are checked first, so a shared name wins over any side-specific entry.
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
    /// Always Error severity with the source fixed to "Core".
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
