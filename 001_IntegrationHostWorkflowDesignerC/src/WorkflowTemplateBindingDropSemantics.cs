/*
 * Turns a drop of a received field into edits of the workflow document. The public payload is
 * written and read back in a strict form that has exactly one key set and JSON null for an absent
 * formatter or structured source. Build applies each binding in turn with TryApply, rebuilding the
 * document state after every step. It then makes one change set from the difference between the
 * first and the last document. TryApply checks the source, the destination, the template, the
 * selection and the formatter. It then finds or creates the receiver's variable host, reuses or
 * adds a Set Variable row, and splices the variable reference into the template text.
 */
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Drops a field of the receiver's message into a sender's message template: the field becomes a
/// workflow variable of the receiver (a Set Variable row in the host linked by
/// VariableTransformers, created with the command's id when the receiver has none), and the
/// selected text of the template becomes ${Name}, or ${Name:formatter}. A row that already reads
/// the same field is reused. The whole drop, or the whole batch, is one history item.
/// </summary>
internal static class WorkflowTemplateBindingDropSemantics
{
    /// <summary>
    /// The $type given to a new Set Variable row. Rows are matched for reuse by type through
    /// IsExactWorkflowType, not by this exact string.
    /// </summary>
    private const string VariableType = "DravaZo.Functions.Settings.CreateVariableTransformerAction, DravaZoWorkflow";
    /// <summary>
    /// The $type of a variables host created when the receiver links none.
    /// </summary>
    private const string HostType = "DravaZo.Functions.Settings.TransformerSetting, DravaZoWorkflow";

    /// <summary>
    /// The 13 keys CreatePublicPayload writes. TryReadPublicPayload requires this exact set, so a
    /// new payload member must be added in both places.
    /// </summary>
    private static readonly string[] PayloadProperties =
    [
        "sourceSettingId", "sourcePath", "sourceDescription", "sourceSample", "sourceNamespaces",
        "destinationSettingId", "expectedTemplateText", "selectionStart", "selectionEnd",
        "workflowVariableTransformerSettingId", "formatter", "replacementText", "structuredSource",
    ];

    /// <summary>Formatting rows that change a variable's value; a reused row has none of them.</summary>
    private static readonly string[] FormattingProperties =
        ["Format", "Encoding", "TextFormat", "Truncation", "PaddingLength", "Remove", "Replace", "Lookup", "Start", "End"];

    /// <summary>
    /// IDs are written in "D" form. An absent formatter or structured source is written as explicit
    /// JSON null, because the reader requires every key to be present.
    /// </summary>
    internal static JObject CreatePublicPayload(InsertReceiverHl7V2BindingIntoSenderTemplateV1 command) => new()
    {
        ["sourceSettingId"] = command.SourceSettingId.ToString("D"),
        ["sourcePath"] = command.SourcePath,
        ["sourceDescription"] = command.SourceDescription,
        ["sourceSample"] = command.SourceSample,
        ["sourceNamespaces"] = new JObject(command.SourceNamespaces.Select(pair => new JProperty(pair.Key, pair.Value))),
        ["destinationSettingId"] = command.DestinationSettingId.ToString("D"),
        ["expectedTemplateText"] = command.ExpectedTemplateText,
        ["selectionStart"] = command.SelectionStart,
        ["selectionEnd"] = command.SelectionEnd,
        ["workflowVariableTransformerSettingId"] = command.WorkflowVariableTransformerSettingId.ToString("D"),
        ["formatter"] = command.Formatter is { } formatter
            ? new JObject
            {
                ["kind"] = (int)formatter.Kind,
                ["length"] = formatter.Length,
                ["text"] = formatter.Text,
                ["replacement"] = formatter.Replacement,
                ["customFormat"] = formatter.CustomFormat,
            }
            : JValue.CreateNull(),
        ["replacementText"] = command.ReplacementText,
        ["structuredSource"] = command.StructuredSource is { } source
            ? new JObject { ["messageType"] = source.MessageType, ["direction"] = source.Direction }
            : JValue.CreateNull(),
    };

