using DravaZo.WorkflowExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Scans JSON setting property values for valid <c>${Binding...}</c> expressions and
/// structured binding rows, ensuring all referenced source activities exist, are
/// available for the current setting's activity, and support the requested message role.
/// </summary>
public static class WorkflowBindingExpressionSaveValidationSemantics
{
    /// <summary>
    /// Property names whose string values are scanned for Binding expressions;
    /// ShouldScanRuntimeTextProperty also accepts names ending in common suffixes, so only names
    /// that no suffix covers need listing here.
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
    /// Property names on a receiver or sender setting row that reference a support setting id.
    /// </summary>
    private static readonly string[] SupportLinkPropertyNames = { "Filters", "Transformers", "VariableTransformers" };

    /// <summary>
    /// Scans the provided design-time JSON document and returns validation issues
    /// for any invalid Binding expressions or structured binding rows.
    /// </summary>
    /// <param name="documentJson">The raw design-time JSON document string.</param>
    /// <returns>A read-only list of save validation issues; empty when all bindings are valid.</returns>
    public static IReadOnlyList<WorkflowBindingSaveValidationIssue> Validate(string documentJson)
    {
        // Throws for null, empty or whitespace-only input, so an empty document never reaches the
        // parser.
        ArgumentException.ThrowIfNullOrWhiteSpace(documentJson);

        JObject designJson = WorkflowJsonSemantics.ParseObject(documentJson);
        // An empty second object is passed, so only the design JSON feeds the projection scanned
        // below.
        WorkflowDocumentState state = WorkflowDocumentState.Create(designJson, new JObject());
        WorkflowBindingSourceAvailabilityContext availability =
            WorkflowBindingSourceAvailabilityContext.Create(state);

        List<WorkflowBindingSaveValidationIssue> issues = new();

        // Build a support→owner index so support settings resolve to their runtime owner
        // activity (the receiver/sender whose pipeline set they belong to).
        Dictionary<Guid, List<Guid>> supportOwnerIndex = BuildSupportOwnerIndex(state);

        // Scan every setting row's property tokens for Binding expressions and structured rows.
        foreach (WorkflowSettingEntry entry in state.Projection.Settings)
        {
            // Rows without a setting id cannot be tied to an owner activity and are skipped
            // silently.
            if (entry.SettingId is not { } settingId)
            {
                continue;
            }

            // Receivers and senders are scanned as their own activity. A support setting is
            // scanned only when exactly one receiver or sender links to it. With zero owners there
            // is no activity to check availability against, and with two or more the result could
            // differ per owner, so such rows are not scanned.
            Guid? scanActivityId = entry.Role is WorkflowSettingRole.Receiver or WorkflowSettingRole.Sender
                ? settingId
                : entry.Role == WorkflowSettingRole.Support
                  && supportOwnerIndex.TryGetValue(settingId, out List<Guid>? owners) && owners.Count == 1
                    ? owners[0]
                    : (Guid?)null;

            if (scanActivityId is not { } validActivityId)
            {
                continue;
            }

            // The row's JSON pointer is the base for every nested pointer, so each issue points
            // into the full document.
            ScanToken(entry.Setting, entry.JsonPointer, validActivityId, settingId, availability, issues);
        }

        // De-duplicate identical issues (first wins).
        return issues
            .DistinctBy(issue => (issue.OwnerActivityId, issue.SettingId, issue.Code, issue.Message, issue.JsonPointer, issue.IsStructuredBinding))
            .ToList();
    }

    /// <summary>Builds a mapping from support setting id → list of owner activity ids (one support can serve multiple owners).</summary>
    private static Dictionary<Guid, List<Guid>> BuildSupportOwnerIndex(WorkflowDocumentState state)
    {
        Dictionary<Guid, List<Guid>> index = new();

        // Only receivers and senders can own support settings. Their ids become the owner keys.
        foreach (WorkflowSettingEntry entry in state.Projection.Settings.Where(entry =>
                     entry.SettingId.HasValue && entry.Role is WorkflowSettingRole.Receiver or WorkflowSettingRole.Sender))
        {
            Guid ownerId = entry.SettingId!.Value;

            foreach (string supportLink in SupportLinkPropertyNames)
            {
                string? linkValue = entry.Setting[supportLink]?.ToString();
                // Missing, unparsable or empty-Guid links mean no support setting is attached and
                // are ignored.
                if (linkValue is null || !Guid.TryParse(linkValue, out Guid supportId) || supportId == Guid.Empty)
                {
                    continue;
                }

                if (!index.TryGetValue(supportId, out List<Guid>? owners))
                {
                    owners = new List<Guid>();
                    index.Add(supportId, owners);
                }

                // The same support id can appear under several link properties of one owner. This
                // check keeps a single entry, so the Count == 1 test in Validate still counts
                // distinct owners.
                if (!owners.Contains(ownerId))
                {
                    owners.Add(ownerId);
                }
            }
        }

        return index;
    }

