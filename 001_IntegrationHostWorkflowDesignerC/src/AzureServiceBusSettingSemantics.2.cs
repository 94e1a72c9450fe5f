/*
 * Validates one edit to an Azure Service Bus receiver or sender setting in a workflow document,
 * applies it, and turns it into an undoable change set. TryReadPublicPayload first splits a raw
 * payload into a setting id and a changes object. Build then resolves the setting, checks every
 * change against per-role type tables and value ranges, applies the changes to deep clones of the
 * document and editor state, and hands the clones to FinalizeChange. Sender application-property
 * rows are edited through a separate add, update or delete operation, which rebuilds the whole
 * ApplicationProperties array and is recorded as one add or replace. Before it returns Ready,
 * FinalizeChange replays the forward operations on the original state and rejects any result that
 * does not match the requested state exactly.
 */
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Exact, WPF-parity Azure Service Bus edit for a single receiver or sender setting.
/// </summary>
internal static class AzureServiceBusSettingSemantics
{
    /// <summary>
    /// Pseudo-property that may appear in a changes object. Its "auto" or "custom" value is stored
    /// under editorState.nameModes, keyed by the setting id, and is never written into the setting
    /// itself.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";
    /// <summary>
    /// Sender-only pseudo-property whose object value describes one add, update or delete of an
    /// ApplicationProperties row. Build requires it to be the only member of changes.
    /// </summary>
    internal const string ApplicationPropertyOperationChangeProperty = "ApplicationPropertyOperation";

    /// <summary>
    /// Compared with the resolved entry's type name by IsExactSettingType, which ignores letter
    /// case and any assembly part after the first comma.
    /// </summary>
    private const string ReceiverType = "DravaZo.Functions.Settings.Receivers.AzureServiceBusReceiverSetting";
    private const string SenderType = "DravaZo.Functions.Settings.Senders.AzureServiceBusSenderSetting";
    /// <summary>
    /// Written as "$type" on every row that an add operation creates. It is also the only "$type"
    /// value that ValidateApplicationPropertyValue accepts in add changes.
    /// </summary>
    private const string ApplicationPropertyType =
        "DravaZo.Functions.Settings.Senders.DatabaseSettingParameter, DravaZoWorkflow";

    /// <summary>
    /// The MessageType values that Build accepts. Any other integer, or any non-integer, is
    /// rejected with messageType.invalid.
    /// </summary>
    private static readonly HashSet<int> WpfMessageTypes = [1, 4, 5, 11, 13, 14, 16];