    /// <summary>
    /// Wraps each binding's public payload in one bindings array, in the command's order.
    /// </summary>
    internal static JObject CreatePublicBatchPayload(InsertReceiverHl7V2BindingsIntoSenderTemplateBatchV1 command) =>
        new() { ["bindings"] = new JArray(command.Bindings.Select(CreatePublicPayload)) };

    /// <summary>The payload must hold exactly the properties CreatePublicPayload writes, each of its type.</summary>
    internal static bool TryReadPublicPayload(JToken? token, out InsertReceiverHl7V2BindingIntoSenderTemplateV1 command)
    {
        command = null!;
        // The count check plus the presence check rule out extra keys. TryGuid also rejects empty
        // GUIDs, and every namespace value must be a JSON string.
        if (token is not JObject payload
            || payload.Count != PayloadProperties.Length
            || PayloadProperties.Any(name => payload.Property(name, StringComparison.Ordinal) is null)
            || !TryGuid(payload["sourceSettingId"], out var sourceId)
            || !TryGuid(payload["destinationSettingId"], out var destinationId)
            || !TryGuid(payload["workflowVariableTransformerSettingId"], out var hostId)
            || new[] { "sourcePath", "sourceDescription", "sourceSample", "expectedTemplateText", "replacementText" }
                .Any(name => payload[name]!.Type != JTokenType.String)
            || payload["selectionStart"]!.Type != JTokenType.Integer
            || payload["selectionEnd"]!.Type != JTokenType.Integer
            || payload["sourceNamespaces"] is not JObject namespaces
            || namespaces.Properties().Any(property => property.Value.Type != JTokenType.String))
        {
            return false;
        }

        WorkflowTemplateVariableFormatterV1? formatter = null;
        if (payload["formatter"] is JObject formatterJson)
        {
            // The kind must be an integer that the enum defines, the length an integer, and text,
            // replacement and customFormat strings. Whether those values fit the kind is checked
            // later by TryFormatterText.
            if (formatterJson["kind"]?.Type != JTokenType.Integer
                || !Enum.IsDefined(typeof(WorkflowTemplateVariableFormatterKindV1), formatterJson["kind"]!.Value<int>())
                || formatterJson["length"]?.Type != JTokenType.Integer
                || new[] { "text", "replacement", "customFormat" }.Any(name => formatterJson[name]?.Type != JTokenType.String))
            {
                return false;
            }
            formatter = new(
                (WorkflowTemplateVariableFormatterKindV1)formatterJson["kind"]!.Value<int>(),
                formatterJson["length"]!.Value<int>(),
                formatterJson["text"]!.Value<string>()!,
                formatterJson["replacement"]!.Value<string>()!,
                formatterJson["customFormat"]!.Value<string>()!);
        }
        else if (payload["formatter"]!.Type != JTokenType.Null)
        {
            return false;
        }

        WorkflowStructuredTemplateBindingSourceV1? structured = null;
        // Both structured-source members must be integers. Their values are not range-checked
        // here.
        if (payload["structuredSource"] is JObject structuredJson)
        {
            if (structuredJson["messageType"]?.Type != JTokenType.Integer || structuredJson["direction"]?.Type != JTokenType.Integer)
            {
                return false;
            }
            structured = new(structuredJson["messageType"]!.Value<int>(), structuredJson["direction"]!.Value<int>());
        }
        else if (payload["structuredSource"]!.Type != JTokenType.Null)
        {
            return false;
        }

        command = new(
            sourceId,
            payload["sourcePath"]!.Value<string>()!,
            payload["sourceDescription"]!.Value<string>()!,
            payload["sourceSample"]!.Value<string>()!,
            namespaces.Properties().ToDictionary(property => property.Name, property => property.Value.Value<string>()!, StringComparer.Ordinal),
            destinationId,
            payload["expectedTemplateText"]!.Value<string>()!,
            payload["selectionStart"]!.Value<int>(),
            payload["selectionEnd"]!.Value<int>(),
            hostId,
            formatter,
            payload["replacementText"]!.Value<string>()!,
            structured);
        return true;
    }

