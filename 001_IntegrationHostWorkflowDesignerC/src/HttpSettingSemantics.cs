/*
 * Validates JSON edit requests for the HTTP receiver and sender settings of a workflow document,
 * and turns an accepted request into a change set that can be undone. The payload readers check
 * the exact shape of a request. Build and BuildMessageTypeAndTemplate then pass the parsed values
 * to BuildCore, which resolves the target setting and checks every requested property against
 * per-kind type tables, allowed values and ranges. BuildCore then applies the edits to deep copies
 * of the document and editor state. FinalizeChange diffs the copies against the originals, replays
 * the forward operations onto the originals, and accepts the result only when the replay
 * reproduces the copies exactly. Every outcome is an HttpSettingBuildResult with status Rejected,
 * NoChange or Ready and one diagnostic.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Validates and applies edits to HTTP receiver and sender settings.
/// </summary>
internal static class HttpSettingSemantics
{
    /// <summary>
    /// Pseudo-property accepted inside a changes object. BuildCore stores its value in the editor
    /// state's nameModes map under the setting id, not on the setting itself, and only the values
    /// auto and custom pass.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";

    /// <summary>
    /// Full type names that IsExactSettingType compares, ignoring case, with the part of an entry's
    /// type name before any comma. A setting that matches neither is rejected.
    /// </summary>
    private const string ReceiverType = "DravaZo.Functions.Settings.Receivers.HttpReceiverSetting";
    private const string SenderType = "DravaZo.Functions.Settings.Senders.HttpSenderSetting";
    /// <summary>
    /// MessageType values a change may carry. Any other integer is rejected with
    /// command.http.messageType.invalid before anything is applied.
    /// </summary>
    private static readonly HashSet<int> WpfMessageTypes =
        [1, 3, 4, 5, 11, 13, 14, 16];
    /// <summary>
    /// Each table maps an editable property name to the JSON token types it may take. Names are
    /// matched ordinally, so a name that differs only in case counts as unknown. Shared names are
    /// checked first for both kinds, then the receiver or sender table, and a name found in none of
    /// them rejects the whole request.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SharedPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Name"] = [JTokenType.String],
            [NameModeChangeProperty] = [JTokenType.String],
            ["MessageType"] = [JTokenType.Integer],
        };
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ReceiverPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["ServiceName"] = [JTokenType.String],
            ["UseIntegrationHostServiceAddress"] = [JTokenType.Boolean],
            ["Port"] = [JTokenType.Integer],
            ["UseSsl"] = [JTokenType.Boolean],
            ["UseDefaultSSLCertificate"] = [JTokenType.Boolean],
            ["CertificateThumbPrint"] = [JTokenType.String],
            ["Authentication"] = [JTokenType.Boolean],
            ["AuthenticationUserName"] = [JTokenType.String],
            ["AuthenticationPassword"] = [JTokenType.String],
            ["RequireClientCertificate"] = [JTokenType.Boolean],
            ["ClientCertificateThumbPrint"] = [JTokenType.String],
            ["ExtractParameters"] = [JTokenType.Boolean],
            ["QueryStringParameters"] = [JTokenType.Object],
            ["ExtractUrlSections"] = [JTokenType.Boolean],
            ["UrlSections"] = [JTokenType.Array],
            ["AddIncomingMessageToCurrentTab"] = [JTokenType.Boolean],
            ["ReponsePriority"] = [JTokenType.Integer],
        };
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SenderPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Server"] = [JTokenType.String],
            ["Method"] = [JTokenType.Integer],
            ["ContentType"] = [JTokenType.String],
            ["Authentication"] = [JTokenType.Boolean],
            ["AuthenticationMode"] = [JTokenType.Integer],
            ["UserName"] = [JTokenType.String],
            ["Password"] = [JTokenType.String],
            ["OAuthSettings"] = [JTokenType.Object],
            ["UseAuthenticationCertificate"] = [JTokenType.Boolean],
            ["AuthenticationCertificateThumbprint"] = [JTokenType.String],
            ["PreAuthenticate"] = [JTokenType.Boolean],
            ["UseProxy"] = [JTokenType.Integer],
            ["ProxyAddress"] = [JTokenType.String],
            ["ProxyUserName"] = [JTokenType.String],
            ["ProxyPassword"] = [JTokenType.String],
            ["TimeoutSeconds"] = [JTokenType.Integer],
            ["UseDefaultCredentials"] = [JTokenType.Boolean],
            ["Headers"] = [JTokenType.Array],
            ["Encoding"] = [JTokenType.String],
            ["WaitForResponse"] = [JTokenType.Boolean],
        };
    /// <summary>
    /// Consulted only by TryMergeOAuth, for the members of a requested OAuthSettings object; the
    /// sender table admits that object as a whole.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> OAuthPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["GrantType"] = [JTokenType.Integer],
            ["TokenEndpoint"] = [JTokenType.String],
            ["ClientId"] = [JTokenType.String],
            ["ClientSecret"] = [JTokenType.String],
            ["Scope"] = [JTokenType.String],
            ["ResourceOrAudience"] = [JTokenType.String],
            ["ResourceParameterType"] = [JTokenType.Integer],
            ["ClientAuthenticationStyle"] = [JTokenType.Integer],
        };
    /// <summary>
    /// Written into a receiver's ResponseMessageTemplate when a change sets MessageType to 1 and
    /// that slot is blank. It is a plain, non-interpolated string, so the ${ReceivedDate}
    /// placeholder stays as literal text.
    /// </summary>
    private const string DefaultReceiverAckTemplate =
        "MSH|^~\\&|DravaZo|Instance2|DravaZo|Instance1|${ReceivedDate}" +
        "||ACK^T01^MDM_T01|0|P|2.5.1\rMSA|AA|0";

    /// <summary>
    /// Accepts only an object with exactly the two properties settingId and changes. settingId must
    /// be a string that parses to a non-empty GUID, and changes must be an object with at least one
    /// property. Extra, missing or mistyped properties all yield false.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken payloadToken,
        out Guid settingId,
        out JObject changes)
    {
        settingId = Guid.Empty;
        changes = [];
        if (payloadToken is not JObject payload ||
            payload.Properties().Count() != 2 ||
            payload.Properties().Any(property =>
                property.Name is not ("settingId" or "changes")) ||
            payload["settingId"]?.Type != JTokenType.String ||
            !Guid.TryParse(
                payload["settingId"]!.Value<string>(),
                out settingId) ||
            settingId == Guid.Empty ||
            payload["changes"] is not JObject mergeChanges ||
            !mergeChanges.Properties().Any())
        {
            // Guid.TryParse may already have written a value, so settingId is reset to give a
            // uniform failure output; changes stays the empty object assigned above.
            settingId = Guid.Empty;
            return false;
        }
        // Returns a deep copy, so later edits to the changes object cannot touch the caller's
        // payload tree.
        changes = (JObject)mergeChanges.DeepClone();
        return true;
    }

    /// <summary>
    /// Requires exactly the four properties settingId, messageType, templateProperty and template:
    /// a non-empty GUID string, an integer and two strings. Whether the template slot is allowed is
    /// decided later by BuildCore, once the setting kind is known.
    /// </summary>
    internal static bool TryReadMessageTypeAndTemplatePayload(
        JToken payloadToken,
        out Guid settingId,
        out int messageType,
        out string templateProperty,
        out string template)
    {
        settingId = Guid.Empty;
        messageType = 0;
        templateProperty = string.Empty;
        template = string.Empty;
        if (payloadToken is not JObject payload ||
            payload.Properties().Count() != 4 ||
            payload.Properties().Any(property =>
                property.Name is not (
                    "settingId" or "messageType" or "templateProperty" or "template")) ||
            payload["settingId"]?.Type != JTokenType.String ||
            !Guid.TryParse(
                payload["settingId"]!.Value<string>(), out settingId) ||
            settingId == Guid.Empty ||
            payload["messageType"]?.Type != JTokenType.Integer ||
            payload["templateProperty"]?.Type != JTokenType.String ||
            payload["template"]?.Type != JTokenType.String)
        {
            settingId = Guid.Empty;
            return false;
        }
        messageType = payload["messageType"]!.Value<int>();
        templateProperty = payload["templateProperty"]!.Value<string>() ?? string.Empty;
        template = payload["template"]!.Value<string>() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Routes a general edit into BuildCore with no template slot, so only the properties in
    /// changes are written.
    /// </summary>
    internal static HttpSettingBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        Guid? historyGroupId,
        Guid settingId,
        JObject changes) =>
        BuildCore(
            state,
            commandId,
            commandKind,
            commandPayloadJson,
            historyGroupId,
            settingId,
            changes,
            atomicTemplateProperty: null,
            atomicTemplate: null);

    /// <summary>
    /// Wraps the message type in a one-property changes object, so it passes the same type,
    /// value-set and follow-up rules as a general edit. The template text is written to the named
    /// slot within the same change set.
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
        string template) =>
        BuildCore(
            state,
            commandId,
            commandKind,
            commandPayloadJson,
            historyGroupId,
            settingId,
            changes: new JObject { ["MessageType"] = messageType },
            atomicTemplateProperty: templateProperty,
            atomicTemplate: template);

    /// <summary>
    /// Runs every check before making any copy, so a rejected request leaves the state untouched;
    /// only after validation are the document and editor state cloned and edited. The target must
    /// be resolved first, because the kind it reveals selects which property table, slot names and
    /// ranges apply.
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
        // Any history group id causes a rejection, so each HTTP edit forms its own undo step.
        if (historyGroupId.HasValue)
        {
            return Rejected(
                "command.http.group.invalid",
                "An HTTP setting edit is one discrete history item and cannot join a history group.",
                settingId);
        }

        // When resolution fails, the resolver's own diagnostic is returned rather than one built
        // here.
        if (!state.Projection.TryResolveLogicalActivity(
                settingId,
                lookupPhysicalReference: false,
                out var entry,
                out var resolveDiagnostic) ||
            entry is null)
        {
            return new HttpSettingBuildResult(
                HttpSettingBuildStatus.Rejected,
                change: null,
                resultState: null,
                resolveDiagnostic);
        }

        var isReceiver = IsExactSettingType(entry.TypeName, ReceiverType);
        var isSender = IsExactSettingType(entry.TypeName, SenderType);
        if (!isReceiver && !isSender)
        {
            return Rejected(
                "command.http.target.unsupported",
                $"Setting '{settingId:D}' is not an HTTP receiver or sender.",
                settingId,
                entry.JsonPointer);
        }

        // Receivers accept the slots ReceivedMessageTemplate and ResponseMessageTemplate; senders
        // accept MessageTemplate and ResponseMessageTemplate. Any other slot name is refused.
        if (atomicTemplateProperty is not null &&
            !IsAllowedAtomicTemplateProperty(atomicTemplateProperty, isReceiver))
        {
            return Rejected(
                "command.http.messageTypeTemplate.slot.invalid",
                "The atomic HTTP message-type change may replace only one typed template slot owned by that activity.",
                settingId,
                entry.JsonPointer);
        }

        // Every requested name must appear in the shared or the kind-specific table with a
        // matching token type. For example, a receiver change with Port set to the string "80"
        // fails, because Port allows only Integer. The failing property's name is appended to the
        // diagnostic's JSON pointer.
        foreach (var requested in changes.Properties())
        {
            if (!TryGetAllowedTypes(
                    requested.Name,
                    isReceiver,
                    out var allowedTypes) ||
                !allowedTypes.Contains(requested.Value.Type))
            {
                return Rejected(
                    "command.http.change.invalid",
                    $"HTTP {(isReceiver ? "receiver" : "sender")} property '{requested.Name}' is not editable by this command or has an invalid JSON type.",
                    settingId,
                    entry.JsonPointer + "/" + requested.Name);
            }
        }
        // The type check above guarantees a string here, and any value other than auto or custom
        // is refused.
        var nameMode = changes[NameModeChangeProperty]?.Value<string>();
        if (nameMode is not null && nameMode is not "auto" and not "custom")
        {
            return Rejected(
                "command.http.nameMode.invalid",
                $"{NameModeChangeProperty} must be 'auto' or 'custom'.",
                settingId,
                entry.JsonPointer);
        }
        // The loop above has already confirmed that MessageType is an Integer token before it is
        // read as an int here.
        var serializedMessageType = changes["MessageType"];
        if (serializedMessageType is not null &&
            !WpfMessageTypes.Contains(serializedMessageType.Value<int>()))
        {
            return Rejected(
                "command.http.messageType.invalid",
                "MessageType is not selectable for HTTP activities in the WPF designer.",
                settingId,
                entry.JsonPointer + "/MessageType");
        }
        if (!ValidateRanges(
                changes,
                isReceiver,
                settingId,
                entry.JsonPointer,
                out var rangeFailure))
        {
            return rangeFailure!;
        }

        // Read from the unmodified document, so the OAuth merge is validated against the stored
        // value before any clone exists.
        var currentSetting = WorkflowTemplateTextSemantics.GetPatternSetting(
            state.Document,
            entry.PatternIndex);
        // For senders only, a requested OAuthSettings object is merged into the stored one and
        // validated. A failed merge rejects the whole request with the merge's message.
        JObject? mergedOAuth = null;
        if (isSender &&
            changes["OAuthSettings"] is JObject requestedOAuth &&
            !TryMergeOAuth(
                currentSetting["OAuthSettings"] as JObject,
                requestedOAuth,
                out mergedOAuth,
                out var oauthError))
        {
            return Rejected(
                "command.http.oauth.invalid",
                oauthError,
                settingId,
                entry.JsonPointer + "/OAuthSettings");
        }

        // From here on, edits go to deep copies. state.Document and state.EditorState must stay
        // unchanged, because FinalizeChange uses them as the base for the diff and the replay.
        var document = (JObject)state.Document.DeepClone();
        var editor = (JObject)state.EditorState.DeepClone();
        var setting = WorkflowTemplateTextSemantics.GetPatternSetting(
            document,
            entry.PatternIndex);
        // Records whether any write actually changed a value; it decides between returning
        // NoChange and building a change set.
        var settingChanged = false;
        foreach (var requested in changes.Properties())
        {
            // These two entries are not plain setting properties: the name mode goes to the editor
            // state, and OAuthSettings is written as a merged object further down.
            if (requested.Name is NameModeChangeProperty or "OAuthSettings")
            {
                continue;
            }
            settingChanged |= SetIfDifferent(setting, requested.Name, requested.Value);
        }
        // The slot name was checked above, and a null template text is written as an empty string.
        if (atomicTemplateProperty is not null)
        {
            settingChanged |= SetIfDifferent(
                setting,
                atomicTemplateProperty,
                new JValue(atomicTemplate ?? string.Empty));
        }
        if (changes[NameModeChangeProperty] is { } requestedNameMode)
        {
            // Creates the nameModes map when the editor state has none or holds a non-object
            // there. The map is then reattached, so the write below lands in the cloned editor
            // state.
            var nameModes = editor["nameModes"] as JObject ?? [];
            editor["nameModes"] = nameModes;
            settingChanged |= SetIfDifferent(
                nameModes,
                settingId.ToString("D"),
                requestedNameMode);
        }
        // Repeats the merge that already succeeded on the same inputs, so it succeeds again and
        // yields the merged object to write. The stored OAuthSettings is always replaced by the
        // merge result, not by the raw request.
        if (isSender && changes["OAuthSettings"] is JObject fullOAuthRequest)
        {
            TryMergeOAuth(
                currentSetting["OAuthSettings"] as JObject,
                fullOAuthRequest,
                out var fullOAuthMerged,
                out _);
            settingChanged |= SetIfDifferent(setting, "OAuthSettings", fullOAuthMerged!);
        }
        // Keeps the two authentication fields consistent. A requested AuthenticationMode sets
        // Authentication to whether the mode is 1, so mode 2 gives false. A requested
        // Authentication sets AuthenticationMode to 1 or 0 only when no mode is requested. Because
        // this runs after the main loop, when both are requested the mode wins and overwrites the
        // requested Authentication.
        if (isSender && changes["AuthenticationMode"] is { } senderAuthMode)
        {
            settingChanged |= SetIfDifferent(
                setting,
                "Authentication",
                new JValue(senderAuthMode.Value<int>() == 1));
        }
        else if (
            isSender &&
            changes["Authentication"] is { } senderAuthentication)
        {
            settingChanged |= SetIfDifferent(
                setting,
                "AuthenticationMode",
                new JValue(senderAuthentication.Value<bool>() ? 1L : 0L));
        }
        // A receiver change that sets MessageType to 1 fills a blank response template with the
        // default, unless the template write already targets that slot. Blank means missing, null,
        // undefined or an empty string; whitespace counts as content.
        if (isReceiver)
        {
            var enablesAuthentication = changes["MessageType"]?.Value<int>() == 1;
            if (enablesAuthentication &&
                !string.Equals(
                    atomicTemplateProperty,
                    "ResponseMessageTemplate",
                    StringComparison.Ordinal) &&
                ReceiverResponseTemplateIsBlank(setting["ResponseMessageTemplate"]))
            {
                settingChanged |= SetIfDifferent(
                    setting,
                    "ResponseMessageTemplate",
                    new JValue(DefaultReceiverAckTemplate));
            }
        }
        // Passes the setting as it was before the edit (entry.Setting) and after it. Any change
        // reported by the name synchronization also counts toward settingChanged.
        if (isReceiver)
        {
            settingChanged |= WorkflowReceiverNameSemantics
                .SynchronizeGeneratedNamesAfterReceiverChange(
                    entry.Setting,
                    setting,
                    document);
        }
        // No value differed from the stored ones, so neither a change set nor a result state is
        // produced.
        if (!settingChanged)
        {
            return new HttpSettingBuildResult(
                HttpSettingBuildStatus.NoChange,
                change: null,
                resultState: null,
                Diagnostic(
                    "command.http.noChange",
                    string.Empty,
                    settingId,
                    entry.JsonPointer));
        }

        return FinalizeChange(
            state,
            commandId,
            commandKind,
            commandPayloadJson,
            historyGroupId,
            settingId,
            entry,
            document,
            editor);
    }

    private static bool IsAllowedAtomicTemplateProperty(
        string propertyName,
        bool isReceiver) =>
        isReceiver
            ? propertyName is "ReceivedMessageTemplate" or "ResponseMessageTemplate"
            : propertyName is "MessageTemplate" or "ResponseMessageTemplate";

    /// <summary>
    /// Checks inclusive bounds, using the receiver or sender list, only for range-limited
    /// properties present in changes; absent properties are skipped. For example, Port 0 or 65536
    /// fails, while TimeoutSeconds 65536 passes and 65537 fails. The first violation sets failure
    /// and returns false.
    /// </summary>
    private static bool ValidateRanges(
        JObject changes,
        bool isReceiver,
        Guid settingId,
        string pointer,
        out HttpSettingBuildResult? failure)
    {
        failure = null;
        (string Name, int Minimum, int Maximum)[] ranges =
        isReceiver
            ?
            [
                ("Port", 1, 65535),
                ("ReponsePriority", 0, 2),
            ]
            :
            [
                ("Method", 0, 3),
                ("AuthenticationMode", 0, 2),
                ("UseProxy", 0, 2),
                ("TimeoutSeconds", 0, 65536),
            ];
        foreach (var range in ranges)
        {
            if (changes[range.Name] is not { } value)
            {
                continue;
            }
            // The type check in BuildCore has already confirmed an Integer token, so it is read
            // directly as an int.
            var number = value.Value<int>();
            if (number < range.Minimum || number > range.Maximum)
            {
                failure = Rejected(
                    "command.http.range.invalid",
                    $"{range.Name} must be between {range.Minimum} and {range.Maximum}.",
                    settingId,
                    pointer + "/" + range.Name);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds the merged object from a copy of the stored OAuth settings, or from an empty object
    /// when none are stored, then overlays each requested member after checking it.
    /// </summary>
    private static bool TryMergeOAuth(
        JObject? current,
        JObject requested,
        out JObject merged,
        out string error)
    {
        merged = current is null ? [] : (JObject)current.DeepClone();
        error = string.Empty;
        foreach (var property in requested.Properties())
        {
            // A member outside the OAuth table is tolerated only when the stored object already
            // holds an equal value, so a client can send back the full object it read. The copy
            // already contains that value, so nothing is written.
            if (!OAuthPropertyTypes.TryGetValue(
                    property.Name,
                    out var allowedTypes))
            {
                var currentToken = current?[property.Name];
                if (currentToken is not null &&
                    JToken.DeepEquals(currentToken, property.Value))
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
            // Non-integer members get 0 here; this does not matter, because the range rules below
            // apply only to integer-typed names.
            var integer = property.Value.Type == JTokenType.Integer
                ? property.Value.Value<int>()
                : 0;
            // GrantType must be exactly 0, ResourceParameterType 0 to 2 and
            // ClientAuthenticationStyle 0 or 1, all inclusive.
            if ((property.Name == "GrantType" && integer != 0) ||
                (property.Name == "ResourceParameterType" && integer is < 0 or > 2) ||
                (property.Name == "ClientAuthenticationStyle" && integer is < 0 or > 1))
            {
                error = $"OAuth property '{property.Name}' is outside its supported range.";
                return false;
            }
            merged[property.Name] = property.Value.DeepClone();
        }

        // When the merged ResourceParameterType is 0 or absent, ResourceOrAudience is cleared. For
        // example, a request with ResourceParameterType 0 and ResourceOrAudience set to some text
        // still ends with an empty ResourceOrAudience.
        if ((merged["ResourceParameterType"]?.Value<int>() ?? 0) == 0)
        {
            merged["ResourceOrAudience"] = string.Empty;
        }
        return true;
    }

    /// <summary>
    /// Proves the edit can be reproduced before accepting it. It diffs the original and edited
    /// trees into forward and inverse operations, replays the forward operations onto the
    /// originals, and requires the replay to match the edited trees exactly.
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
            var afterState = WorkflowDocumentState.Create(document, editorState);
            var operations = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                "Update HTTP setting",
                historyGroupId,
                state.Document,
                state.EditorState,
                document,
                editorState);
            // An empty forward list would record an item that changes nothing, even though
            // BuildCore found a difference, so it is treated as a failed change set.
            if (operations.ForwardOperations.Count == 0)
            {
                return Rejected(
                    "command.http.changeSet.invalid",
                    "The HTTP setting command did not produce an exact change set.",
                    settingId,
                    entry.JsonPointer);
            }
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    operations.ForwardOperations,
                    out var replayedDocument,
                    out var replayedEditor,
                    out var replayFailure))
            {
                // Uses the applier's failure message when it provides one, and a generic message
                // otherwise.
                return Rejected(
                    "command.http.changeSet.invalid",
                    string.IsNullOrWhiteSpace(replayFailure)
                        ? "The HTTP setting command did not produce an exact change set."
                        : replayFailure,
                    settingId,
                    entry.JsonPointer);
            }
            var replayedState = WorkflowDocumentState.Create(
                replayedDocument!,
                replayedEditor!);
            // Both the document and the editor state must match, and a difference in either
            // rejects the change.
            if (!JToken.DeepEquals(replayedState.Document, afterState.Document) ||
                !JToken.DeepEquals(replayedState.EditorState, afterState.EditorState))
            {
                return Rejected(
                    "command.http.replay.mismatch",
                    "The HTTP setting command could not reproduce its requested state exactly.",
                    settingId,
                    entry.JsonPointer);
            }
            // The change set keeps both operation lists so it can be undone. It names this setting
            // as the only affected logical activity and carries the caller's command payload
            // unchanged.
            var change = new WorkflowChangeSet(
                commandId,
                commandKind,
                commandPayloadJson,
                "Update HTTP setting",
                historyGroupId,
                operations.ForwardOperations,
                operations.InverseOperations,
                [settingId],
                operations.AffectedJsonPointers);
            // The returned state is the replayed one, which is the state that applying the
            // recorded operations actually yields.
            return new HttpSettingBuildResult(
                HttpSettingBuildStatus.Ready,
                change,
                replayedState,
                Diagnostic(
                    "command.http.ready",
                    string.Empty,
                    settingId,
                    entry.JsonPointer));
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException)
        {
            // Only JSON, argument and invalid-operation exceptions become a rejection carrying the
            // exception's message; other exception types propagate to the caller.
            return Rejected(
                "command.http.change.invalid",
                exception.Message,
                settingId,
                entry.JsonPointer);
        }
    }

    /// <summary>
    /// Returns false without writing when the target already holds a deep-equal value. Otherwise it
    /// stores a deep copy, so the document never shares tokens with the request object, and returns
    /// true. A missing property always counts as different.
    /// </summary>
    private static bool SetIfDifferent(
        JObject target,
        string propertyName,
        JToken value)
    {
        if (target[propertyName] is { } current &&
            JToken.DeepEquals(current, value))
        {
            return false;
        }
        target[propertyName] = value.DeepClone();
        return true;
    }

    private static bool ReceiverResponseTemplateIsBlank(JToken? token) =>
        token is null or JValue { Type: JTokenType.Null or JTokenType.Undefined } ||
        (token.Type == JTokenType.String &&
         string.IsNullOrEmpty(token.Value<string>()));

    /// <summary>
    /// Shared names are checked before the kind tables, so Name, the name-mode property and
    /// MessageType resolve the same way for both kinds. Authentication appears in both kind tables
    /// with the same type.
    /// </summary>
    private static bool TryGetAllowedTypes(
        string propertyName,
        bool isReceiver,
        out JTokenType[] allowedTypes)
    {
        if (SharedPropertyTypes.TryGetValue(propertyName, out allowedTypes!))
        {
            return true;
        }

        return (isReceiver
                ? ReceiverPropertyTypes
                : SenderPropertyTypes)
            .TryGetValue(propertyName, out allowedTypes!);
    }

    /// <summary>
    /// Drops any assembly qualification after the first comma and trims the rest, so a name such as
    /// Namespace.Type, SomeAssembly compares as Namespace.Type. The comparison ignores case.
    /// </summary>
    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        var comma = typeName.IndexOf(',');
        var fullName = (comma < 0 ? typeName : typeName[..comma]).Trim();
        return string.Equals(fullName, expectedFullName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a rejection with no change and no result state.
    /// </summary>
    private static HttpSettingBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) =>
        new(
            HttpSettingBuildStatus.Rejected,
            change: null,
            resultState: null,
            Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic built here has Error severity and source Core, including those attached to
    /// NoChange and Ready results.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) =>
        new(
            code,
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId,
            jsonPointer,
            source: "Core");
}
