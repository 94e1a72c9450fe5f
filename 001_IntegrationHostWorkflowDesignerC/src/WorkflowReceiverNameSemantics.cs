/*
 * Builds display names for receiver settings held as JSON objects, and decides whether a stored
 * name was generated from those settings. DeriveAutomaticName makes a name from the "$type" text
 * and the receiver's properties. TryGetGeneratedVersionSuffix counts a stored name as generated
 * when it equals that name, or that name plus a space and a whole number of 2 or more. The public
 * methods combine the two to choose the name to show from "WorkflowDesignerNameMode" and, after a
 * receiver edit, to move a version suffix onto the new automatic name. All methods are static and
 * share no state.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public static class WorkflowReceiverNameSemantics
{
    /// <summary>
    /// Blank or null on either side gives false; otherwise both names are trimmed before comparing.
    /// </summary>
    public static bool IsGeneratedName(string? storedName, string? automaticName)
    {
        return TryGetGeneratedVersionSuffix(storedName, automaticName, out _);
    }

    public static string DeriveAutomaticWorkflowName(JObject receiver, string? storedWorkflowName)
    {
        ArgumentNullException.ThrowIfNull(receiver);

        var automaticName = DeriveAutomaticName(receiver);
        // A generated stored name is kept, trimmed, so its version suffix survives: with automatic
        // name "Timer 10 seconds" and stored "Timer 10 seconds 3", the stored name is returned.
        if (TryGetGeneratedVersionSuffix(storedWorkflowName, automaticName, out _))
        {
            return storedWorkflowName!.Trim();
        }

        return automaticName;
    }

    /// <summary>
    /// Falls back to DeriveEffectiveName only when the mode is not "auto" and neither the workflow
    /// pattern name nor the receiver name is generated; otherwise it returns a generated name,
    /// preferring the workflow pattern name.
    /// </summary>
    public static string DeriveWorkflowFallbackName(JObject receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);

        var automaticName = DeriveAutomaticName(receiver);
        var workflowName = receiver["WorkflowPatternName"]?.ToString() ?? string.Empty;
        var receiverName = receiver["Name"]?.ToString() ?? string.Empty;
        var nameMode = receiver["WorkflowDesignerNameMode"]?.ToString() ?? string.Empty;
        var derivedName = DeriveEffectiveName(receiver);

        if (!string.Equals(nameMode, "auto", StringComparison.OrdinalIgnoreCase) &&
            !IsGeneratedName(workflowName, automaticName) &&
            !IsGeneratedName(receiverName, automaticName))
        {
            return derivedName;
        }

        if (!IsGeneratedName(workflowName, automaticName))
        {
            // Here the mode is "auto" or the receiver name is generated; if the receiver name is
            // not generated either, the bare automatic name comes back.
            return DeriveAutomaticWorkflowName(receiver, receiverName);
        }

        return DeriveAutomaticWorkflowName(receiver, workflowName);
    }

    /// <summary>
    /// Returns true only when it wrote new names into changedReceiver and changedDocument; the
    /// previous receiver is only read.
    /// </summary>
    public static bool SynchronizeGeneratedNamesAfterReceiverChange(JObject previousReceiver, JObject changedReceiver, JObject changedDocument)
    {
        ArgumentNullException.ThrowIfNull(previousReceiver);
        ArgumentNullException.ThrowIfNull(changedReceiver);
        ArgumentNullException.ThrowIfNull(changedDocument);

        var previousAutomaticName = DeriveAutomaticName(previousReceiver);
        var changedAutomaticName = DeriveAutomaticName(changedReceiver);
        // If the settings give the same automatic name, no generated name can be stale, so nothing
        // is written.
        if (string.Equals(previousAutomaticName, changedAutomaticName, StringComparison.Ordinal))
        {
            return false;
        }

        var previousWorkflowName = previousReceiver["WorkflowPatternName"]?.ToString() ?? string.Empty;
        // A workflow name the user chose is left alone; for an exact match the out suffix is
        // empty.
        if (!TryGetGeneratedVersionSuffix(previousWorkflowName, previousAutomaticName, out var versionSuffix))
        {
            return false;
        }

        // Example: previous name "Receive on TCP port 5000 2", port changed to 6000, gives
        // "Receive on TCP port 6000 2" for both the pattern name and the document name.
        var synchronizedName = changedAutomaticName + versionSuffix;
        changedReceiver["WorkflowPatternName"] = synchronizedName;
        changedDocument["Name"] = synchronizedName;

        var previousReceiverName = previousReceiver["Name"]?.ToString() ?? string.Empty;
        var changedReceiverName = changedReceiver["Name"]?.ToString() ?? string.Empty;
        // The receiver name is renamed only if it was generated from the old settings and the edit
        // left it blank or the same apart from surrounding whitespace, so a name typed in the same
        // edit is kept.
        if (TryGetGeneratedVersionSuffix(previousReceiverName, previousAutomaticName, out var receiverVersionSuffix) &&
            (string.IsNullOrWhiteSpace(changedReceiverName) ||
             string.Equals(changedReceiverName.Trim(), previousReceiverName.Trim(), StringComparison.Ordinal)))
        {
            changedReceiver["Name"] = changedAutomaticName + receiverVersionSuffix;
        }

        return true;
    }

    /// <summary>
    /// Mode "auto" always wins; "custom" uses the trimmed receiver name unless it is blank; any
    /// other or missing mode treats a blank name or one equal to the automatic name as automatic.
    /// </summary>
    public static string DeriveEffectiveName(JObject receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);

        var automaticName = DeriveAutomaticName(receiver);
        var receiverName = receiver["Name"]?.ToString() ?? string.Empty;
        var nameMode = receiver["WorkflowDesignerNameMode"]?.ToString() ?? string.Empty;

        if (string.Equals(nameMode, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return automaticName;
        }

        if (string.Equals(nameMode, "custom", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(receiverName) ? automaticName : receiverName.Trim();
        }

        var trimmedName = receiverName.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName) || string.Equals(trimmedName, automaticName.Trim(), StringComparison.Ordinal))
        {
            return automaticName;
        }

        return trimmedName;
    }

    /// <summary>
    /// The "$type" text is matched by case-insensitive substring in the order below, and the first
    /// match decides the format.
    /// </summary>
    public static string DeriveAutomaticName(JObject receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);

        // A missing "$type" gives "Unknown setting", which matches no branch and passes through
        // the final split unchanged.
        var type = receiver["$type"]?.ToString() ?? "Unknown setting";

        if (type.Contains("MLLPReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            var server = receiver["Server"]?.ToString() ?? "...";
            var port = receiver["Port"]?.ToString() ?? "...";
            if (string.Equals(server, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                return $"Receive on TCP Localhost:{port}";
            }

            if (string.Equals(server, "0.0.0.0", StringComparison.OrdinalIgnoreCase))
            {
                return $"Receive on TCP port {port}";
            }

            return $"Receive on TCP {server}:{port}";
        }

        if (type.Contains("HttpReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            var serviceName = GetNonEmptyValue(receiver, "ServiceName", "HTTP");
            var messageTypeLabel = GetMessageTypeLabel(GetInt(receiver, "MessageType", 1));
            var useIntegrationHostServiceAddress = GetBool(receiver, "UseIntegrationHostServiceAddress", false);
            var endpointLabel = string.Empty;

            // With the host's service address, no protocol or port is appended. Example:
            // ServiceName "Orders", MessageType 3, UseSsl true, Port 8443 gives "Receive FHIR with
            // Orders HTTPS:8443".
            if (!useIntegrationHostServiceAddress)
            {
                var useSsl = GetBool(receiver, "UseSsl", false);
                var port = GetInt(receiver, "Port", 8080);
                var protocolLabel = useSsl ? " HTTPS" : " HTTP";
                endpointLabel = $"{protocolLabel}:{port}";
            }

            // The service name is cut to its first 30 characters.
            return $"Receive {messageTypeLabel} with {Truncate(serviceName, 30)}{endpointLabel}";
        }

        if (type.Contains("WebServiceReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            var serviceName = GetNonEmptyValue(receiver, "ServiceName", "Web Service");
            var port = GetInt(receiver, "Port", 8080);
            var messageTypeLabel = GetMessageTypeLabel(GetInt(receiver, "MessageType", 1));
            return $"Receive {messageTypeLabel} with {Truncate(serviceName, 30)} WCF:{port}";
        }

        if (type.Contains("DatabaseReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            return "Database Reader";
        }

        if (type.Contains("DirectoryScanReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            var directory = receiver["DirectoryPath"] ?? "...";
            return $"Directory Scan {directory}";
        }

        if (type.Contains("TimerReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            // Falls back to 10 seconds when Interval is missing or unreadable.
            var secondsValue = GetTimeSpanSeconds(receiver["Interval"], 10);
            return $"Timer {secondsValue} seconds";
        }

        if (type.Contains("AzureServiceBusReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            var entityName = GetNonEmptyValue(receiver, "EntityName", "...");
            var targetType = GetInt(receiver, "TargetType", 0);
            // Only TargetType 1 names a topic with its subscription; any other value, including a
            // missing or unparsable one read as 0, names a queue.
            if (targetType == 1)
            {
                var subscriptionName = GetNonEmptyValue(receiver, "SubscriptionName", "...");
                return $"Receive from Service Bus topic {entityName}/{subscriptionName}";
            }

            return $"Receive from Service Bus queue {entityName}";
        }

        if (type.Contains("DicomReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            var port = GetInt(receiver, "Port", 104);
            var oaet = GetNonEmptyValue(receiver, "OurAET", "DRAVAZO_SCP");
            return $"Receive on DICOM port {port} (AET: {oaet})";
        }

        // For any other settings, use a friendly name
        var typeName = type.Split(',').First().Trim();
        // Example: "Some.Namespace.CustomSetting, SomeAssembly" gives "CustomSetting"; Split
        // always yields at least one part, so the fallback is not reached.
        return typeName.Split('.').LastOrDefault() ?? typeName;
    }

    /// <summary>
    /// Whitespace-only text counts as empty; a non-blank value is returned untrimmed.
    /// </summary>
    private static string GetNonEmptyValue(JObject receiver, string propertyName, string fallback)
    {
        var value = receiver[propertyName]?.ToString() ?? string.Empty;
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// The token's text is parsed, so "12.5" or "abc" gives the fallback.
    /// </summary>
    private static int GetInt(JObject receiver, string propertyName, int fallback)
    {
        var value = receiver[propertyName];
        if (value is null)
            return fallback;

        return int.TryParse(value.ToString(), out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Non-zero integers are true; other token types are true only for the text "true" in any case,
    /// so "yes" is false.
    /// </summary>
    private static bool GetBool(JObject receiver, string propertyName, bool fallback)
    {
        var value = receiver[propertyName];
        if (value is null)
            return fallback;

        return value.Type switch
        {
            JTokenType.Boolean => value.Value<bool>(),
            JTokenType.Integer => value.Value<int>() != 0,
            _ => string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// TimeSpan text is tried first, e.g. "00:01:30" gives 90; the result is rounded to whole
    /// seconds and negatives become 0.
    /// </summary>
    private static int GetTimeSpanSeconds(JToken? token, int fallback)
    {
        if (token is null)
            return fallback;

        if (TimeSpan.TryParse(token.ToString(), out var timeSpan))
            return Math.Max(0, (int)Math.Round(timeSpan.TotalSeconds));

        return int.TryParse(token.ToString(), out var seconds) ? Math.Max(0, seconds) : fallback;
    }

    private static string? Truncate(string? value, int maxLength)
    {
        // Null, empty or short values pass through as they are.
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            return value;

        return value.Substring(0, maxLength);
    }

    /// <summary>
    /// Example: automatic "Database Reader" with stored "Database Reader 4" gives true and suffix "
    /// 4"; an exact match gives true with an empty suffix.
    /// </summary>
    private static bool TryGetGeneratedVersionSuffix(string? storedName, string? automaticName, out string versionSuffix)
    {
        versionSuffix = string.Empty;

        var normalizedStoredName = (storedName ?? string.Empty).Trim();
        var normalizedAutomaticName = (automaticName ?? string.Empty).Trim();
        if (normalizedStoredName.Length == 0 || normalizedAutomaticName.Length == 0)
        {
            return false;
        }

        if (string.Equals(normalizedStoredName, normalizedAutomaticName, StringComparison.Ordinal))
        {
            return true;
        }

        var automaticNamePrefix = normalizedAutomaticName + " ";
        if (!normalizedStoredName.StartsWith(automaticNamePrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var versionText = normalizedStoredName[automaticNamePrefix.Length..];
        // Versions 0 and 1 are rejected, so a generated copy is numbered from 2.
        if (!int.TryParse(versionText, out var versionNumber) || versionNumber < 2)
        {
            return false;
        }

        versionSuffix = " " + versionNumber;
        // int.TryParse accepts text such as "02" or "+2"; rebuilding the name from the parsed
        // number rejects those, so only the plain form counts as generated.
        return string.Equals(normalizedStoredName, normalizedAutomaticName + versionSuffix, StringComparison.Ordinal);
    }

    private static string GetMessageTypeLabel(int messageType)
    {
        // Numbers outside 0 to 16 also give "Unknown".
        return messageType switch
        {
            0 => "Unknown",
            1 => "HL7",
            2 => "HL7V3",
            3 => "FHIR",
            4 => "XML",
            5 => "CSV",
            6 => "SQL",
            7 => "TextWithVariables",
            8 => "HL7V2Path",
            9 => "XPath",
            10 => "CSVPath",
            11 => "JSON",
            12 => "JSONPath",
            13 => "Text",
            14 => "Binary",
            15 => "MessageStructure",
            16 => "DICOM",
            _ => "Unknown"
        };
    }
}