    internal static bool TryReadPublicBatchPayload(JToken? token, out InsertReceiverHl7V2BindingsIntoSenderTemplateBatchV1 command)
    {
        command = null!;
        // The object must have exactly one key, bindings, holding a non-empty array.
        if (token is not JObject payload || payload.Count != 1 || payload["bindings"] is not JArray { Count: > 0 } items)
        {
            return false;
        }
        var bindings = new List<InsertReceiverHl7V2BindingIntoSenderTemplateV1>();
        foreach (var item in items)
        {
            // One unreadable item fails the whole batch; no partial command is returned.
            if (!TryReadPublicPayload(item, out var binding))
            {
                return false;
            }
            bindings.Add(binding);
        }
        command = new(bindings);
        return true;
    }

    /// <summary>
    /// A single drop goes through the same path as a batch, as a one-element list with its own
    /// public payload.
    /// </summary>
    internal static WorkflowTemplateBindingDropBuildStatus TryCreateChangeSet(
        WorkflowDocumentState state,
        Guid commandId,
        string kind,
        InsertReceiverHl7V2BindingIntoSenderTemplateV1 command,
        out WorkflowChangeSet? changeSet,
        out WorkflowDocumentState? nextState,
        out WorkflowDiagnostic diagnostic) =>
        Build(state, commandId, kind, CreatePublicPayload(command), "Insert a received field into the template", [command],
            out changeSet, out nextState, out diagnostic);

    /// <summary>
    /// The description gives the count, so three bindings read "Insert 3 received fields into the
    /// template".
    /// </summary>
    internal static WorkflowTemplateBindingDropBuildStatus TryCreateBatchChangeSet(
        WorkflowDocumentState state,
        Guid commandId,
        string kind,
        InsertReceiverHl7V2BindingsIntoSenderTemplateBatchV1 command,
        out WorkflowChangeSet? changeSet,
        out WorkflowDocumentState? nextState,
        out WorkflowDiagnostic diagnostic) =>
        Build(state, commandId, kind, CreatePublicBatchPayload(command), $"Insert {command.Bindings.Count} received fields into the template", command.Bindings,
            out changeSet, out nextState, out diagnostic);

    /// <summary>
    /// Bindings apply in order on one candidate document, so each expected template text is the text
    /// left by the bindings before it.
    /// </summary>
    private static WorkflowTemplateBindingDropBuildStatus Build(
        WorkflowDocumentState state,
        Guid commandId,
        string kind,
        JObject payload,
        string description,
        IReadOnlyList<InsertReceiverHl7V2BindingIntoSenderTemplateV1> bindings,
        out WorkflowChangeSet? changeSet,
        out WorkflowDocumentState? nextState,
        out WorkflowDiagnostic diagnostic)
    {
        changeSet = null;
        nextState = null;
        // A placeholder for the out parameter. On success it stays the ready code, and TryApply
        // overwrites it on each call.
        diagnostic = Diagnostic("command.bindingDrop.ready", string.Empty, null);
        if (bindings.Count == 0)
        {
            diagnostic = Diagnostic("command.bindingDrop.batch.empty", "A binding batch needs at least one binding.", null);
            return WorkflowTemplateBindingDropBuildStatus.Rejected;
        }
        // Each step gets a state built from the previous step's document, so later bindings see
        // earlier edits. For example, a host created by the first binding is found as the linked
        // host by the second, which passes only when it names that same host ID.
        var candidate = state;
        foreach (var binding in bindings)
        {
            if (!TryApply(candidate, binding, out var document, out diagnostic))
            {
                return WorkflowTemplateBindingDropBuildStatus.Rejected;
            }
            // The editor state is carried over unchanged; only the document advances.
            candidate = WorkflowDocumentState.Create(document, candidate.EditorState);
        }
        // A batch can leave the document as it was. For example, a template "${PatientName}"
        // selected whole, with a reused PatientName row, is rewritten to the same text.
        if (JToken.DeepEquals(candidate.Document, state.Document))
        {
            return WorkflowTemplateBindingDropBuildStatus.NoChange;
        }
        // One diff from the original state to the final candidate, so the whole batch undoes as
        // one history item.
        var diff = WorkflowLegacyMutation.BuildChangeSet(
            commandId, description, null, state.Document, state.EditorState, candidate.Document, candidate.EditorState);
        // The stored payload is the compact public form. The history group is null, and each
        // binding adds its destination, source and host IDs to the affected list, repeats
        // included.
        changeSet = new WorkflowChangeSet(
            commandId,
            kind,
            payload.ToString(Formatting.None),
            description,
            null,
            diff.ForwardOperations,
            diff.InverseOperations,
            bindings.SelectMany(binding => new[] { binding.DestinationSettingId, binding.SourceSettingId, binding.WorkflowVariableTransformerSettingId }),
            diff.AffectedJsonPointers);
        nextState = candidate;
        return WorkflowTemplateBindingDropBuildStatus.Ready;
    }

