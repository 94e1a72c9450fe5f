/*
 * Validates a requested edit to a Web Service receiver or sender setting in a workflow document
 * and turns it into an undoable change set. TryReadPublicPayload splits a command payload into a
 * setting id and a changes object. Build takes those, resolves the setting, checks each property's
 * JSON type and range, and applies the edits to deep copies of the document and editor state.
 * FinalizeChange then diffs the copies against the current state, replays the forward operations
 * atomically and accepts the result only if it matches the copies exactly. Name-mode changes go
 * into editor state, and sender Operation changes are merged and also update several derived
 * sender fields.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class WebServiceSettingSemantics
{
    /// <summary>
    /// Key that can appear in a changes object; its value is written to editorState.nameModes under
    /// the setting id rather than into the setting itself.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";
    // The WPF UI drives a closed WCF receiver enum. Preserve the engine type identity on round-trip,
    // but do not expose supported engine message types that the WPF editor cannot represent.
    private static readonly HashSet<int> ReceiverMessageTypes = new() { 1, 4, 5, 11, 13, 14, 16 };
    /// <summary>
    /// Compared case-insensitively against the part of a setting's type name before the first
    /// comma, so assembly-qualified names also match.
    /// </summary>
    private const string ReceiverType = "DravaZo.Functions.Settings.Receivers.WebServiceReceiverSetting";
    private const string SenderType = "DravaZo.Functions.Settings.Senders.WebServiceSenderSetting";

    /// <summary>
    /// Each editable property maps to the JSON token types it may carry; a property found in
    /// neither this table nor the receiver or sender table is rejected by Build.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SharedPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal) { ["Name"] = [JTokenType.String], [NameModeChangeProperty] = [JTokenType.String], ["MessageType"] = [JTokenType.Integer] };
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ReceiverPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["ServiceName"] = [JTokenType.String], ["Port"] = [JTokenType.Integer], ["UseSsl"] = [JTokenType.Boolean], ["UseDefaultSSLCertificate"] = [JTokenType.Boolean],
            ["CertificateThumbPrint"] = [JTokenType.String], ["Authentication"] = [JTokenType.Boolean], ["AuthenticationUserName"] = [JTokenType.String], ["AuthenticationPassword"] = [JTokenType.String],
            ["UseSoap12"] = [JTokenType.Boolean], ["AddIncomingMessageToCurrentTab"] = [JTokenType.Boolean], ["ReponsePriority"] = [JTokenType.Integer]
        };
    /// <summary>
    /// Operation alone accepts Null as well as Object, and Build treats a null value as clearing
    /// the sender's Operation.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SenderPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Server"] = [JTokenType.String], ["Wsdl"] = [JTokenType.String], ["ServiceName"] = [JTokenType.String], ["Action"] = [JTokenType.String],
            ["UseSoap12"] = [JTokenType.Boolean], ["PassAuthenticationInSoapHeader"] = [JTokenType.Boolean], ["Operation"] = [JTokenType.Object, JTokenType.Null], ["ManualConfiguration"] = [JTokenType.Boolean],
            ["Authentication"] = [JTokenType.Boolean], ["UserName"] = [JTokenType.String], ["Password"] = [JTokenType.String], ["UseAuthenticationCertificate"] = [JTokenType.Boolean],
            ["AuthenticationCertificateThumbprint"] = [JTokenType.String], ["PreAuthenticate"] = [JTokenType.Boolean], ["UseProxy"] = [JTokenType.Integer], ["ProxyAddress"] = [JTokenType.String],
            ["ProxyUserName"] = [JTokenType.String], ["ProxyPassword"] = [JTokenType.String], ["TimeoutSeconds"] = [JTokenType.Integer], ["WaitForResponse"] = [JTokenType.Boolean],
            ["MessageTemplate"] = [JTokenType.String], ["ResponseMessageTemplate"] = [JTokenType.String]
        };

    /// <summary>
    /// Succeeds only for an object with exactly the two properties settingId and changes, where
    /// settingId is a string parsing to a non-empty GUID and changes is an object with at least one
    /// property; on failure settingId is reset to Guid.Empty and changes stays an empty object.
    /// </summary>
    internal static bool TryReadPublicPayload(JToken? payloadToken, out Guid settingId, [NotNullWhen(true)] out JObject? changes)
    {
        settingId = Guid.Empty; changes = [];
        if (payloadToken is not JObject payload || payload.Properties().Count() != 2 ||
            payload.Properties().Any(property => property.Name is not ("settingId" or "changes")) ||
            payload["settingId"] is not { Type: JTokenType.String } id || !Guid.TryParse(payload["settingId"]!.Value<string>(), out settingId) || settingId == Guid.Empty ||
            payload["changes"] is not JObject requestedChanges || !requestedChanges.Properties().Any()) { settingId = Guid.Empty; return false; }
        // The returned changes are detached from payloadToken, so later edits cannot alter the
        // caller's payload.
        changes = (JObject)requestedChanges.DeepClone();
        return true;
    }

    /// <summary>
    /// Runs its checks in order and returns at the first failure, so a request gets a single
    /// diagnostic; a passing request yields NoChange or a Ready result with a change set and the
    /// replayed state.
    /// </summary>
    internal static WebServiceSettingBuildResult Build(WorkflowDocumentState state, Guid commandId, string commandKind, string? commandPayloadJson, Guid? historyGroupId, Guid settingId, JObject changes)
    {
        ArgumentNullException.ThrowIfNull(state); ArgumentNullException.ThrowIfNull(changes);
        if (historyGroupId is not null) return Rejected("command.webService.group.invalid", "A Web Service setting edit is one discrete history item and cannot join a history group.", settingId);
        // When resolution fails, the projection's own diagnostic is returned unchanged.
        if (!state.Projection.TryResolveLogicalActivity(settingId, false, out var entry, out var targetDiagnostic) || entry is null) return new(WebServiceSettingBuildStatus.Rejected, null, null, targetDiagnostic);
        var isReceiver = IsExactSettingType(entry.TypeName, ReceiverType); var isSender = IsExactSettingType(entry.TypeName, SenderType);
        if (!isReceiver && !isSender) return Rejected("command.webService.target.unsupported", $"Setting '{settingId:D}' is not a Web Service receiver or sender.", settingId, entry.JsonPointer);
        // For example, Port sent as a string to a receiver fails the type check, and Port sent to
        // a sender fails because the sender table lacks it; the pointer names the offending
        // property.
        foreach (var change in changes.Properties())
            if (!TryGetAllowedTypes(change.Name, isReceiver, out var types) || !types.Contains(change.Value.Type))
                return Rejected("command.webService.change.invalid", $"Web Service {(isReceiver ? "receiver" : "sender")} property '{change.Name}' is not editable by this command or has an invalid JSON type.", settingId, entry.JsonPointer + "/" + change.Name);
        if (changes[NameModeChangeProperty]?.Value<string>() is { } requestedNameMode && requestedNameMode is not ("auto" or "custom")) return Rejected("command.webService.nameMode.invalid", $"{NameModeChangeProperty} must be 'auto' or 'custom'.", settingId, entry.JsonPointer);
        // Senders accept only MessageType 4, while receivers accept any value in
        // ReceiverMessageTypes; a value of 11 therefore passes for a receiver and is rejected for
        // a sender.
        if (changes["MessageType"] is { } messageType && (isSender ? messageType.Value<int>() != 4 : !ReceiverMessageTypes.Contains(messageType.Value<int>()))) return Rejected("command.webService.messageType.invalid", isSender ? "Web Service Sender MessageType must remain XML." : "MessageType is not selectable for a WCF receiver in the WPF designer.", settingId, entry.JsonPointer + "/MessageType");
        if (changes["Port"] is { } port && (port.Value<int>() is < 1 or > 65535)) return Rejected("command.webService.port.invalid", "Port must be between 1 and 65535.", settingId, entry.JsonPointer + "/Port");
        if (changes["ReponsePriority"] is { } priority && (priority.Value<int>() is < 0 or > 2)) return Rejected("command.webService.priority.invalid", "ReponsePriority must be between 0 and 2.", settingId, entry.JsonPointer + "/ReponsePriority");
        if (changes["UseProxy"] is { } useProxy && (useProxy.Value<int>() is < 0 or > 2)) return Rejected("command.webService.proxy.invalid", "UseProxy must be between 0 and 2.", settingId, entry.JsonPointer + "/UseProxy");
        // Both bounds are inclusive, so 0 and 65536 pass and 65537 is rejected.
        if (changes["TimeoutSeconds"] is { } timeout && (timeout.Value<int>() is < 0 or > 65536)) return Rejected("command.webService.timeout.invalid", "TimeoutSeconds must be between 0 and 65536.", settingId, entry.JsonPointer + "/TimeoutSeconds");
        // Templates must arrive together with an Operation key in the same changes object, or the
        // request is rejected.
        if (isSender && (changes.Property("MessageTemplate", StringComparison.Ordinal) is not null || changes.Property("ResponseMessageTemplate", StringComparison.Ordinal) is not null) && changes.Property("Operation", StringComparison.Ordinal) is null) return Rejected("command.webService.template.invalid", "Web Service templates can enter this command only as part of an Operation transaction.", settingId, entry.JsonPointer);

        // All edits go into copies, so the caller's state stays untouched if a later step rejects;
        // target is the setting object inside the copied document, found by the entry's pattern
        // index.
        var document = (JObject)state.Document.DeepClone(); var editorState = (JObject)state.EditorState.DeepClone(); var target = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        bool changed = false;
        // Name mode and Operation are handled below; every other change is written straight into
        // the setting.
        foreach (var change in changes.Properties())
            if (change.Name is not (NameModeChangeProperty or "Operation")) changed |= SetIfDifferent(target, change.Name, change.Value);
        if (changes[NameModeChangeProperty] is { } nameMode)
        {
            // A missing or non-object nameModes value is replaced with a fresh object before the
            // mode is stored.
            if (editorState["nameModes"] is not JObject modes) { modes = []; editorState["nameModes"] = modes; }
            changed |= SetIfDifferent(modes, settingId.ToString("D"), nameMode);
        }
        // This tests for the key, not its value, so an explicit null Operation still reaches the
        // clearing branch.
        if (isSender && changes.Property("Operation", StringComparison.Ordinal) is not null)
        {
            if (changes["Operation"] is JObject operationChange)
            {
                var operation = MergeOperation(target["Operation"] as JObject, operationChange);
                changed |= SetIfDifferent(target, "Operation", operation);
                changed |= ApplyOperationDerivedValues(target, operation, changes);
            }
            else changed |= SetIfDifferent(target, "Operation", JValue.CreateNull());
        }
        // Receiver edits can make generated names stale; the synchronizer compares the original
        // setting with the edited target and reports whether it changed anything.
        if (isReceiver) changed |= WorkflowReceiverNameSemantics.SynchronizeGeneratedNamesAfterReceiverChange(entry.Setting, target, document);
        // Reached when every value already matched, for example setting Port to its current
        // number.
        if (!changed) return new(WebServiceSettingBuildStatus.NoChange, null, null, Diagnostic("command.webService.noChange", string.Empty, settingId, entry.JsonPointer));
        return FinalizeChange(state, commandId, commandKind, commandPayloadJson, historyGroupId, settingId, entry, document, editorState);
    }

    /// <summary>
    /// Merges only at the top level: requested keys overwrite and other current keys survive, so
    /// current {Action:"a", IsOneWay:false} plus requested {IsOneWay:true} gives {Action:"a",
    /// IsOneWay:true}; nested objects are replaced whole.
    /// </summary>
    private static JObject MergeOperation(JObject? current, JObject requested)
    {
        var merged = current is null ? [] : (JObject)current.DeepClone();
        foreach (var property in requested.Properties()) merged[property.Name] = property.Value.DeepClone();
        return merged;
    }

    /// <summary>
    /// Copies Action, UseSoap12 and PassAuthenticationInSoapHeader from the merged operation when
    /// they have the expected token type, and derives WaitForResponse as the inverse of IsOneWay.
    /// </summary>
    private static bool ApplyOperationDerivedValues(JObject target, JObject operation, JObject changes)
    {
        bool changed = false;
        if (operation["Action"]?.Type == JTokenType.String) changed |= SetIfDifferent(target, "Action", operation["Action"]!);
        foreach (var property in new[] { "UseSoap12", "PassAuthenticationInSoapHeader" })
            if (operation[property]?.Type == JTokenType.Boolean) changed |= SetIfDifferent(target, property, operation[property]!);
        // A WaitForResponse given explicitly in the same request wins over the value derived from
        // IsOneWay; without one, IsOneWay true sets WaitForResponse to false.
        if (operation["IsOneWay"]?.Type == JTokenType.Boolean && changes.Property("WaitForResponse", StringComparison.Ordinal) is null)
            changed |= SetIfDifferent(target, "WaitForResponse", new JValue(!operation["IsOneWay"]!.Value<bool>()));
        return changed;
    }

    private static WebServiceSettingBuildResult FinalizeChange(WorkflowDocumentState state, Guid commandId, string commandKind, string? commandPayloadJson, Guid? historyGroupId, Guid settingId, WorkflowSettingEntry entry, JObject document, JObject editorState)
    {
        try
        {
            // Creating the state from the edited copies may throw; the filter below turns JSON,
            // argument and invalid-operation exceptions into a rejection.
            var target = WorkflowDocumentState.Create(document, editorState);
            // Keep editor-only metadata in the same operation as the exact JSON delta. A setting-only update
            // would leave both a partially applied transaction and an irrelevant metadata-only history item.
            var changeSet = WorkflowLegacyMutation.BuildChangeSet(commandId, "Update Web Service setting", historyGroupId, state.Document, state.EditorState, document, editorState);
            // Build saw a difference, so an empty diff here means the copies could not be
            // expressed as operations and the command is rejected.
            if (changeSet.ForwardOperations.Count == 0) return Rejected("command.webService.changeSet.invalid", "The Web Service setting command did not produce an exact change set.", settingId, entry.JsonPointer);
            // The forward operations are replayed against the original state, not the copies, to
            // prove they reproduce the edit on their own.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState, changeSet.ForwardOperations, out var updatedDocument, out var updatedEditorState, out var error))
                return Rejected("command.webService.changeSet.invalid", string.IsNullOrWhiteSpace(error) ? "The Web Service setting command did not produce an exact change set." : error, settingId, entry.JsonPointer);
            var replayed = WorkflowDocumentState.Create(updatedDocument, updatedEditorState);
            // Any difference between the replayed and requested document or editor state rejects
            // the whole command.
            if (!JToken.DeepEquals(replayed.Document, target.Document) || !JToken.DeepEquals(replayed.EditorState, target.EditorState)) return Rejected("command.webService.replay.mismatch", "The Web Service setting command could not reproduce its requested state exactly.", settingId, entry.JsonPointer);
            // The final change set carries the caller's command kind and payload and lists the
            // setting id as the affected activity.
            return new(WebServiceSettingBuildStatus.Ready, new WorkflowChangeSet(commandId, commandKind, commandPayloadJson, "Update Web Service setting", historyGroupId, changeSet.ForwardOperations, changeSet.InverseOperations, [settingId], changeSet.AffectedJsonPointers), replayed, Diagnostic("command.webService.ready", string.Empty, settingId, entry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        { return Rejected("command.webService.change.invalid", exception.Message, settingId, entry.JsonPointer); }
    }

    /// <summary>
    /// Returns false only when the property exists and deep-equals value; otherwise stores a deep
    /// copy, so the target never holds a token that belongs to the changes object.
    /// </summary>
    private static bool SetIfDifferent(JObject target, string propertyName, JToken value)
    {
        if (target[propertyName] is { } current && JToken.DeepEquals(current, value)) return false;
        target[propertyName] = value.DeepClone();
        return true;
    }
    /// <summary>
    /// The shared table is checked first, so Name, MessageType and the name-mode key are allowed
    /// for both receivers and senders.
    /// </summary>
    private static bool TryGetAllowedTypes(string propertyName, bool isReceiver, out JTokenType[] allowedTypes) => SharedPropertyTypes.TryGetValue(propertyName, out allowedTypes!) || (isReceiver ? ReceiverPropertyTypes : SenderPropertyTypes).TryGetValue(propertyName, out allowedTypes!);
    /// <summary>
    /// For example, " Ns.WebServiceSenderSetting , SomeAssembly" yields the trimmed
    /// "Ns.WebServiceSenderSetting" before comparison.
    /// </summary>
    private static bool IsExactSettingType(string typeName, string expectedFullName)
    { var separator = typeName.IndexOf(','); var typeIdentity = separator < 0 ? typeName : typeName[..separator]; return string.Equals(typeIdentity.Trim(), expectedFullName, StringComparison.OrdinalIgnoreCase); }
    private static WebServiceSettingBuildResult Rejected(string code, string message, Guid? settingId = null, string? jsonPointer = null) => new(WebServiceSettingBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));
    /// <summary>
    /// Every diagnostic here has Error severity, including those attached to NoChange and Ready
    /// results.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string? jsonPointer = null) => new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer);
}