    /// <summary>
    /// Editable properties common to both roles, each mapped to the JSON token types its new value
    /// may have. TryGetAllowedTypes checks this table before the role-specific one, and a name
    /// found in neither table is rejected.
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
    /// Receiver-only editable properties. A sender edit that names any of these is rejected,
    /// because TryGetAllowedTypes consults only SenderPropertyTypes for senders.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ReceiverPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["SubscriptionName"] = [JTokenType.String],
            ["ReceiveMode"] = [JTokenType.Integer],
            ["PrefetchCount"] = [JTokenType.Integer],
            ["DeadLetterOnError"] = [JTokenType.Boolean],
        };

    /// <summary>
    /// Sender-only editable properties. The row-operation pseudo-property listed here must be a
    /// JSON object.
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
    /// Members that a row operation may set. Members that also allow Null can be cleared, because a
    /// null change removes the member from the row. "$type", "Name" and "Value" must be strings, so
    /// they can never be removed this way.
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
    /// Accepts only an object with exactly two members, "settingId" and "changes". settingId must
    /// be a string that parses to a non-empty GUID, and changes must be a non-empty object. For
    /// example, {"settingId":"&lt;guid&gt;","changes":{"Name":"x"}} succeeds. An extra member, an
    /// empty changes object or a numeric id returns false, with settingId reset to Guid.Empty.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken? payloadToken,
        out Guid settingId,
        out JObject changes)
    {
        settingId = Guid.Empty;
        changes = new JObject();
        if (payloadToken is not JObject payload
            || payload.Properties().Count() != 2
            || payload.Properties().Any(property =>
                property.Name is not ("settingId" or "changes"))
            || payload["settingId"] is not { Type: JTokenType.String } idToken
            || !Guid.TryParse(payload["settingId"]!.Value<string>(), out settingId)
            || settingId == Guid.Empty
            || payload["changes"] is not JObject original
            || !original.Properties().Any())
        {
            // Guid.TryParse may already have written a value before a later check fails, so the id
            // is reset to keep the failure output uniform.
            settingId = Guid.Empty;
            return false;
        }

        // The clone lets the returned object be used without being tied to the caller's payload
        // tree.
        changes = (JObject)original.DeepClone();
        return true;
    }

    /// <summary>
    /// Runs every validation before touching any state, then applies the changes to deep clones. It
    /// returns Rejected at the first failed check, NoChange when no write and no name
    /// synchronization reports a difference, and otherwise the outcome of FinalizeChange. The type
    /// loop runs first so that the later range checks can rely on each change having its declared
    /// JSON type.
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
        // Any history group id is refused, so each accepted edit stands alone as one history item.
        if (historyGroupId.HasValue)
        {
            return Rejected(
                "command.azureServiceBus.group.invalid",
                "An Azure Service Bus setting edit is one discrete history item and cannot join a history group.",
                settingId);
        }

        // Template patterns are excluded from resolution. On failure, the resolver's own
        // diagnostic is passed through as it is rather than built by Rejected.
        if (!state.Projection.TryResolveLogicalActivity(settingId, allowTemplatePattern: false, out var entry, out var diagnostic)
            || entry is null)
        {
            return new(AzureServiceBusSettingBuildStatus.Rejected, null, null, diagnostic);
        }

        // The entry's type name decides the role. At most one flag can be true, because the two
        // expected names differ.
        var isReceiver = IsExactSettingType(entry.TypeName, ReceiverType);
        var isSender = IsExactSettingType(entry.TypeName, SenderType);
        if (!isReceiver && !isSender)
        {
            return Rejected(
                "command.azureServiceBus.target.unsupported",
                $"Setting '{settingId:D}' is not an Azure Service Bus receiver or sender.",
                settingId,
                entry.JsonPointer);
        }

        // Each change name must appear in the shared table or the role table, and its token type
        // must be one listed there. For example, the receiver change {"PrefetchCount":"10"} fails
        // because a string is not Integer.
        foreach (var change in changes.Properties())
        {
            if (!TryGetAllowedTypes(change.Name, isReceiver, out var allowedTypes)
                || !allowedTypes.Contains(change.Value.Type))
            {
                return Rejected(
                    "command.azureServiceBus.change.invalid",
                    $"Azure Service Bus {(isReceiver ? "receiver" : "sender")} property '{change.Name}' is not editable by this command or has an invalid JSON type.",
                    settingId,
                    entry.JsonPointer + "/" + change.Name);
            }
        }

        // Reading this as a string is safe, because the type loop above lets only a String value
        // through for this name.
        var nameMode = changes[NameModeChangeProperty]?.Value<string>();
        if (nameMode is not null and not ("auto" or "custom"))
        {
            return Rejected(
                "command.azureServiceBus.nameMode.invalid",
                "__workflowDesignerNameMode must be 'auto' or 'custom'.",
                settingId,
                entry.JsonPointer);
        }

        // TargetType must be 0 or 1, so 2 or -1 is rejected. The type was already checked, so
        // TryReadInt fails here only for integers beyond the int range.
        if (changes["TargetType"] is { } requestedTargetType
            && (!TryReadInt(requestedTargetType, out var targetType) || targetType is < 0 or > 1))
        {
            return Rejected(
                "command.azureServiceBus.targetType.invalid",
                "TargetType must be one of the two WPF Azure Service Bus target choices.",
                settingId,
                entry.JsonPointer + "/TargetType");
        }

        // Membership in WpfMessageTypes is the only test. For example, 2 is rejected because it is
        // not in the set, even though 1 and 4 are accepted.
        if (changes["MessageType"] is { } requestedMessageType
            && (!TryReadInt(requestedMessageType, out var messageType) || !WpfMessageTypes.Contains(messageType)))
        {
            return Rejected(
                "command.azureServiceBus.messageType.invalid",
                "MessageType is not selectable for Azure Service Bus activities in the WPF designer.",
                settingId,
                entry.JsonPointer + "/MessageType");
        }

        // A read-only view of the saved setting in the uncloned document. It supplies values that
        // the edit itself does not provide.
        var currentSetting = WorkflowTemplateTextSemantics.GetPatternSetting(state.Document, entry.PatternIndex);
        if (isReceiver)
        {
            // ReceiveMode is limited to 0 or 1.
            if (changes["ReceiveMode"] is { } requestedReceiveMode
                && (!TryReadInt(requestedReceiveMode, out var receiveMode) || receiveMode is < 0 or > 1))
            {
                return Rejected(
                    "command.azureServiceBus.receiveMode.invalid",
                    "ReceiveMode must be Peek Lock or Receive and Delete.",
                    settingId,
                    entry.JsonPointer + "/ReceiveMode");
            }

            // PrefetchCount must lie between 0 and 10000 inclusive, so 10001 is rejected.
            if (changes["PrefetchCount"] is { } requestedPrefetchCount
                && (!TryReadInt(requestedPrefetchCount, out var prefetchCount) || prefetchCount is < 0 or > 10_000))
            {
                return Rejected(
                    "command.azureServiceBus.prefetchCount.invalid",
                    "PrefetchCount must be between 0 and 10000.",
                    settingId,
                    entry.JsonPointer + "/PrefetchCount");
            }

            // The effective receive mode is the requested one if present, otherwise the saved one,
            // otherwise 0. For example, a saved mode of 1 with the change
            // {"DeadLetterOnError":true} alone yields 1, so the edit is rejected below.
            var receiveModeAfterEdit = changes["ReceiveMode"] is { } changedReceiveMode
                && TryReadInt(changedReceiveMode, out var changedReceiveModeValue)
                    ? changedReceiveModeValue
                    : currentSetting["ReceiveMode"] is { } currentReceiveMode
                      && TryReadInt(currentReceiveMode, out var currentReceiveModeValue)
                        ? currentReceiveModeValue
                        : 0;
            // Only an explicit true is refused; false or an absent value passes. When a switch to
            // mode 1 leaves a saved true in place, that flag is forced off further down instead.
            if (receiveModeAfterEdit == 1 && changes["DeadLetterOnError"]?.Value<bool>() == true)
            {
                return Rejected(
                    "command.azureServiceBus.deadLetter.invalid",
                    "DeadLetterOnError can be enabled only in Peek Lock receive mode.",
                    settingId,
                    entry.JsonPointer + "/DeadLetterOnError");
            }
        }

        ApplicationPropertyMutation? mutation = null;
        JArray? desiredApplicationProperties = null;
        // The type table guarantees the value is an object, so this branch runs whenever a sender
        // edit carries the operation.
        if (isSender && changes[ApplicationPropertyOperationChangeProperty] is JObject operation)
        {
            // The count includes the operation itself, so any second member, even the name-mode
            // pseudo-property, rejects the edit.
            if (changes.Properties().Count() != 1)
            {
                return Rejected(
                    "command.azureServiceBus.applicationProperty.group.invalid",
                    "An application-property row operation cannot be combined with unrelated setting changes.",
                    settingId,
                    entry.JsonPointer + "/ApplicationProperties");
            }

            // Short-circuit evaluation means mutation is non-null whenever
            // TryBuildApplicationProperties runs. The shared error variable carries the message
            // from whichever step failed.
            if (!TryReadApplicationPropertyMutation(operation, out mutation, out var error)
                || !TryBuildApplicationProperties(
                    currentSetting["ApplicationProperties"],
                    mutation!,
                    out desiredApplicationProperties,
                    out error))
            {
                return Rejected(
                    "command.azureServiceBus.applicationProperty.invalid",
                    error,
                    settingId,
                    entry.JsonPointer + "/ApplicationProperties");
            }
        }

        // All writes go to these clones, so the caller's state stays unchanged unless
        // FinalizeChange later returns Ready.
        var document = (JObject)state.Document.DeepClone();
        var editorState = (JObject)state.EditorState.DeepClone();
        var setting = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        var changed = false;
        // changed becomes true if any single write alters a value. A request that only restates
        // saved values leaves it false.
        foreach (var change in changes.Properties())
        {
            // These two are not setting properties. The name mode is written to editor state
            // below, and the row operation is applied as a whole array.
            if (change.Name is NameModeChangeProperty or ApplicationPropertyOperationChangeProperty)
            {
                continue;
            }

            changed |= SetIfDifferent(setting, change.Name, change.Value);
        }

        if (changes[NameModeChangeProperty] is { } requestedNameMode)
        {
            // Creates and attaches a new nameModes object when the editor state has none or holds
            // a non-object under that key.
            var nameModes = editorState["nameModes"] as JObject
                            ?? ((Func<JObject>)(() => { var created = new JObject(); editorState["nameModes"] = created; return created; }))();
            // Keyed by the setting id in hyphenated "D" format.
            changed |= SetIfDifferent(nameModes, settingId.ToString("D"), requestedNameMode);
        }

        // Clears DeadLetterOnError when the edit switches to receive mode 1 and the setting still
        // holds true after the changes above. Validation has already refused an explicit true in
        // the same edit, so a true here can only come from the saved setting.
        if (isReceiver
            && changes["ReceiveMode"] is { } receiveModeChange
            && TryReadInt(receiveModeChange, out var receiveModeChangeValue)
            && receiveModeChangeValue == 1
            && setting["DeadLetterOnError"] is { Type: JTokenType.Boolean } currentDeadLetter
            && currentDeadLetter.Value<bool>())
        {
            changed |= SetIfDifferent(setting, "DeadLetterOnError", new JValue(false));
        }

        // The rebuilt array replaces ApplicationProperties only when it differs. An update that
        // restates a row's current values therefore ends as NoChange.
        if (mutation is not null && desiredApplicationProperties is not null)
        {
            changed |= SetIfDifferent(setting, "ApplicationProperties", desiredApplicationProperties);
        }

        if (isReceiver)
        {
            // Receives the resolved entry's setting as the before state, the edited clone as the
            // after state, and the cloned document. Its result is folded into changed, so any
            // change it reports counts as an edit.
            changed |= WorkflowReceiverNameSemantics.SynchronizeGeneratedNamesAfterReceiverChange(
                entry.Setting,
                setting,
                document);
        }

        // NoChange carries a diagnostic with an empty message, and no change set or state.
        if (!changed)
        {
            return new(
                AzureServiceBusSettingBuildStatus.NoChange,
                null,
                null,
                Diagnostic(
                    "command.azureServiceBus.noChange",
                    string.Empty,
                    settingId,
                    entry.JsonPointer));
        }

        // The final flag selects the single-operation array change set instead of the generic diff
        // built by WorkflowLegacyMutation.
        return FinalizeChange(
            state,
            commandId,
            commandKind,
            commandPayloadJson,
            historyGroupId,
            settingId,
            entry,
            document,
            editorState,
            mutation is not null);
    }

    /// <summary>
    /// Parses the row-operation object into a mutation; only "operation", "index" and "changes"
    /// members are allowed. Add takes optional changes and no index. Update takes exactly an index
    /// and non-empty changes. Delete takes exactly an index. Whether the index falls inside the
    /// saved array is checked later, in TryBuildApplicationProperties.
    /// </summary>
    private static bool TryReadApplicationPropertyMutation(
        JObject operation,
        out ApplicationPropertyMutation? mutation,
        out string error)
    {
        mutation = null;
        error = string.Empty;
        if (operation["operation"] is not { Type: JTokenType.String })
        {
            error = "ApplicationPropertyOperation requires a string operation.";
            return false;
        }

        var kind = operation["operation"]!.Value<string>() ?? string.Empty;
        if (operation.Properties().Any(property => property.Name is not ("operation" or "index" or "changes")))
        {
            error = "ApplicationPropertyOperation contains an unsupported property.";
            return false;
        }

        switch (kind)
        {
            case "add":
                // Any index member is refused for add, whatever its value. A changes member, when
                // present, must be an object.
                if (operation.Property("index", StringComparison.Ordinal) is not null
                    || (operation["changes"] is { } addChanges && addChanges is not JObject))
                {
                    error = "The add operation accepts only an optional object changes member.";
                    return false;
                }

                // When changes is missing, a default row is appended as it is.
                var add = operation["changes"] is JObject addObject
                    ? (JObject)addObject.DeepClone()
                    : new JObject();
                if (!ValidateApplicationPropertyChanges(add, isUpdate: false, out error))
                {
                    return false;
                }

                mutation = new(kind, null, add);
                return true;

            case "update":
                // Requiring exactly three members means operation, index and changes must all be
                // present. For example, {"operation":"update","index":0,"changes":{}} fails
                // because changes is empty.
                if (operation.Properties().Count() != 3
                    || operation["index"] is not { } updateIndexToken
                    || !TryReadInt(updateIndexToken, out var updateIndex)
                    || updateIndex < 0
                    || operation["changes"] is not JObject updateChanges
                    || !updateChanges.Properties().Any())
                {
                    error = "The update operation requires a non-negative index and non-empty object changes member.";
                    return false;
                }

                // Update changes may not include "$type", so a row's type cannot be edited in
                // place.
                if (!ValidateApplicationPropertyChanges(updateChanges, isUpdate: true, out error))
                {
                    return false;
                }

                mutation = new(kind, updateIndex, (JObject)updateChanges.DeepClone());
                return true;

            case "delete":
                // Requiring exactly two members, with no changes member, limits delete to
                // {"operation":"delete","index":n}.
                if (operation.Properties().Count() != 2
                    || operation["index"] is not { } deleteIndexToken
                    || !TryReadInt(deleteIndexToken, out var deleteIndex)
                    || deleteIndex < 0
                    || operation.Property("changes", StringComparison.Ordinal) is not null)
                {
                    error = "The delete operation requires only a non-negative index.";
                    return false;
                }

                // An empty changes object keeps the record's Changes non-null for every kind.
                mutation = new(kind, deleteIndex, new JObject());
                return true;

            default:
                error = "ApplicationPropertyOperation operation must be add, update, or delete.";
                return false;
        }
    }

    /// <summary>
    /// Each member must be listed in ApplicationPropertyTypes with a matching token type, then pass
    /// ValidateApplicationPropertyValue. The first failure stops the loop and leaves its message in
    /// error.
    /// </summary>
    private static bool ValidateApplicationPropertyChanges(JObject changes, bool isUpdate, out string error)
    {
        error = string.Empty;
        foreach (var change in changes.Properties())
        {
            if ((isUpdate && change.Name == "$type")
                || !ApplicationPropertyTypes.TryGetValue(change.Name, out var allowedTypes)
                || !allowedTypes.Contains(change.Value.Type))
            {
                error = $"Application-property row member '{change.Name}' is not editable or has an invalid JSON type.";
                return false;
            }

            if (!ValidateApplicationPropertyValue(change, out error))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A JSON null always passes, because the table already admitted it and it means removal. Other
    /// values are checked against per-member ranges. For example, FromType 7 or 13 fails while 8
    /// through 12 pass, and Start -1 fails. Members without a rule, such as Name, pass.
    /// </summary>
    private static bool ValidateApplicationPropertyValue(JProperty property, out string error)
    {
        error = string.Empty;
        if (property.Value.Type == JTokenType.Null)
        {
            return true;
        }

        var isInteger = TryReadInt(property.Value, out var value);
        // The FromNamespaces cast cannot fail, because its table entry admits only Object or Null
        // and Null has already returned. All of its members must be strings.
        var valid = property.Name switch
        {
            "$type" => string.Equals(property.Value.Value<string>(), ApplicationPropertyType, StringComparison.Ordinal),
            "FromType" => isInteger && value is >= 8 and <= 12,
            "FromDirection" => isInteger && value is >= 0 and <= 2,
            "FromSetting" => Guid.TryParse(property.Value.Value<string>(), out _),
            "FromNamespaces" => ((JObject)property.Value).Properties().All(item => item.Value.Type == JTokenType.String),
            "Encoding" => isInteger && value is >= 0 and <= 12,
            "TextFormat" => isInteger && value is >= 0 and <= 4,
            "Truncation" => isInteger && value is >= 0 and <= 3,
            "Start" or "PaddingLength" or "End" or "TruncationLength" => isInteger && value >= 0,
            _ => true,
        };
        // When the value is valid, error stays empty.
        if (!valid)
        {
            error = $"Application-property row member '{property.Name}' is outside its supported value range.";
        }

        return valid;
    }

    /// <summary>
    /// Produces the complete new ApplicationProperties array while leaving the saved one unchanged.
    /// Add accepts a missing value, a JSON null or an array, and appends a new row. Update and
    /// delete need an array whose indexed element is an object.
    /// </summary>
    private static bool TryBuildApplicationProperties(
        JToken? currentToken,
        ApplicationPropertyMutation mutation,
        out JArray result,
        out string error)
    {
        result = new JArray();
        error = string.Empty;
        if (mutation.Operation == "add")
        {
            // The pattern excludes absence and arrays. A JSON null token is then let through and
            // treated like absence.
            if (currentToken is not null and not JArray && currentToken.Type != JTokenType.Null)
            {
                error = "The saved ApplicationProperties value is not an array.";
                return false;
            }

            result = currentToken is JArray currentArray
                ? (JArray)currentArray.DeepClone()
                : new JArray();
            var created = CreateApplicationPropertyRow();
            ApplyApplicationPropertyChanges(created, mutation.Changes);
            result.Add(created);
            return true;
        }

        // The index was already checked to be non-negative; this adds the upper bound. For
        // example, with two rows, index 2 is rejected.
        if (currentToken is not JArray currentProperties
            || mutation.Index is null
            || mutation.Index.Value >= currentProperties.Count
            || currentProperties[mutation.Index.Value] is not JObject)
        {
            error = "The application-property row index does not address an existing object row.";
            return false;
        }

        // Working on a clone keeps the saved array in the original document unchanged.
        result = (JArray)currentProperties.DeepClone();
        if (mutation.Operation == "delete")
        {
            result.RemoveAt(mutation.Index.Value);
            return true;
        }

        // Update edits the cloned row in place, so the row's other members are kept.
        ApplyApplicationPropertyChanges((JObject)result[mutation.Index.Value], mutation.Changes);
        return true;
    }

    /// <summary>
    /// A null change removes the member from the row; any other value replaces it with a clone. For
    /// an add, a null FromType therefore deletes the default set by CreateApplicationPropertyRow.
    /// </summary>
    private static void ApplyApplicationPropertyChanges(JObject row, JObject changes)
    {
        foreach (var change in changes.Properties())
        {
            if (change.Value.Type == JTokenType.Null)
            {
                row.Remove(change.Name);
            }
            else
            {
                row[change.Name] = change.Value.DeepClone();
            }
        }
    }

    /// <summary>
    /// Default row for add. Its FromType and FromDirection values lie inside the ranges that
    /// ValidateApplicationPropertyValue enforces.
    /// </summary>
    private static JObject CreateApplicationPropertyRow()
    {
        return new JObject
        {
            ["$type"] = ApplicationPropertyType,
            ["Name"] = string.Empty,
            ["Value"] = string.Empty,
            ["FromType"] = 8,
            ["FromDirection"] = 2,
            ["FromSetting"] = Guid.Empty.ToString(),
            ["FromNamespaces"] = new JObject(),
            ["IsValid"] = true,
        };
    }

    /// <summary>
    /// Turns the edited clones into a verified change set. The requested state is built from the
    /// clones, and the change set is applied atomically to the original state. The replayed result
    /// must deep-equal the requested state; only then is Ready returned, along with the replayed
    /// state.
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
            // Built first so it can serve as the reference that the replay is compared against.
            var requested = WorkflowDocumentState.Create(document, editorState);
            var changeSet = isApplicationPropertyOperation
                ? BuildApplicationPropertyChangeSet(state, commandId, historyGroupId, settingId, entry, document)
                : WorkflowLegacyMutation.BuildChangeSet(
                    commandId,
                    "Update Azure Service Bus setting",
                    historyGroupId,
                    state.Document,
                    state.EditorState,
                    document,
                    editorState);
            // A change set with no forward operations is rejected under the same code as an apply
            // failure.
            if (changeSet.ForwardOperations.Count == 0)
            {
                return Rejected(
                    "command.azureServiceBus.changeSet.invalid",
                    "The Azure Service Bus setting command did not produce an exact change set.",
                    settingId,
                    entry.JsonPointer);
            }

            // Applied to the original, unmodified state rather than to the clones. This shows that
            // the recorded operations alone reproduce the edit.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    changeSet.ForwardOperations,
                    out var request,
                    out var requestEditorState,
                    out var applyError))
            {
                return Rejected(
                    "command.azureServiceBus.changeSet.invalid",
                    string.IsNullOrWhiteSpace(applyError)
                        ? "The Azure Service Bus setting command did not produce an exact change set."
                        : applyError,
                    settingId,
                    entry.JsonPointer);
            }

            var replayed = WorkflowDocumentState.Create(request, requestEditorState);
            // Both the document and the editor state must match.
            if (!JToken.DeepEquals(replayed.Document, requested.Document) || !JToken.DeepEquals(replayed.EditorState, requested.EditorState))
            {
                return Rejected(
                    "command.azureServiceBus.replay.mismatch",
                    "The Azure Service Bus setting command could not reproduce its requested state exactly.",
                    settingId,
                    entry.JsonPointer);
            }

            // The final set takes the caller's command kind and payload, and keeps the operations,
            // inverses and affected pointers from the built set.
            var finalChangeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                commandPayloadJson,
                "Update Azure Service Bus setting",
                historyGroupId,
                changeSet.ForwardOperations,
                changeSet.InverseOperations,
                new[] { settingId },
                changeSet.AffectedJsonPointers);
            return new(
                AzureServiceBusSettingBuildStatus.Ready,
                finalChangeSet,
                replayed,
                Diagnostic(
                    "command.azureServiceBus.ready",
                    string.Empty,
                    settingId,
                    entry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or OverflowException)
        {
            // Only JSON, argument, invalid-operation and overflow exceptions become a rejection,
            // which carries the exception message; any other exception propagates.
            return Rejected(
                "command.azureServiceBus.change.invalid",
                exception.Message,
                settingId,
                entry.JsonPointer);
        }
    }

    /// <summary>
    /// Records the application-property edit as one operation on the whole array at the setting's
    /// pointer. If the property did not exist, the forward operation is an Add and the inverse a
    /// Remove. Otherwise both are Replace, with the compact JSON text of the old and new arrays
    /// swapped.
    /// </summary>
    private static WorkflowChangeSet BuildApplicationPropertyChangeSet(
        WorkflowDocumentState state,
        Guid commandId,
        Guid? historyGroupId,
        Guid settingId,
        WorkflowSettingEntry entry,
        JObject document)
    {
        var currentSetting = WorkflowTemplateTextSemantics.GetPatternSetting(state.Document, entry.PatternIndex);
        var desiredSetting = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        var currentProperty = currentSetting.Property("ApplicationProperties", StringComparison.Ordinal);
        // Build reaches FinalizeChange with a mutation only after writing this property to the
        // cloned setting, so it is present here.
        var desiredToken = desiredSetting["ApplicationProperties"]!;
        var operationPointer = entry.JsonPointer + "/ApplicationProperties";
        WorkflowChangeOperation forward;
        WorkflowChangeOperation inverse;
        if (currentProperty is null)
        {
            var addedText = desiredToken.ToString(Formatting.None);
            forward = new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Add, operationPointer, addedText, null, null);
            inverse = new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Remove, operationPointer, null, addedText, null);
        }
        else
        {
            var previousText = currentProperty.Value.ToString(Formatting.None);
            var desiredText = desiredToken.ToString(Formatting.None);
            forward = new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Replace, operationPointer, desiredText, previousText, null);
            inverse = new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Replace, operationPointer, previousText, desiredText, null);
        }

        // The kind and payload here are internal. FinalizeChange copies only the operations,
        // inverses and affected pointers into the set it returns.
        return new WorkflowChangeSet(
            commandId,
            "workflow.internal.legacyTransaction.v1",
            "{}",
            "Update Azure Service Bus setting",
            historyGroupId,
            new[] { forward },
            new[] { inverse },
            new[] { settingId },
            new[] { operationPointer });
    }

    /// <summary>
    /// Writes a deep clone only when the property is missing or not deep-equal to value, and
    /// reports whether it wrote. A present JSON null compared with a JSON null counts as equal, so
    /// nothing is written.
    /// </summary>
    private static bool SetIfDifferent(JObject target, string propertyName, JToken value)
    {
        if (target[propertyName] is { } current && JToken.DeepEquals(current, value))
        {
            return false;
        }

        target[propertyName] = value.DeepClone();
        return true;
    }

    /// <summary>
    /// Accepts only Integer tokens whose text fits in an int. For example, 3000000000 parses as a
    /// long but exceeds int.MaxValue, so the method returns false with value 0. Integers too large
    /// for a long fail the parse.
    /// </summary>
    private static bool TryReadInt(JToken token, out int value)
    {
        value = 0;
        if (token.Type != JTokenType.Integer
            || !long.TryParse(token.ToString(Formatting.None), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            || parsed is < int.MinValue or > int.MaxValue)
        {
            return false;
        }

        value = (int)parsed;
        return true;
    }

    /// <summary>
    /// Shared names are checked first; the role flag then picks the receiver or sender table.
    /// </summary>
    private static bool TryGetAllowedTypes(
        string propertyName,
        bool isReceiver,
        out JTokenType[] allowedTypes)
    {
        return SharedPropertyTypes.TryGetValue(propertyName, out allowedTypes!)
            || (isReceiver ? ReceiverPropertyTypes : SenderPropertyTypes).TryGetValue(propertyName, out allowedTypes!);
    }

    /// <summary>
    /// Compares only the full type name before the first comma, trimmed and ignoring case. For
    /// example, "Ns.Type, Assembly" is compared as "Ns.Type".
    /// </summary>
    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        var commaIndex = typeName.IndexOf(',');
        var actualFullName = commaIndex < 0 ? typeName : typeName[..commaIndex];
        return string.Equals(actualFullName.Trim(), expectedFullName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a Rejected result with no change set and no state.
    /// </summary>
    private static AzureServiceBusSettingBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
    {
        return new(
            AzureServiceBusSettingBuildStatus.Rejected,
            null,
            null,
            Diagnostic(code, message, settingId, jsonPointer));
    }

    /// <summary>
    /// Every diagnostic here uses Error severity and the "Core" source, including the ready and
    /// noChange ones, so callers read the outcome from the status.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
    {
        return new WorkflowDiagnostic(
            code,
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId,
            jsonPointer,
            null,
            "Core");
    }

    /// <summary>
    /// A parsed row operation. Index is null for add, and Changes is empty for delete.
    /// </summary>
    private sealed record ApplicationPropertyMutation(
        string Operation,
        int? Index,
        JObject Changes);
}
