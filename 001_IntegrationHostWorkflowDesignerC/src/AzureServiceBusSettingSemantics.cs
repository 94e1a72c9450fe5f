/*
 * Validates a partial edit to one Azure Service Bus receiver or sender setting in a workflow
 * document and turns it into a replayable change set. TryReadPublicPayload checks the raw
 * payload's shape and returns the setting id and a detached changes object. Build resolves the
 * setting, then checks each changed property's name and JSON type against per-role tables, value
 * ranges and cross-field rules, reading the saved setting for values the edit leaves out. It then
 * applies the edit to deep clones of the document and editor state. Sender application-property
 * row operations take a separate path that rebuilds the whole ApplicationProperties array.
 * FinalizeChange replays the forward operations on the original state and accepts the edit only if
 * the result matches the clone-built state exactly.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class AzureServiceBusSettingSemantics
{
    /// <summary>
    /// Pseudo-property in changes that is never written into the setting; its value goes to the
    /// editor state's nameModes object, keyed by the setting id.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";
    /// <summary>
    /// Sender-only pseudo-property whose object value describes one application-property row
    /// operation; Build requires it to be the only member of changes.
    /// </summary>
    internal const string ApplicationPropertyOperationChangeProperty = "ApplicationPropertyOperation";
    /// <summary>
    /// Compared through IsExactSettingType, so an assembly qualifier and letter case in the saved
    /// type name do not matter.
    /// </summary>
    private const string ReceiverType =
        "DravaZo.Functions.Settings.Receivers.AzureServiceBusReceiverSetting";
    private const string SenderType =
        "DravaZo.Functions.Settings.Senders.AzureServiceBusSenderSetting";
    /// <summary>
    /// Assembly-qualified row type written into every new application-property row; it is also the
    /// only $type value that ValidateApplicationPropertyValue accepts, compared ordinally.
    /// </summary>
    private const string ApplicationPropertyType =
        "DravaZo.Functions.Settings.Senders.DatabaseSettingParameter, DravaZoWorkflow";

    /// <summary>
    /// Operation is "add", "update" or "delete". Index is null for add, and Changes is empty for
    /// delete.
    /// </summary>
    private sealed record ApplicationPropertyMutation(
        string Operation,
        int? Index,
        JObject Changes);

    /// <summary>
    /// The only MessageType integers Build accepts; any other integer is rejected with
    /// messageType.invalid.
    /// </summary>
    private static readonly HashSet<int> WpfMessageTypes = new()
    {
        1,
        4,
        5,
        11,
        13,
        14,
        16,
    };

    /// <summary>
    /// JSON token types allowed for properties editable on both roles. Lookups are ordinal, so
    /// "name" is rejected while "Name" is accepted.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SharedPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Name"] = [JTokenType.String],
            [NameModeChangeProperty] = [JTokenType.String],
            ["ConnectionString"] = [JTokenType.String],
            ["TargetType"] = [JTokenType.Integer],
            ["EntityName"] = [JTokenType.String],
            ["Encoding"] = [JTokenType.String],
            ["MessageType"] = [JTokenType.Integer],
        };

    /// <summary>
    /// Receiver-only editable properties; a sender edit that names one of these is rejected by
    /// TryGetAllowedTypes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ReceiverPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["SubscriptionName"] = [JTokenType.String],
            ["ReceiveMode"] = [JTokenType.Integer],
            ["PrefetchCount"] = [JTokenType.Integer],
            ["DeadLetterOnError"] = [JTokenType.Boolean],
            ["SessionMode"] = [JTokenType.Integer],
            ["SessionId"] = [JTokenType.String],
            ["ReceiveDeadLetterMessages"] = [JTokenType.Boolean],
            ["MaxLockRenewalSeconds"] = [JTokenType.Integer],
        };

    /// <summary>
    /// Sender-only editable properties. SessionId also appears in the receiver table, so it is
    /// accepted on both roles.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SenderPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["ContentType"] = [JTokenType.String],
            ["Subject"] = [JTokenType.String],
            ["MessageId"] = [JTokenType.String],
            ["CorrelationId"] = [JTokenType.String],
            ["SessionId"] = [JTokenType.String],
            ["ReplyTo"] = [JTokenType.String],
            ["ReplyToSessionId"] = [JTokenType.String],
            ["To"] = [JTokenType.String],
            [ApplicationPropertyOperationChangeProperty] = [JTokenType.Object],
        };

    /// <summary>
    /// Row members an application-property operation may set. Members that also allow Null can be
    /// removed by sending null, while $type, Name and Value accept only strings and so cannot be
    /// removed this way.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ApplicationPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["$type"] = [JTokenType.String],
            ["Name"] = [JTokenType.String],
            ["Value"] = [JTokenType.String],
            ["FromType"] = [JTokenType.Integer, JTokenType.Null],
            ["FromDirection"] = [JTokenType.Integer, JTokenType.Null],
            ["FromNamespaces"] = [JTokenType.Object, JTokenType.Null],
            ["FromSetting"] = [JTokenType.String, JTokenType.Null],
            ["AllowBinding"] = [JTokenType.Boolean, JTokenType.Null],
            ["IsValid"] = [JTokenType.Boolean, JTokenType.Null],
            ["Start"] = [JTokenType.Integer, JTokenType.Null],
            ["End"] = [JTokenType.Integer, JTokenType.Null],
            ["Encoding"] = [JTokenType.Integer, JTokenType.Null],
            ["Format"] = [JTokenType.String, JTokenType.Null],
            ["IsActivityBinding"] = [JTokenType.Boolean, JTokenType.Null],
            ["TextFormat"] = [JTokenType.Integer, JTokenType.Null],
            ["Truncation"] = [JTokenType.Integer, JTokenType.Null],
            ["TruncationLength"] = [JTokenType.Integer, JTokenType.Null],
            ["PaddingLength"] = [JTokenType.Integer, JTokenType.Null],
            ["Replace"] = [JTokenType.String, JTokenType.Null],
            ["ReplaceWith"] = [JTokenType.String, JTokenType.Null],
            ["Remove"] = [JTokenType.String, JTokenType.Null],
            ["Lookup"] = [JTokenType.String, JTokenType.Null],
        };

    /// <summary>
    /// Accepts only an object with exactly the two members settingId and changes, where settingId
    /// is a non-empty GUID string and changes is a non-empty object. For example
    /// {"settingId":"&lt;guid&gt;","changes":{"Name":"x"}} passes, but an extra member, a numeric
    /// id or {} as changes fails.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken? payloadToken,
        out Guid settingId,
        out JObject changes)
    {
        // Both outs are set first so they are defined on every return path.
        settingId = Guid.Empty;
        changes = [];
        if (payloadToken is not JObject payload ||
            payload.Count != 2 ||
            payload.Properties().Any(static property =>
                property.Name is not ("settingId" or "changes")) ||
            payload["settingId"]?.Type != JTokenType.String ||
            !Guid.TryParse(payload["settingId"]!.Value<string>(), out settingId) ||
            settingId == Guid.Empty ||
            payload["changes"] is not JObject changeObject ||
            !changeObject.Properties().Any())
        {
            // Guid.TryParse may already have filled settingId before a later check, such as
            // changes not being an object, failed; this reset keeps a false result paired with
            // Guid.Empty.
            settingId = Guid.Empty;
            return false;
        }

        // The clone detaches the returned object from the payload token, so changing one does not
        // affect the other.
        changes = (JObject)changeObject.DeepClone();
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order: history group, target resolution, setting type, property names
    /// and types, value ranges, then receiver cross-field rules and the sender row operation. Only
    /// after all checks pass are the clones modified.
    /// </summary>
    internal static AzureServiceBusSettingBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        Guid? historyGroupId,
        Guid settingId,
        JObject changes)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(changes);
        // A non-null group is refused outright, so every later step, including FinalizeChange,
        // runs with historyGroupId null.
        if (historyGroupId is not null)
            return Rejected(
                "command.azureServiceBus.group.invalid",
                "An Azure Service Bus setting edit is one discrete history item and cannot join a history group.",
                settingId);

        // A root or child activity resolves. The resolver's own diagnostic is returned unchanged.
        if (!state.Projection.TryResolveLogicalActivity(
                settingId, requireChild: false, out var entry, out var diagnostic) ||
            entry is null)
            return new AzureServiceBusSettingBuildResult(
                AzureServiceBusSettingBuildStatus.Rejected, null, null, diagnostic);

        // The two type names differ, so at most one flag is true; when both are false the target
        // is rejected.
        var isReceiver = IsExactSettingType(entry.TypeName, ReceiverType);
        var isSender = IsExactSettingType(entry.TypeName, SenderType);
        if (!isReceiver && !isSender)
            return Rejected(
                "command.azureServiceBus.target.unsupported",
                $"Setting '{settingId:D}' is not an Azure Service Bus receiver or sender.",
                settingId,
                entry.JsonPointer);

        // Every member is checked before any value is checked; the first unknown name or wrong
        // token type rejects the whole edit, and the diagnostic points at that member.
        foreach (var property in changes.Properties())
        {
            if (!TryGetAllowedTypes(property.Name, isReceiver, out var allowedTypes) ||
                !allowedTypes.Contains(property.Value.Type))
                return Rejected(
                    "command.azureServiceBus.change.invalid",
                    $"Azure Service Bus {(isReceiver ? "receiver" : "sender")} property " +
                    $"'{property.Name}' is not editable by this command or has an invalid JSON type.",
                    settingId,
                    entry.JsonPointer + "/" + property.Name);
        }

        // The type table already forces a string here, so Value<string> cannot fail.
        var nameMode = changes[NameModeChangeProperty]?.Value<string>();
        if (nameMode is not null && nameMode is not ("auto" or "custom"))
            return Rejected(
                "command.azureServiceBus.nameMode.invalid",
                "__workflowDesignerNameMode must be 'auto' or 'custom'.",
                settingId,
                entry.JsonPointer);

        // TryReadInt also rejects integers that do not fit in an int, so an oversized number fails
        // here instead of overflowing.
        var targetTypeToken = changes["TargetType"];
        if (targetTypeToken is not null &&
            (!TryReadInt(targetTypeToken, out var targetType) || targetType is < 0 or > 1))
            return Rejected(
                "command.azureServiceBus.targetType.invalid",
                "TargetType must be one of the two WPF Azure Service Bus target choices.",
                settingId,
                entry.JsonPointer + "/TargetType");

        if (changes["MessageType"] is { } messageTypeToken &&
            (!TryReadInt(messageTypeToken, out var messageType) || !WpfMessageTypes.Contains(messageType)))
            return Rejected(
                "command.azureServiceBus.messageType.invalid",
                "MessageType is not selectable for Azure Service Bus activities in the WPF designer.",
                settingId,
                entry.JsonPointer + "/MessageType");

        // Saved setting from the unmodified document. The cross-field rules below read it for any
        // value the edit does not supply.
        var saved = WorkflowTemplateTextSemantics.GetPatternSetting(state.Document, entry.PatternIndex);
        if (isReceiver)
        {
            // Each receiver range check applies only when the member is present in changes; saved
            // values are not checked here.
            if (changes["ReceiveMode"] is { } receiveModeToken &&
                (!TryReadInt(receiveModeToken, out var receiveMode) || receiveMode is < 0 or > 1))
                return Rejected(
                    "command.azureServiceBus.receiveMode.invalid",
                    "ReceiveMode must be Peek Lock or Receive and Delete.",
                    settingId,
                    entry.JsonPointer + "/ReceiveMode");
            if (changes["PrefetchCount"] is { } prefetchToken &&
                (!TryReadInt(prefetchToken, out var prefetch) || prefetch is < 0 or > 10000))
                return Rejected(
                    "command.azureServiceBus.prefetchCount.invalid",
                    "PrefetchCount must be between 0 and 10000.",
                    settingId,
                    entry.JsonPointer + "/PrefetchCount");
            if (changes["SessionMode"] is { } sessionModeToken &&
                (!TryReadInt(sessionModeToken, out var sessionMode) || sessionMode is < 0 or > 2))
                return Rejected(
                    "command.azureServiceBus.sessionMode.invalid",
                    "SessionMode must be None, Specified or Next.",
                    settingId,
                    entry.JsonPointer + "/SessionMode");
            if (changes["MaxLockRenewalSeconds"] is { } renewalToken &&
                (!TryReadInt(renewalToken, out var renewal) || renewal is < 0 or > 3600))
                return Rejected(
                    "command.azureServiceBus.lockRenewal.invalid",
                    "MaxLockRenewalSeconds must be between 0 and 3600.",
                    settingId,
                    entry.JsonPointer + "/MaxLockRenewalSeconds");

            // The requested mode wins; otherwise the saved value is read, as a number or a name.
            // For example, with no SessionMode in changes and a saved "Next", this yields 2, so
            // enabling ReceiveDeadLetterMessages is then rejected.
            var finalSessionMode = changes["SessionMode"] is { } requestedSessionToken
                && TryReadInt(requestedSessionToken, out var requestedSessionMode)
                    ? requestedSessionMode
                    : ReadSavedSessionMode(saved["SessionMode"]);
            // The edit's value overrides the saved one; when both are missing this is false.
            var requestedDeadLetterMessages = changes["ReceiveDeadLetterMessages"]?.Value<bool>()
                ?? saved["ReceiveDeadLetterMessages"]?.Value<bool>() ?? false;
            if (requestedDeadLetterMessages && finalSessionMode != 0)
                return Rejected(
                    "command.azureServiceBus.sessionDeadLetter.invalid",
                    "Dead-letter messages use a non-session receiver. Select Session Mode None.",
                    settingId,
                    entry.JsonPointer + "/SessionMode");
            // Only a DeadLetterOnError sent in this edit causes rejection; a saved true is
            // switched off further down instead.
            if (requestedDeadLetterMessages &&
                (changes["DeadLetterOnError"]?.Value<bool>() ?? false))
                return Rejected(
                    "command.azureServiceBus.deadLetter.invalid",
                    "A dead-letter message cannot be dead-lettered again; failed dead-letter inputs are abandoned.",
                    settingId,
                    entry.JsonPointer + "/DeadLetterOnError");
            // Falls back from the edit to the saved value and then to 0 (Peek Lock), matching the
            // range check above.
            var finalReceiveMode = changes["ReceiveMode"] is { } requestedReceiveToken
                && TryReadInt(requestedReceiveToken, out var requestedReceiveMode)
                    ? requestedReceiveMode
                    : saved["ReceiveMode"] is { } savedReceiveToken
                        && TryReadInt(savedReceiveToken, out var savedReceiveMode) ? savedReceiveMode : 0;
            // Same split as above: an explicit DeadLetterOnError true together with mode 1 is
            // rejected, while a saved true is cleared automatically.
            if (finalReceiveMode == 1 && (changes["DeadLetterOnError"]?.Value<bool>() ?? false))
                return Rejected(
                    "command.azureServiceBus.deadLetter.invalid",
                    "DeadLetterOnError can be enabled only in Peek Lock receive mode.",
                    settingId,
                    entry.JsonPointer + "/DeadLetterOnError");
        }

        // Both stay null for receivers and for sender edits with no row operation; FinalizeChange
        // uses this to choose how the change set is built.
        ApplicationPropertyMutation? applicationPropertyMutation = null;
        JArray? resolvedApplicationProperties = null;
        if (isSender &&
            changes[ApplicationPropertyOperationChangeProperty] is JObject applicationPropertyOperation)
        {
            // A count of one means the operation object is the whole edit; even an added name-mode
            // member makes it fail.
            if (changes.Properties().Count() != 1)
                return Rejected(
                    "command.azureServiceBus.applicationProperty.group.invalid",
                    "An application-property row operation cannot be combined with unrelated setting changes.",
                    settingId,
                    entry.JsonPointer + "/ApplicationProperties");
            // The operation is parsed first and then applied to the saved rows; whichever step
            // fails supplies its error text as the diagnostic message.
            if (!TryReadApplicationPropertyMutation(applicationPropertyOperation, out applicationPropertyMutation, out var propertyError) ||
                !TryBuildApplicationProperties(
                    saved["ApplicationProperties"],
                    applicationPropertyMutation!,
                    out resolvedApplicationProperties,
                    out propertyError))
                return Rejected(
                    "command.azureServiceBus.applicationProperty.invalid",
                    propertyError,
                    settingId,
                    entry.JsonPointer + "/ApplicationProperties");
        }

        // All edits go to clones, so state is untouched whether the command is rejected or
        // accepted.
        var updatedDocument = (JObject)state.Document.DeepClone();
        var updatedEditorState = (JObject)state.EditorState.DeepClone();
        var updatedSetting = WorkflowTemplateTextSemantics.GetPatternSetting(updatedDocument, entry.PatternIndex);
        // Stays false if every value already matches, which leads to a NoChange result instead of
        // an empty change set.
        var changed = false;
        foreach (var property in changes.Properties())
        {
            // Pseudo-properties are handled separately below and must not appear as members of the
            // setting.
            if (property.Name is NameModeChangeProperty
                              or ApplicationPropertyOperationChangeProperty)
                continue;
            // SetIfDifferent writes a clone, so the setting never shares tokens with the changes
            // object.
            changed |= SetIfDifferent(updatedSetting, property.Name, property.Value);
        }

        // nameModes is created on demand; if the stored value is not an object, the as cast yields
        // null and it is replaced with an empty object.
        if (changes[NameModeChangeProperty] is { } requestedMode)
        {
            var nameModes = updatedEditorState["nameModes"] as JObject;
            if (nameModes is null)
            {
                nameModes = [];
                updatedEditorState["nameModes"] = nameModes;
            }
            changed |= SetIfDifferent(nameModes, settingId.ToString("D"), requestedMode);
        }

        if (isReceiver)
        {
            // Switching ReceiveMode to 1 or turning on ReceiveDeadLetterMessages forces a saved
            // DeadLetterOnError true to false. For example, a saved true plus the edit
            // {"ReceiveMode":1} writes false, which keeps the rules checked above true for the
            // result too.
            if (((changes["ReceiveMode"] is { } requestedReceiveToken
                  && TryReadInt(requestedReceiveToken, out var requestedReceiveMode)
                  && requestedReceiveMode == 1) ||
                 (changes["ReceiveDeadLetterMessages"]?.Value<bool>() ?? false)) &&
                updatedSetting["DeadLetterOnError"] is { Type: JTokenType.Boolean } deadLetterOnError &&
                deadLetterOnError.Value<bool>())
                changed |= SetIfDifferent(updatedSetting, "DeadLetterOnError", new JValue(false));
        }

        // Both values are set together only on the sender row-operation path, and the whole
        // rebuilt array replaces the saved one.
        if (applicationPropertyMutation is not null && resolvedApplicationProperties is not null)
            changed |= SetIfDifferent(
                updatedSetting,
                "ApplicationProperties",
                resolvedApplicationProperties);

        // Compares the resolved entry's setting with the updated one and may change the document;
        // its result is folded into changed.
        if (isReceiver)
            changed |= WorkflowReceiverNameSemantics.SynchronizeGeneratedNamesAfterReceiverChange(
                entry.Setting, updatedSetting, updatedDocument);

        // An edit that changes nothing is reported as NoChange rather than Rejected, with a
        // diagnostic whose message is empty.
        if (!changed)
            return new AzureServiceBusSettingBuildResult(
                AzureServiceBusSettingBuildStatus.NoChange,
                null,
                null,
                Diagnostic(
                    "command.azureServiceBus.noChange",
                    string.Empty,
                    settingId,
                    entry.JsonPointer));

        // The final flag selects the single-pointer change set built for row operations instead of
        // the general diff.
        return FinalizeChange(
            state,
            commandId,
            commandKind,
            commandPayloadJson,
            historyGroupId,
            settingId,
            entry,
            updatedDocument,
            updatedEditorState,
            applicationPropertyMutation is not null);
    }

    /// <summary>
    /// Checks the operation object's shape for each operation and returns a mutation with cloned
    /// changes, or an error message for the caller's diagnostic.
    /// </summary>
    private static bool TryReadApplicationPropertyMutation(
        JObject operation,
        out ApplicationPropertyMutation? mutation,
        out string error)
    {
        mutation = null;
        error = string.Empty;
        if (operation["operation"]?.Type != JTokenType.String)
        {
            error = "ApplicationPropertyOperation requires a string operation.";
            return false;
        }

        // The Type check above ensures a string; the fallback only satisfies nullability.
        var operationName = operation["operation"]!.Value<string>() ?? string.Empty;
        if (operation.Properties().Any(static property => property.Name is not ("operation" or "index" or "changes")))
        {
            error = "ApplicationPropertyOperation contains an unsupported property.";
            return false;
        }

        switch (operationName)
        {
            case "add":
            {
                // An add may not carry an index, and its changes member is optional but must be an
                // object; when absent, the row keeps only its defaults.
                if (operation.Property("index", StringComparison.Ordinal) is not null ||
                    operation["changes"] is not null and not JObject)
                {
                    error = "The add operation accepts only an optional object changes member.";
                    return false;
                }
                var initial = operation["changes"] is JObject initialChanges
                    ? (JObject)initialChanges.DeepClone()
                    : [];
                // Passing isUpdate false lets an add set $type, which must still equal
                // ApplicationPropertyType.
                if (!ValidateApplicationPropertyChanges(initial, isUpdate: false, out error))
                    return false;
                mutation = new ApplicationPropertyMutation(operationName, null, initial);
                return true;
            }
            case "update":
            {
                // Exactly three members means operation, index and changes are all present, for
                // example {"operation":"update","index":0,"changes":{"Value":"x"}}.
                if (operation.Properties().Count() != 3 ||
                    operation["index"] is not { } indexToken ||
                    !TryReadInt(indexToken, out var index) || index < 0 ||
                    operation["changes"] is not JObject changesToken ||
                    !changesToken.Properties().Any())
                {
                    error = "The update operation requires a non-negative index and non-empty object changes member.";
                    return false;
                }
                if (!ValidateApplicationPropertyChanges(changesToken, isUpdate: true, out error))
                    return false;
                mutation = new ApplicationPropertyMutation(
                    operationName,
                    index,
                    (JObject)changesToken.DeepClone());
                return true;
            }
            case "delete":
            {
                // Exactly two members, operation and index, with changes explicitly forbidden.
                if (operation.Properties().Count() != 2 ||
                    operation["index"] is not { } indexToken ||
                    !TryReadInt(indexToken, out var index) || index < 0 ||
                    operation.Property("changes", StringComparison.Ordinal) is not null)
                {
                    error = "The delete operation requires only a non-negative index.";
                    return false;
                }
                // Whether the index lies within the saved rows is checked later in
                // TryBuildApplicationProperties, where those rows are available.
                mutation = new ApplicationPropertyMutation(operationName, index, []);
                return true;
            }
            default:
                error = "ApplicationPropertyOperation operation must be add, update, or delete.";
                return false;
        }
    }

    /// <summary>
    /// Checks names and token types first, then value ranges, stopping at the first failure. $type
    /// is refused on update so an existing row's type cannot be changed.
    /// </summary>
    private static bool ValidateApplicationPropertyChanges(JObject changes, bool isUpdate, out string error)
    {
        error = string.Empty;
        foreach (var property in changes.Properties())
        {
            if ((isUpdate && property.Name == "$type") ||
                !ApplicationPropertyTypes.TryGetValue(property.Name, out var allowedTypes) ||
                !allowedTypes.Contains(property.Value.Type))
            {
                error = $"Application-property row member '{property.Name}' is not editable or has an invalid JSON type.";
                return false;
            }
            if (!ValidateApplicationPropertyValue(property, out error))
                return false;
        }
        return true;
    }

    private static bool ValidateApplicationPropertyValue(JProperty property, out string error)
    {
        error = string.Empty;
        // Null means the member is removed, so no range applies.
        if (property.Value.Type == JTokenType.Null) return true;
        // For non-integer tokens intValue is false and number is 0, so integer-only rules fail
        // while string rules ignore number.
        var intValue = TryReadInt(property.Value, out var number);
        // The FromNamespaces cast is valid because its allowed types are Object or Null, and Null
        // has already returned. Members without a rule here, such as Name or Value, accept any
        // value of the right type.
        var valid = property.Name switch
        {
            "$type" => string.Equals(property.Value.Value<string>(), ApplicationPropertyType, StringComparison.Ordinal),
            "FromType" => intValue && number is >= 8 and <= 12,
            "FromDirection" => intValue && number is >= 0 and <= 2,
            "FromSetting" => Guid.TryParse(property.Value.Value<string>(), out _),
            "FromNamespaces" => ((JObject)property.Value).Properties().All(static item => item.Value.Type == JTokenType.String),
            "Encoding" => intValue && number is >= 0 and <= 12,
            "TextFormat" => intValue && number is >= 0 and <= 4,
            "Truncation" => intValue && number is >= 0 and <= 3,
            "Start" or "PaddingLength" or "End" or "TruncationLength" => intValue && number >= 0,
            _ => true
        };
        if (!valid) error = $"Application-property row member '{property.Name}' is outside its supported value range.";
        return valid;
    }

    /// <summary>
    /// An add appends a new row to a copy of the saved array, or to a new array when none is saved.
    /// Update and delete need a saved array and an index that addresses an object row.
    /// </summary>
    private static bool TryBuildApplicationProperties(
        JToken? currentToken,
        ApplicationPropertyMutation mutation,
        out JArray result,
        out string error)
    {
        result = [];
        error = string.Empty;
        if (mutation.Operation == "add")
        {
            // A missing or null saved value counts as an empty list; any other non-array value is
            // refused.
            if (currentToken is not null && currentToken.Type != JTokenType.Null && currentToken is not JArray)
            {
                error = "The saved ApplicationProperties value is not an array.";
                return false;
            }
            result = currentToken is JArray sourceAdd ? (JArray)sourceAdd.DeepClone() : [];
            var added = CreateApplicationPropertyRow();
            ApplyApplicationPropertyChanges(added, mutation.Changes);
            result.Add(added);
            return true;
        }

        // Negative indexes were already excluded, so only the upper bound is checked: with two
        // saved rows, index 2 is rejected.
        if (currentToken is not JArray sourceRows ||
            mutation.Index is not { } index ||
            index >= sourceRows.Count ||
            sourceRows[index] is not JObject)
        {
            error = "The application-property row index does not address an existing object row.";
            return false;
        }
        // Working on a clone leaves the saved array in state.Document unchanged for the inverse
        // operation.
        result = (JArray)sourceRows.DeepClone();
        if (mutation.Operation == "delete")
        {
            result.RemoveAt(index);
            return true;
        }
        // The cast holds because the check above verified that the row at this index is an object.
        ApplyApplicationPropertyChanges((JObject)result[index], mutation.Changes);
        return true;
    }

    /// <summary>
    /// Members not named in changes are kept. A null value removes the member; any other value
    /// replaces it with a clone.
    /// </summary>
    private static void ApplyApplicationPropertyChanges(JObject row, JObject changes)
    {
        foreach (var property in changes.Properties())
        {
            if (property.Value.Type == JTokenType.Null)
                row.Remove(property.Name);
            else
                row[property.Name] = property.Value.DeepClone();
        }
    }

    /// <summary>
    /// Default row that an add's changes are applied on top of. For example,
    /// {"Name":"a","FromType":null} yields a row whose Name is "a" and that has no FromType member.
    /// </summary>
    private static JObject CreateApplicationPropertyRow() =>
        new()
        {
            ["$type"] = ApplicationPropertyType,
            ["Name"] = string.Empty,
            ["Value"] = string.Empty,
            ["FromType"] = 8,
            ["FromDirection"] = 2,
            ["FromSetting"] = Guid.Empty.ToString(),
            ["FromNamespaces"] = new JObject(),
            ["IsValid"] = true
        };

    /// <summary>
    /// Builds the change set by one of two routes, replays its forward operations on the original
    /// state, and returns Ready only when the replay matches the clone-built state; listed
    /// exception types become Rejected.
    /// </summary>
    private static AzureServiceBusSettingBuildResult FinalizeChange(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        Guid? historyGroupId,
        Guid settingId,
        WorkflowSettingEntry entry,
        JObject document,
        JObject editorState,
        bool isApplicationPropertyOperation)
    {
        try
        {
            // Built through the same Create call as the replay result below, so both sides of the
            // comparison are produced the same way.
            var expected = WorkflowDocumentState.Create(document, editorState);
            var changeSet = isApplicationPropertyOperation
                ? BuildApplicationPropertyChangeSet(
                    state, commandId, historyGroupId, settingId, entry, document)
                : WorkflowLegacyMutation.BuildChangeSet(
                    commandId,
                    "Update Azure Service Bus setting",
                    historyGroupId,
                    state.Document,
                    state.EditorState,
                    document,
                    editorState);
            // Build reaches this point only when something changed, so an empty operation list
            // means the change set missed the edit.
            if (changeSet.ForwardOperations.Count == 0)
                return Rejected(
                    "command.azureServiceBus.changeSet.invalid",
                    "The Azure Service Bus setting command did not produce an exact change set.",
                    settingId,
                    entry.JsonPointer);
            // The replay starts from the original state, not the clones, so it tests what
            // undo/redo history will actually apply.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    changeSet.ForwardOperations,
                    out var replayDocument,
                    out var replayEditorState,
                    out var replayError))
                return Rejected(
                    "command.azureServiceBus.changeSet.invalid",
                    string.IsNullOrWhiteSpace(replayError)
                        ? "The Azure Service Bus setting command did not produce an exact change set."
                        : replayError,
                    settingId,
                    entry.JsonPointer);
            var replayState = WorkflowDocumentState.Create(replayDocument, replayEditorState);
            // Both the document and the editor state must match; a difference in either rejects
            // the command.
            if (!JToken.DeepEquals(replayState.Document, expected.Document) ||
                !JToken.DeepEquals(replayState.EditorState, expected.EditorState))
                return Rejected(
                    "command.azureServiceBus.replay.mismatch",
                    "The Azure Service Bus setting command could not reproduce its requested state exactly.",
                    settingId,
                    entry.JsonPointer);
            // Rewraps the operations with the command's own id, kind and payload, replacing the
            // internal kind and empty payload set for row operations; the affected ids are only
            // this setting.
            var finalChangeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                commandPayloadJson,
                "Update Azure Service Bus setting",
                historyGroupId,
                changeSet.ForwardOperations,
                changeSet.InverseOperations,
                [settingId],
                changeSet.AffectedJsonPointers);
            return new AzureServiceBusSettingBuildResult(
                AzureServiceBusSettingBuildStatus.Ready,
                finalChangeSet,
                replayState,
                Diagnostic(
                    "command.azureServiceBus.ready",
                    string.Empty,
                    settingId,
                    entry.JsonPointer));
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or
            InvalidOperationException or OverflowException)
        {
            // Only these four exception types become a Rejected result carrying the exception's
            // message; any other exception propagates to the caller.
            return Rejected(
                "command.azureServiceBus.change.invalid",
                exception.Message,
                settingId,
                entry.JsonPointer);
        }
    }

    /// <summary>
    /// Describes a row operation as one operation on the whole ApplicationProperties array, with
    /// values in compact JSON. If the saved setting lacked the property, forward is Add and inverse
    /// is Remove; otherwise both are Replace with the old and new arrays swapped.
    /// </summary>
    private static WorkflowChangeSet BuildApplicationPropertyChangeSet(
        WorkflowDocumentState state,
        Guid commandId,
        Guid? historyGroupId,
        Guid settingId,
        WorkflowSettingEntry entry,
        JObject document)
    {
        var beforeSetting = WorkflowTemplateTextSemantics.GetPatternSetting(state.Document, entry.PatternIndex);
        var afterSetting = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        var savedProperty = beforeSetting.Property("ApplicationProperties", StringComparison.Ordinal);
        // The mutation path always leaves a value here, since either it wrote the array or the
        // array already matched an existing one.
        var savedValue = afterSetting["ApplicationProperties"]!;
        var operationPointer = entry.JsonPointer + "/ApplicationProperties";
        var forward = savedProperty is null
            ? new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Add,
                operationPointer,
                savedValue.ToString(Formatting.None),
                null,
                null)
            : new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Replace,
                operationPointer,
                savedValue.ToString(Formatting.None),
                savedProperty.Value.ToString(Formatting.None),
                null);
        var inverse = savedProperty is null
            ? new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Remove,
                operationPointer,
                null,
                savedValue.ToString(Formatting.None),
                null)
            : new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Replace,
                operationPointer,
                savedProperty.Value.ToString(Formatting.None),
                savedValue.ToString(Formatting.None),
                null);
        return new WorkflowChangeSet(
            commandId,
            "workflow.internal.legacyTransaction.v1",
            "{}",
            "Update Azure Service Bus setting",
            historyGroupId,
            [forward],
            [inverse],
            [settingId],
            [operationPointer]);
    }

    /// <summary>
    /// Writes a clone only when the member is missing or differs by deep comparison, and returns
    /// whether it wrote. For example, setting PrefetchCount 10 over a saved 10 returns false.
    /// </summary>
    private static bool SetIfDifferent(JObject target, string propertyName, JToken value)
    {
        if (target[propertyName] is { } existing && JToken.DeepEquals(existing, value))
            return false;
        target[propertyName] = value.DeepClone();
        return true;
    }

    /// <summary>
    /// Accepts an integer or a name; names are trimmed and lowercased, so " Next " gives 2, and a
    /// missing or unknown value gives 0 (None).
    /// </summary>
    private static int ReadSavedSessionMode(JToken? token)
    {
        if (token is not null && TryReadInt(token, out var numeric))
            return numeric;
        return (token?.ToString().Trim().ToLowerInvariant()) switch
        {
            "specified" => 1,
            "next" => 2,
            _ => 0,
        };
    }

    /// <summary>
    /// Only Integer tokens qualify, so 1.0 (Float) or "1" (String) fail. The compact text is parsed
    /// as a long and then range-checked, so 3000000000 returns false instead of wrapping.
    /// </summary>
    private static bool TryReadInt(JToken token, out int value)
    {
        value = 0;
        if (token.Type != JTokenType.Integer ||
            !long.TryParse(token.ToString(Formatting.None), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var wide) ||
            wide is < int.MinValue or > int.MaxValue)
            return false;
        value = (int)wide;
        return true;
    }

    /// <summary>
    /// The shared table is checked first, then only the table for the setting's role, so a
    /// sender-only member on a receiver is rejected.
    /// </summary>
    private static bool TryGetAllowedTypes(
        string propertyName,
        bool isReceiver,
        out JTokenType[] allowedTypes)
    {
        if (SharedPropertyTypes.TryGetValue(propertyName, out allowedTypes!))
            return true;
        return (isReceiver ? ReceiverPropertyTypes : SenderPropertyTypes)
            .TryGetValue(propertyName, out allowedTypes!);
    }

    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        // Drops any assembly qualifier after the first comma and compares case-insensitively. For
        // example "...AzureServiceBusReceiverSetting, DravaZoWorkflow" matches ReceiverType.
        var comma = typeName.IndexOf(',');
        return string.Equals(
            (comma < 0 ? typeName : typeName[..comma]).Trim(),
            expectedFullName,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A rejection never carries a change set or a state.
    /// </summary>
    private static AzureServiceBusSettingBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) =>
        new(
            AzureServiceBusSettingBuildStatus.Rejected,
            null,
            null,
            Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic has Error severity and source "Core", including the ready and noChange
    /// results.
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
            null,
            "Core");
}
