/*
 * Builds display names for workflow receivers held as JSON objects, picking a template from the
 * "$type" text and filling it from the receiver's properties, with fallbacks for missing values. A
 * stored name counts as generated when it equals the automatic name, or the automatic name plus a
 * space and an integer of 2 or more; TryGetGeneratedVersionSuffix makes that test for the public
 * methods. After a settings edit, SynchronizeGeneratedNamesAfterReceiverChange rebuilds generated
 * names from the new automatic name, keeps their version suffix and leaves hand-written names
 * alone. The class holds no state, and only that method changes the objects passed in.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public static class WorkflowReceiverNameSemantics
{
    /// <summary>
    /// Null or blank input on either side returns false.
    /// </summary>
    public static bool IsGeneratedName(string? storedName, string? automaticName)
    {
        return TryGetGeneratedVersionSuffix(storedName, automaticName, out _);
    }

    /// <summary>
    /// A stored name still generated from this receiver is kept trimmed with its suffix, so
    /// "Database Reader 3" survives; any other stored name, custom ones included, is replaced by
    /// the fresh automatic name.
    /// </summary>
    public static string DeriveAutomaticWorkflowName(JObject receiver, string? storedWorkflowName)
    {
        ArgumentNullException.ThrowIfNull(receiver);

        var automaticName = DeriveAutomaticName(receiver);
        return TryGetGeneratedVersionSuffix(storedWorkflowName, automaticName, out _)
            ? storedWorkflowName!.Trim()
            : automaticName;
    }

    /// <summary>
    /// Writes into changedReceiver and changedDocument and returns true only when the workflow name
    /// was rewritten. previousReceiver is only read.
    /// </summary>
    public static bool SynchronizeGeneratedNamesAfterReceiverChange(JObject previousReceiver, JObject changedReceiver, JObject changedDocument)
    {
        ArgumentNullException.ThrowIfNull(previousReceiver);
        ArgumentNullException.ThrowIfNull(changedReceiver);
        ArgumentNullException.ThrowIfNull(changedDocument);

        var previousAutoName = DeriveAutomaticName(previousReceiver);
        var changedAutoName = DeriveAutomaticName(changedReceiver);
        // An identical automatic name means no generated name can be stale, so nothing is written.
        if (string.Equals(previousAutoName, changedAutoName, StringComparison.Ordinal))
        {
            return false;
        }

        var previousStoredWorkflowName = previousReceiver["WorkflowPatternName"]?.ToString() ?? string.Empty;
        // A workflow name the user wrote by hand is kept, and the receiver name is then left
        // unchanged as well.
        if (!TryGetGeneratedVersionSuffix(previousStoredWorkflowName, previousAutoName, out var versionSuffix))
        {
            return false;
        }

        // Example: "Receive on TCP port 2575 2" with the port changed to 2600 becomes "Receive on
        // TCP port 2600 2". An exact match gives an empty suffix.
        var updatedWorkflowName = changedAutoName + versionSuffix;
        changedReceiver["WorkflowPatternName"] = updatedWorkflowName;
        changedDocument["Name"] = updatedWorkflowName;

        var previousStoredReceiverName = previousReceiver["Name"]?.ToString() ?? string.Empty;
        var changedStoredReceiverName = changedReceiver["Name"]?.ToString() ?? string.Empty;
        // The receiver name uses its own suffix, which may differ from the workflow's. It is
        // rewritten only if it was generated and this edit left it blank or unchanged, so a name
        // typed during the same edit is kept.
        if (TryGetGeneratedVersionSuffix(previousStoredReceiverName, previousAutoName, out var receiverVersionSuffix) &&
            (string.IsNullOrWhiteSpace(changedStoredReceiverName) ||
             string.Equals(changedStoredReceiverName.Trim(), previousStoredReceiverName.Trim(), StringComparison.Ordinal)))
        {
            changedReceiver["Name"] = changedAutoName + receiverVersionSuffix;
        }

        return true;
    }

    /// <summary>
    /// Mode "auto" ignores the stored name, and "custom" uses it unless it is blank. Any other or
    /// missing mode uses the stored name only when it is non-blank and differs from the automatic
    /// name.
    /// </summary>
    public static string DeriveEffectiveName(JObject receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);

        var automaticName = DeriveAutomaticName(receiver);
        var storedName = receiver["Name"]?.ToString() ?? string.Empty;
        var mode = receiver["WorkflowDesignerNameMode"]?.ToString() ?? string.Empty;

        if (string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return automaticName;
        }

        if (string.Equals(mode, "custom", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(storedName) ? automaticName : storedName.Trim();
        }

        var trimmedStoredName = storedName.Trim();
        return !string.IsNullOrWhiteSpace(trimmedStoredName) &&
               !string.Equals(trimmedStoredName, automaticName.Trim(), StringComparison.Ordinal)
            ? trimmedStoredName
            : automaticName;
    }

    /// <summary>
    /// The branches test "$type" as a case-insensitive substring, and the first match wins. A
    /// missing "$type" becomes "Unknown setting", which the final branch returns unchanged.
    /// </summary>
    public static string DeriveAutomaticName(JObject receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);

        string typeStr = receiver["$type"]?.ToString() ?? "Unknown setting";

        if (typeStr.Contains("MLLPReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            // Server and port are used as raw text, with "..." when absent, so the localhost and
            // any-address cases need an exact textual match.
            string server = receiver["Server"]?.ToString() ?? "...";
            string port = receiver["Port"]?.ToString() ?? "...";
            if (string.Equals(server, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                return "Receive on TCP Localhost:" + port;
            }
            if (string.Equals(server, "0.0.0.0", StringComparison.OrdinalIgnoreCase))
            {
                return "Receive on TCP port " + port;
            }
            return "Receive on TCP " + server + ":" + port;
        }

        if (typeStr.Contains("HttpReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            string serviceName = GetNonEmptyValue(receiver, "ServiceName", "HTTP");
            string listenerUrl = string.Empty;
            // Example: UseSsl true, Port 8443, MessageType 3 and ServiceName "Orders" give
            // "Receive FHIR with Orders HTTPS:8443". With the service-address flag set, the
            // listener part is left out.
            if (!GetBool(receiver, "UseIntegrationHostServiceAddress", false))
            {
                bool useSsl = GetBool(receiver, "UseSsl", false);
                int port = GetInt(receiver, "Port", 8080);
                listenerUrl = (useSsl ? " HTTPS:" : " HTTP:") + port;
            }

            return "Receive " + GetMessageTypeLabel(GetInt(receiver, "MessageType", 1)) + " with " + Truncate(serviceName, 30) + listenerUrl;
        }

        if (typeStr.Contains("WebServiceReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            string serviceName = GetNonEmptyValue(receiver, "ServiceName", "Web Service");
            int port = GetInt(receiver, "Port", 8080);
            return "Receive " + GetMessageTypeLabel(GetInt(receiver, "MessageType", 1)) + " with " + Truncate(serviceName, 30) + " WCF:" + port;
        }

        if (typeStr.Contains("DatabaseReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            return "Database Reader";
        }

        if (typeStr.Contains("DirectoryScanReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            return "Directory Scan " + (receiver["DirectoryPath"] ?? (object)"...");
        }

        if (typeStr.Contains("TimerReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            // Example: Interval "00:01:30" gives "Timer 90 seconds"; a missing Interval gives 10.
            return "Timer " + GetTimeSpanSeconds(receiver["Interval"], 10) + " seconds";
        }

        if (typeStr.Contains("AzureServiceBusReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            string entityName = GetNonEmptyValue(receiver, "EntityName", "...");
            var targetType = GetInt(receiver, "TargetType", 0);
            // Only TargetType 1 is a topic with a subscription; 0, missing or any other value
            // names a queue.
            if (targetType == 1)
            {
                string subscriptionName = GetNonEmptyValue(receiver, "SubscriptionName", "...");
                return "Receive from Service Bus topic " + entityName + "/" + subscriptionName;
            }
            return "Receive from Service Bus queue " + entityName;
        }

        if (typeStr.Contains("DicomReceiverSetting", StringComparison.OrdinalIgnoreCase))
        {
            int ourPort = GetInt(receiver, "Port", 104);
            string ourAet = GetNonEmptyValue(receiver, "OurAET", "DRAVAZO_SCP");
            return "Receive on DICOM port " + ourPort + " (AET: " + ourAet + ")";
        }

        // Fallback for other types: "A.B.FooSetting, SomeAssembly" yields "FooSetting".
        var parts = typeStr.Split(',');
        var typeNameOnly = parts[0].Trim();
        var nameParts = typeNameOnly.Split('.');
        return nameParts.LastOrDefault() ?? typeNameOnly;
    }

    private static string GetNonEmptyValue(JObject receiver, string propertyName, string fallback)
    {
        var value = receiver[propertyName]?.ToString() ?? string.Empty;
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    private static int GetInt(JObject receiver, string propertyName, int fallback)
    {
        var token = receiver[propertyName];
        // Non-numeric or fractional text such as "1.5" falls back, as does a missing property.
        return token is not null && int.TryParse(token.ToString(), out var value)
            ? value
            : fallback;
    }

    private static bool GetBool(JObject receiver, string propertyName, bool fallback)
    {
        var token = receiver[propertyName];
        if (token is null)
        {
            return fallback;
        }

        // Integers count as true when non-zero. Other token types compare their text with "true"
        // ignoring case, so "yes" is false.
        return token.Type switch
        {
            JTokenType.Boolean => token.Value<bool>(),
            JTokenType.Integer => token.Value<int>() != 0,
            _ => string.Equals(token.ToString(), "true", StringComparison.OrdinalIgnoreCase)
        };
    }

    private static int GetTimeSpanSeconds(JToken? token, int fallback)
    {
        if (token is null)
        {
            return fallback;
        }

        // TimeSpan parsing is tried before a plain integer; the rounded result is clamped to 0 or
        // more, so "00:00:10.6" gives 11.
        if (TimeSpan.TryParse(token.ToString(), out var parsed))
        {
            return Math.Max(0, (int)Math.Round(parsed.TotalSeconds));
        }

        return int.TryParse(token.ToString(), out var raw) ? Math.Max(0, raw) : fallback;
    }

    private static string Truncate(string value, int maxLength)
    {
        // Cuts to the first maxLength characters with no ellipsis; callers pass 30 for service
        // names.
        return string.IsNullOrEmpty(value) || value.Length <= maxLength
            ? value
            : value[..maxLength];
    }

    /// <summary>
    /// On success the suffix is "" for an exact match or " N" for a versioned name; on failure it
    /// is always "".
    /// </summary>
    private static bool TryGetGeneratedVersionSuffix(string? storedName, string? automaticName, out string versionSuffix)
    {
        versionSuffix = string.Empty;
        var trimmedStoredName = (storedName ?? string.Empty).Trim();
        var trimmedAutomaticName = (automaticName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedStoredName) || string.IsNullOrWhiteSpace(trimmedAutomaticName))
        {
            return false;
        }

        if (string.Equals(trimmedStoredName, trimmedAutomaticName, StringComparison.Ordinal))
        {
            return true;
        }

        var prefix = trimmedAutomaticName + " ";
        // Versions below 2 are rejected, so "Name 1" and "Name 0" count as custom.
        if (!trimmedStoredName.StartsWith(prefix, StringComparison.Ordinal) ||
            !int.TryParse(trimmedStoredName[prefix.Length..], out var version) ||
            version < 2)
        {
            return false;
        }

        versionSuffix = " " + version;
        // int.TryParse accepts forms such as "03" or "+3", so the rebuilt name must match exactly:
        // "Name 03" is rejected even though it parses as 3.
        return string.Equals(trimmedStoredName, trimmedAutomaticName + versionSuffix, StringComparison.Ordinal);
    }

    private static string GetMessageTypeLabel(int messageType)
    {
        // Values outside 0 to 16 map to "Unknown", the same label as 0.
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
