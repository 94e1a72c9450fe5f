/*
 * Turns a workflow definition held as a Json.NET object into a WorkflowDocument with a title, a
 * summary, ordered sections, diagram stages and connections. Build checks its input and hands it
 * to a new Builder. The Builder constructor indexes the entries of the WorkflowPattern array by Id
 * and treats the first entry as the receiver. Builder.Build then resolves the receiver's
 * Activities ids against that index in order and assembles the receiver, activity, response and
 * sender sections. Static tables turn stored enum names or numbers into readable phrases by shared
 * position, and small helpers read JSON values leniently with defaults instead of throwing.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public static partial class WorkflowDocumentationGenerator
{
    public const string NotePropertyName = "DocumentationNote";
    /// <summary>
    /// Read from the receiver at the end of Build and trimmed; a blank value gives the document a
    /// null overview.
    /// </summary>
    public const string OverviewPropertyName = "DocumentationOverview";

    /// <summary>
    /// These are positions in DirectionNames, so 0 reads as inbound, 1 as outbound and 2 as
    /// variable.
    /// </summary>
    private const int Inbound = 0;
    private const int Outbound = 1;
    private const int VariableDirection = 2;
    /// <summary>
    /// These are positions in the names passed to EnumInt in the constructor, and Build uses them
    /// to choose where the response diagram stage is inserted.
    /// </summary>
    private const int UponArrival = 0;
    private const int AfterValidation = 1;
    private const int AfterAllProcessing = 2;
    /// <summary>
    /// These are usage labels for fields; usageContext starts as UseValue.
    /// </summary>
    private const string UseAccept = "accept";
    private const string UseRuns = "runs:";
    private const string UseLogic = "logic";
    private const string UseLoop = "loop";
    private const string UseValue = "value";
    private const string SampleCodePrefix = "//The following code is just a indication for getting started";

    /// <summary>
    /// Matches a GUID, whitespace, then inbound or outbound in any case, with an optional tail that
    /// starts with a colon. For example, "&lt;guid&gt; Outbound:PID-3" captures the GUID,
    /// "Outbound" and ":PID-3".
    /// </summary>
    private static readonly Regex WholeMessageExpression = new(
        "^([0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})\\s+(inbound|outbound)(:.*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches "Binding" with up to two bracketed arguments, a colon and the rest of the text.
    /// "Binding[a][b]:x" captures "a", "b" and "x", while "Binding:x" leaves the first two groups
    /// empty. Singleline lets the tail run across lines.
    /// </summary>
    private static readonly Regex BindingExpression = new(
        @"^Binding(?:\[([^\]]*)\])?(?:\[([^\]]*)\])?:(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static readonly Regex Hl7Path = new(
        @"^[A-Z][A-Z0-9]{2}(\[\d+\])?(-\d+(\[\d+\])?(\.\d+){0,2})?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts either case and captures only the segment, field and component, skipping repeat
    /// indices and a fourth part. "OBX[2]-5.1.3" yields "OBX", "5" and "1".
    /// </summary>
    private static readonly Regex SenderFieldPath = new(
        @"^([A-Za-z][A-Za-z0-9]{2})(?:\[\d+\])?(?:-(\d+))?(?:\[\d+\])?(?:\.(\d+))?(?:\.\d+)?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The greedy argument group runs to the last closing parenthesis, so "Upper(Left(x))" yields
    /// the name "Upper" and the arguments "Left(x)".
    /// </summary>
    private static readonly Regex FormatterFunction = new(
        @"^(\w+)\((.*)\)$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a line that starts with a three-character segment id followed by a pipe, such as
    /// "MSH|".
    /// </summary>
    private static readonly Regex Hl7SegmentLine = new(
        @"^[A-Z][A-Z0-9]{2}\|",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures the variable name in workflowInstance.SetVariable("name", ...). The lookbehind
    /// rejects a preceding word character, dot or @, so "x.workflowInstance" does not match. A name
    /// that contains a quote, backslash or line break is not captured.
    /// </summary>
    private static readonly Regex SetVariableCall = new(
        "(?<![\\w.@])workflowInstance\\s*\\.\\s*SetVariable\\s*\\(\\s*\"([^\"\\\\\\r\\n]+)\"\\s*,",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Works like SetVariableCall but accepts any identifier before SetValueAtPath and captures the
    /// path literal.
    /// </summary>
    private static readonly Regex SetValueAtPathCall = new(
        "(?<![\\w.@])\\w+\\s*\\.\\s*SetValueAtPath\\s*\\(\\s*\"([^\"\\\\\\r\\n]+)\"\\s*,",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a bracketed column number of one to four digits: "[3]" captures "3", but "[12345]"
    /// does not match.
    /// </summary>
    private static readonly Regex CsvColumnPath = new(@"^\[(\d{1,4})\]$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The inline (?i) makes the keys case-insensitive, and each value runs up to the next
    /// semicolon. RedactedConnection replaces only the value.
    /// </summary>
    private static readonly Regex ConnectionStringSecret = new(
        "(?i)\\b(password|pwd|sharedaccesskey|accountkey|secret)\\s*=\\s*[^;]*",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Position-aligned with EncodingNames, with 13 entries in each; entry 0, None, has an empty
    /// note.
    /// </summary>
    private static readonly string[] EncodingNotes =
    [
        "",
        "HL7 encoded",
        "XML encoded",
        "CSV encoded",
        "JSON encoded",
        "Base64 encoded",
        "HL7 decoded",
        "XML decoded",
        "Base64 decoded",
        "URL encoded",
        "URL decoded",
        "HL7 quotes encoded",
        "HL7 quotes decoded",
    ];

    private static readonly string[] EncodingNames =
    [
        "None", "HL7Encode", "XMLEncode", "CSVEncode", "JSONEncode", "Base64Encode",
        "HL7Decode", "XMLDecode", "Base64Decode", "URLEncode", "URLDecode", "HL7QuotesEncode", "HL7QuotesDecode",
    ];

    /// <summary>
    /// TextFormatNames and TextFormatNotes are parallel, with five entries each; None has an empty
    /// note.
    /// </summary>
    private static readonly string[] TextFormatNames = ["None", "LowerCase", "UpperCase", "TitleCase", "McNameCase"];
    private static readonly string[] TextFormatNotes = ["", "lower case", "upper case", "title case", "name case (McName)"];
    private static readonly string[] TruncationNames = ["None", "Truncate", "TruncateWithDotDotDot", "Trim"];
    private static readonly string[] ConjunctionNames = ["And", "Or"];
    private static readonly string[] DirectionNames = ["inbound", "outbound", "variable"];

    private static readonly string[] StringComparerNames =
    [
        "Equals", "Contains", "StartsWith", "EndsWith", "LengthGreaterThan", "LengthLessThan",
        "Empty", "InMessage", "InDataTable", "IsTitleCase", "IsUpperCase", "IsLowerCase", "InList",
    ];

    /// <summary>
    /// Position-aligned with StringComparerNames, with 13 entries. When NeedsOperand is false the
    /// phrase stands on its own, as in "is empty".
    /// </summary>
    private static readonly (string Operator, string Negated, bool NeedsOperand)[] StringComparers =
    [
        ("is equal to", "is not equal to", true),
        ("contains", "does not contain", true),
        ("starts with", "does not start with", true),
        ("ends with", "does not end with", true),
        ("is longer than", "is not longer than", true),
        ("is shorter than", "is not shorter than", true),
        ("is empty", "is not empty", false),
        ("is present in the message", "is not present in the message", false),
        ("is in data table", "is not in data table", true),
        ("is title case", "is not title case", false),
        ("is upper case", "is not upper case", false),
        ("is lower case", "is not lower case", false),
        ("is one of", "is not one of", true),
    ];

    /// <summary>
    /// Compact forms in the same 13-entry order as StringComparers.
    /// </summary>
    private static readonly (string Operator, string Negated)[] StringShortOperators =
    [
        ("=", "≠"),
        ("contains", "does not contain"),
        ("starts with", "does not start with"),
        ("ends with", "does not end with"),
        ("longer than", "not longer than"),
        ("shorter than", "not shorter than"),
        ("is empty", "is not empty"),
        ("exists", "does not exist"),
        ("in table", "not in table"),
        ("is title case", "is not title case"),
        ("is upper case", "is not upper case"),
        ("is lower case", "is not lower case"),
        ("in", "not in"),
    ];

    /// <summary>
    /// In the same order as DateComparerNames. Each negated form is the logical complement, so
    /// "&gt;" negates to "≤", not "&lt;".
    /// </summary>
    private static readonly (string Operator, string Negated)[] DateShortOperators =
    [
        ("=", "≠"),
        (">", "≤"),
        ("<", "≥"),
        ("≥", "<"),
        ("≤", ">"),
        ("is empty", "is not empty"),
        ("exists", "does not exist"),
        ("is not a date", "is a date"),
    ];

    /// <summary>
    /// Names in this set are matched case-insensitively; the parameterised forms are matched by the
    /// prefixes below, such as "Counter(".
    /// </summary>
    private static readonly HashSet<string> SystemVariables = new(StringComparer.OrdinalIgnoreCase)
    {
        "CurrentDateTime", "ReceivedDate", "WorkflowError", "WorkflowErrorMessage", "WorkflowInstanceId",
        "MessageId", "MLLPStart", "MLLPEnd", "CR", "LF", "UUID", "ForEachIterator", "HttpMethod", "ClientIP",
        "DirectoryScannerFileName",
    };

    private static readonly string[] SystemVariablePrefixes = ["Counter(", "Rand(", "RecentDate(", "UpcomingDate(", "DataTable:"];

    /// <summary>
    /// Keyed by segment id, case-insensitive. Each entry holds an Owners list, a second unnamed
    /// list and an AlwaysWrite flag; for example, OBX has the owners SPM, OBR and ORC and
    /// AlwaysWrite false.
    /// </summary>
    private static readonly Dictionary<string, (string[] Owners, string[], bool AlwaysWrite)> SetIdSegments
        = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PID"] = ([], [], true),
        ["NK1"] = ([], [], true),
        ["PV1"] = ([], [], true),
        ["ORC"] = ([], [], false),
        ["OBR"] = (["ORC"], [], true),
        ["SPM"] = (["OBR", "ORC"], [], false),
        ["OBX"] = (["SPM", "OBR", "ORC"], ["OBR", "SPM"], false),
        ["NTE"] = (["OBX", "OBR", "RXR", "RXA", "ORC"], ["OBX", "OBR", "RXA", "ORC"], false),
        ["RXA"] = (["ORC"], ["ORC"], true),
        ["RXR"] = (["RXA", "ORC"], ["RXA", "ORC"], false),
        ["AIS"] = ([], [], true),
        ["AIL"] = ([], [], true),
        ["AIP"] = ([], [], true),
    };

    /// <summary>
    /// Position-aligned with DateComparers, with eight entries each.
    /// </summary>
    private static readonly string[] DateComparerNames =
        ["Equals", "GreaterThan", "LessThan", "GreaterThanOrEqual", "LessThanOrEqual", "Empty", "InMessage", "InvalidDate"];

    private static readonly (string Operator, string Negated, bool NeedsOperand)[] DateComparers =
    [
        ("is on", "is not on", true),
        ("is after", "is not after", true),
        ("is before", "is not before", true),
        ("is on or after", "is not on or after", true),
        ("is on or before", "is not on or before", true),
        ("is empty", "is not empty", false),
        ("is present in the message", "is not present in the message", false),
        ("is not a valid date", "is a valid date", false),
    ];

    /// <summary>
    /// Parallel to DataProviderNames, so both SqlClient and SqlClientOld read as "SQL Server".
    /// </summary>
    private static readonly string[] DataProviderLabels =
        ["SQL Server", "Oracle", "OLE DB", "ODBC", "SQL Server", "MySQL", "PostgreSQL", "SQLite"];

    private static readonly string[] DataProviderNames =
        ["SqlClient", "OracleClient", "OleDb", "Odbc", "SqlClientOld", "MySql", "PostgreSql", "Sqlite"];

    /// <summary>
    /// Throws ArgumentNullException for a null workflow; null options are replaced with default
    /// options.
    /// </summary>
    public static WorkflowDocument Build(JObject workflow, WorkflowDocumentationOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        return new Builder(workflow, options ?? new WorkflowDocumentationOptions()).Build();
    }

    private sealed partial class Builder
    {
        private readonly JObject workflow;
        private readonly WorkflowDocumentationOptions options;
        private readonly JObject? receiver;
        private readonly Guid receiverId;
        private readonly Dictionary<Guid, JObject> settingsById = [];
        private readonly List<WorkflowDocumentConnection> connections = [];
        private readonly List<(int Index, List<(string Key, WorkflowDocumentConditionGroup Group)> Groups, HashSet<string> Fields, string Origin)> filteredStages = [];
        private bool receiverFiltered;
        private WorkflowDocumentCondition? receiverCondition;
        private bool anyActivityFiltered;
        private int enabledActivities;
        private int filteredActivities;
        private int groupCounter;
        /// <summary>
        /// Defaults to AfterAllProcessing and changes only in the constructor, when GetResponseMode
        /// reports a mode other than UponArrival.
        /// </summary>
        private readonly int responsePriority = AfterAllProcessing;

        private string usageContext = UseValue;
        private readonly Dictionary<string, FieldUse> fieldUses = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> forwarders = [];
        /// <summary>
        /// In Build, fewer than MaximumSummaryLines activities are listed by name; six or more are
        /// summarised by their first and last names.
        /// </summary>
        private const int MaximumLogicNodes = 30;
        private const int MaximumSummaryLines = 6;
        private const int MaximumSummaryLength = 110;

        private IReadOnlyList<WorkflowDocumentFact> receiverFacts = [];
        private string receiverLead = "";

        private readonly Dictionary<Guid, JObject> conditionSets = [];
        private readonly List<Guid> conditionSetOrder = [];
        private readonly Dictionary<Guid, List<string>> conditionSetUses = [];
        private readonly HashSet<Guid> driftedConditionSets = [];
        private readonly Dictionary<string, List<Assignment>> assignments = new(StringComparer.OrdinalIgnoreCase);

        public Builder(JObject workflow, WorkflowDocumentationOptions options)
        {
            this.workflow = workflow;
            this.options = options;
            // A missing or non-array WorkflowPattern gives an empty list, and non-object items are
            // dropped.
            var settings = (workflow["WorkflowPattern"] as JArray)?.OfType<JObject>().ToList() ?? [];
            foreach (var setting in settings)
            {
                if (TryGuid(setting, "Id", out var id))
                {
                    // TryAdd keeps the first setting for a repeated Id. Settings with a missing,
                    // unparseable or empty Id are not indexed.
                    settingsById.TryAdd(id, setting);
                }
            }

            // The first entry becomes the receiver even without a valid Id, in which case
            // receiverId is Guid.Empty.
            receiver = settings.FirstOrDefault();
            receiverId = receiver is not null && TryGuid(receiver, "Id", out var receiverGuid) ? receiverGuid : Guid.Empty;
            if (receiver is not null && GetResponseMode(receiver) != UponArrival)
            {
                // EnumInt accepts a name or a number. An unknown name gives AfterAllProcessing,
                // and a numeric string is returned as is, which the placement switch in Build
                // treats as "at the end" unless it is 0 or 1.
                responsePriority = EnumInt(receiver, "ReponsePriority",
                    ["UponArrival", "AfterValidation", "AfterAllProcessing"], AfterAllProcessing);
            }
        }

        public WorkflowDocument Build()
        {
            // The title comes from the receiver's pattern name, then the workflow Name, then the
            // receiver's setting name, and finally "Workflow".
            var title = FirstNonEmpty(receiver is null ? "" : Str(receiver, "WorkflowPatternName"), Str(workflow, "Name"), receiver is null ? "" : SettingName(receiver), "Workflow");
            // A Modified value already parsed as a DateTime is converted to UTC; a string is
            // parsed with UTC assumed; anything else gives null.
            var modified = workflow["Modified"] is JValue { Value: DateTime modifiedValue }
                ? new DateTimeOffset(modifiedValue.ToUniversalTime(), TimeSpan.Zero)
                : DateTimeOffset.TryParse(Str(workflow, "Modified"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var modifiedOffset) ? modifiedOffset : (DateTimeOffset?)null;
            if (receiver is null)
            {
                // Without a receiver the document has a fixed lead and no sections or stages, and
                // the connections list is still empty.
                return new WorkflowDocument(title, "This workflow has no receiver, so it does not process any messages.", null, modified, options.GeneratedAt, [], [], connections);
            }

            var sections = new List<WorkflowDocumentSection>();
            var diagramStages = new List<WorkflowDocumentDiagramStage>();
            ScanConditionSets();

            var receiverSection = BuildReceiverSection(diagramStages);
            sections.Add(receiverSection);
            // This is the number of stages added by the receiver alone, and it is the insertion
            // point for AfterValidation.
            var stagesBeforeResponse = diagramStages.Count;

            var activityNames = new List<string>();
            // Activities are numbered from 2, and the response and sender take the next numbers in
            // turn.
            var order = 2;
            foreach (var setting in GetActivities())
            {
                var activity = BuildActivitySection(setting, order++, diagramStages);
                sections.Add(activity);
                // Disabled activities still get a section and a number but are left out of the
                // summary flow.
                if (!activity.Disabled)
                {
                    activityNames.Add(activity.Title);
                }
            }

            GroupSharedFilters(diagramStages);

            var response = BuildResponseSection(order);
            if (response is not null)
            {
                sections.Add(response.Value.Section);
                order++;
                // UponArrival inserts at index 1, AfterValidation right after the receiver's
                // stages, and anything else at the end. With two receiver stages and three
                // activity stages, AfterValidation inserts at 2 and AfterAllProcessing at 5.
                diagramStages.Insert(responsePriority switch
                {
                    UponArrival => 1,
                    AfterValidation => stagesBeforeResponse,
                    _ => diagramStages.Count,
                }, response.Value.Diagram);
            }

            // With a filtered receiver and activities A, B and C, the summary reads "Messages that
            // pass its filter then go through 3 activities in order: “A”, “B” and “C”."
            var filtered = receiverFiltered ? "Messages that pass its filter" : "Each message";
            var flow = activityNames.Count switch
            {
                0 => "No activities run after that.",
                1 => $"{filtered} {(receiverFiltered ? "are" : "is")} then passed to “{activityNames[0]}”.",
                < MaximumSummaryLines => $"{filtered} then {(receiverFiltered ? "go" : "goes")} through {activityNames.Count} activities in order: {JoinNames(activityNames)}.",
                _ => $"{filtered} then {(receiverFiltered ? "go" : "goes")} through {activityNames.Count} activities in order, from “{activityNames[0]}” to “{activityNames[^1]}”.",
            };
            if (anyActivityFiltered)
            {
                flow += " Some activities run only for certain messages.";
            }

            var sender = BuildSenderSection(order, response?.Section);
            if (sender is not null)
            {
                sections.Add(sender);
            }

            var overview = Str(receiver, OverviewPropertyName).Trim();
            // The summary is the receiver section's lead followed by the flow sentence.
            return new WorkflowDocument(title, receiverSection.Lead + " " + flow, overview.Length == 0 ? null : overview,
                modified, options.GeneratedAt, sections, diagramStages, connections)
            {
                ConditionSets = ListConditionSets(),
            };
        }

        private IEnumerable<JObject> GetActivities()
        {
            // A receiver without an Activities array yields no activities.
            if (receiver?["Activities"] is not JArray activityIds)
            {
                yield break;
            }

            foreach (var item in activityIds)
            {
                // Ids that do not parse, or that match no indexed setting, are skipped; an id
                // listed twice yields its setting twice.
                if (Guid.TryParse(item.ToString(), out var id) && settingsById.TryGetValue(id, out var value))
                {
                    yield return value;
                }
            }
        }

    }
    /// <summary>
    /// Empty text gives no parts; whitespace-only text still gives one part.
    /// </summary>
    private static IReadOnlyList<WorkflowDocumentTextPart> Text(string text) =>
        text.Length == 0 ? [] : [new WorkflowDocumentTextPart(text)];

    /// <summary>
    /// Blank values add no fact, and other values are trimmed.
    /// </summary>
    private static void AddFact(List<WorkflowDocumentFact> facts, string label, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            facts.Add(new WorkflowDocumentFact(label, Text(value.Trim())));
        }
    }

    /// <summary>
    /// Line endings are normalised and only leading and trailing newlines are removed, so
    /// indentation is kept.
    /// </summary>
    private static void AddCode(List<WorkflowDocumentBlock> blocks, string title, string language, string code, bool collapsed = false)
    {
        if (code.Trim().Length > 0)
        {
            blocks.Add(new WorkflowDocumentCodeBlock(title, language, Text(NormalizeLines(code).Trim('\n')), collapsed));
        }
    }

    /// <summary>
    /// Returns "" for a missing property, a JSON null, an object or an array; numbers are formatted
    /// with the invariant culture.
    /// </summary>
    private static string Str(JObject value, string name) =>
        value[name] is JValue { Value: { } raw } ? Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "" : "";

    /// <summary>
    /// Only a real JSON boolean counts; the string "true" falls back to defaultValue.
    /// </summary>
    private static bool Bool(JObject value, string name, bool defaultValue) =>
        value[name] is JValue { Value: bool raw } ? raw : defaultValue;

    /// <summary>
    /// Accepts JSON integers and numeric strings; "12.5" or a value outside the int range gives
    /// defaultValue.
    /// </summary>
    private static int Int(JObject value, string name, int defaultValue) =>
        value[name] is JValue { Value: { } raw } && int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number : defaultValue;

    /// <summary>
    /// An empty value gives defaultValue, and numeric text is returned without a range check.
    /// Otherwise the value is matched to a name case-insensitively, so "afterValidation" against
    /// the response names gives 1.
    /// </summary>
    private static int EnumInt(JObject value, string name, string[] names, int defaultValue = 0)
    {
        var text = Str(value, name);
        if (text.Length == 0)
        {
            return defaultValue;
        }
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            return number;
        }
        var index = Array.FindIndex(names, candidate => candidate.Equals(text, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : defaultValue;
    }

    /// <summary>
    /// Guid.Empty is treated the same as a missing id.
    /// </summary>
    private static bool TryGuid(JObject value, string name, out Guid id) =>
        Guid.TryParse(Str(value, name), out id) && id != Guid.Empty;

    /// <summary>
    /// Strips the assembly part and the namespace, so "A.B.Receiver, Lib" becomes "Receiver".
    /// </summary>
    private static string ShortType(JObject value)
    {
        var type = Str(value, "$type");
        var comma = type.IndexOf(',');
        if (comma >= 0)
        {
            type = type[..comma];
        }
        var period = type.LastIndexOf('.');
        return (period >= 0 ? type[(period + 1)..] : type).Trim();
    }

    /// <summary>
    /// Skips null and whitespace values, trims the winner, and returns "" if nothing qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// CRLF is replaced before lone CR, so one Windows line break does not become two.
    /// </summary>
    private static string NormalizeLines(string text) => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    /// <summary>
    /// "Server=x;Password=abc" becomes " (Server=x;Password=••••)", keeping the key's original
    /// casing through $1; blank input gives "".
    /// </summary>
    private static string RedactedConnection(string connectionString) =>
        connectionString.Trim().Length == 0 ? "" : " (" + ConnectionStringSecret.Replace(connectionString.Trim(), "$1=••••") + ")";

    /// <summary>
    /// Gives "1 day" but "0 days" and "2 days".
    /// </summary>
    private static string Count(int number, string noun) => number.ToString(CultureInfo.InvariantCulture) + " " + noun + (number == 1 ? "" : "s");

    /// <summary>
    /// Build calls this only with two to five names; for example, ["A", "B"] gives "“A” and “B”".
    /// </summary>
    private static string JoinNames(IReadOnlyList<string> names) =>
        string.Join(", ", names.Take(names.Count - 1).Select(name => "“" + name + "”")) + " and “" + names[^1] + "”";

    /// <summary>
    /// Inserts a space only where a lower-case letter or digit meets a capital, so "Base64Encode"
    /// becomes "Base64 Encode" and "CSVEncode" stays as it is.
    /// </summary>
    private static string SplitWords(string name) => Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " ", RegexOptions.CultureInvariant);

    /// <summary>
    /// Several codes share a label; 0, 15 and any unlisted code give "".
    /// </summary>
    private static string MessageTypeLabel(int type) => type switch
    {
        1 or 8 => "HL7",
        2 => "HL7 v3",
        3 => "FHIR",
        4 or 9 => "XML",
        5 or 10 => "CSV",
        6 => "SQL",
        7 or 13 => "text",
        11 or 12 => "JSON",
        14 => "binary",
        16 => "DICOM",
        _ => "",
    };

    /// <summary>
    /// Out-of-range numbers are clamped, so 12 reads as SQLite and -1 as SQL Server; an unknown
    /// name falls back to index 0.
    /// </summary>
    private static string ProviderLabel(JObject setting) =>
        DataProviderLabels[Math.Clamp(EnumInt(setting, "DataProvider", DataProviderNames), 0, DataProviderLabels.Length - 1)];

    /// <summary>
    /// Unparseable or non-positive values give the fallback. Zero parts are omitted and
    /// milliseconds are ignored, so "1.02:00:30" gives "1 day 2 hours 30 seconds" and
    /// "00:00:00.500" gives "0 seconds".
    /// </summary>
    private static string DescribeInterval(string value, string fallback)
    {
        if (!TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var time) || time <= TimeSpan.Zero)
        {
            return fallback;
        }

        var parts = new List<string>();
        if (time.Days > 0)
        {
            parts.Add(Count(time.Days, "day"));
        }
        if (time.Hours > 0)
        {
            parts.Add(Count(time.Hours, "hour"));
        }
        if (time.Minutes > 0)
        {
            parts.Add(Count(time.Minutes, "minute"));
        }
        if (time.Seconds > 0 || parts.Count == 0)
        {
            parts.Add(Count(time.Seconds, "second"));
        }
        return string.Join(" ", parts);
    }
}