    private static bool TryApply(
        WorkflowDocumentState state,
        InsertReceiverHl7V2BindingIntoSenderTemplateV1 command,
        out JObject document,
        out WorkflowDiagnostic diagnostic)
    {
        // Each call works on a fresh clone of the given state's document, which is returned
        // through document on success.
        document = (JObject)state.Document.DeepClone();
        // Lookups go through the state's projection, which Build rebuilds after every binding.
        // Source and destination are resolved with different flag values.
        if (!state.Projection.TryResolveLogicalActivity(command.SourceSettingId, false, out var source, out diagnostic) || source is null)
        {
            return false;
        }
        // Only the root activity's fields can be dropped; other roles are rejected here.
        if (source.Role != WorkflowSettingRole.RootActivity)
        {
            diagnostic = Diagnostic("command.bindingDrop.source.invalid", "Only a field of the receiver's message can be dropped into a template.", command.SourceSettingId);
            return false;
        }
        if (!state.Projection.TryResolveLogicalActivity(command.DestinationSettingId, true, out var destination, out diagnostic) || destination is null)
        {
            return false;
        }
        // The destination must have MessageTemplate as a JSON string; null or any other token type
        // is rejected.
        if (destination.Setting["MessageTemplate"] is not JValue { Type: JTokenType.String } template)
        {
            diagnostic = Diagnostic("command.bindingDrop.template.unsupported", "The destination activity has no message template.", command.DestinationSettingId);
            return false;
        }
        var text = template.Value<string>()!;
        // An ordinal comparison: any change in the template, even in case or whitespace, makes the
        // drop stale.
        if (!string.Equals(text, command.ExpectedTemplateText, StringComparison.Ordinal))
        {
            diagnostic = Diagnostic("command.bindingDrop.template.stale", "The template changed after the field was dropped.", command.DestinationSettingId);
            return false;
        }
        // Requires 0 ≤ start ≤ end ≤ length. Equal values mean an insertion point, so for a
        // 10-character text, 3..3 inserts at 3 and 10..10 appends.
        if (command.SelectionStart < 0 || command.SelectionEnd < command.SelectionStart || command.SelectionEnd > text.Length)
        {
            diagnostic = Diagnostic("command.bindingDrop.selection.invalid", "The selection lies outside the template.", command.DestinationSettingId);
            return false;
        }
        // A path that is blank after trimming is rejected. The untrimmed path is still what goes
        // into FromPath.
        if (command.SourcePath.Trim().Length == 0)
        {
            diagnostic = Diagnostic("command.bindingDrop.path.invalid", "The dropped field has no path.", command.SourceSettingId);
            return false;
        }
        if (!TryFormatterText(command.Formatter, out var formatterText))
        {
            diagnostic = Diagnostic("command.bindingDrop.formatter.invalid", "The formatter is missing its length, text or format.", command.DestinationSettingId);
            return false;
        }

        // The receiver is the pattern entry behind the resolved source, read from the clone by
        // index.
        var pattern = (JArray)document["WorkflowPattern"]!;
        var receiver = (JObject)pattern[source.PatternIndex]!;
        var hostId = command.WorkflowVariableTransformerSettingId;
        JObject host;
        // When the receiver already links a host, the command must name that same host. Exactly
        // one setting must carry the ID, and it must hold a Transformers array.
        if (Guid.TryParse(receiver["VariableTransformers"]?.ToString(), out var linkedId) && linkedId != Guid.Empty)
        {
            var found = ActivityTransformerHostMutationSemantics.FindSettingsById(pattern, linkedId);
            if (linkedId != hostId || found.Count != 1 || found[0].Setting["Transformers"] is not JArray)
            {
                diagnostic = Diagnostic("command.bindingDrop.variableHost.stale", "The receiver's workflow variables are not the ones this drop was prepared for.", command.SourceSettingId);
                return false;
            }
            host = found[0].Setting;
        }
        else
        {
            // A new host needs an ID that is non-empty, not used by any setting and not linked by
            // any other setting.
            if (hostId == Guid.Empty || ActivityTransformerHostMutationSemantics.FindSettingsById(pattern, hostId).Count != 0
                || ActivityTransformerHostMutationSemantics.FindSettingsLinkingHost(pattern, hostId).Count != 0)
            {
                diagnostic = Diagnostic("command.bindingDrop.variableHost.collision", "The requested workflow variables host ID is empty or already in use.", hostId);
                return false;
            }
            // The new host takes the document's version, goes at the end of the pattern, and is
            // linked from the receiver by its ID text.
            host = new JObject
            {
                ["$type"] = HostType,
                ["Transformers"] = new JArray(),
                ["Id"] = hostId.ToString(),
                ["Version"] = ActivityTransformerHostMutationSemantics.GetDocumentVersion(pattern),
            };
            pattern.Add(host);
            receiver["VariableTransformers"] = hostId.ToString();
        }

        // Built first so ReadsSameField can compare against it. Without a structured source the
        // direction is 0 and the type is the HL7 v2 message type.
        var variable = new JObject
        {
            ["$type"] = VariableType,
            ["VariableName"] = string.Empty,
            ["SampleVariableValue"] = command.SourceSample,
            ["SampleValueIsDefaultValue"] = false,
            ["FromPath"] = command.SourcePath,
            ["FromSetting"] = command.SourceSettingId.ToString(),
            ["FromDirection"] = command.StructuredSource?.Direction ?? 0,
            ["FromType"] = command.StructuredSource?.MessageType ?? (int)DravaZo.BaseTypes.MessageTypes.HL7V2,
            ["FromNamespaces"] = new JObject(command.SourceNamespaces.Select(pair => new JProperty(pair.Key, pair.Value))),
        };
        var actions = (JArray)host["Transformers"]!;
        // The first existing row that reads the same field gives its name, and the new row is then
        // dropped. Otherwise name stays null.
        var name = actions.OfType<JObject>().FirstOrDefault(action => ReadsSameField(action, variable))?["VariableName"]?.ToString();
        if (name is null)
        {
            // Only a new row is checked against the source's identity; a reused row is taken as it
            // is.
            if (!ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(variable, state, source, out var error))
            {
                diagnostic = Diagnostic("command.bindingDrop.source.invalid", error, command.SourceSettingId);
                return false;
            }
            name = UniqueName(document, command);
            variable["VariableName"] = name;
            actions.Add(variable);
        }

        // Non-empty replacement text wins over the generated reference. Example: with name
        // PatientName and Truncate 10 the reference is ${PatientName:Truncate(10)}, so "Hi X!"
        // with selection 3..4 becomes "Hi ${PatientName:Truncate(10)}!".
        var inserted = command.ReplacementText.Length > 0 ? command.ReplacementText : "${" + name + formatterText + "}";
        ((JObject)pattern[destination.PatternIndex]!)["MessageTemplate"] =
            text[..command.SelectionStart] + inserted + text[command.SelectionEnd..];
        return true;
    }

