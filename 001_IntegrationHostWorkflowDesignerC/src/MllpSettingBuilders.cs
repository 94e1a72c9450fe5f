/*
 * Checks the shape of an MLLP setting-update request and records which properties such an edit may
 * name, with the JSON token types each may hold. TryReadPublicPayload accepts only an object whose
 * members are exactly settingId and a non-empty changes object, and it hands back a deep copy of
 * changes. TryGetAllowedTypes looks a property up in the shared table first, then in the receiver
 * or sender table chosen by the flag. Rejected wraps an error-severity diagnostic tagged with
 * component "Core" into a result that has no change set and no candidate state.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>Typed result of the always-native MLLP setting-update preflight.</summary>
internal sealed record MllpSettingBuildResult(
    MllpSettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);

/// <summary>
/// The exact small-edit contract shared by the native receiver/sender
/// setting editors.  No workflow name, setting ID, or site topology is
/// special-cased.
/// </summary>
internal static class MllpSettingSemantics
{
    /// <summary>
    /// Conservative common-property surface for both MLLP receivers and
    /// senders.  Authentication remains an int enum, message-type detection
    /// remains an int, and the named receiver/sender specializations below
    /// carry the type-specific contract.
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
    /// Used only when isReceiver is true. ResponseMessageTemplate is listed here and again in the
    /// sender table, so each side declares it for itself.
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
            ["ReponsePriority"] = [JTokenType.Integer], // native property name has this spelling
            ["ErrorMessage"] = [JTokenType.String],
            ["RejectMessage"] = [JTokenType.String],
            ["ResponseMessageTemplate"] = [JTokenType.String],
        };

    /// <summary>
    /// Used only when isReceiver is false. TimeoutSeconds lists only Integer, so a float token such
    /// as 30.0 or a string "30" is not among its allowed types.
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

    /// <summary>Validate the exact update members and concrete JSON values.</summary>
    internal static bool TryReadPublicPayload(JToken? payloadToken, out Guid settingId, out JObject changes)
    {
        // Defaults are set first so that every return path leaves both out parameters assigned.
        settingId = Guid.Empty;
        changes = [];
        // The checks stop at the first failure. For example, a third member fails the count, an
        // empty changes object fails the last check, and a GUID string of all zeros parses but is
        // still rejected.
        if (payloadToken is not JObject payload ||
            payload.Properties().Count() != 2 ||
            payload.Properties().Any(property => property.Name is not ("settingId" or "changes")) ||
            payload["settingId"] is not JToken settingIdToken ||
            settingIdToken.Type != JTokenType.String ||
            !Guid.TryParse(settingIdToken.Value<string>(), out settingId) ||
            settingId == Guid.Empty ||
            payload["changes"] is not JObject payloadChanges ||
            !payloadChanges.Properties().Any())
        {
            // This reset is needed because Guid.TryParse may already have written a parsed ID
            // before a later check failed, such as when changes is not an object.
            settingId = Guid.Empty;
            changes = [];
            return false;
        }
        // The copy is detached from the payload, so edits to changes leave the caller's payload
        // tree as it was.
        changes = (JObject)payloadChanges.DeepClone();
        return true;
    }

    /// <summary>
    /// The || stops early, so a name found in the shared table never reaches the receiver or sender
    /// table.
    /// </summary>
    private static bool TryGetAllowedTypes(string propertyName, bool isReceiver, out JTokenType[] allowedTypes) =>
        SharedPropertyTypes.TryGetValue(propertyName, out allowedTypes) ||
        (isReceiver ? ReceiverPropertyTypes : SenderPropertyTypes).TryGetValue(propertyName, out allowedTypes);

    private static MllpSettingBuildResult Rejected(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(MllpSettingBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));

    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, Component: "Core");
}
