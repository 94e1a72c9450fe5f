/*
 * Walks a saved workflow document and collects Binding save-validation issues for activity
 * settings and for supporting settings linked to exactly one activity. Validate parses the JSON
 * into a document state and builds a binding-source availability context. It indexes which
 * activities link each supporting setting through Filters, Transformers or VariableTransformers.
 * Each chosen setting is then walked recursively: every object is checked as a possible structured
 * binding row, and selected string properties are searched for ${Binding expressions. Each issue
 * carries the owner activity, setting, code, message and a JSON Pointer, and exact duplicates are
 * dropped before returning.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public static class WorkflowBindingExpressionSaveValidationSemantics
{
    /// <summary>
    /// Names matched case-insensitively whose string values are searched for expressions;
    /// ShouldScanRuntimeTextProperty also accepts name suffixes, so entries like Path or Value
    /// overlap those suffixes, while names such as FilePathToWrite or OurAET match only through
    /// this set.
    /// </summary>
    private static readonly HashSet<string> RuntimeTextPropertyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Action",
        "Body",
        "ClientId",
        "ClientSecret",
        "ConnectionString",
        "DirectoryFilter",
        "DirectoryPath",
        "DirectoryToMoveInto",
        "DirectoryToMoveIntoOnError",
        "EntityName",
        "FilePathToWrite",
        "FromPath",
        "Header",
        "Host",
        "Line",
        "Message",
        "MessageTemplate",
        "OurAET",
        "Path",
        "PostExecutionSqlQuery",
        "ReceivedMessageTemplate",
        "RemoteAET",
        "RemoteHost",
        "ResourceOrAudience",
        "ResponseMessageTemplate",
        "Server",
        "ServiceName",
        "SqlQuery",
        "SubscriptionName",
        "Text",
        "TokenEndpoint",
        "Url",
        "Uri",
        "Value"
    };

    /// <summary>
    /// Activity properties whose value is read as the Guid of a linked supporting setting, so an
    /// activity can link up to three supports.
    /// </summary>
    private static readonly string[] SupportLinkPropertyNames =
    [
        "Filters",
        "Transformers",
        "VariableTransformers"
    ];

    /// <summary>
    /// Throws on null, empty or whitespace input. Settings without an id produce no issues, and
    /// neither do supports that no activity links, that several activities link, or whose owner's
    /// linked rows never run.
    /// </summary>
    public static IReadOnlyList<WorkflowBindingSaveValidationIssue> Validate(string documentJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentJson);

        var state = WorkflowDocumentState.Create(
            WorkflowJsonSemantics.ParseObject(documentJson),
            new JObject());
        var availability = WorkflowBindingSourceAvailabilityContext.Create(state);
        var issues = new List<WorkflowBindingSaveValidationIssue>();

        // A supporting object is scanned under its owner only when exactly one
        // owner links it and that owner's linked rows run.
        var ownerIndex = BuildSupportOwnerIndex(
            state,
            out var supportsWhoseRowsRun);

        foreach (var entry in state.Projection.Settings)
        {
            if (!entry.SettingId.HasValue)
            {
                continue;
            }

            var settingId = entry.SettingId.Value;
            // An activity is its own owner; a support is scanned as its single owner, so its
            // bindings are checked against what that activity can reach. Example: a transformer
            // linked by two activities gets no owner and is not scanned.
            Guid? ownerActivityId = entry.Role is WorkflowSettingRole.RootActivity or WorkflowSettingRole.ChildActivity
                ? settingId
                : entry.Role is WorkflowSettingRole.Support
                  && ownerIndex.TryGetValue(settingId, out var owners)
                  && owners.Count == 1
                  && supportsWhoseRowsRun.Contains(settingId)
                    ? owners[0]
                    : null;
            if (ownerActivityId.HasValue)
            {
                ScanToken(
                    entry.Setting,
                    entry.JsonPointer,
                    ownerActivityId.Value,
                    settingId,
                    availability,
                    issues);
            }
        }

        // Keep one issue for each concrete location and code.
        return issues.DistinctBy(issue => new
            {
                issue.OwnerActivityId,
                issue.SettingId,
                issue.Code,
                issue.Message,
                issue.JsonPointer,
                issue.IsStructuredBinding
            })
            .ToList();
    }

    /// <summary>
    /// Maps each support id to the distinct activities linking it, and reports through
    /// supportsWhoseRowsRun every support linked by at least one activity whose rows for that link
    /// are not ruled out.
    /// </summary>
    private static Dictionary<Guid, List<Guid>> BuildSupportOwnerIndex(
        WorkflowDocumentState state,
        out HashSet<Guid> supportsWhoseRowsRun)
    {
        var index = new Dictionary<Guid, List<Guid>>();
        supportsWhoseRowsRun = [];
        foreach (var ownerEntry in state.Projection.Settings.Where(entry =>
                     entry.SettingId.HasValue
                     && (entry.Role is WorkflowSettingRole.RootActivity or WorkflowSettingRole.ChildActivity)))
        {
            var ownerId = ownerEntry.SettingId!.Value;
            foreach (var propertyName in SupportLinkPropertyNames)
            {
                // Missing properties, values that are not Guid text, and the empty Guid are not
                // links.
                if (!Guid.TryParse(ownerEntry.Setting[propertyName]?.ToString(), out var supportId)
                    || supportId == Guid.Empty)
                {
                    continue;
                }

                if (!index.TryGetValue(supportId, out var owners))
                {
                    owners = [];
                    index.Add(supportId, owners);
                }

                // One activity linking the same support through two properties still counts once,
                // so the single-owner check in Validate still passes.
                if (!owners.Contains(ownerId))
                {
                    owners.Add(ownerId);
                }

                if (!WorkflowLinkedRowsRuntimeSemantics.LinkedRowsNeverRun(ownerEntry.Setting, propertyName))
                {
                    supportsWhoseRowsRun.Add(supportId);
                }
            }
        }

        return index;
    }

    /// <summary>
    /// Recurses through objects and arrays, extending the JSON Pointer at each step;
    /// structured-binding issues point at the object, expression issues at the string property.
    /// </summary>
    private static void ScanToken(
        JToken token,
        string pointer,
        Guid ownerActivityId,
        Guid settingId,
        WorkflowBindingSourceAvailabilityContext availability,
        List<WorkflowBindingSaveValidationIssue> issues)
    {
        if (token is JObject obj)
        {
            ValidateStructuredBinding(obj, pointer, ownerActivityId, settingId, availability, issues);
            foreach (var property in obj.Properties())
            {
                var childPointer = pointer + "/" + EscapeJsonPointer(property.Name);
                // A matching string property is searched as text and not descended into; strings
                // under other names are ignored.
                if (property.Value.Type == JTokenType.String
                    && ShouldScanRuntimeTextProperty(property.Name))
                {
                    ScanExpressionText(
                        property.Value.Value<string>() ?? string.Empty,
                        childPointer,
                        ownerActivityId,
                        settingId,
                        availability,
                        issues);
                    continue;
                }

                if (property.Value is JObject or JArray)
                {
                    ScanToken(property.Value, childPointer, ownerActivityId, settingId, availability, issues);
                }
            }

            return;
        }

        // Only elements that are objects or arrays are visited, so bare strings inside arrays are
        // never searched; the third element of Rows gets pointer .../Rows/2.
        if (token is JArray array)
        {
            for (var index = 0; index < array.Count; index++)
            {
                if (array[index] is JObject or JArray)
                {
                    ScanToken(array[index], $"{pointer}/{index}", ownerActivityId, settingId, availability, issues);
                }
            }
        }
    }

    /// <summary>
    /// True when the name is in RuntimeTextPropertyNames or ends, in any case, with one of these
    /// suffixes, e.g. RequestBody or OutputFilePath.
    /// </summary>
    private static bool ShouldScanRuntimeTextProperty(string propertyName)
    {
        // Keep the match narrow: arbitrary user strings such as names and
        // labels are not Binding-expression carriers by default.
        return RuntimeTextPropertyNames.Contains(propertyName)
               || propertyName.EndsWith(
                   "Template",
                   StringComparison.OrdinalIgnoreCase)
               || propertyName.EndsWith(
                   "Path",
                   StringComparison.OrdinalIgnoreCase)
               || propertyName.EndsWith(
                   "Query",
                   StringComparison.OrdinalIgnoreCase)
               || propertyName.EndsWith(
                   "Value",
                   StringComparison.OrdinalIgnoreCase)
               || propertyName.EndsWith(
                   "Text",
                   StringComparison.OrdinalIgnoreCase)
               || propertyName.EndsWith(
                   "Body",
                   StringComparison.OrdinalIgnoreCase)
               || propertyName.EndsWith(
                   "Url",
                   StringComparison.OrdinalIgnoreCase)
               || propertyName.EndsWith(
                   "Uri",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds each ${Binding occurrence in turn, validates the text up to the next closing brace as
    /// one expression for the owner activity, and adds an issue for each failure.
    /// </summary>
    private static void ScanExpressionText(
        string text,
        string pointer,
        Guid ownerActivityId,
        Guid settingId,
        WorkflowBindingSourceAvailabilityContext availability,
        List<WorkflowBindingSaveValidationIssue> issues)
    {
        for (var index = 0; index < text.Length;)
        {
            var expressionStart = text.IndexOf(
                "${Binding",
                index,
                StringComparison.OrdinalIgnoreCase);
            if (expressionStart < 0)
            {
                return;
            }

            var selectorStart = expressionStart + "${Binding".Length;
            // Only ${Binding followed by ':' or '[' starts an expression; ${BindingX is skipped
            // and the search resumes right after the keyword.
            if (selectorStart >= text.Length
                || text[selectorStart] is not (':' or '['))
            {
                index = selectorStart;
                continue;
            }

            // Takes the first '}' after the opening brace. Example: in "a ${Binding:X} b" the
            // start is 2 and the end 13, giving ${Binding:X}.
            var expressionEnd = text.IndexOf('}', expressionStart + 2);
            if (expressionEnd < 0)
            {
                // An unclosed expression adds one malformed issue and ends the scan of this
                // string, so later text is not checked.
                issues.Add(new WorkflowBindingSaveValidationIssue(
                    ownerActivityId,
                    settingId,
                    "binding.expression.malformed",
                    "A Binding expression is missing its closing brace.",
                    pointer));
                return;
            }

            var expression = text[expressionStart..(expressionEnd + 1)];
            var validation = availability.ValidateExpression(ownerActivityId, expression);
            if (!validation.IsValid)
            {
                issues.Add(new WorkflowBindingSaveValidationIssue(
                    ownerActivityId,
                    settingId,
                    validation.Code,
                    validation.Message,
                    pointer));
            }

            // Resuming past the closing brace keeps the same expression from being found again.
            index = expressionEnd + 1;
        }
    }

    /// <summary>
    /// An object is a structured binding only when FromDirection parses as 0 or 1 and FromSetting
    /// is a non-empty Guid; other objects are passed over, and failures are flagged with
    /// IsStructuredBinding.
    /// </summary>
    private static void ValidateStructuredBinding(
        JObject row,
        string pointer,
        Guid ownerActivityId,
        Guid settingId,
        WorkflowBindingSourceAvailabilityContext availability,
        List<WorkflowBindingSaveValidationIssue> issues)
    {
        if (!int.TryParse(row["FromDirection"]?.ToString(), out var direction)
            || direction is < 0 or > 1
            || !Guid.TryParse(row["FromSetting"]?.ToString(), out var sourceSettingId)
            || sourceSettingId == Guid.Empty)
        {
            return;
        }

        var validation = availability.ValidateStructuredSource(
            ownerActivityId,
            sourceSettingId,
            direction);
        if (validation.IsValid)
        {
            return;
        }

        issues.Add(new WorkflowBindingSaveValidationIssue(
            ownerActivityId,
            settingId,
            validation.Code,
            validation.Message,
            pointer,
            IsStructuredBinding: true));
    }

    /// <summary>
    /// '~' must be replaced before '/', or the '~' in '~1' would be escaped again. Example: a/b~c
    /// becomes a~1b~0c.
    /// </summary>
    private static string EscapeJsonPointer(string value) =>
        value.Replace("~", "~0", StringComparison.Ordinal)
            .Replace("/", "~1", StringComparison.Ordinal);
}
