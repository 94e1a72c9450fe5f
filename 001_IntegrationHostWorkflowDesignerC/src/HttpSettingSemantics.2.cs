/*
 * Validates and applies one edit to an HTTP receiver or sender setting in a workflow document, and
 * produces a change set that is recorded as a single history item. Callers first unpack a JSON
 * payload with TryReadPublicPayload or TryReadMessageTypeAndTemplatePayload, then call Build or
 * BuildMessageTypeAndTemplate, and both of those lead into BuildCore. BuildCore resolves the
 * target setting and checks every requested property against per-kind type tables, range rules and
 * OAuth rules. It then applies the edits to deep clones of the document and editor state, so the
 * caller's state stays untouched. FinalizeChange turns the before/after pair into forward and
 * inverse operations, replays them, and returns Ready only when the replay matches the directly
 * edited state exactly.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Builds one exact-history HTTP receiver or sender edit. The public bridge sends only raw setting
/// property assignments; this class owns all trusted state, identity, paths, and history recording.
/// </summary>
internal static class HttpSettingSemantics
{
    /// <summary>
    /// Pseudo-property accepted in a change object next to real setting properties. It is never
    /// written to the setting; it goes into editor state under "nameModes", keyed by the setting
    /// id.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";
    /// <summary>
    /// Compared with the part of the entry's type name before any comma, ignoring case, so an
    /// assembly-qualified name still matches.
    /// </summary>
    private const string ReceiverType = "DravaZo.Functions.Settings.Receivers.HttpReceiverSetting";
    private const string SenderType = "DravaZo.Functions.Settings.Senders.HttpSenderSetting";
    /// <summary>
    /// BuildCore accepts only these MessageType values and rejects any other integer with
    /// command.http.messageType.invalid.
    /// </summary>
    private static readonly HashSet<int> WpfMessageTypes = new() { 1, 3, 4, 5, 11, 13, 14, 16 };
    /// <summary>
    /// Each type table maps an editable property name to the JSON token types it may carry.
    /// TryGetAllowedTypes checks the shared table first, then the receiver or sender table, and a
    /// name found in neither is rejected. Ordinal comparison makes names case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SharedPropertyTypes = new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
    {
        ["Name"] = new[] { JTokenType.String },
        [NameModeChangeProperty] = new[] { JTokenType.String },
        ["MessageType"] = new[] { JTokenType.Integer }
    };
    /// <summary>
    /// Receiver-only properties. A sender edit naming one of these is rejected unless the sender
    /// table also lists it, as it does for Authentication. ValidateRanges also limits Port and
    /// ReponsePriority.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ReceiverPropertyTypes = new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
    {
        ["ServiceName"] = new[] { JTokenType.String },
        ["UseIntegrationHostServiceAddress"] = new[] { JTokenType.Boolean },
        ["Port"] = new[] { JTokenType.Integer },
        ["UseSsl"] = new[] { JTokenType.Boolean },
        ["UseDefaultSSLCertificate"] = new[] { JTokenType.Boolean },
        ["CertificateThumbPrint"] = new[] { JTokenType.String },
        ["Authentication"] = new[] { JTokenType.Boolean },
        ["AuthenticationUserName"] = new[] { JTokenType.String },
        ["AuthenticationPassword"] = new[] { JTokenType.String },
        ["RequireClientCertificate"] = new[] { JTokenType.Boolean },
        ["ClientCertificateThumbPrint"] = new[] { JTokenType.String },
        ["ExtractParameters"] = new[] { JTokenType.Boolean },
        ["QueryStringParameters"] = new[] { JTokenType.Object },
        ["ExtractUrlSections"] = new[] { JTokenType.Boolean },
        ["UrlSections"] = new[] { JTokenType.Array },
        ["AddIncomingMessageToCurrentTab"] = new[] { JTokenType.Boolean },
        ["ReponsePriority"] = new[] { JTokenType.Integer }
    };
    /// <summary>
    /// Sender-only properties. ValidateRanges also range-checks Method, AuthenticationMode,
    /// UseProxy and TimeoutSeconds. OAuthSettings is never copied as a whole; TryMergeOAuth merges
    /// it field by field.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SenderPropertyTypes = new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
    {
        ["Server"] = new[] { JTokenType.String },
        ["Method"] = new[] { JTokenType.Integer },
        ["ContentType"] = new[] { JTokenType.String },
        ["Authentication"] = new[] { JTokenType.Boolean },
        ["AuthenticationMode"] = new[] { JTokenType.Integer },
        ["UserName"] = new[] { JTokenType.String },
        ["Password"] = new[] { JTokenType.String },
        ["OAuthSettings"] = new[] { JTokenType.Object },
        ["UseAuthenticationCertificate"] = new[] { JTokenType.Boolean },
        ["AuthenticationCertificateThumbprint"] = new[] { JTokenType.String },
        ["PreAuthenticate"] = new[] { JTokenType.Boolean },
        ["UseProxy"] = new[] { JTokenType.Integer },
        ["ProxyAddress"] = new[] { JTokenType.String },
        ["ProxyUserName"] = new[] { JTokenType.String },
        ["ProxyPassword"] = new[] { JTokenType.String },
        ["TimeoutSeconds"] = new[] { JTokenType.Integer },
        ["UseDefaultCredentials"] = new[] { JTokenType.Boolean },
        ["Headers"] = new[] { JTokenType.Array },
        ["Encoding"] = new[] { JTokenType.String },
        ["WaitForResponse"] = new[] { JTokenType.Boolean }
    };
    /// <summary>
    /// Fields a caller may set inside OAuthSettings. TryMergeOAuth further limits GrantType to 0,
    /// ResourceParameterType to 0–2 and ClientAuthenticationStyle to 0–1.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> OAuthPropertyTypes = new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
    {
        ["GrantType"] = new[] { JTokenType.Integer },
        ["TokenEndpoint"] = new[] { JTokenType.String },
        ["ClientId"] = new[] { JTokenType.String },
        ["ClientSecret"] = new[] { JTokenType.String },
        ["Scope"] = new[] { JTokenType.String },
        ["ResourceOrAudience"] = new[] { JTokenType.String },
        ["ResourceParameterType"] = new[] { JTokenType.Integer },
        ["ClientAuthenticationStyle"] = new[] { JTokenType.Integer }
    };
    /// <summary>
    /// Written into a receiver's ResponseMessageTemplate when MessageType becomes 1 and the
    /// existing template is missing, null or empty. Nothing in this class substitutes the
    /// ${ReceivedDate} placeholder.
    /// </summary>
    private const string DefaultReceiverAckTemplate = "MSH|^~\\&|DravaZo|Instance2|DravaZo|Instance1|${ReceivedDate}||ACK^T01^MDM_T01|0|P|2.5.1\rMSA|AA|0";

    /// <summary>
    /// Accepts only an object with exactly the two properties settingId and changes. settingId must
    /// be a JSON string holding a GUID other than Guid.Empty, and changes must be a non-empty
    /// object. On success changes is a deep clone, so later edits to it cannot reach the caller's
    /// token. On failure settingId is Guid.Empty and changes is an empty object.
    /// </summary>
    internal static bool TryReadPublicPayload(JToken payloadToken, out Guid settingId, out JObject changes)
    {
        settingId = Guid.Empty;
        changes = new JObject();
        // A count of exactly two plus the name whitelist means both required names are present and
        // nothing else is.
        if (payloadToken is not JObject payload || payload.Properties().Count() != 2 ||
            payload.Properties().Any(property => property.Name is not ("settingId" or "changes")))
        {
            settingId = Guid.Empty;
            return false;
        }

        JToken? idToken = payload["settingId"];
        // A GUID sent as a number fails here, as does Guid.Empty, and as does changes being an
        // array, null or {}.
        if (idToken is null || idToken.Type != JTokenType.String ||
            !Guid.TryParse(payload["settingId"]!.Value<string>(), out settingId) || settingId == Guid.Empty ||
            payload["changes"] is not JObject requested || !requested.Properties().Any())
        {
            settingId = Guid.Empty;
            return false;
        }

        changes = (JObject)requested.DeepClone();
        return true;
    }

    /// <summary>
    /// Same scheme for the four-property payload of the combined message-type-and-template edit.
    /// Each value is type-checked here. Which template slot is allowed is checked later, in
    /// BuildCore.
    /// </summary>
    internal static bool TryReadMessageTypeAndTemplatePayload(JToken payloadToken, out Guid settingId, out int messageType, out string templateProperty, out string template)
    {
        settingId = Guid.Empty;
        messageType = 0;
        templateProperty = string.Empty;
        template = string.Empty;
        if (payloadToken is not JObject payload || payload.Properties().Count() != 4 || payload.Properties().Any(property =>
            {
                string name = property.Name;
                return name is not "settingId" and not "messageType" and not "templateProperty" and not "template";
            }))
        {
            settingId = Guid.Empty;
            return false;
        }

        JToken? idToken = payload["settingId"];
        JToken? messageTypeToken = payload["messageType"];
        JToken? propertyToken = payload["templateProperty"];
        JToken? templateToken = payload["template"];
        if (idToken is null || idToken.Type != JTokenType.String ||
            !Guid.TryParse(idToken.Value<string>(), out settingId) || settingId == Guid.Empty ||
            messageTypeToken is null || messageTypeToken.Type != JTokenType.Integer ||
            propertyToken is null || propertyToken.Type != JTokenType.String ||
            templateToken is null || templateToken.Type != JTokenType.String)
        {
            settingId = Guid.Empty;
            return false;
        }

        // These reads run only after the type checks above. The ?? fallbacks just keep the out
        // strings non-null.
        messageType = payload["messageType"]!.Value<int>();
        templateProperty = payload["templateProperty"]!.Value<string>() ?? string.Empty;
        template = payload["template"]!.Value<string>() ?? string.Empty;
        return true;
    }
    /// <summary>
    /// Plain property edit: no template slot is passed, so BuildCore writes only the properties
    /// named in changes.
    /// </summary>
    internal static HttpSettingBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        Guid? historyGroupId,
        Guid settingId,
        JObject changes) =>
        BuildCore(state, commandId, commandKind, commandPayloadJson, historyGroupId, settingId, changes, null, null);

    /// <summary>
    /// Wraps messageType as the only entry of a change object, so it passes the same type,
    /// whitelist and range checks as any other edit, while the template is written as one extra
    /// property in the same change set. For example, messageType 1 with templateProperty
    /// "ResponseMessageTemplate" sets both in one history item and suppresses the default
    /// acknowledgement template.
    /// </summary>
    internal static HttpSettingBuildResult BuildMessageTypeAndTemplate(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        Guid? historyGroupId,
        Guid settingId,
        int messageType,
        string templateProperty,
        string template)
    {
        JObject changes = new()
        {
            ["MessageType"] = messageType
        };
        return BuildCore(state, commandId, commandKind, commandPayloadJson, historyGroupId, settingId, changes, templateProperty, template);
    }

    /// <summary>
    /// All validation happens before any cloning, so a rejected edit makes no copies and changes
    /// nothing. Returns Rejected with a diagnostic, NoChange when every requested value already
    /// matches, or else the result of FinalizeChange.
    /// </summary>
    private static HttpSettingBuildResult BuildCore(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        Guid? historyGroupId,
        Guid settingId,
        JObject changes,
        string? atomicTemplateProperty,
        string? atomicTemplate)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(changes);
        // These edits must stand alone as history items, so any group id is refused before the
        // target is even resolved.
        if (historyGroupId.HasValue)
        {
            return Rejected("command.http.group.invalid", "An HTTP setting edit is one discrete history item and cannot join a history group.", settingId);
        }
        // On a resolution failure, the projection's own diagnostic is passed through instead of a
        // new one.
        if (!state.Projection.TryResolveLogicalActivity(settingId, requireChild: false, out WorkflowSettingEntry entry, out WorkflowDiagnostic? resolveDiagnostic) || entry is null)
        {
            return new HttpSettingBuildResult(HttpSettingBuildStatus.Rejected, null, null, resolveDiagnostic);
        }
        bool isReceiver = IsExactSettingType(entry.TypeName, ReceiverType);
        bool isSender = IsExactSettingType(entry.TypeName, SenderType);
        if (!isReceiver && !isSender)
        {
            return Rejected("command.http.target.unsupported", $"Setting '{settingId:D}' is not an HTTP receiver or sender.", settingId, entry.JsonPointer);
        }
        // The slot check applies only on the combined path; Build passes null and skips it.
        if (atomicTemplateProperty is not null && !IsAllowedAtomicTemplateProperty(atomicTemplateProperty, isReceiver))
        {
            return Rejected("command.http.messageTypeTemplate.slot.invalid", "The atomic HTTP message-type change may replace only one typed template slot owned by that activity.", settingId, entry.JsonPointer);
        }

        // Every property, the name-mode pseudo-property included, must appear in the shared or
        // kind-specific table with a matching token type. An integer sent as a string, or a
        // sender-only property sent to a receiver, stops the whole edit.
        foreach (JProperty property in changes.Properties())
        {
            if (!TryGetAllowedTypes(property.Name, isReceiver, out JTokenType[] allowedTypes) || !allowedTypes.Contains(property.Value.Type))
            {
                return Rejected("command.http.change.invalid", $"HTTP {(isReceiver ? "receiver" : "sender")} property '{property.Name}' is not editable by this command or has an invalid JSON type.", settingId, entry.JsonPointer + "/" + property.Name);
            }
        }
        string? requestedNameMode = changes[NameModeChangeProperty]?.Value<string>();
        if (requestedNameMode is not null && requestedNameMode is not ("auto" or "custom"))
        {
            return Rejected("command.http.nameMode.invalid", "__workflowDesignerNameMode must be 'auto' or 'custom'.", settingId, entry.JsonPointer);
        }
        // Value<int> is safe here because the loop above has already required MessageType to be a
        // JSON integer.
        JToken? messageTypeToken = changes["MessageType"];
        if (messageTypeToken is not null && !WpfMessageTypes.Contains(messageTypeToken.Value<int>()))
        {
            return Rejected("command.http.messageType.invalid", "MessageType is not selectable for HTTP activities in the WPF designer.", settingId, entry.JsonPointer + "/MessageType");
        }
        if (!ValidateRanges(changes, isReceiver, settingId, entry.JsonPointer, out HttpSettingBuildResult? rangeFailure))
        {
            return rangeFailure!;
        }

        // Read from the live document rather than a clone, so the OAuth merge is validated against
        // current values before anything is copied.
        JObject currentSetting = WorkflowTemplateTextSemantics.GetPatternSetting(state.Document, entry.PatternIndex);
        if (isSender && changes["OAuthSettings"] is JObject requestedOAuth)
        {
            // The merge is repeated further down on the same inputs. This call has already shown
            // that it succeeds.
            if (!TryMergeOAuth(currentSetting["OAuthSettings"] as JObject, requestedOAuth, out _, out string oauthError))
            {
                return Rejected("command.http.oauth.invalid", oauthError, settingId, entry.JsonPointer + "/OAuthSettings");
            }
        }

        // The clones receive the edits, while state.Document and state.EditorState keep the
        // "before" image that FinalizeChange diffs against.
        JObject document = (JObject)state.Document.DeepClone();
        JObject editorState = (JObject)state.EditorState.DeepClone();
        JObject targetSetting = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        bool changed = false;
        foreach (JProperty property in changes.Properties())
        {
            // Both are written by dedicated steps below rather than copied as they are.
            if (property.Name == NameModeChangeProperty || property.Name == "OAuthSettings")
            {
                continue;
            }
            // One real difference anywhere is enough for the edit to go ahead.
            changed |= SetIfDifferent(targetSetting, property.Name, property.Value);
        }
        if (atomicTemplateProperty is not null)
        {
            changed |= SetIfDifferent(targetSetting, atomicTemplateProperty, new JValue(atomicTemplate ?? string.Empty));
        }
        if (requestedNameMode is not null)
        {
            // nameModes is created on first use. Entries are keyed by the setting GUID in "D"
            // format.
            if (editorState["nameModes"] is not JObject nameModes)
            {
                nameModes = new JObject();
                editorState["nameModes"] = nameModes;
            }
            changed |= SetIfDifferent(nameModes, settingId.ToString("D"), requestedNameMode);
        }
        if (isSender && changes["OAuthSettings"] is JObject requested)
        {
            // The merged object replaces the whole OAuthSettings value. Fields that were not
            // requested survive from the current copy, and requested fields overwrite theirs.
            TryMergeOAuth(currentSetting["OAuthSettings"] as JObject, requested, out JObject merged, out _);
            changed |= SetIfDifferent(targetSetting, "OAuthSettings", merged);
        }
        // Keeps the two sender fields consistent, and AuthenticationMode wins when both are sent.
        // AuthenticationMode 2 sets Authentication to false, because only mode 1 maps to true.
        // Authentication true sent alone sets AuthenticationMode to 1, and false sets it to 0.
        if (isSender && changes["AuthenticationMode"] is JToken mode)
        {
            changed |= SetIfDifferent(targetSetting, "Authentication", new JValue(mode.Value<int>() == 1));
        }
        else if (isSender && changes["Authentication"] is JToken enabled)
        {
            changed |= SetIfDifferent(targetSetting, "AuthenticationMode", new JValue(enabled.Value<bool>() ? 1 : 0));
        }
        // Applies only to a receiver switching to MessageType 1. It is skipped when the same
        // combined edit fills ResponseMessageTemplate itself. The blank check reads the clone, so
        // it sees any template written earlier in this method.
        if (isReceiver && changes["MessageType"]?.Value<int>() == 1 && !string.Equals(atomicTemplateProperty, "ResponseMessageTemplate", StringComparison.Ordinal) && ReceiverResponseTemplateIsBlank(targetSetting["ResponseMessageTemplate"]))
        {
            changed |= SetIfDifferent(targetSetting, "ResponseMessageTemplate", new JValue(DefaultReceiverAckTemplate));
        }
        if (isReceiver)
        {
            // Gets the original setting as the "before" value and the edited clone as the "after"
            // value, along with the whole cloned document. The flag it returns counts like any
            // other change.
            changed |= WorkflowReceiverNameSemantics.SynchronizeGeneratedNamesAfterReceiverChange(entry.Setting, targetSetting, document);
        }
        if (!changed)
        {
            // NoChange carries a diagnostic with an empty message and no change set or state.
            return new HttpSettingBuildResult(HttpSettingBuildStatus.NoChange, null, null, Diagnostic("command.http.noChange", string.Empty, settingId, entry.JsonPointer));
        }

        return FinalizeChange(state, commandId, commandKind, commandPayloadJson, historyGroupId, settingId, entry, document, editorState);
    }

    /// <summary>
    /// Receivers and senders each allow two slots, with ResponseMessageTemplate common to both.
    /// Matching is case-sensitive.
    /// </summary>
    private static bool IsAllowedAtomicTemplateProperty(string propertyName, bool isReceiver) =>
        isReceiver
            ? propertyName is "ReceivedMessageTemplate" or "ResponseMessageTemplate"
            : propertyName is "MessageTemplate" or "ResponseMessageTemplate";

    /// <summary>
    /// Checks only properties present in changes, with inclusive bounds, and stops at the first
    /// failure. For example, a receiver Port of 0 or 70000 fails with "Port must be between 1 and
    /// 65535", pointing at the entry's /Port.
    /// </summary>
    private static bool ValidateRanges(JObject changes, bool isReceiver, Guid settingId, string pointer, out HttpSettingBuildResult? failure)
    {
        failure = null;
        (string Property, int Minimum, int Maximum)[] ranges = isReceiver
            ? new[] { ("Port", 1, 65535), ("ReponsePriority", 0, 2) }
            : new[] { ("Method", 0, 3), ("AuthenticationMode", 0, 2), ("UseProxy", 0, 2), ("TimeoutSeconds", 0, 65536) };
        foreach ((string property, int minimum, int maximum) in ranges)
        {
            JToken? value = changes[property];
            if (value is not null)
            {
                int integer = value.Value<int>();
                if (integer < minimum || integer > maximum)
                {
                    failure = Rejected("command.http.range.invalid", $"{property} must be between {minimum} and {maximum}.", settingId, pointer + "/" + property);
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Overlays the requested fields on a clone of the current OAuth settings, or on an empty
    /// object. An unknown field passes only if it already exists with a deep-equal value, so a
    /// caller can send the whole object back unchanged. Non-integer values are treated as 0 here,
    /// but the range rules apply only to the three integer-typed fields.
    /// </summary>
    private static bool TryMergeOAuth(JObject? current, JObject requested, out JObject merged, out string error)
    {
        merged = current is null ? new JObject() : (JObject)current.DeepClone();
        error = string.Empty;
        foreach (JProperty property in requested.Properties())
        {
            if (!OAuthPropertyTypes.TryGetValue(property.Name, out JTokenType[]? allowedTypes))
            {
                JToken? currentValue = current?[property.Name];
                if (currentValue is not null && JToken.DeepEquals(currentValue, property.Value))
                {
                    continue;
                }
                error = $"OAuth property '{property.Name}' is not editable by this command.";
                return false;
            }
            if (!allowedTypes.Contains(property.Value.Type))
            {
                error = $"OAuth property '{property.Name}' has an invalid JSON type.";
                return false;
            }
            int value = property.Value.Type == JTokenType.Integer ? property.Value.Value<int>() : 0;
            if (property.Name == "GrantType" && value != 0 ||
                property.Name == "ResourceParameterType" && (value < 0 || value > 2) ||
                property.Name == "ClientAuthenticationStyle" && (value < 0 || value > 1))
            {
                error = $"OAuth property '{property.Name}' is outside its supported range.";
                return false;
            }
            merged[property.Name] = property.Value.DeepClone();
        }
        // When ResourceParameterType ends up 0 or absent, ResourceOrAudience is cleared whatever
        // was requested. For example, requesting ResourceOrAudience "api" with
        // ResourceParameterType 0 stores "".
        if ((merged["ResourceParameterType"]?.Value<int>() ?? 0) == 0)
        {
            merged["ResourceOrAudience"] = string.Empty;
        }
        return true;
    }

    /// <summary>
    /// Diffs the unchanged state against the edited clones, replays the forward operations on the
    /// original state, and requires a deep-equal match with the directly built state. On success it
    /// rebuilds the change set with the caller's command kind and payload and the setting id as the
    /// affected entity, keeping the operations and pointers.
    /// </summary>
    private static HttpSettingBuildResult FinalizeChange(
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
            // The expected state goes through Create just as the replayed one does, so both sides
            // of the comparison are built the same way.
            WorkflowDocumentState expected = WorkflowDocumentState.Create(document, editorState);
            WorkflowChangeSet changeSet = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                "Update HTTP setting",
                historyGroupId,
                state.Document,
                state.EditorState,
                document,
                editorState);
            // An empty forward list here means the diff could not express an edit that did change
            // values.
            if (changeSet.ForwardOperations.Count == 0)
            {
                return Rejected("command.http.changeSet.invalid", "The HTTP setting command did not produce an exact change set.", settingId, entry.JsonPointer);
            }
            if (!WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState, changeSet.ForwardOperations, out JObject replayedDocument, out JObject replayedEditor, out string? applyError))
            {
                return Rejected("command.http.changeSet.invalid", string.IsNullOrWhiteSpace(applyError) ? "The HTTP setting command did not produce an exact change set." : applyError, settingId, entry.JsonPointer);
            }
            WorkflowDocumentState replayed = WorkflowDocumentState.Create(replayedDocument, replayedEditor);
            if (!JToken.DeepEquals(replayed.Document, expected.Document) || !JToken.DeepEquals(replayed.EditorState, expected.EditorState))
            {
                return Rejected("command.http.replay.mismatch", "The HTTP setting command could not reproduce its requested state exactly.", settingId, entry.JsonPointer);
            }
            WorkflowChangeSet typedChangeSet = new(
                commandId,
                commandKind,
                commandPayloadJson,
                "Update HTTP setting",
                historyGroupId,
                changeSet.ForwardOperations,
                changeSet.InverseOperations,
                new[] { settingId },
                changeSet.AffectedJsonPointers);
            return new HttpSettingBuildResult(HttpSettingBuildStatus.Ready, typedChangeSet, replayed, Diagnostic("command.http.ready", string.Empty, settingId, entry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            return Rejected("command.http.change.invalid", exception.Message, settingId, entry.JsonPointer);
        }
    }
    /// <summary>
    /// Deep equality means structurally identical objects or arrays count as unchanged, and a
    /// missing property always counts as changed. The stored value is a clone, so the target never
    /// shares tokens with the change object.
    /// </summary>
    private static bool SetIfDifferent(JObject target, string propertyName, JToken value)
    {
        JToken? current = target[propertyName];
        if (current is not null && JToken.DeepEquals(current, value))
        {
            return false;
        }
        target[propertyName] = value.DeepClone();
        return true;
    }

    /// <summary>
    /// A missing, null or undefined token counts as blank, as does an empty string. A
    /// whitespace-only string or a non-string value does not.
    /// </summary>
    private static bool ReceiverResponseTemplateIsBlank(JToken? token) =>
        token is null or JValue { Type: JTokenType.Null or JTokenType.Undefined } ||
        token is { Type: JTokenType.String } && string.IsNullOrEmpty(token.Value<string>());

    private static bool TryGetAllowedTypes(string propertyName, bool isReceiver, out JTokenType[] allowedTypes)
    {
        // Shared names are found first, so Name, the name mode and MessageType are valid for both
        // kinds.
        return SharedPropertyTypes.TryGetValue(propertyName, out allowedTypes!) ||
               (isReceiver ? ReceiverPropertyTypes : SenderPropertyTypes).TryGetValue(propertyName, out allowedTypes!);
    }

    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        // Uses the text before the first comma, trimmed. A name with no comma is used whole.
        int comma = typeName.IndexOf(',');
        string fullName = (comma < 0 ? typeName : typeName[..comma]).Trim();
        return string.Equals(fullName, expectedFullName, StringComparison.OrdinalIgnoreCase);
    }

    private static HttpSettingBuildResult Rejected(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(HttpSettingBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic built here has Error severity and source "Core", including the ones
    /// returned with NoChange and Ready results.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Core");
}
