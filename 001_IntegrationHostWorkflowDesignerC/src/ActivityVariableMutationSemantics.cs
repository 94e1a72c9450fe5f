/*
 * Validates and applies Set Variable edits to a transformer action list, where each action is a
 * JSON object and the Set Variable actions are picked out by their `$type`. TryReadPublicPayload
 * checks an incoming JSON payload and keeps its expected actions and mutation as compact JSON
 * text. TryParseMutation turns the mutation object into a ParsedActivityVariableMutation of kind
 * add, addBatch, delete, move or edit. TryApplyMutation checks that mutation against the current
 * list and builds the desired list on a deep copy, reporting failures as WorkflowDiagnostic
 * values. Property checks are spread over the validators below, and source identity is checked by
 * ActivityMappingMutationSemantics, whose messages are reworded for variables.
 */
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravaZo.WorkflowExpressions;
using DravaZo.WorkflowConditionSets;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class ActivityVariableMutationSemantics
{
    /// <summary>
    /// Type name that a `$type` value must match exactly, before its first comma, for an action to
    /// count as a Set Variable action.
    /// </summary>
    private const string VariableType = "DravaZo.Functions.Settings.CreateVariableTransformerAction";
    /// <summary>
    /// Assembly simple name that must follow the type name in `$type`; it is compared
    /// case-insensitively after parsing, so version, culture and key-token parts do not affect the
    /// match.
    /// </summary>
    private const string WorkflowAssembly = "DravaZoWorkflow";

    /// <summary>
    /// Properties an edit may change; a new variable's properties that appear here are checked by
    /// the same rules. Any other property that differs between the current and replacement objects
    /// makes the edit fail.
    /// </summary>
    private static readonly HashSet<string> EditableVariableProperties = new(StringComparer.Ordinal)
    {
        "VariableName", "SampleVariableValue", "SampleValueIsDefaultValue", "FromPath", "FromSetting",
        "FromDirection", "FromType", "FromNamespaces", "Encoding", "Format", "TextFormat", "Truncation",
        "TruncationLength", "PaddingLength", "Remove", "Replace", "ReplaceWith", "Lookup"
    };

    /// <summary>
    /// Every property a new variable may carry: the editable set plus `$type`, Start, End and
    /// IsActivityBinding. A new variable with any other property name is rejected before its values
    /// are looked at.
    /// </summary>
    private static readonly HashSet<string> KnownVariableProperties = new(StringComparer.Ordinal)
    {
        "$type", "VariableName", "SampleVariableValue", "SampleValueIsDefaultValue", "FromPath", "FromSetting",
        "FromDirection", "FromType", "FromNamespaces", "Start", "End", "Encoding", "Format", "IsActivityBinding",
        "TextFormat", "Truncation", "TruncationLength", "PaddingLength", "Remove", "Replace", "ReplaceWith", "Lookup"
    };

    /// <summary>
    /// Properties a new variable must supply; the rest of the known set may be left out.
    /// </summary>
    private static readonly string[] RequiredNewVariableProperties =
    [
        "$type", "VariableName", "SampleVariableValue", "SampleValueIsDefaultValue", "FromPath", "FromSetting",
        "FromDirection", "FromType", "FromNamespaces"
    ];

    /// <summary>
    /// Succeeds only when the payload has exactly the four properties, both ids are non-empty GUID
    /// strings, expectedActions is an array of objects only, and mutation parses as a supported
    /// kind. The parsed mutation is thrown away here and only its text is kept.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken payloadToken,
        out MutateActivityVariableV1 command)
    {
        // Gives the out parameter a value with empty GUIDs and empty JSON so that it is assigned
        // on every failing return.
        command = new MutateActivityVariableV1(
            Guid.Empty,
            Guid.Empty,
            "[]",
            "{}");
        if (payloadToken is not JObject payload ||
            !HasExactProperties(
                payload,
                "activitySettingId",
                "transformerHostSettingId",
                "expectedActions",
                "mutation") ||
            !TryReadNonEmptyGuid(payload["activitySettingId"], out var activitySettingId) ||
            !TryReadNonEmptyGuid(payload["transformerHostSettingId"], out var transformerHostSettingId) ||
            payload["expectedActions"] is not JArray expectedActions ||
            expectedActions.Any(action => action is not JObject) ||
            payload["mutation"] is not JObject mutationValue ||
            !TryParseMutation(mutationValue, out _))
        {
            return false;
        }

        // Stores expectedActions and mutation as unindented JSON text; CreatePublicPayload can
        // rebuild a payload object from parsed forms of them.
        command = new MutateActivityVariableV1(
            activitySettingId,
            transformerHostSettingId,
            expectedActions.ToString(Formatting.None),
            mutationValue.ToString(Formatting.None));
        return true;
    }

    /// <summary>
    /// Checks the mutation against currentActions and builds the result on desiredActions, a deep
    /// copy, so the caller's list never changes. Index checks use the current list. On failure it
    /// returns false with a specific diagnostic; on success the diagnostic stays the valid code
    /// with an empty message, and noChange reports a move or edit that leaves the list as it was.
    /// </summary>
    private static bool TryApplyMutation(
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        JArray currentActions,
        ParsedActivityVariableMutation mutation,
        Guid activitySettingId,
        out JArray desiredActions,
        out string description,
        out bool noChange,
        out WorkflowDiagnostic diagnostic)
    {
        desiredActions = (JArray)currentActions.DeepClone();
        description = GetDescription(mutation.Kind);
        noChange = false;
        diagnostic = Diagnostic("command.variable.mutation.valid", string.Empty);
        switch (mutation.Kind)
        {
            case ActivityVariableMutationKind.Add:
                // An insertion gap can equal Count, which appends. With 3 actions, gaps 0 to 3 are
                // valid.
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        "command.variable.add.gap.invalid",
                        "The Set Variable insertion gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }
                // This text only shows when Variable is null, because TryValidateNewVariable
                // overwrites addError whenever it is called.
                var addError = "A Set Variable add requires one Variable object.";
                if (mutation.Variable is null ||
                    !TryValidateNewVariable(
                        mutation.Variable,
                        state,
                        activityEntry,
                        activitySettingId,
                        out addError))
                {
                    diagnostic = Diagnostic(
                        "command.variable.add.value.invalid",
                        addError,
                        activitySettingId);
                    return false;
                }
                desiredActions.Insert(mutation.RowIndex, mutation.Variable.DeepClone());
                return true;
            case ActivityVariableMutationKind.AddBatch:
                // The range check runs before the count check, so a bad gap is reported first even
                // when the batch size is also wrong.
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        "command.variable.addBatch.gap.invalid",
                        "The Set Variable batch insertion gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }
                // Repeats the 2 to 8 object rule from TryParseMutation so this method gives a
                // clear diagnostic on any parsed mutation it is handed.
                if (mutation.Variables is null ||
                    mutation.Variables.Count is < 2 or > 8 ||
                    mutation.Variables.Any(value => value is not JObject))
                {
                    diagnostic = Diagnostic(
                        "command.variable.addBatch.value.invalid",
                        "A Set Variable batch requires two to eight Variable objects.",
                        activitySettingId);
                    return false;
                }

                // Names already used by Set Variable actions in the list, compared
                // case-insensitively. Blank names are left out, so a new variable never collides
                // with an unnamed one.
                var existingNames = new HashSet<string>(
                    currentActions.OfType<JObject>()
                        .Where(IsVariable)
                        .Select(value => value["VariableName"]?.Value<string>() ?? string.Empty)
                        .Where(value => value.Length > 0),
                    StringComparer.OrdinalIgnoreCase);
                // Each batch entry is validated first and then added to the name set. A name
                // clashes with both the existing actions and the earlier entries in the batch, so
                // "Total" and "total" in one batch are rejected.
                foreach (var variable in mutation.Variables.OfType<JObject>())
                {
                    var batchError = "A Set Variable batch contains an invalid Variable object.";
                    if (!TryValidateNewVariable(
                            variable,
                            state,
                            activityEntry,
                            activitySettingId,
                            out batchError))
                    {
                        diagnostic = Diagnostic(
                            "command.variable.addBatch.value.invalid",
                            batchError,
                            activitySettingId);
                        return false;
                    }
                    var variableName = variable["VariableName"]?.Value<string>() ?? string.Empty;
                    if (!existingNames.Add(variableName))
                    {
                        diagnostic = Diagnostic(
                            "command.variable.addBatch.name.duplicate",
                            "The Set Variable batch contains a case-insensitive variable-name collision.",
                            activitySettingId);
                        return false;
                    }
                }

                // Advancing the index keeps the batch in order. With gap 2 and three variables,
                // they land at positions 2, 3 and 4.
                var insertionIndex = mutation.RowIndex;
                foreach (var variable in mutation.Variables.OfType<JObject>())
                {
                    desiredActions.Insert(insertionIndex++, ((JObject)variable).DeepClone());
                }
                return true;
            case ActivityVariableMutationKind.Delete:
                // Delete only removes Set Variable rows; an index that points at any other kind of
                // action is rejected.
                if (!TryGetVariableAt(currentActions, mutation.RowIndex, out _, out var deleteError))
                {
                    diagnostic = Diagnostic(
                        "command.variable.delete.row.invalid",
                        deleteError,
                        activitySettingId);
                    return false;
                }
                desiredActions.RemoveAt(mutation.RowIndex);
                return true;
            case ActivityVariableMutationKind.Move:
                if (!TryGetVariableAt(currentActions, mutation.RowIndex, out _, out var moveError))
                {
                    diagnostic = Diagnostic(
                        "command.variable.move.row.invalid",
                        moveError,
                        activitySettingId);
                    return false;
                }
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        "command.variable.move.gap.invalid",
                        "The Set Variable destination gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }
                // The gap is counted before the row is removed. Removing the row shifts every
                // later position down by one, so a gap past the row is reduced by one. Example
                // with 5 rows: moving row 1 to gap 4 removes it and inserts at 3, just before the
                // row that was at index 4.
                var moved = desiredActions[mutation.RowIndex];
                desiredActions.RemoveAt(mutation.RowIndex);
                var insertion = mutation.TargetGapIndex > mutation.RowIndex
                    ? mutation.TargetGapIndex - 1
                    : mutation.TargetGapIndex;
                desiredActions.Insert(insertion, moved);
                // Gaps on either side of the row itself give back the same position: for row 1,
                // gap 1 inserts at 1, and gap 2 becomes 1. Either case is reported as noChange.
                noChange = insertion == mutation.RowIndex;
                return true;
            case ActivityVariableMutationKind.Edit:
                // The null check only narrows the type for the compiler; a successful
                // TryGetVariableAt always sets the variable.
                if (!TryGetVariableAt(currentActions, mutation.RowIndex, out var currentVariable, out var editError) ||
                    currentVariable is null)
                {
                    diagnostic = Diagnostic(
                        "command.variable.edit.row.invalid",
                        editError,
                        activitySettingId);
                    return false;
                }
                var replacementError = "A Set Variable edit requires one replacement Variable object.";
                if (mutation.Variable is null ||
                    !TryValidateEditedVariable(
                        currentVariable,
                        mutation.Variable,
                        state,
                        activityEntry,
                        activitySettingId,
                        out replacementError))
                {
                    diagnostic = Diagnostic(
                        "command.variable.edit.value.invalid",
                        replacementError,
                        activitySettingId);
                    return false;
                }
                // The merged object keeps every property of the current action and takes only
                // editable values from the replacement. Since validation has already ruled out
                // changes to other properties, the merge changes nothing that was not allowed.
                var merged = MergeEditableVariableProperties(currentVariable, mutation.Variable);
                noChange = JToken.DeepEquals(currentVariable, merged);
                // The list is only written when the content differs, so an edit that repeats the
                // current values leaves desiredActions equal to the current list.
                if (!noChange)
                {
                    desiredActions[mutation.RowIndex] = merged;
                }
                return true;
            default:
                diagnostic = Diagnostic(
                    "command.variable.mutation.unsupported",
                    "The Set Variable mutation kind is unsupported.",
                    activitySettingId);
                return false;
        }
    }

    /// <summary>
    /// Runs checks in this order: exact type, unknown properties, required properties, each
    /// property's value, then source identity against the document state. The first failure stops
    /// the checks and its message is returned.
    /// </summary>
    internal static bool TryValidateNewVariable(
        JObject variable,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        Guid activitySettingId,
        out string error)
    {
        error = string.Empty;
        if (!IsVariable(variable))
        {
            error = "A Set Variable add must contain the exact CreateVariableTransformerAction type and DravaZoWorkflow assembly.";
            return false;
        }
        var unknownProperty = variable.Properties().FirstOrDefault(
            property => !KnownVariableProperties.Contains(property.Name));
        if (unknownProperty is not null)
        {
            error = "A new Set Variable action cannot introduce the unsupported property '" + unknownProperty.Name + "'.";
            return false;
        }
        var missingProperty = RequiredNewVariableProperties.FirstOrDefault(
            propertyName => variable.Property(propertyName, StringComparison.Ordinal) is null);
        if (missingProperty is not null)
        {
            error = "A new Set Variable action requires the property '" + missingProperty + "'.";
            return false;
        }
        foreach (var property in variable.Properties())
        {
            // `$type` has already been checked by IsVariable and has no value rule of its own.
            if (property.Name == "$type")
            {
                continue;
            }
            if (!TryValidateNewVariableProperty(property.Name, property.Value, activitySettingId, out error))
            {
                return false;
            }
        }
        // The source properties must point to a valid source for this activity in the document.
        // The shared check words its errors for mappings, so they are reworded here.
        if (!ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                variable,
                state,
                activityEntry,
                out error))
        {
            error = TranslateSharedMessage(error);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Compares the union of both objects' property names. Unchanged properties are skipped. A
    /// changed or removed property must be editable, a removed editable property is rejected, and a
    /// changed value must pass the editable rules with blank names not allowed.
    /// </summary>
    private static bool TryValidateEditedVariable(
        JObject current,
        JObject replacement,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        Guid activitySettingId,
        out string error)
    {
        error = string.Empty;
        // A replacement whose `$type` text differs from the current one but still passes this
        // check is still rejected below, because `$type` is not editable.
        if (!IsVariable(replacement))
        {
            error = "A Set Variable edit must retain the exact CreateVariableTransformerAction type and DravaZoWorkflow assembly.";
            return false;
        }
        var propertyNames = new HashSet<string>(current.Properties().Select(property => property.Name), StringComparer.Ordinal);
        propertyNames.UnionWith(replacement.Properties().Select(property => property.Name));
        var changedSourceIdentity = false;
        foreach (var propertyName in propertyNames)
        {
            var currentProperty = current.Property(propertyName, StringComparison.Ordinal);
            var replacementProperty = replacement.Property(propertyName, StringComparison.Ordinal);
            if (currentProperty is not null &&
                replacementProperty is not null &&
                JToken.DeepEquals(currentProperty.Value, replacementProperty.Value))
            {
                continue;
            }
            if (!EditableVariableProperties.Contains(propertyName))
            {
                error = "A Set Variable edit cannot alter or remove the preserved property '" + propertyName + "'.";
                return false;
            }
            if (replacementProperty is null)
            {
                error = "A Set Variable edit cannot remove the editable property '" + propertyName + "'; set its explicit value instead.";
                return false;
            }
            if (!TryValidateEditableVariableProperty(
                    propertyName,
                    replacementProperty.Value,
                    activitySettingId,
                    false,
                    out error))
            {
                return false;
            }
            // The source is checked against the document again only when FromSetting,
            // FromDirection or FromType changed, since these three decide which source the
            // variable reads from.
            changedSourceIdentity |= propertyName is "FromSetting" or "FromDirection" or "FromType";
        }
        if (changedSourceIdentity &&
            !ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                replacement,
                state,
                activityEntry,
                out error))
        {
            error = TranslateSharedMessage(error);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Starts from a deep copy of the current action so that properties the replacement leaves out
    /// or may not change are kept. Editable properties that differ or are new are copied from the
    /// replacement, and new ones are added at the end of the object.
    /// </summary>
    private static JObject MergeEditableVariableProperties(JObject current, JObject replacement)
    {
        var merged = (JObject)current.DeepClone();
        foreach (var property in replacement.Properties())
        {
            if (!EditableVariableProperties.Contains(property.Name))
            {
                continue;
            }
            var existing = current.Property(property.Name, StringComparison.Ordinal);
            if (existing is null || !JToken.DeepEquals(existing.Value, property.Value))
            {
                merged[property.Name] = property.Value.DeepClone();
            }
        }
        return merged;
    }

    /// <summary>
    /// Editable properties use the editable rules, with a blank name allowed. Start and End must be
    /// the integer 0, and IsActivityBinding must be Boolean false. Any other name fails, although
    /// the known-property check has normally rejected it already.
    /// </summary>
    private static bool TryValidateNewVariableProperty(
        string propertyName,
        JToken value,
        Guid activitySettingId,
        out string error)
    {
        if (EditableVariableProperties.Contains(propertyName))
        {
            return TryValidateEditableVariableProperty(
                propertyName,
                value,
                activitySettingId,
                true,
                out error);
        }

        error = string.Empty;
        switch (propertyName)
        {
            case "Start" or "End":
                // Only an Integer token of 0 passes; 0.0 or the string "0" is rejected.
                if (!TryReadInt32(value, out var zeroValue) || zeroValue != 0)
                {
                    error = "A new Set Variable property '" + propertyName + "' must be the canonical value 0.";
                    return false;
                }
                return true;
            case "IsActivityBinding":
                if (value.Type != JTokenType.Boolean || value.Value<bool>())
                {
                    error = "A new Set Variable IsActivityBinding value must be false when present.";
                    return false;
                }
                return true;
            default:
                error = "A new Set Variable property '" + propertyName + "' is unsupported.";
                return false;
        }
    }

    /// <summary>
    /// Checks only the type and range of one value. allowBlankVariableName is true for new
    /// variables and false for edits.
    /// </summary>
    private static bool TryValidateEditableVariableProperty(
        string propertyName,
        JToken value,
        Guid activitySettingId,
        bool allowBlankVariableName,
        out string error)
    {
        error = string.Empty;
        switch (propertyName)
        {
            case "VariableName":
                return TryValidateVariableName(value, allowBlankVariableName, out error);
            // These accept any string, including an empty one, but not null or numbers.
            case "SampleVariableValue" or "FromPath" or "Format" or "Remove" or "Lookup"
                or "Replace" or "ReplaceWith":
                if (value.Type != JTokenType.String)
                {
                    error = "Set Variable property '" + propertyName + "' must be a string.";
                    return false;
                }
                return true;
            case "SampleValueIsDefaultValue":
                if (value.Type != JTokenType.Boolean)
                {
                    error = "Set Variable SampleValueIsDefaultValue must be a Boolean.";
                    return false;
                }
                return true;
            case "FromSetting":
                // Any format that Guid.TryParse accepts is allowed, and an empty GUID passes here;
                // the source identity check decides whether the setting exists.
                if (!TryReadGuid(value, out _))
                {
                    error = "Set Variable FromSetting must be a GUID string.";
                    return false;
                }
                return true;
            case "FromDirection":
                // Enum-like values are checked as integer ranges with both ends included; for
                // example, FromDirection accepts 0, 1 and 2.
                return TryValidateIntegerRange(value, 0, 2, propertyName, out error);
            case "FromType":
                return TryValidateIntegerRange(value, 0, 16, propertyName, out error);
            case "Encoding":
                return TryValidateIntegerRange(value, 0, 12, propertyName, out error);
            case "TextFormat":
                return TryValidateIntegerRange(value, 0, 4, propertyName, out error);
            case "Truncation":
                return TryValidateIntegerRange(value, 0, 3, propertyName, out error);
            case "PaddingLength" or "TruncationLength":
                if (!TryReadInt32(value, out var lengthValue) || lengthValue < 0)
                {
                    error = "Set Variable property '" + propertyName + "' must be a non-negative integer.";
                    return false;
                }
                return true;
            case "FromNamespaces":
                // Namespaces must be an object whose values are all strings. An empty object
                // passes.
                if (!TryValidateNamespaceObject(value))
                {
                    error = "Set Variable FromNamespaces must be an object containing only string values.";
                    return false;
                }
                return true;
            default:
                error = "Set Variable property '" + propertyName + "' is not editable by this command.";
                return false;
        }
    }

    /// <summary>
    /// Only the exactly empty string counts as blank, and only when allowBlank is set.
    /// Whitespace-only or padded names fail either way; for example, " Total" is rejected and
    /// "Total" passes.
    /// </summary>
    private static bool TryValidateVariableName(
        JToken value,
        bool allowBlank,
        out string error)
    {
        error = string.Empty;
        if (value.Type != JTokenType.String)
        {
            error = "Set Variable VariableName must be a string.";
            return false;
        }
        var variableName = value.Value<string>() ?? string.Empty;
        if (variableName.Length == 0 && allowBlank)
        {
            return true;
        }
        if (string.IsNullOrWhiteSpace(variableName))
        {
            error = "Set Variable VariableName must not be blank once edited.";
            return false;
        }
        if (variableName != variableName.Trim())
        {
            error = "Set Variable VariableName must be trimmed before the edit is committed.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the public payload shape from a command and parsed JSON, writing the GUIDs in their
    /// default string form. Deep copies keep the payload separate from the caller's objects.
    /// </summary>
    private static JObject CreatePublicPayload(
        MutateActivityVariableV1 command,
        JArray expectedActions,
        JObject mutation)
    {
        return new JObject
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["transformerHostSettingId"] = command.TransformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions.DeepClone(),
            ["mutation"] = mutation.DeepClone()
        };
    }

    /// <summary>
    /// Accepts only a JSON array whose elements are all objects. Parse errors of the two caught
    /// kinds return false with an empty array, and a null string is parsed as empty text.
    /// </summary>
    private static bool TryParseActions(string actionsJson, out JArray actions)
    {
        actions = [];
        try
        {
            if (WorkflowJsonSemantics.ParseToken(actionsJson ?? string.Empty) is not JArray parsedActions ||
                parsedActions.Any(action => action is not JObject))
            {
                return false;
            }
            actions = (JArray)parsedActions.DeepClone();
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the text and passes the resulting object to the JObject overload. Text that is not a
    /// JSON object, or that raises one of the two caught exceptions, returns false.
    /// </summary>
    private static bool TryParseMutation(
        string mutationJson,
        out ParsedActivityVariableMutation mutation)
    {
        mutation = null!;
        try
        {
            return WorkflowJsonSemantics.ParseToken(mutationJson ?? string.Empty) is JObject value &&
                   TryParseMutation(value, out mutation);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each kind must have exactly its own property set, and its index properties must be 32-bit
    /// integers. For add and addBatch, RowIndex holds the gap index. TargetGapIndex is -1 for every
    /// kind except move. The parts kept are deep copies, so later changes to the input do not
    /// affect the result.
    /// </summary>
    private static bool TryParseMutation(
        JObject value,
        out ParsedActivityVariableMutation mutation)
    {
        mutation = null!;
        if (value["kind"]?.Type != JTokenType.String)
        {
            return false;
        }
        var kind = value["kind"]!.Value<string>() ?? string.Empty;
        if (string.Equals(kind, "add", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "gapIndex", "variable") &&
            TryReadInt32(value["gapIndex"], out var add) &&
            value["variable"] is JObject addedVariable)
        {
            mutation = new ParsedActivityVariableMutation(
                ActivityVariableMutationKind.Add,
                add,
                -1,
                (JObject)addedVariable.DeepClone(),
                null,
                (JObject)value.DeepClone());
            return true;
        }
        if (string.Equals(kind, "addBatch", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "gapIndex", "variables") &&
            TryReadInt32(value["gapIndex"], out var batchInsertionIndex) &&
            value["variables"] is JArray variables)
        {
            var count = variables.Count;
            // A batch with fewer than 2 or more than 8 entries, or with a non-object entry, skips
            // this branch; no later branch accepts the addBatch kind, so the method returns false.
            if (count is >= 2 and <= 8 && variables.All(variable => variable is JObject))
            {
                mutation = new ParsedActivityVariableMutation(
                    ActivityVariableMutationKind.AddBatch,
                    batchInsertionIndex,
                    -1,
                    null,
                    (JArray)variables.DeepClone(),
                    (JObject)value.DeepClone());
                return true;
            }
        }
        if (string.Equals(kind, "delete", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "rowIndex") &&
            TryReadInt32(value["rowIndex"], out var deleteRow))
        {
            mutation = new ParsedActivityVariableMutation(
                ActivityVariableMutationKind.Delete,
                deleteRow,
                -1,
                null,
                null,
                (JObject)value.DeepClone());
            return true;
        }
        if (string.Equals(kind, "move", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "rowIndex", "targetGapIndex") &&
            TryReadInt32(value["rowIndex"], out var moveRow) &&
            TryReadInt32(value["targetGapIndex"], out var targetGap))
        {
            mutation = new ParsedActivityVariableMutation(
                ActivityVariableMutationKind.Move,
                moveRow,
                targetGap,
                null,
                null,
                (JObject)value.DeepClone());
            return true;
        }
        if (string.Equals(kind, "edit", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "rowIndex", "variable") &&
            TryReadInt32(value["rowIndex"], out var editRow) &&
            value["variable"] is JObject editedVariable)
        {
            mutation = new ParsedActivityVariableMutation(
                ActivityVariableMutationKind.Edit,
                editRow,
                -1,
                (JObject)editedVariable.DeepClone(),
                null,
                (JObject)value.DeepClone());
            return true;
        }
        return false;
    }

    /// <summary>
    /// A JObject cannot hold two properties with the same name, so equal counts plus every name
    /// being in the list means the object has exactly these names. Names are case-sensitive, so
    /// "RowIndex" does not match "rowIndex".
    /// </summary>
    private static bool HasExactProperties(JObject value, params string[] propertyNames)
    {
        return value.Properties().Count() == propertyNames.Length &&
               value.Properties().All(property =>
                   propertyNames.Contains(property.Name, StringComparer.Ordinal));
    }

    /// <summary>
    /// Succeeds only for an index inside the list whose element is a Set Variable object. On
    /// success the element from the list itself is returned, not a copy.
    /// </summary>
    private static bool TryGetVariableAt(
        JArray actions,
        int index,
        out JObject? variable,
        out string error)
    {
        variable = null;
        error = string.Empty;
        if (index < 0 || index >= actions.Count)
        {
            error = "The Set Variable row index is outside the current transformer action list.";
            return false;
        }
        if (actions[index] is not JObject candidate || !IsVariable(candidate))
        {
            error = "The selected transformer action row is not an exact Set Variable action and cannot be changed by this command.";
            return false;
        }
        variable = candidate;
        return true;
    }

    /// <summary>
    /// A missing `$type`, or one that is not a string, means the object is not a Set Variable
    /// action.
    /// </summary>
    private static bool IsVariable(JObject value)
    {
        return value["$type"]?.Type == JTokenType.String &&
               IsExactWorkflowType(value["$type"]!.Value<string>() ?? string.Empty, VariableType);
    }

    /// <summary>
    /// Splits at the first comma. The type name must match exactly; the rest is parsed as an
    /// assembly name and only its simple name is compared. A `$type` without a comma, or with an
    /// assembly part that cannot be parsed, does not match.
    /// </summary>
    private static bool IsExactWorkflowType(string rawTypeName, string expectedTypeName)
    {
        var comma = rawTypeName.IndexOf(',');
        if (comma < 0)
        {
            return false;
        }
        var typeName = rawTypeName[..comma].Trim();
        var assemblyName = rawTypeName[(comma + 1)..].Trim();
        if (!string.Equals(typeName, expectedTypeName, StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            var parsed = new AssemblyName(assemblyName);
            return string.Equals(parsed.Name, WorkflowAssembly, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// Fails for a missing token, a non-string token, unparsable text and an empty GUID.
    /// </summary>
    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return TryReadGuid(token, out value) && value != Guid.Empty;
    }

    private static bool TryReadGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return token is not null &&
               token.Type == JTokenType.String &&
               Guid.TryParse(token.Value<string>(), out value);
    }

    /// <summary>
    /// Only Integer tokens pass, so 1.5 and "1" fail. A value outside the Int32 range raises an
    /// exception when converted, which is caught here and gives false.
    /// </summary>
    private static bool TryReadInt32(JToken? token, out int value)
    {
        value = 0;
        if (token?.Type != JTokenType.Integer)
        {
            return false;
        }
        try
        {
            value = token.Value<int>();
            return true;
        }
        catch (Exception error) when (error is FormatException or OverflowException or InvalidCastException)
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Both limits are inclusive: with 0 and 4, the values 0 through 4 pass, while -1, 5 and
    /// non-integers fail.
    /// </summary>
    private static bool TryValidateIntegerRange(
        JToken value,
        int minimum,
        int maximum,
        string propertyName,
        out string error)
    {
        error = string.Empty;
        if (!TryReadInt32(value, out var integerValue) || integerValue < minimum || integerValue > maximum)
        {
            error = $"Set Variable property '{propertyName}' must be an integer from {minimum} to {maximum}.";
            return false;
        }
        return true;
    }

    private static bool TryValidateNamespaceObject(JToken value)
    {
        return value is JObject namespaces &&
               namespaces.Properties().All(property => property.Value.Type == JTokenType.String);
    }

    /// <summary>
    /// Replaces "mapping" in any letter case with lowercase "variable"; for example, "x.Mapping.y"
    /// becomes "x.variable.y".
    /// </summary>
    private static string TranslateSharedCode(string code)
    {
        return code.Replace("mapping", "variable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The order of the replacements matters. The whole phrase has to be replaced before the bare
    /// word "Mapping", otherwise that word would already have been changed and the phrase would no
    /// longer match. The matches are case-sensitive, so "MAPPING" is left as it is.
    /// </summary>
    private static string TranslateSharedMessage(string message)
    {
        return message
            .Replace("private Mapping list", "private transformer list", StringComparison.Ordinal)
            .Replace("Mapping", "Variable transformer", StringComparison.Ordinal)
            .Replace("mapping", "variable transformer", StringComparison.Ordinal);
    }

    /// <summary>
    /// Kinds not listed get the general wording.
    /// </summary>
    private static string GetDescription(ActivityVariableMutationKind kind)
    {
        return kind switch
        {
            ActivityVariableMutationKind.Add => "Add Set Variable transformer",
            ActivityVariableMutationKind.AddBatch => "Add Set Variable transformers",
            ActivityVariableMutationKind.Delete => "Delete Set Variable transformer",
            ActivityVariableMutationKind.Move => "Move Set Variable transformer",
            ActivityVariableMutationKind.Edit => "Edit Set Variable transformer",
            _ => "Mutate Set Variable transformer"
        };
    }

    /// <summary>
    /// Builds a rejected result with no actions or description, carrying one error diagnostic.
    /// </summary>
    private static ActivityVariableMutationBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
    {
        return new ActivityVariableMutationBuildResult(
            ActivityVariableMutationBuildStatus.Rejected,
            null,
            null,
            Diagnostic(code, message, settingId, jsonPointer));
    }

    /// <summary>
    /// Every diagnostic built here has Error severity and the source "Command". This includes the
    /// valid-mutation default set in TryApplyMutation, where only the code and the empty message
    /// show that nothing failed.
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
            "Command");
    }
}
