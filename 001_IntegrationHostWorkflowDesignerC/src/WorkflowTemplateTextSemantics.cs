/*
 * Validates and applies whole-text edits to the three message-template properties of a workflow
 * setting, and produces both the next document state and an undoable change set. A public payload
 * of setting id, slot and text is parsed, and the target is resolved against the document
 * projection and checked against a support matrix. The edit is then written into deep clones of
 * the document and editor state. For directory-scan receivers, it also infers MessageType from the
 * text and rebuilds CSV options. The change set is computed by diffing before and after. Its
 * MessageTypeOptions operations are collapsed into one whole-property operation and replayed
 * atomically to get the candidate state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Implements exact command gestures for the workflow sender/receiver editor's message-template editors.
/// </summary>
internal static class WorkflowTemplateTextSemantics
{
    /// <summary>
    /// Numeric MessageType codes that TryDetectMessageType writes. IsDetectedMessageType accepts
    /// exactly these five values.
    /// </summary>
    internal const int Hl7V2MessageType = 1;
    internal const int FhirMessageType = 3;
    internal const int XmlMessageType = 4;
    internal const int CsvMessageType = 5;
    internal const int JsonMessageType = 11;
    /// <summary>
    /// Written as "$type" on every options object rebuilt by TryNormalizeCsvMessageTypeOptions.
    /// </summary>
    private const string CsvMessageTypeOptionsType = "DravaZo.Workflow.MessageTypeOptions.CSVMessageTypeOption, DravaZoWorkflow";

    /// <summary>
    /// Accepts only the exact shape that CreatePublicPayload emits: precisely three properties
    /// named settingId, templateSlot and text, all JSON strings. Any extra or missing property
    /// fails.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken payloadToken,
        out Guid settingId,
        out WorkflowTemplateSlot slot,
        out string text)
    {
        settingId = Guid.Empty;
        slot = WorkflowTemplateSlot.ReceivedMessageTemplate;
        text = string.Empty;

        // settingId must parse as a non-empty GUID. Enum.TryParse also accepts numeric strings, so
        // "99" would parse, but IsDefined then rejects it. This generic overload is
        // case-sensitive, so "messagetemplate" fails.
        if (payloadToken is not JObject payload
            || payload.Properties().Count() != 3
            || payload.Properties().Any(property => property.Name is not ("settingId" or "templateSlot" or "text"))
            || payload["settingId"]?.Type != JTokenType.String
            || !Guid.TryParse(payload["settingId"]!.Value<string>(), out settingId)
            || settingId == Guid.Empty
            || payload["templateSlot"]?.Type != JTokenType.String
            || !Enum.TryParse(payload["templateSlot"]!.Value<string>(), out slot)
            || !Enum.IsDefined(slot)
            || payload["text"]?.Type != JTokenType.String)
        {
            // The out values are reset because TryParse may already have partly filled settingId
            // or slot before a later check failed.
            settingId = Guid.Empty;
            slot = WorkflowTemplateSlot.ReceivedMessageTemplate;
            text = string.Empty;
            return false;
        }

        text = payload["text"]!.Value<string>() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Decides whether a slot on a setting can be edited through the full template editor. On
    /// success, the resolved entry is returned.
    /// </summary>
    internal static bool TryResolveTarget(
        WorkflowDocumentState state,
        Guid settingId,
        WorkflowTemplateSlot slot,
        out WorkflowSettingEntry? entry,
        out WorkflowDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(state);
        entry = null;

        if (!Enum.IsDefined(slot))
        {
            diagnostic = CommandDiagnostic("command.templateSlot.unsupported", $"Workflow template slot '{slot}' is not supported.", settingId);
            return false;
        }

        // Projection lookup failures keep the diagnostic produced by the projection, not one built
        // here.
        if (!state.Projection.TryResolveLogicalActivity(settingId, false, out WorkflowSettingEntry? resolved, out diagnostic) || resolved is null)
        {
            return false;
        }

        // && binds tighter than ||, so these are two separate rules. Database receivers expose
        // only the received template, and database senders expose only the response template.
        // TypeContains is a case-insensitive substring test on the type name.
        bool unsupportedSender = TypeContains(resolved, "DatabaseReceiverSetting") && slot != WorkflowTemplateSlot.ReceivedMessageTemplate
            || TypeContains(resolved, "DatabaseSenderSetting") && slot != WorkflowTemplateSlot.ResponseMessageTemplate;
        bool unsupportedReceiver = slot == WorkflowTemplateSlot.ReceivedMessageTemplate && TypeContains(resolved, "TimerReceiverSetting");
        // A custom activity container hides its response template only when ResponseNotAvailable
        // is a JSON boolean set to true. A missing or non-boolean value leaves it editable.
        bool unsupportedCustomContainer = slot == WorkflowTemplateSlot.ResponseMessageTemplate
            && TypeContains(resolved, "CustomActivityContainerSetting")
            && resolved.Setting["ResponseNotAvailable"]?.Type == JTokenType.Boolean
            && resolved.Setting["ResponseNotAvailable"]!.Value<bool>();

        if (unsupportedSender || unsupportedReceiver || unsupportedCustomContainer)
        {
            diagnostic = CommandDiagnostic(
                "command.templateTarget.unsupported",
                $"Setting '{settingId:D}' does not expose {slot} through the full message-template editor.",
                settingId,
                resolved.JsonPointer);
            return false;
        }

        string propertyName = GetPropertyName(slot);
        JProperty? property = resolved.Setting.Property(propertyName, StringComparison.Ordinal);
        // The property must already exist and hold a string. The editor never creates a missing
        // template property or overwrites a non-string value.
        if (property is null || property.Value.Type != JTokenType.String)
        {
            diagnostic = CommandDiagnostic("command.templateValue.invalid", $"{propertyName} must exist as a JSON string.", settingId, resolved.JsonPointer + "/" + propertyName);
            return false;
        }

        entry = resolved;
        // Success still assigns a diagnostic, using a "valid" code and an empty message, because
        // the out parameter must be set. CommandDiagnostic always uses Error severity.
        diagnostic = CommandDiagnostic("command.templateTarget.valid", string.Empty, settingId, resolved.JsonPointer);
        return true;
    }

    /// <summary>
    /// Public command entry point. It resolves the target, writes the text into cloned state,
    /// applies the directory-scan derivations and delegates diffing to TryBuildNamedChangeSet.
    /// </summary>
    internal static bool TryCreatePublicChangeSet(
        WorkflowDocumentState currentState,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        Guid settingId,
        WorkflowTemplateSlot slot,
        string text,
        out WorkflowChangeSet? changeSet,
        out WorkflowDocumentState? candidateState,
        out string error)
    {
        changeSet = null;
        candidateState = null;
        error = string.Empty;

        if (!TryResolveTarget(currentState, settingId, slot, out WorkflowSettingEntry? logical, out WorkflowDiagnostic resolveDiagnostic) || logical is null)
        {
            error = resolveDiagnostic.Message;
            return false;
        }

        // Identical text is a no-op. The method returns true while changeSet and candidateState
        // stay null, so callers must treat null as "nothing to record".
        if (string.Equals(logical.Setting[GetPropertyName(slot)]?.Value<string>() ?? string.Empty, text, StringComparison.Ordinal))
        {
            return true;
        }

        // Clones are edited so currentState is never mutated. The later diff compares these clones
        // against the untouched originals.
        var document = (JObject)currentState.Document.DeepClone();
        var editorState = (JObject)currentState.EditorState.DeepClone();
        JObject setting = GetPatternSetting(document, logical.PatternIndex);
        setting[GetPropertyName(slot)] = text;

        // Only directory-scan receivers infer MessageType, and only from the received template. If
        // detection finds nothing, the existing MessageType is kept unchanged.
        if (slot == WorkflowTemplateSlot.ReceivedMessageTemplate
            && TypeContains(logical, "DirectoryScanReceiverSetting")
            && TryDetectMessageType(text, out int detectedMessageType))
        {
            setting["MessageType"] = detectedMessageType;
            // CSV detection also rewrites MessageTypeOptions into the CSV shape. A malformed
            // existing option, such as HasHeader holding "yes", fails the whole command.
            if (detectedMessageType == CsvMessageType
                && !TryNormalizeCsvMessageTypeOptions(setting, out error))
            {
                return false;
            }
        }

        return TryBuildNamedChangeSet(
            currentState,
            document,
            editorState,
            commandId,
            commandKind,
            historyGroupId,
            settingId,
            slot,
            text,
            out changeSet,
            out candidateState,
            out error);
    }

    /// <summary>
    /// Materializes the destination of a private whole-template gesture from the destination's
    /// logical settingId, slot and exact message text plus closed bounded directory-detection effects.
    /// </summary>
    internal static bool TryCreateCandidateFromDescriptor(
        WorkflowDocumentState baseState,
        Guid settingId,
        WorkflowTemplateSlot slot,
        string text,
        int? messageTypeEffect,
        bool normalizeCsvMessageTypeOptions,
        out WorkflowDocumentState? candidateState,
        out string error)
    {
        candidateState = null;
        error = string.Empty;

        if (!TryResolveTarget(baseState, settingId, slot, out WorkflowSettingEntry? logical, out WorkflowDiagnostic resolveDiagnostic) || logical is null)
        {
            error = resolveDiagnostic.Message;
            return false;
        }

        // Derived effects are legal only for a directory-scan received target, and
        // messageTypeEffect must be one of the five detected codes. For example, a descriptor
        // carrying MessageType 3 for a response template is rejected.
        bool hasDirectoryDescriptorDerivedEffect = slot == WorkflowTemplateSlot.ReceivedMessageTemplate
            && TypeContains(logical, "DirectoryScanReceiverSetting");
        if ((!hasDirectoryDescriptorDerivedEffect
                && (messageTypeEffect.HasValue || normalizeCsvMessageTypeOptions))
            || (messageTypeEffect.HasValue && !IsDetectedMessageType(messageTypeEffect.Value)))
        {
            error = "The private template gesture descriptor contains unsupported derived effects.";
            return false;
        }

        // No unchanged-text short-circuit and no diff happen here: the descriptor's effects are
        // applied as given and only a candidate state is produced.
        var document = (JObject)baseState.Document.DeepClone();
        var editorState = (JObject)baseState.EditorState.DeepClone();
        JObject setting = GetPatternSetting(document, logical.PatternIndex);
        setting[GetPropertyName(slot)] = text;
        // Options are normalized before MessageType is written. This matches the order used in
        // TryCreatePublicChangeSet only in outcome, since the two touch different properties.
        if (normalizeCsvMessageTypeOptions && !TryNormalizeCsvMessageTypeOptions(setting, out error))
        {
            return false;
        }
        if (messageTypeEffect.HasValue)
        {
            setting["MessageType"] = messageTypeEffect.Value;
        }

        try
        {
            // WorkflowDocumentState.Create may reject the edited document. Its JSON, argument and
            // operation exceptions become an error string.
            candidateState = WorkflowDocumentState.Create(document, editorState);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            error = exception.Message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds the payload shape that TryReadPublicPayload validates. Guid.ToString() yields the
    /// hyphenated "D" form, which Guid.TryParse reads back.
    /// </summary>
    internal static JObject CreatePublicPayload(Guid settingId, WorkflowTemplateSlot slot, string text) => new()
    {
        ["settingId"] = settingId.ToString(),
        ["templateSlot"] = slot.ToString(),
        ["text"] = text,
    };

    /// <summary>
    /// For example, ResponseMessageTemplate gives "Set ResponseMessageTemplate". This is used as
    /// the change-set description.
    /// </summary>
    internal static string GetDescription(WorkflowTemplateSlot slot) => "Set " + GetPropertyName(slot);

    /// <summary>
    /// Each slot maps to the JSON property of the same name. An undefined enum value throws instead
    /// of guessing.
    /// </summary>
    internal static string GetPropertyName(WorkflowTemplateSlot slot) => slot switch
    {
        WorkflowTemplateSlot.ReceivedMessageTemplate => "ReceivedMessageTemplate",
        WorkflowTemplateSlot.MessageTemplate => "MessageTemplate",
        WorkflowTemplateSlot.ResponseMessageTemplate => "ResponseMessageTemplate",
        _ => throw new ArgumentOutOfRangeException(nameof(slot)),
    };

    internal static bool IsDirectoryReceivedTarget(WorkflowSettingEntry entry, WorkflowTemplateSlot slot)
        => slot == WorkflowTemplateSlot.ReceivedMessageTemplate && TypeContains(entry, "DirectoryScanReceiverSetting");

    internal static bool IsDetectedMessageType(int messageType)
        => messageType == Hl7V2MessageType || messageType is FhirMessageType or XmlMessageType or CsvMessageType or JsonMessageType;

    /// <summary>Apply the exact sender/receiver text-state MessageType derivation.</summary>
    internal static bool TryDetectMessageType(string messageText, out int messageType)
    {
        // Leading whitespace is ignored, so whitespace-only text counts as empty and detects
        // nothing.
        string text = messageText.TrimStart();
        if (text.Length == 0)
        {
            messageType = 0;
            return false;
        }

        if (IsLikelyHl7V2TemplateMessage(text))
        {
            messageType = Hl7V2MessageType;
            return true;
        }

        if (IsLikelyFhirJsonTemplateMessage(text))
        {
            messageType = FhirMessageType;
            return true;
        }

        if (IsLikelyJsonTemplateMessage(text))
        {
            messageType = JsonMessageType;
            return true;
        }

        if (IsLikelyXmlTemplateMessage(text))
        {
            messageType = XmlMessageType;
            return true;
        }

        if (IsLikelyCsvTemplateMessage(text))
        {
            messageType = CsvMessageType;
            return true;
        }

        messageType = 0;
        return false;
    }

    /// <summary>Apply the exact sender/receiver CSV MessageTypeOptions synchronization.</summary>
    internal static bool TryNormalizeCsvMessageTypeOptions(JObject setting, out string error)
    {
        error = string.Empty;
        try
        {
            // A missing or non-object MessageTypeOptions is treated as an empty object, so every
            // value falls back to its default.
            JObject messageTypeOptions = setting["MessageTypeOptions"] as JObject ?? new JObject();
            var updated = new JObject
            {
                ["$type"] = CsvMessageTypeOptionsType,
            };

            if (messageTypeOptions["Header"] is not null)
            {
                updated["Header"] = messageTypeOptions["Header"]!.DeepClone();
            }

            if (messageTypeOptions["Footer"] is not null)
            {
                updated["Footer"] = messageTypeOptions["Footer"]!.DeepClone();
            }

            // Value<bool> converts strings such as "true". A value it cannot convert throws, and
            // that exception is caught below as an error.
            updated["HasHeader"] = messageTypeOptions["HasHeader"]?.Value<bool>() ?? false;
            updated["HasFooter"] = messageTypeOptions["HasFooter"]?.Value<bool>() ?? false;
            // The delimiter is cut down to its first character, and "," is used when it is missing
            // or empty. For example, "; " becomes ";".
            updated["Delimiter"] = NormalizeSingleCharacterOption(messageTypeOptions["Delimiter"]?.ToString(), ",");
            setting["MessageTypeOptions"] = updated;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or ArgumentException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Maps a projection entry back to its object in the WorkflowPattern array of a given document.
    /// It throws InvalidOperationException when the array, the index or the object is missing.
    /// </summary>
    internal static JObject GetPatternSetting(JObject document, int patternIndex)
    {
        if (document["WorkflowPattern"] is not JArray patternArray
            || patternIndex < 0
            || patternIndex >= patternArray.Count
            || patternArray[patternIndex] is not JObject setting)
        {
            throw new InvalidOperationException("The resolved workflow setting is no longer present.");
        }

        return setting;
    }

    /// <summary>Remove delta identity from subordinate operations when the contract mutation synchronized options.</summary>
    internal static WorkflowChangeSet CanonicalizeMessageTypeOptionsChange(
        WorkflowChangeSet exact,
        WorkflowDocumentState afterState,
        WorkflowSettingEntry beforeEntry)
    {
        JObject afterSetting = GetPatternSetting(afterState.Document, beforeEntry.PatternIndex);
        JProperty? beforeProperty = beforeEntry.Setting.Property("MessageTypeOptions", StringComparison.Ordinal);
        JProperty? afterProperty = afterSetting.Property("MessageTypeOptions", StringComparison.Ordinal);
        // Options that are absent on both sides, or deep-equal, leave the exact change set
        // untouched.
        if (beforeProperty is null && afterProperty is null
            || beforeProperty is not null && afterProperty is not null && JToken.DeepEquals(beforeProperty.Value, afterProperty.Value))
        {
            return exact;
        }

        string pointer = beforeEntry.JsonPointer + "/MessageTypeOptions";
        // IsAtOrBelow removes the property's own pointer and everything beneath it. Operations
        // elsewhere, such as the template text itself, are kept.
        var forward = exact.ForwardOperations.Where(operation => !IsAtOrBelow(operation.JsonPointer, pointer)).ToList();
        var inverse = exact.InverseOperations.Where(operation => !IsAtOrBelow(operation.JsonPointer, pointer)).ToList();

        if (beforeProperty is null)
        {
            // Values are serialized with Formatting.None. Each forward operation is paired with an
            // inverse of the opposite kind that carries the same serialized value.
            string afterValue = afterProperty!.Value.ToString(Formatting.None);
            forward.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Add, pointer, afterValue, null));
            inverse.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Remove, pointer, null, afterValue));
        }
        else if (afterProperty is null)
        {
            string beforeValue = beforeProperty.Value.ToString(Formatting.None);
            forward.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Remove, pointer, null, beforeValue));
            inverse.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Add, pointer, beforeValue, null));
        }
        else
        {
            string beforeValue = beforeProperty.Value.ToString(Formatting.None);
            string afterValue = afterProperty.Value.ToString(Formatting.None);
            forward.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Replace, pointer, afterValue, beforeValue));
            inverse.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Replace, pointer, beforeValue, afterValue));
        }

        // Both lists are re-sorted because appended operations would otherwise sit after unrelated
        // ones. AffectedJsonPointers is rebuilt from the final forward list.
        forward.Sort(CompareOperations);
        inverse.Sort(CompareOperations);
        return new WorkflowChangeSet(
            exact.CommandId,
            exact.CommandKind,
            exact.CommandPayloadJson,
            exact.Description,
            exact.HistoryGroupId,
            forward,
            inverse,
            exact.AffectedSettingIds,
            forward.Select(operation => operation.JsonPointer));
    }

    /// <summary>
    /// Turns the edited clones into a change set. The result is verified by replaying its forward
    /// operations onto the original state, and the candidate state is built from that replay rather
    /// than from the directly edited clones.
    /// </summary>
    private static bool TryBuildNamedChangeSet(
        WorkflowDocumentState currentState,
        JObject document,
        JObject editorState,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        Guid settingId,
        WorkflowTemplateSlot slot,
        string text,
        out WorkflowChangeSet? changeSet,
        out WorkflowDocumentState? candidateState,
        out string error)
    {
        changeSet = null;
        candidateState = null;
        error = string.Empty;

        try
        {
            // Created first so that an invalid edited document throws here and is reported as an
            // error. It also serves as the after-state for canonicalization.
            var candidate = WorkflowDocumentState.Create(document, editorState);
            // The target is resolved again against the unchanged current state to get the
            // before-entry. Its Setting still holds the old MessageTypeOptions for comparison.
            if (!TryResolveTarget(currentState, settingId, slot, out WorkflowSettingEntry? entry, out WorkflowDiagnostic diagnostic) || entry is null)
            {
                error = diagnostic.Message;
                return false;
            }

            WorkflowChangeSet exact = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                GetDescription(slot),
                historyGroupId,
                currentState.Document,
                currentState.EditorState,
                document,
                editorState);
            exact = CanonicalizeMessageTypeOptionsChange(exact, candidate, entry);

            // An empty forward list, or operations that fail to apply atomically, is a failure.
            // The applier's error is used when it gave one, otherwise a fixed message.
            if (exact.ForwardOperations.Count == 0
                || !WorkflowChangeSetApplier.TryApplyAtomically(
                    currentState.Document,
                    currentState.EditorState,
                    exact.ForwardOperations,
                    out JObject appliedDocument,
                    out JObject appliedEditorState,
                    out error))
            {
                error = string.IsNullOrWhiteSpace(error) ? "The template text command did not produce an exact change set." : error;
                return false;
            }

            candidateState = WorkflowDocumentState.Create(appliedDocument, appliedEditorState);
            // The exact diff's operations are kept, but the command kind and a freshly built
            // public payload replace the diff's own kind and payload.
            changeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                CreatePublicPayload(settingId, slot, text).ToString(Formatting.None),
                GetDescription(slot),
                historyGroupId,
                exact.ForwardOperations,
                exact.InverseOperations,
                exact.AffectedSettingIds,
                exact.AffectedJsonPointers);
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            changeSet = null;
            candidateState = null;
            error = exception.Message;
            return false;
        }
    }

    private static bool TypeContains(WorkflowSettingEntry entry, string typeName)
        => entry.TypeName.Contains(typeName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches the pointer itself or a true descendant. For example, with pointer
    /// "/WorkflowPattern/2/MessageTypeOptions", ".../MessageTypeOptions/Delimiter" matches but
    /// ".../MessageTypeOptionsX" does not, because a "/" must follow.
    /// </summary>
    private static bool IsAtOrBelow(string candidate, string pointer)
        => string.Equals(candidate, pointer, StringComparison.Ordinal)
            || candidate.StartsWith(pointer + "/", StringComparison.Ordinal);

    /// <summary>
    /// Orders operations by scope, then by ordinal pointer, then by kind. The order is
    /// deterministic regardless of how the operations were appended.
    /// </summary>
    private static int CompareOperations(WorkflowChangeOperation left, WorkflowChangeOperation right)
    {
        int scopeComparison = left.Scope.CompareTo(right.Scope);
        if (scopeComparison != 0) return scopeComparison;
        int pointerComparison = string.Compare(left.JsonPointer, right.JsonPointer, StringComparison.Ordinal);
        return pointerComparison == 0 ? left.Kind.CompareTo(right.Kind) : pointerComparison;
    }

    /// <summary>
    /// Only the first line is examined, with any leading U+FEFF removed. The segment codes are
    /// compared case-insensitively and must be followed by "|".
    /// </summary>
    private static bool IsLikelyHl7V2TemplateMessage(string text)
    {
        string first = GetFirstTemplateMessageLine(text);
        return first.StartsWith("MSH|", StringComparison.OrdinalIgnoreCase)
            || first.StartsWith("FHS|", StringComparison.OrdinalIgnoreCase)
            || first.StartsWith("BHS|", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLikelyFhirJsonTemplateMessage(string text)
    {
        if (!IsLikelyJsonTemplateMessage(text))
        {
            return false;
        }

        try
        {
            // Counts as FHIR only when the root is an object whose resourceType is a non-blank
            // string. A JSON array or a numeric resourceType falls through to plain JSON.
            return JToken.Parse(text) is JObject root &&
                   root["resourceType"]?.Type == JTokenType.String &&
                   !string.IsNullOrWhiteSpace(root["resourceType"]!.ToString());
        }
        catch (JsonReaderException)
        {
            return false;
        }
    }

    private static bool IsLikelyJsonTemplateMessage(string text)
    {
        string trimmed = text.TrimStart();
        // A cheap first-character check avoids parsing text that cannot be JSON. Full parsing then
        // rejects malformed input such as "{a".
        if (!trimmed.StartsWith("{", StringComparison.Ordinal) && !trimmed.StartsWith("[", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            _ = JToken.Parse(trimmed);
            return true;
        }
        catch (JsonReaderException)
        {
            return false;
        }
    }

    private static bool IsLikelyXmlTemplateMessage(string text)
    {
        string trimmed = text.TrimStart();
        // This only checks the shape: a leading "<" and any ">" anywhere. Nothing is parsed as
        // XML.
        return trimmed.StartsWith("<", StringComparison.Ordinal) && trimmed.Contains('>');
    }

    private static bool IsLikelyCsvTemplateMessage(string text)
    {
        // Looks at no more than the first four non-empty lines after trimming each one. At least
        // two lines are needed, so a single line never counts as CSV.
        string[] lines = text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .Take(4)
            .ToArray();

        if (lines.Length < 2)
        {
            return false;
        }

        char[] delimiters = [',', '\t', ';'];

        foreach (char delimiter in delimiters)
        {
            // The first line sets the expected separator count for this delimiter. A delimiter it
            // lacks is skipped. For example, "a,b,c" with "1,2,3" both have 2 commas and match,
            // while "a,b" with "1,2,3" has 1 against 2, and tab and semicolon are then tried.
            int expectedSeparators = lines[0].Count(candidate => candidate == delimiter);
            if (expectedSeparators <= 0)
            {
                continue;
            }

            bool matchesRows = lines.Skip(1).All(line => line.Count(candidate => candidate == delimiter) == expectedSeparators);
            if (matchesRows)
            {
                return true;
            }
        }

        return false;
    }

    private static string GetFirstTemplateMessageLine(string text)
    {
        // Cuts at the first CR or LF, so CRLF, LF and CR endings all end the line.
        int separator = text.IndexOfAny(['\r', '\n']);
        return (separator >= 0 ? text[..separator] : text).TrimStart('\uFEFF');
    }

    private static string NormalizeSingleCharacterOption(string? value, string fallback)
    {
        string text = value ?? string.Empty;
        return text.Length == 0 ? fallback : text[..1];
    }

    /// <summary>
    /// Every diagnostic built here has Error severity and the source tag "Command", and its sixth
    /// argument is null.
    /// </summary>
    private static WorkflowDiagnostic CommandDiagnostic(string code, string message, Guid settingId, string? jsonPointer = null)
        => new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Command");
}