    /// <summary>
    /// A match needs the Set Variable type, a non-blank name, equal path, direction and type text,
    /// and the same setting GUID however it is written. Namespaces must be equal, with a missing
    /// object counted as empty. Every formatting property must be absent, null, "", "0", or
    /// Truncation "None".
    /// </summary>
    private static bool ReadsSameField(JObject action, JObject variable) =>
        ActivityTransformerHostMutationSemantics.IsExactWorkflowType(action["$type"], "DravaZo.Functions.Settings.CreateVariableTransformerAction", true)
        && action["VariableName"]?.ToString().Trim().Length > 0
        && new[] { "FromPath", "FromDirection", "FromType" }.All(name => string.Equals(action[name]?.ToString(), variable[name]!.ToString(), StringComparison.Ordinal))
        && Guid.TryParse(action["FromSetting"]?.ToString(), out var setting) && setting == Guid.Parse(variable["FromSetting"]!.ToString())
        && JToken.DeepEquals(action["FromNamespaces"] ?? new JObject(), variable["FromNamespaces"])
        && FormattingProperties.All(name => action[name] is null or { Type: JTokenType.Null }
            || action[name]!.ToString() is "" or "0" || (name == "Truncation" && action[name]!.ToString() == "None"));

    /// <summary>
    /// The field's description in PascalCase ("Patient Name" gives PatientName), else its path
    /// ("PID-5.1" gives PID_5_1), with 2, 3, ... added while another Set Variable row has the name.
    /// </summary>
    private static string UniqueName(JObject document, InsertReceiverHl7V2BindingIntoSenderTemplateV1 command)
    {
        // Splits on runs of anything but letters and digits, then uppercases each word's first
        // letter and leaves the rest as it is, so "patient NAME" gives PatientNAME.
        var words = System.Text.RegularExpressions.Regex.Split(command.SourceDescription, @"[^\p{L}\p{Nd}]+");
        var name = string.Concat(words.Where(word => word.Length > 0).Select(word => char.ToUpperInvariant(word[0]) + word[1..]));
        if (name.Length == 0)
        {
            // Used only when the description has no letters or digits. Edge underscores are
            // trimmed, so "-PID-5-" gives PID_5.
            name = new string(command.SourcePath.Trim().Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray()).Trim('_');
        }
        // A name cannot start with a digit: "5 Name" gives Field5Name, and an empty result becomes
        // Field.
        if (name.Length == 0 || char.IsDigit(name[0]))
        {
            name = "Field" + name;
        }
        // Names from every Set Variable row in the document are taken, compared
        // case-insensitively. The candidate row is not in the document yet, so it is not counted.
        var taken = document.Descendants().OfType<JObject>()
            .Where(action => ActivityTransformerHostMutationSemantics.IsExactWorkflowType(action["$type"], "DravaZo.Functions.Settings.CreateVariableTransformerAction", true))
            .Select(action => action["VariableName"]?.ToString() ?? string.Empty)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unique = name;
        // Suffixes count up from 2. If PatientName and PatientName2 are both taken, the result is
        // PatientName3.
        for (var number = 2; taken.Contains(unique); number++)
        {
            unique = name + number;
        }
        return unique;
    }

