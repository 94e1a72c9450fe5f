/*
 * Decides whether a requested host setting ID in a WorkflowPattern JSON array can be changed as
 * one activity's private transformer host, and what kind of host it is. TryResolve reads the
 * activity's Transformers, Filters and VariableTransformers links and picks the first one that
 * matches the ID. If none matches and the activity has no Transformers link, it plans a new
 * Transformers host instead. It then scans the whole pattern for settings carrying that Id and for
 * every slot linking to it, and checks the owner's eligibility, the host's $type and the host's
 * array shapes. Every failure returns false with an Error diagnostic, and the shown code only
 * reads the JSON.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

using System.Reflection;
using Newtonsoft.Json.Linq;

/// <summary>
/// Shared semantic resolver for public activity/receiver pre-processor host IDs.
/// </summary>
internal static class ActivityTransformerHostMutationSemantics
{
    /// <summary>
    /// These are full type names with no assembly part. IsExactWorkflowType compares them ordinally
    /// against the text before the first comma of a host's $type.
    /// </summary>
    private const string TransformerSettingType = "DravaZo.Functions.Settings.TransformerSetting";
    private const string FilterHostSettingType = "DravaZo.Functions.Settings.Filters.FilterHostSetting";

    /// <summary>
    /// On true, context is set and diagnostic holds a "valid" placeholder with an empty message. On
    /// false, context is null and diagnostic explains the first failed check. CreateHost true means
    /// no host exists yet: HostIndex is -1 and Host is null.
    /// </summary>
    internal static bool TryResolve(
        JArray workflowPattern,
        WorkflowSettingEntry activityEntry,
        Guid requestedHostId,
        out ActivityTransformerHostMutationContext context,
        out WorkflowDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(workflowPattern);
        ArgumentNullException.ThrowIfNull(activityEntry);

        // The null! assignment only satisfies definite assignment for the out parameter. Callers
        // must read context only after a true result.
        context = null!;
        diagnostic = Diagnostic("command.transformerHost.valid", string.Empty);
        // Guid.Empty is rejected up front because TryReadHostLink treats a link equal to
        // Guid.Empty as unlinked, so that value could never name an existing host.
        if (requestedHostId == Guid.Empty)
        {
            diagnostic = Diagnostic(
                "command.transformerHost.id.invalid",
                "The transformer host setting ID must be non-empty.",
                activityEntry.SettingId,
                activityEntry.JsonPointer);
            return false;
        }

        // All three links are read before any branch is chosen. The final else branch needs each
        // validity flag and diagnostic to report the first malformed link.
        bool activityLinkValid = TryReadHostLink(
            activityEntry,
            "Transformers",
            out Guid activityTransformerHostId,
            out bool activityTransformersUnlinked,
            out WorkflowDiagnostic activityLinkDiagnostic);

        bool filterLinkValid = TryReadHostLink(
            activityEntry,
            "Filters",
            out Guid filterHostId,
            out bool filtersUnlinked,
            out WorkflowDiagnostic filterLinkDiagnostic);

        bool receiverVariableLinkValid = TryReadHostLink(
            activityEntry,
            "VariableTransformers",
            out Guid receiverVariableHostId,
            out bool receiverVariablesUnlinked,
            out WorkflowDiagnostic receiverVariableLinkDiagnostic);

        ActivityTransformerHostKind kind;
        string linkProperty;
        bool createHost;
        // Precedence is Transformers, then Filters, then VariableTransformers. For example, if
        // Transformers and Filters both hold the requested ID, kind becomes ActivityTransformers.
        // FindSettingsLinkingHost then finds two links, and the shared check below rejects the
        // request.
        if (activityLinkValid && !activityTransformersUnlinked && activityTransformerHostId == requestedHostId)
        {
            kind = ActivityTransformerHostKind.ActivityTransformers;
            linkProperty = "Transformers";
            createHost = false;
        }
        else if (filterLinkValid && !filtersUnlinked && filterHostId == requestedHostId)
        {
            // Owner eligibility is checked only once the Filters slot has matched. A matching
            // Transformers link needs no role or $type check on the activity.
            if (!TryValidateFilterEligibility(activityEntry, out diagnostic))
            {
                return false;
            }

            kind = ActivityTransformerHostKind.FilterPreTransformers;
            linkProperty = "Filters";
            createHost = false;
        }
        else if (receiverVariableLinkValid && !receiverVariablesUnlinked && receiverVariableHostId == requestedHostId)
        {
            if (!TryValidateReceiverWorkflowVariableEligibility(activityEntry, out diagnostic))
            {
                return false;
            }

            kind = ActivityTransformerHostKind.ReceiverWorkflowVariables;
            linkProperty = "VariableTransformers";
            createHost = false;
        }
        else if (activityLinkValid && activityTransformersUnlinked)
        {
            kind = ActivityTransformerHostKind.ActivityTransformers;
            linkProperty = "Transformers";
            createHost = true;
        }
        else
        {
            // Malformed links are reported in the order Transformers, Filters,
            // VariableTransformers. The mismatch diagnostic appears only when all three links
            // parse but none equals the requested ID and Transformers is already linked.
            diagnostic = !activityLinkValid
                ? activityLinkDiagnostic
                : !filterLinkValid
                    ? filterLinkDiagnostic
                    : !receiverVariableLinkValid
                        ? receiverVariableLinkDiagnostic
                        : Diagnostic(
                            "command.transformerHost.mismatch",
                            "The supplied host ID is not the selected activity's linked Transformers, Filters, or VariableTransformers host.",
                            activityEntry.SettingId,
                            activityEntry.JsonPointer);
            return false;
        }

        // Both scans cover every entry of the pattern, not just the activity. The create path and
        // the mutate path each need both lists.
        List<(int Index, JObject Setting)> allMatches = [.. FindSettingsById(workflowPattern, requestedHostId)];
        List<(int Index, string LinkProperty)> hostLinks = [.. FindSettingsLinkingHost(workflowPattern, requestedHostId)];

        // A new host ID must be unused both as any setting's Id and as any link target. Otherwise
        // the new host would clash with an existing setting or become shared.
        if (createHost)
        {
            if (allMatches.Count > 0)
            {
                diagnostic = Diagnostic(
                    "command.transformerHost.idCollision",
                    "The requested transformer host ID is already present in WorkflowPattern.",
                    requestedHostId,
                    "/WorkflowPattern");
                return false;
            }

            if (hostLinks.Count > 0)
            {
                diagnostic = Diagnostic(
                    "command.transformerHost.linkCollision",
                    "The requested transformer host ID is already linked from another workflow setting.",
                    requestedHostId,
                    "/WorkflowPattern");
                return false;
            }

            context = new ActivityTransformerHostMutationContext(kind, linkProperty, -1, null, true);
            return true;
        }

        // For mutation, exactly one link may point at the host, and it must come from this
        // activity's PatternIndex through the chosen property. For example, if the activity at
        // index 4 links the ID through Filters and a setting at index 7 links it through
        // Transformers, the count is 2 and the host is reported as shared.
        if (hostLinks.Count != 1 ||
            hostLinks[0].Index != activityEntry.PatternIndex ||
            !string.Equals(hostLinks[0].LinkProperty, linkProperty, StringComparison.Ordinal))
        {
            diagnostic = Diagnostic(
                "command.transformerHost.shared",
                "The transformer host is linked from more than one workflow host slot and cannot be mutated as one activity's private transformer list.",
                requestedHostId,
                "/WorkflowPattern");
            return false;
        }

        // The missing and duplicate checks come after the link check. A host that is both shared
        // and missing is therefore reported as shared.
        if (allMatches.Count == 0)
        {
            diagnostic = Diagnostic(
                "command.transformerHost.missing",
                "The linked transformer host does not exist.",
                requestedHostId,
                "/WorkflowPattern");
            return false;
        }

        if (allMatches.Count != 1)
        {
            diagnostic = Diagnostic(
                "command.transformerHost.duplicate",
                "The linked transformer host ID occurs more than once in WorkflowPattern.",
                requestedHostId,
                "/WorkflowPattern");
            return false;
        }

        (int hostIndex, JObject host) = allMatches[0];
        // Only FilterPreTransformers expects FilterHostSetting. ActivityTransformers and
        // ReceiverWorkflowVariables hosts both expect TransformerSetting.
        string expectedHostType = kind == ActivityTransformerHostKind.FilterPreTransformers
            ? FilterHostSettingType
            : TransformerSettingType;
        // For activity Transformers a bare type name without an assembly part is accepted. Filter
        // and receiver-variable hosts must name the DravaZoWorkflow assembly. When an assembly
        // part is present it must be DravaZoWorkflow for every kind.
        if (!IsExactWorkflowType(host["$type"], expectedHostType, requireAssembly: kind != ActivityTransformerHostKind.ActivityTransformers))
        {
            diagnostic = Diagnostic(
                "command.transformerHost.type.invalid",
                kind == ActivityTransformerHostKind.FilterPreTransformers
                    ? "The linked setting is not an exact DravaZoWorkflow FilterHostSetting."
                    : "The linked setting is not an exact DravaZoWorkflow TransformerSetting.",
                requestedHostId,
                $"/WorkflowPattern/{hostIndex}/$type");
            return false;
        }

        // Filter hosts must also have a Filters array in which every element is an object. An
        // empty array passes, because Any finds no offending token.
        if (kind == ActivityTransformerHostKind.FilterPreTransformers)
        {
            if (host["Filters"] is not JArray filters ||
                filters.Any(token => token is not JObject))
            {
                diagnostic = Diagnostic(
                    "command.transformerHost.filters.invalid",
                    "The linked FilterHostSetting must contain a Filters array of objects.",
                    requestedHostId,
                    $"/WorkflowPattern/{hostIndex}/Filters");
                return false;
            }
        }

        // Every kind requires a Transformers array of objects, including filter hosts. An empty
        // array is accepted.
        if (host["Transformers"] is not JArray transformers ||
            transformers.Any(token => token is not JObject))
        {
            diagnostic = Diagnostic(
                "command.transformerHost.actions.invalid",
                "The linked transformer host must contain a Transformers array of objects.",
                requestedHostId,
                $"/WorkflowPattern/{hostIndex}/Transformers");
            return false;
        }

        context = new ActivityTransformerHostMutationContext(kind, linkProperty, hostIndex, host, false);
        return true;
    }

    /// <summary>
    /// Receiver variables belong only to the root receiver, whose type must be in the Receivers
    /// namespace of the DravaZoWorkflow assembly. A missing VariableTransformersNotAvailable means
    /// available; a non-Boolean value, even the string "false", is rejected.
    /// </summary>
    internal static bool TryValidateReceiverWorkflowVariableEligibility(
        WorkflowSettingEntry activityEntry,
        out WorkflowDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(activityEntry);

        diagnostic = Diagnostic("command.receiverWorkflowVariables.eligibility.valid", string.Empty);
        // Only RootActivity passes; ChildActivity and any other role are rejected before $type is
        // read.
        if (activityEntry.Role != WorkflowSettingRole.RootActivity)
        {
            diagnostic = Diagnostic(
                "command.receiverWorkflowVariables.eligibility.invalid",
                "Only the reachable root receiver can own a Receiver Workflow Variables host.",
                activityEntry.SettingId,
                activityEntry.JsonPointer);
            return false;
        }

        // TryReadWorkflowTypeName needs an assembly part, so a bare type name such as
        // "DravaZo.Functions.Settings.Receivers.X" fails here. The trailing dot in the prefix
        // keeps a namespace like "...ReceiversX." from matching.
        if (!TryReadWorkflowTypeName(activityEntry.Setting["$type"], out string typeName) ||
            !typeName.StartsWith("DravaZo.Functions.Settings.Receivers.", StringComparison.Ordinal))
        {
            diagnostic = Diagnostic(
                "command.receiverWorkflowVariables.eligibility.type.invalid",
                "The target is not a canonical built-in DravaZoWorkflow receiver setting.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/$type");
            return false;
        }

        JToken? variablesNotAvailableToken = activityEntry.Setting["VariableTransformersNotAvailable"];
        if (variablesNotAvailableToken is null)
        {
            return true;
        }

        // The indexer returns null only for an absent property. An explicit JSON null comes back
        // as a token of type Null, so it is rejected here as non-Boolean, unlike the host links,
        // where null means unlinked.
        if (variablesNotAvailableToken.Type != JTokenType.Boolean)
        {
            diagnostic = Diagnostic(
                "command.receiverWorkflowVariables.eligibility.shape.invalid",
                "VariableTransformersNotAvailable must be a Boolean when present.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/VariableTransformersNotAvailable");
            return false;
        }

        if (variablesNotAvailableToken.Value<bool>())
        {
            diagnostic = Diagnostic(
                "command.receiverWorkflowVariables.unavailable",
                "Receiver Workflow Variables are not available for the selected receiver.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/VariableTransformersNotAvailable");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks that a Filters-linked owner is a reachable root receiver or child activity with a
    /// built-in $type. It also checks that FiltersNotAvailable is not true. A missing
    /// FiltersNotAvailable means filters are available.
    /// </summary>
    internal static bool TryValidateFilterEligibility(
        WorkflowSettingEntry activityEntry,
        out WorkflowDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(activityEntry);

        diagnostic = Diagnostic("command.filterHost.eligibility.valid", string.Empty);
        // Roles other than RootActivity and ChildActivity, such as host settings themselves,
        // cannot own a filter host.
        if (activityEntry.Role is not (WorkflowSettingRole.RootActivity or WorkflowSettingRole.ChildActivity))
        {
            diagnostic = Diagnostic(
                "command.filterHost.eligibility.invalid",
                "Only one reachable receiver or activity can own a FilterHostSetting.",
                activityEntry.SettingId,
                activityEntry.JsonPointer);
            return false;
        }

        if (!TryReadWorkflowTypeName(activityEntry.Setting["$type"], out string typeName) ||
            !IsBuiltInFilterOwnerType(activityEntry.Role, typeName))
        {
            diagnostic = Diagnostic(
                "command.filterHost.eligibility.type.invalid",
                "The target is not a canonical built-in WPF receiver or activity setting known to implement ISettingWithFilters.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/$type");
            return false;
        }

        // As with VariableTransformersNotAvailable, an absent property passes, while explicit JSON
        // null, strings and numbers fail the Boolean check below.
        JToken? filtersNotAvailableToken = activityEntry.Setting["FiltersNotAvailable"];
        if (filtersNotAvailableToken is null)
        {
            return true;
        }

        if (filtersNotAvailableToken.Type != JTokenType.Boolean)
        {
            diagnostic = Diagnostic(
                "command.filterHost.eligibility.shape.invalid",
                "FiltersNotAvailable must be a Boolean when present.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/FiltersNotAvailable");
            return false;
        }

        if (filtersNotAvailableToken.Value<bool>())
        {
            diagnostic = Diagnostic(
                "command.filterHost.filters.unavailable",
                "Filters are not available for the selected activity.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/FiltersNotAvailable");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Root owners must be in the Receivers namespace. Child owners must be in the Senders or
    /// Activities namespaces, or be exactly one of the two named base types. Any other role returns
    /// false. For example, a child whose type is "DravaZo.Functions.Settings.Receivers.X" is
    /// rejected.
    /// </summary>
    private static bool IsBuiltInFilterOwnerType(WorkflowSettingRole role, string typeName) =>
        role switch
        {
            WorkflowSettingRole.RootActivity =>
                typeName.StartsWith("DravaZo.Functions.Settings.Receivers.", StringComparison.Ordinal),
            WorkflowSettingRole.ChildActivity =>
                typeName.StartsWith("DravaZo.Functions.Settings.Senders.", StringComparison.Ordinal) ||
                typeName.StartsWith("DravaZo.Functions.Settings.Activities.", StringComparison.Ordinal) ||
                string.Equals(typeName, "DravaZo.Functions.Settings.ActivitySetting", StringComparison.Ordinal) ||
                string.Equals(
                    typeName,
                    "DravaZo.Functions.Settings.ActivityWithInboundMessagesSetting",
                    StringComparison.Ordinal),
            _ => false
        };

    /// <summary>
    /// Accepts only "TypeName, Assembly..." strings whose assembly name is DravaZoWorkflow,
    /// compared ignoring case. For example "A.B, DravaZoWorkflow" yields "A.B". A missing comma, a
    /// leading comma or an unparsable assembly identity returns false with typeName empty.
    /// </summary>
    private static bool TryReadWorkflowTypeName(JToken? typeToken, out string typeName)
    {
        typeName = string.Empty;
        if (typeToken?.Type is not JTokenType.String)
        {
            return false;
        }

        string rawType = typeToken.Value<string>() ?? string.Empty;
        int comma = rawType.IndexOf(',');
        if (comma <= 0)
        {
            return false;
        }

        // The type name is everything before the first comma and the assembly identity is
        // everything after it. Both parts are trimmed before use.
        typeName = rawType[..comma].Trim();
        string assemblyIdentity = rawType[(comma + 1)..].Trim();
        try
        {
            // AssemblyName parses the whole identity, but only its simple Name is compared. So
            // "A.B, dravazoworkflow, Culture=neutral" is accepted.
            AssemblyName identity = new(assemblyIdentity);
            // The length check catches a whitespace-only type part, as in "  , DravaZoWorkflow",
            // which trims to empty after the comma test has passed.
            return typeName.Length > 0 &&
                   string.Equals(identity.Name, "DravaZoWorkflow", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or FileLoadException)
        {
            typeName = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Returns every object entry whose Id is a string that parses to settingId, in ascending index
    /// order. Non-object entries and non-string Ids are skipped. Duplicates are kept so that
    /// TryResolve can report them.
    /// </summary>
    internal static List<(int Index, JObject Setting)> FindSettingsById(JArray workflowPattern, Guid settingId)
    {
        List<(int Index, JObject Setting)> matches = [];
        for (int index = 0; index < workflowPattern.Count; index++)
        {
            if (workflowPattern[index] is not JObject setting)
            {
                continue;
            }

            JToken? idToken = setting["Id"];
            if (idToken?.Type is not JTokenType.String ||
                !Guid.TryParse(setting["Id"]?.Value<string>(), out Guid id) ||
                id != settingId)
            {
                continue;
            }

            matches.Add((index, setting));
        }

        return matches;
    }

    /// <summary>
    /// One setting can add up to three entries, one for each property, checked in the order
    /// Transformers, VariableTransformers, Filters. Non-string or unparsable link values are
    /// silently ignored here, whereas TryReadHostLink reports them as invalid.
    /// </summary>
    internal static List<(int Index, string LinkProperty)> FindSettingsLinkingHost(JArray workflowPattern, Guid hostId)
    {
        List<(int Index, string LinkProperty)> links = [];
        for (int index = 0; index < workflowPattern.Count; index++)
        {
            if (workflowPattern[index] is not JObject setting)
            {
                continue;
            }

            foreach (string linkProperty in new[] { "Transformers", "VariableTransformers", "Filters" })
            {
                JToken? token = setting[linkProperty];
                if (token?.Type is JTokenType.String &&
                    Guid.TryParse(setting[linkProperty]?.Value<string>(), out Guid linkedId) &&
                    linkedId == hostId)
                {
                    links.Add((index, linkProperty));
                }
            }
        }

        return links;
    }

    /// <summary>
    /// Returns the largest integer Version among the object settings, or 3 if no positive one
    /// exists. For example, versions 2 and 5 give 5, while an empty pattern or only zero values
    /// give 3. An integer too large for int throws OverflowException and is skipped.
    /// </summary>
    internal static int GetDocumentVersion(JArray workflowPattern)
    {
        int max = 0;
        foreach (JObject setting in workflowPattern.OfType<JObject>())
        {
            JToken? versionToken = setting["Version"];
            if (versionToken is null || versionToken.Type is not JTokenType.Integer)
            {
                continue;
            }

            try
            {
                max = Math.Max(max, setting["Version"]!.Value<int>());
            }
            catch (Exception exception) when (exception is FormatException or OverflowException or InvalidCastException)
            {
            }
        }

        return max > 0 ? max : 3;
    }

    /// <summary>
    /// Compares the text before the first comma ordinally, so case and namespace must match
    /// exactly. A bare name passes only when requireAssembly is false. When an assembly part is
    /// present, only its simple name is checked, ignoring case. For example,
    /// "DravaZo.Functions.Settings.TransformerSetting, DravaZoWorkflow" passes whatever
    /// requireAssembly is.
    /// </summary>
    internal static bool IsExactWorkflowType(JToken? typeToken, string expectedTypeName, bool requireAssembly)
    {
        if (typeToken?.Type is not JTokenType.String)
        {
            return false;
        }

        string actualType = typeToken.Value<string>() ?? string.Empty;
        int comma = actualType.IndexOf(',');
        string actualTypeName = comma >= 0 ? actualType[..comma].Trim() : actualType.Trim();
        if (!string.Equals(actualTypeName, expectedTypeName, StringComparison.Ordinal))
        {
            return false;
        }

        if (comma < 0)
        {
            return !requireAssembly;
        }

        string assemblyIdentity = actualType[(comma + 1)..].Trim();
        try
        {
            AssemblyName identity = new(assemblyIdentity);
            return string.Equals(identity.Name, "DravaZoWorkflow", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// The return value reports only whether the link is well formed. isUnlinked is true for a
    /// missing property, JSON null, a blank string or Guid.Empty, and false only for a parsed
    /// non-empty GUID.
    /// </summary>
    private static bool TryReadHostLink(
        WorkflowSettingEntry activityEntry,
        string propertyName,
        out Guid linkedHostId,
        out bool isUnlinked,
        out WorkflowDiagnostic diagnostic)
    {
        linkedHostId = Guid.Empty;
        isUnlinked = true;
        diagnostic = Diagnostic("command.transformerHost.link.valid", string.Empty);

        JToken? token = activityEntry.Setting[propertyName];
        if (token is null || token.Type is JTokenType.Null)
        {
            return true;
        }

        if (token.Type is not JTokenType.String)
        {
            diagnostic = Diagnostic(
                "command.transformerHost.link.invalid",
                propertyName + " must be a GUID string when present.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/" + propertyName);
            return false;
        }

        string raw = token.Value<string>() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        // When parsing fails, linkedHostId is Guid.Empty and isUnlinked stays true. TryResolve
        // ignores both values because the return is false.
        if (!Guid.TryParse(raw, out linkedHostId))
        {
            diagnostic = Diagnostic(
                "command.transformerHost.link.invalid",
                propertyName + " is not a GUID.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/" + propertyName);
            return false;
        }

        isUnlinked = linkedHostId == Guid.Empty;
        return true;
    }

    /// <summary>
    /// Every diagnostic built here has Error severity, including the "valid" placeholders. Callers
    /// must therefore rely on the boolean result, not the severity, to detect success.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, FieldKey: null, Source: "Command");
}
