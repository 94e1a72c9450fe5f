/*
 * Decides whether a command may edit a transformer host that is linked from one workflow activity,
 * and which link slot it uses. TryResolve reads the activity's Transformers, Filters and
 * VariableTransformers links with TryReadHostLink. It picks the slot whose link equals the
 * requested ID, or plans a new Transformers host when that link is empty. It then scans the
 * WorkflowPattern array with FindSettingsById and FindSettingsLinkingHost to require one private
 * link and one declaration, and checks the host's $type and array shapes. Failures come back as
 * Error diagnostics, not exceptions; only null arguments throw.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// When CreateHost is true, HostIndex is -1 and Host is null because nothing is declared yet;
/// otherwise HostIndex is the host's position in WorkflowPattern and Host is the object found
/// there.
/// </summary>
internal sealed record ActivityTransformerHostMutationContext(
    ActivityTransformerHostKind Kind,
    string LinkProperty,
    int HostIndex,
    JObject? Host,
    bool CreateHost);

internal static class ActivityTransformerHostMutationSemantics
{
    /// <summary>
    /// Compared ordinally with the trimmed text before the first comma of a host's $type, so the
    /// assembly suffix does not affect this match.
    /// </summary>
    private const string TransformerSettingType =
        "DravaZo.Functions.Settings.TransformerSetting";
    private const string FilterHostSettingType =
        "DravaZo.Functions.Settings.Filters.FilterHostSetting";

    /// <summary>
    /// Returns true with a context, or false with context left null and the reason in diagnostic.
    /// Slots are tried in a fixed order: a matching Transformers link, then Filters, then
    /// VariableTransformers, then creating a Transformers host.
    /// </summary>
    internal static bool TryResolve(
        JArray workflowPattern,
        WorkflowSettingEntry activityEntry,
        Guid requestedHostId,
        out ActivityTransformerHostMutationContext? context,
        out WorkflowDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(workflowPattern);
        ArgumentNullException.ThrowIfNull(activityEntry);

        context = null;
        // Assigns a placeholder so the out parameter is always set; callers must rely on the
        // return value, not on this code.
        diagnostic = Diagnostic(
            "command.transformerHost.valid",
            string.Empty);
        if (requestedHostId == Guid.Empty)
        {
            diagnostic = Diagnostic(
                "command.transformerHost.id.invalid",
                "The transformer host setting ID must be non-empty.",
                activityEntry.SettingId,
                activityEntry.JsonPointer);
            return false;
        }

        // All three links are read before branching so the final else can still report a parse
        // failure from any slot, even one that was not selected.
        var hasAction = TryReadHostLink(
            activityEntry,
            "Transformers",
            out var existingActionHostId,
            out var actionUnlinked,
            out var actionLinkDiagnostic);
        var hasVariable = TryReadHostLink(
            activityEntry,
            "Filters",
            out var existingVariableHostId,
            out var variableUnlinked,
            out var variableLinkDiagnostic);
        var hasReceiverWorkflowVariables = TryReadHostLink(
            activityEntry,
            "VariableTransformers",
            out var existingRwvHostId,
            out var rwvUnlinked,
            out var rwvLinkDiagnostic);

        var kind = ActivityTransformerHostKind.ActivityTransformers;
        var linkProperty = "Transformers";
        var createHost = false;
        // If one ID were linked from two slots, Transformers would win here, but the later link
        // count check would still reject it as shared.
        if (hasAction && !actionUnlinked && existingActionHostId == requestedHostId)
        {
            kind = ActivityTransformerHostKind.ActivityTransformers;
            linkProperty = "Transformers";
            createHost = false;
        }
        else if (hasVariable && !variableUnlinked &&
            existingVariableHostId == requestedHostId)
        {
            // Matching a Filters link is not enough; the activity's role and type must also
            // qualify, and that check's diagnostic is returned unchanged.
            if (!TryValidateFilterEligibility(
                    activityEntry,
                    out diagnostic))
                return false;
            kind = ActivityTransformerHostKind.FilterPreTransformers;
            linkProperty = "Filters";
            createHost = false;
        }
        else if (hasReceiverWorkflowVariables && !rwvUnlinked &&
            existingRwvHostId == requestedHostId)
        {
            if (!TryValidateReceiverWorkflowVariableEligibility(
                    activityEntry,
                    out diagnostic))
            {
                return false;
            }

            kind = ActivityTransformerHostKind.ReceiverWorkflowVariables;
            linkProperty = "VariableTransformers";
            createHost = false;
        }
        else if (hasAction && actionUnlinked)
        {
            kind = ActivityTransformerHostKind.ActivityTransformers;
            linkProperty = "Transformers";
            createHost = true;
        }
        else
        {
            // Parse errors come first, in slot order. If all three links parsed but none matched,
            // the result is a mismatch. Example: Transformers links host A, Filters and
            // VariableTransformers are empty, request is B: every read succeeded and Transformers
            // is linked, so the mismatch diagnostic is returned.
            diagnostic = !hasAction ? actionLinkDiagnostic :
                         !hasVariable ? variableLinkDiagnostic :
                         !hasReceiverWorkflowVariables ?
                             rwvLinkDiagnostic :
                         Diagnostic(
                             "command.transformerHost.mismatch",
                             "The supplied host ID is not the selected " +
                     "activity's linked Transformers, Filters, or " +
                     "VariableTransformers host.",
                     activityEntry.SettingId,
                     activityEntry.JsonPointer);
            return false;
        }

        var declarations = FindSettingsById(
            workflowPattern,
            requestedHostId);
        var links = FindSettingsLinkingHost(workflowPattern, requestedHostId);
        // A new host's ID must be unused everywhere: no setting may declare it and no setting may
        // link to it.
        if (createHost)
        {
            if (declarations.Count != 0)
            {
                diagnostic = Diagnostic(
                    "command.transformerHost.idCollision",
                    "The requested transformer host ID is already present " +
                    "in WorkflowPattern.",
                    requestedHostId,
                    "/WorkflowPattern");
                return false;
            }
            if (links.Count != 0)
            {
                diagnostic = Diagnostic(
                    "command.transformerHost.linkCollision",
                    "The requested transformer host ID is already linked " +
                    "from another workflow setting.",
                    requestedHostId,
                    "/WorkflowPattern");
                return false;
            }

            context = new ActivityTransformerHostMutationContext(
                kind,
                linkProperty,
                -1,
                null,
                true);
            return true;
        }

        // An existing host must have exactly one link, from this activity's pattern index, through
        // the chosen property. Example: the same activity also links the host through Filters;
        // there are two links, so the host is reported as shared.
        if (links.Count != 1 ||
            links[0].PatternIndex != activityEntry.PatternIndex ||
            !string.Equals(
                links[0].Link,
                linkProperty,
                StringComparison.Ordinal))
        {
            diagnostic = Diagnostic(
                "command.transformerHost.shared",
                "The transformer host is linked from more than one workflow " +
                "host slot and cannot be mutated as one activity's private " +
                "transformer list.",
                requestedHostId,
                "/WorkflowPattern");
            return false;
        }
        // Declarations are counted only after the link check passes, so a host that is shared and
        // also missing is reported as shared.
        if (declarations.Count == 0)
        {
            diagnostic = Diagnostic(
                "command.transformerHost.missing",
                "The linked transformer host does not exist.",
                requestedHostId,
                "/WorkflowPattern");
            return false;
        }
        if (declarations.Count != 1)
        {
            diagnostic = Diagnostic(
                "command.transformerHost.duplicate",
                "The linked transformer host ID occurs more than once in " +
                "WorkflowPattern.",
                requestedHostId,
                "/WorkflowPattern");
            return false;
        }

        var (index, host) = declarations[0];
        // Filter hosts must be FilterHostSetting; activity transformer hosts and receiver variable
        // hosts both use TransformerSetting.
        var expectedHostType = kind switch
        {
            ActivityTransformerHostKind.FilterPreTransformers =>
                FilterHostSettingType,
            _ => TransformerSettingType
        };
        // The assembly part of $type is optional only for activity transformer hosts. Filter and
        // variable hosts must name the DravaZoWorkflow assembly.
        if (!IsExactWorkflowType(
                host["$type"],
                expectedHostType,
                kind != ActivityTransformerHostKind.ActivityTransformers))
        {
            diagnostic = Diagnostic(
                "command.transformerHost.type.invalid",
                kind == ActivityTransformerHostKind.FilterPreTransformers ?
                    "The linked setting is not an exact DravaZoWorkflow " +
                    "FilterHostSetting." :
                    "The linked setting is not an exact DravaZoWorkflow " +
                    "TransformerSetting.",
                requestedHostId,
                $"/WorkflowPattern/{index}/$type");
            return false;
        }
        // A filter host must also hold a Filters array in which every element is a JSON object.
        if (kind == ActivityTransformerHostKind.FilterPreTransformers &&
            (host["Filters"] as JArray is not JArray filters ||
             filters.Any(filter => filter is not JObject)))
        {
            diagnostic = Diagnostic(
                "command.transformerHost.filters.invalid",
                "The linked FilterHostSetting must contain a Filters array " +
                "of objects.",
                requestedHostId,
                $"/WorkflowPattern/{index}/Filters");
            return false;
        }
        // Every kind, filter hosts included, needs a Transformers array whose elements are all
        // objects; an empty array passes.
        if (host["Transformers"] as JArray is not JArray transformers ||
            transformers.Any(action => action is not JObject))
        {
            diagnostic = Diagnostic(
                "command.transformerHost.actions.invalid",
                "The linked transformer host must contain a Transformers " +
                "array of objects.",
                requestedHostId,
                $"/WorkflowPattern/{index}/Transformers");
            return false;
        }

        context = new ActivityTransformerHostMutationContext(
            kind,
            linkProperty,
            index,
            host,
            false);
        return true;
    }

    /// <summary>
    /// Passes only for the RootActivity role whose $type names the expected assembly and whose type
    /// starts with the Receivers namespace, and whose VariableTransformersNotAvailable flag is
    /// absent or false.
    /// </summary>
    internal static bool TryValidateReceiverWorkflowVariableEligibility(
        WorkflowSettingEntry activityEntry,
        out WorkflowDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(activityEntry);

        diagnostic = Diagnostic(
            "command.receiverWorkflowVariables.eligibility.valid",
            string.Empty);
        if (activityEntry.Role != WorkflowSettingRole.RootActivity)
        {
            diagnostic = Diagnostic(
                "command.receiverWorkflowVariables.eligibility.invalid",
                "Only the reachable root receiver can own a Receiver " +
                "Workflow Variables host.",
                activityEntry.SettingId,
                activityEntry.JsonPointer);
            return false;
        }

        // TryReadWorkflowTypeName demands an assembly part, so a bare type name with no comma
        // fails here.
        if (!TryReadWorkflowTypeName(
                activityEntry.Setting["$type"],
                out var activityType) ||
            !activityType.StartsWith(
                "DravaZo.Functions.Settings.Receivers.",
                StringComparison.Ordinal))
        {
            diagnostic = Diagnostic(
                "command.receiverWorkflowVariables.eligibility.type.invalid",
                "The target is not a canonical built-in DravaZoWorkflow " +
                "receiver setting.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/$type");
            return false;
        }

        // A missing property returns C# null and passes. An explicit JSON null is a token of type
        // Null, so it fails the Boolean check below.
        var notAvailable = activityEntry.Setting[
            "VariableTransformersNotAvailable"];
        if (notAvailable is null)
            return true;

        if (notAvailable.Type != JTokenType.Boolean)
        {
            diagnostic = Diagnostic(
                "command.receiverWorkflowVariables." +
                "eligibility.shape.invalid",
                "VariableTransformersNotAvailable must be a Boolean when " +
                "present.",
                activityEntry.SettingId,
                activityEntry.JsonPointer +
                "/VariableTransformersNotAvailable");
            return false;
        }

        if (notAvailable.Value<bool>())
        {
            diagnostic = Diagnostic(
                "command.receiverWorkflowVariables.unavailable",
                "Receiver Workflow Variables are not available for the " +
                "selected receiver.",
                activityEntry.SettingId,
                activityEntry.JsonPointer +
                "/VariableTransformersNotAvailable");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same pattern as the receiver variable check, but both root and child activities may qualify,
    /// with allowed types set per role by IsBuiltInFilterOwnerType.
    /// </summary>
    internal static bool TryValidateFilterEligibility(
        WorkflowSettingEntry activityEntry,
        out WorkflowDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(activityEntry);

        diagnostic = Diagnostic(
            "command.filterHost.eligibility.valid",
            string.Empty);
        if (activityEntry.Role is not
            (WorkflowSettingRole.RootActivity or
             WorkflowSettingRole.ChildActivity))
        {
            diagnostic = Diagnostic(
                "command.filterHost.eligibility.invalid",
                "Only one reachable receiver or activity can own a " +
                "FilterHostSetting.",
                activityEntry.SettingId,
                activityEntry.JsonPointer);
            return false;
        }

        if (!TryReadWorkflowTypeName(
                activityEntry.Setting["$type"],
                out var activityType) ||
            !IsBuiltInFilterOwnerType(activityEntry.Role, activityType))
        {
            diagnostic = Diagnostic(
                "command.filterHost.eligibility.type.invalid",
                "The target is not a canonical built-in WPF receiver or " +
                "activity setting known to implement " +
                "ISettingWithFilters.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/$type");
            return false;
        }
        var notAvailable = activityEntry.Setting["FiltersNotAvailable"];
        if (notAvailable is null)
            return true;
        if (notAvailable.Type != JTokenType.Boolean)
        {
            diagnostic = Diagnostic(
                "command.filterHost.eligibility.shape.invalid",
                "FiltersNotAvailable must be a Boolean when present.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/FiltersNotAvailable");
            return false;
        }
        if (notAvailable.Value<bool>())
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
    /// Root activities must be Receivers types; child activities may be Senders or Activities types
    /// or one of two exact base type names; any other role returns false.
    /// </summary>
    private static bool IsBuiltInFilterOwnerType(
        WorkflowSettingRole role,
        string typeName)
    {
        return role switch
        {
            WorkflowSettingRole.RootActivity =>
                typeName.StartsWith(
                    "DravaZo.Functions.Settings.Receivers.",
                    StringComparison.Ordinal),
            WorkflowSettingRole.ChildActivity =>
                typeName.StartsWith(
                    "DravaZo.Functions.Settings.Senders.",
                    StringComparison.Ordinal) ||
                typeName.StartsWith(
                    "DravaZo.Functions.Settings.Activities.",
                    StringComparison.Ordinal) ||
                string.Equals(
                    typeName,
                    "DravaZo.Functions.Settings.ActivitySetting",
                    StringComparison.Ordinal) ||
                string.Equals(
                    typeName,
                    "DravaZo.Functions.Settings.ActivityWithInboundMessage" +
                    "sSetting",
                    StringComparison.Ordinal),
            _ => false
        };
    }

    /// <summary>
    /// Accepts only an "Type, Assembly" string whose assembly simple name is DravaZoWorkflow,
    /// compared case-insensitively. A bare type name with no comma fails. On failure, typeName is
    /// returned empty.
    /// </summary>
    private static bool TryReadWorkflowTypeName(
        JToken? typeToken,
        out string typeName)
    {
        typeName = string.Empty;
        if (typeToken?.Type != JTokenType.String)
            return false;
        var raw = typeToken.Value<string>() ?? string.Empty;
        var comma = raw.IndexOf(',');
        // A comma at index 0 means an empty type name, so it is rejected along with a missing
        // comma.
        if (comma <= 0)
            return false;
        typeName = raw[..comma].Trim();
        var assemblyName =
            raw[(comma + 1)..].Trim();
        try
        {
            // A malformed assembly display string makes the constructor throw; the catch below
            // turns that into a plain false.
            var assembly = new System.Reflection.AssemblyName(assemblyName);
            return typeName.Length > 0 &&
                string.Equals(
                    assembly.Name,
                    "DravaZoWorkflow",
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (
            ex is ArgumentException or
                  System.IO.FileLoadException)
        {
            // typeName was filled before parsing, so it is cleared here to keep the documented
            // empty result on failure.
            typeName = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Scans linearly and skips non-object entries and any Id that is not a GUID string. It returns
    /// every match in array order, so callers can tell none, one and duplicates apart.
    /// Guid.TryParse accepts several text formats, so differently written forms of the same GUID
    /// all match.
    /// </summary>
    internal static List<(int PatternIndex, JObject Setting)>
        FindSettingsById(
            JArray workflowPattern,
            Guid settingId)
    {
        var matches = new List<(int, JObject)>();
        for (var index = 0;
             index < workflowPattern.Count;
             index++)
        {
            if (workflowPattern[index] is not JObject setting)
                continue;
            if (setting["Id"]?.Type == JTokenType.String &&
                Guid.TryParse(
                    setting["Id"]!.Value<string>(),
                    out var id) &&
                id == settingId)
            {
                matches.Add((index, setting));
            }
        }
        return matches;
    }

    /// <summary>
    /// Checks each object for all three link properties, so one setting can add up to three
    /// entries, one per property that links the host.
    /// </summary>
    internal static List<(int PatternIndex, string Link)>
        FindSettingsLinkingHost(
            JArray workflowPattern,
            Guid hostId)
    {
        var links = new List<(int, string)>();
        for (var index = 0;
             index < workflowPattern.Count;
             index++)
        {
            if (workflowPattern[index] is not JObject setting)
                continue;
            foreach (var link in new[]
                     {
                         "Transformers",
                         "VariableTransformers",
                         "Filters"
                     })
            {
                if (setting[link]?.Type == JTokenType.String &&
                    Guid.TryParse(
                        setting[link]!.Value<string>(),
                        out var id) &&
                    id == hostId)
                {
                    links.Add((index, link));
                }
            }
        }

        return links;
    }

    /// <summary>
    /// Returns the largest integer Version across object entries and skips tokens that are not
    /// integers. Example: Versions 2 and 5 give 5; if no entry gives a positive value, the result
    /// is 3.
    /// </summary>
    internal static int GetDocumentVersion(JArray workflowPattern)
    {
        var documentVersion = 0;
        foreach (var item in workflowPattern.OfType<JObject>())
        {
            if (item["Version"]?.Type != JTokenType.Integer)
                continue;
            // An integer token beyond the int range throws on conversion; the catch drops that
            // entry and keeps the running maximum.
            try
            {
                documentVersion = Math.Max(
                    documentVersion,
                    item["Version"]!.Value<int>());
            }
            catch (Exception ex) when (
                ex is FormatException or
                      OverflowException or
                      InvalidCastException)
            {
            }
        }

        return documentVersion is > 0 ? documentVersion : 3;
    }

    /// <summary>
    /// The type part must equal expectedTypeName exactly after trimming. With no comma, the result
    /// is true only when requireAssembly is false. With a comma, the assembly simple name must
    /// match case-insensitively, whatever requireAssembly is. Example: the bare TransformerSetting
    /// name with requireAssembly false returns true.
    /// </summary>
    internal static bool IsExactWorkflowType(
        JToken? typeToken,
        string expectedTypeName,
        bool requireAssembly)
    {
        if (typeToken?.Type != JTokenType.String)
            return false;
        var raw = typeToken.Value<string>() ?? string.Empty;
        var comma = raw.IndexOf(',');
        var typeName = comma >= 0 ? raw[..comma] : raw;
        if (!string.Equals(
                typeName.Trim(),
                expectedTypeName,
                StringComparison.Ordinal))
        {
            return false;
        }

        if (comma < 0)
            return !requireAssembly;
        var assemblyName =
            raw[(comma + 1)..].Trim();
        try
        {
            var assembly = new System.Reflection.AssemblyName(assemblyName);
            return string.Equals(
                assembly.Name,
                "DravaZoWorkflow",
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (
            ex is ArgumentException or
                  System.IO.FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false only for a malformed link; isUnlinked then says whether a usable host ID was
    /// found. linkedHostId stays Guid.Empty unless parsing succeeds.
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
        diagnostic = Diagnostic(
            "command.transformerHost.link.valid",
            string.Empty);
        var value = activityEntry.Setting[propertyName];
        if (value is null || value.Type == JTokenType.Null)
            return true;
        if (value.Type != JTokenType.String)
        {
            diagnostic = Diagnostic(
                "command.transformerHost.link.invalid",
                propertyName + " must be a GUID string when present.",
                activityEntry.SettingId,
                activityEntry.JsonPointer + "/" + propertyName);
            return false;
        }

        var raw = value.Value<string>() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
            return true;
        // A failed parse leaves linkedHostId as Guid.Empty; a false return tells the caller to
        // ignore it.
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
    /// Every diagnostic here, including the placeholder "valid" ones, has Error severity and the
    /// source "Command".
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
            "Command");
}