    /// <summary>
    /// Dispatches scanning for a single JSON token: objects and arrays are walked recursively,
    /// while string-valued properties are checked for Binding expressions.
    /// </summary>
    private static void ScanToken(
        JToken token,
        string pointer,
        Guid ownerActivityId,
        Guid settingId,
        WorkflowBindingSourceAvailabilityContext availability,
        List<WorkflowBindingSaveValidationIssue> issues)
    {
        switch (token)
        {
            case JObject obj:
                // Structured binding object.
                ValidateStructuredBinding(obj, pointer, ownerActivityId, settingId, availability, issues);

                // Recurse into all property values.
                foreach (JProperty property in obj.Properties())
                {
                    string propertyPointer = pointer + "/" + EscapeJsonPointer(property.Name);
                    // Only string values under recognised text property names are scanned. Strings
                    // elsewhere, such as ids or type names, are never treated as expressions.
                    if (property.Value.Type == JTokenType.String && ShouldScanRuntimeTextProperty(property.Name))
                    {
                        ScanExpressionText((string?)property.Value ?? string.Empty, propertyPointer, ownerActivityId, settingId, availability, issues);
                    }
                    else if (property.Value is JObject or JArray)
                    {
                        ScanToken(property.Value, propertyPointer, ownerActivityId, settingId, availability, issues);
                    }
                }

                break;

            case JArray array:
                // Array elements get their index as the pointer segment. Scalar elements are
                // skipped because their text is never scanned.
                for (int i = 0; i < array.Count; i++)
                {
                    if (array[i] is JObject or JArray)
                    {
                        ScanToken(array[i], $"{pointer}/{i}", ownerActivityId, settingId, availability, issues);
                    }
                }

                break;
        }
    }

    private static bool ShouldScanRuntimeTextProperty(string propertyName)
    {
        return RuntimeTextPropertyNames.Contains(propertyName)
            || propertyName.EndsWith("Template", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Path", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Query", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Value", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Text", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Body", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Url", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Uri", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans a string value for <c>${Binding:...}</c> and <c>${Binding[...]}</c> tokens.
    /// For each token found, validates the expression via
    /// <see cref="WorkflowBindingSourceAvailabilityContext.ValidateExpression"/> and
    /// adds an issue if it fails.
    /// </summary>
    // Finds ${Binding:...} and ${Binding[...]} tokens by locating ${Binding prefix then scanning
    // forward to the first `}` after it, so the token stops at the binding reference delimiter
    // rather than at the last brace in the property.
    private static void ScanExpressionText(
        string text,
        string pointer,
        Guid ownerActivityId,
        Guid settingId,
        WorkflowBindingSourceAvailabilityContext availability,
        List<WorkflowBindingSaveValidationIssue> issues)
    {
        int cursor = 0;
        while (cursor < text.Length)
        {
            // Matching ignores case, so "${binding:" is checked the same as "${Binding:".
            int start = text.IndexOf("${Binding", cursor, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                break;
            }

            int afterPrefix = start + "${Binding".Length;

            // Must be followed immediately by ':' or '[' — this distinguishes ${Binding:...} and
            // ${Binding[...]} from user-authored variables such as ${BindingCookie}.
            if (afterPrefix >= text.Length || text[afterPrefix] is not (':' or '['))
            {
                // Resuming after the prefix means a later real token in the same string is still
                // found.
                cursor = afterPrefix;
                continue;
            }

            // The search starts at start + 2, past "${", so the token ends at the first closing
            // brace. For "${Binding:A}x}" the token is "${Binding:A}".
            int end = text.IndexOf('}', start + 2);
            if (end < 0)
            {
                issues.Add(new WorkflowBindingSaveValidationIssue(
                    ownerActivityId,
                    settingId,
                    "binding.expression.malformed",
                    "A Binding expression is missing its closing brace.",
                    pointer));
                // Without a closing brace, nothing later in the string can form a complete token,
                // so scanning stops after a single issue.
                break;
            }

            string expressionToken = text[start..(end + 1)];
            WorkflowBindingSourceValidationResult validation = availability.ValidateExpression(ownerActivityId, expressionToken);

            if (!validation.IsValid)
            {
                issues.Add(new WorkflowBindingSaveValidationIssue(
                    ownerActivityId,
                    settingId,
                    validation.Code,
                    validation.Message,
                    pointer));
            }

            // Scanning resumes after this token, so several tokens in one value are each checked
            // once.
            cursor = end + 1;
        }
    }

    /// <summary>
    /// Validates a JSON object that has the structured binding shape
    /// (<c>FromSetting</c>, <c>FromDirection</c>).
    /// </summary>
    private static void ValidateStructuredBinding(
        JObject row,
        string pointer,
        Guid ownerActivityId,
        Guid settingId,
        WorkflowBindingSourceAvailabilityContext availability,
        List<WorkflowBindingSaveValidationIssue> issues)
    {
        // Only directions 0 and 1 count as a structured binding. Any other value, or a missing
        // one, means the object is not treated as a binding row.
        if (!int.TryParse(row["FromDirection"]?.ToString(), out int fromDirection)
            || fromDirection is < 0 or > 1)
        {
            return;
        }

        // A missing, unparsable or empty-Guid FromSetting means there is no source to validate, so
        // no issue is reported.
        if (!Guid.TryParse(row["FromSetting"]?.ToString(), out Guid sourceActivityId) || sourceActivityId == Guid.Empty)
        {
            return;
        }

        WorkflowBindingSourceValidationResult validation =
            availability.ValidateStructuredSource(ownerActivityId, sourceActivityId, fromDirection);

        if (!validation.IsValid)
        {
            issues.Add(new WorkflowBindingSaveValidationIssue(
                ownerActivityId,
                settingId,
                validation.Code,
                validation.Message,
                pointer,
                IsStructuredBinding: true));
        }
    }

    /// <summary>
    /// RFC 6901 escaping. "~" must be replaced before "/", or the "~" inside "~1" would become
    /// "~01". For example, "a/b~c" becomes "a~1b~0c".
    /// </summary>
    private static string EscapeJsonPointer(string value)
    {
        return value
            .Replace("~", "~0", StringComparison.Ordinal)
            .Replace("/", "~1", StringComparison.Ordinal);
    }
}