    /// <summary>The formatter as the text after the variable name, such as ":UpperCase" or ":Truncate(10)".</summary>
    private static bool TryFormatterText(WorkflowTemplateVariableFormatterV1? formatter, out string text)
    {
        text = string.Empty;
        // No formatter means no suffix, which is valid.
        if (formatter is null)
        {
            return true;
        }
        // Guarded kinds with missing values fall through to null. For example, Truncate with
        // Length 0 fails and the drop is rejected with formatter.invalid.
        var serialized = formatter.Kind switch
        {
            WorkflowTemplateVariableFormatterKindV1.Hl7Encode => "HL7Encode",
            WorkflowTemplateVariableFormatterKindV1.Hl7Decode => "HL7Decode",
            WorkflowTemplateVariableFormatterKindV1.Hl7QuotesEncode => "HL7QuotesEncode",
            WorkflowTemplateVariableFormatterKindV1.Hl7QuotesDecode => "HL7QuotesDecode",
            WorkflowTemplateVariableFormatterKindV1.XmlEncode => "XMLEncode",
            WorkflowTemplateVariableFormatterKindV1.XmlDecode => "XMLDecode",
            WorkflowTemplateVariableFormatterKindV1.CsvEncode => "CSVEncode",
            WorkflowTemplateVariableFormatterKindV1.JsonEncode => "JSONEncode",
            WorkflowTemplateVariableFormatterKindV1.Base64Encode => "Base64Encode",
            WorkflowTemplateVariableFormatterKindV1.Base64Decode => "Base64Decode",
            WorkflowTemplateVariableFormatterKindV1.UrlEncode => "URLEncode",
            WorkflowTemplateVariableFormatterKindV1.UrlDecode => "URLDecode",
            WorkflowTemplateVariableFormatterKindV1.Hl7Date => "yyyyMMdd",
            WorkflowTemplateVariableFormatterKindV1.Hl7DateTimeMinute => "yyyyMMddHHmm",
            WorkflowTemplateVariableFormatterKindV1.Hl7DateTimeSecond => "yyyyMMddHHmmss",
            WorkflowTemplateVariableFormatterKindV1.ShortDateTime => "g",
            WorkflowTemplateVariableFormatterKindV1.LongDateTime => "G",
            WorkflowTemplateVariableFormatterKindV1.ShortDate => "d",
            WorkflowTemplateVariableFormatterKindV1.LongDate => "D",
            WorkflowTemplateVariableFormatterKindV1.IsoDateTimeSpace => "yyyy-MM-dd HH:mm:ss",
            WorkflowTemplateVariableFormatterKindV1.IsoDateTimeT => "yyyy-MM-dd'T'HH:mm:ss",
            WorkflowTemplateVariableFormatterKindV1.Currency => "C",
            WorkflowTemplateVariableFormatterKindV1.CustomDateOrNumber when formatter.CustomFormat.Trim().Length > 0 => formatter.CustomFormat.Trim(),
            WorkflowTemplateVariableFormatterKindV1.LowerCase => "LowerCase",
            WorkflowTemplateVariableFormatterKindV1.UpperCase => "UpperCase",
            WorkflowTemplateVariableFormatterKindV1.TitleCase => "TitleCase",
            WorkflowTemplateVariableFormatterKindV1.McNameCase => "McNameCase",
            WorkflowTemplateVariableFormatterKindV1.Trim => "Trim",
            WorkflowTemplateVariableFormatterKindV1.Truncate when formatter.Length > 0 => $"Truncate({formatter.Length})",
            WorkflowTemplateVariableFormatterKindV1.TruncateWithEllipsis when formatter.Length > 0 => $"TruncateWithDotDotDot({formatter.Length})",
            WorkflowTemplateVariableFormatterKindV1.Padding when formatter.Length > 0 => $"Padding({formatter.Length})",
            WorkflowTemplateVariableFormatterKindV1.Remove when formatter.Text.Length > 0 => $"Remove({formatter.Text})",
            WorkflowTemplateVariableFormatterKindV1.Replace when formatter.Text.Length > 0 => $"Replace({formatter.Text},{formatter.Replacement})",
            _ => null,
        };
        // A colon joins the formatter to the name; when the formatter fails, the text stays empty.
        text = serialized is null ? string.Empty : ":" + serialized;
        return serialized is not null;
    }

    /// <summary>
    /// Accepts only a JSON string that Guid.TryParse reads in any of its formats and that is not
    /// the empty GUID.
    /// </summary>
    private static bool TryGuid(JToken? token, out Guid id)
    {
        id = Guid.Empty;
        return token?.Type == JTokenType.String && Guid.TryParse(token.Value<string>(), out id) && id != Guid.Empty;
    }

    /// <summary>
    /// Every diagnostic made here has Error severity, including the placeholder ready code in
    /// Build.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId);
}
