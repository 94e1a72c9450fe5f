/*
 * Builds readable display names for workflow activity settings held as Json.NET objects, and
 * writes those names back into a workflow document. MaterializeAutomaticNames walks the document's
 * WorkflowPattern array and decides, per setting, whether the stored Name should be replaced.
 * DeriveAutomaticName picks a name generator by matching fragments of the setting's $type string.
 * The generators read properties through tolerant helpers that fall back to defaults when a value
 * is missing, blank or unparsable, so deriving a name does not throw on malformed settings.
 * Nothing is cached; each call reads the JSON afresh.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core
{
    public static class WorkflowActivityNameSemantics
    {
        /// <summary>
        /// Picks a name by testing the $type string against known type fragments in order, with
        /// case-insensitive substring matching. The first match wins, so a type name containing
        /// several fragments gets the earliest one. A setting with no $type is matched as "Unknown
        /// setting" and, since no fragment fits, falls through to the short-type-name fallback,
        /// which returns that text unchanged.
        /// </summary>
        public static string DeriveAutomaticName(JObject setting)
        {
            ArgumentNullException.ThrowIfNull(setting, nameof(setting));

            string typeName = GetTypeName(setting);

            if (typeName.Contains("MLLPReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateMllpName(setting);
            }

            if (typeName.Contains("MLLPSenderSetting", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateMllpName(setting);
            }

            if (typeName.Contains("HttpReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateHttpReceiverName(setting);
            }

            if (typeName.Contains("WebServiceReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateWebServiceReceiverName(setting);
            }

            if (typeName.Contains("HttpSenderSetting", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateHttpSenderName(setting);
            }

            if (typeName.Contains("DatabaseReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                return "Database Reader";
            }

            if (typeName.Contains("DatabaseSenderSetting", StringComparison.OrdinalIgnoreCase))
            {
                return "Database Query";
            }

            if (typeName.Contains("DirectoryScanReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                // The "..." fallback applies only when DirectoryPath is absent from the object,
                // because the null-coalescing is on the JToken and not on its text.
                var path = setting["DirectoryPath"] ?? "...";
                return $"Directory Scan {path}";
            }

            if (typeName.Contains("FileWriterSenderSetting", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateFileWriterName(setting);
            }

            if (typeName.Contains("CodeSenderSetting", StringComparison.OrdinalIgnoreCase))
            {
                return "Run Code";
            }

            if (typeName.Contains("TimerReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                // The interval defaults to 10 seconds. For example, an Interval of "00:01:30"
                // gives "Timer 90 seconds".
                var seconds = GetTimeSpanSeconds(setting["Interval"], 10);
                return $"Timer {seconds} seconds";
            }

            if (typeName.Contains("AzureServiceBusReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateAzureServiceBusReceiverName(setting);
            }

            if (typeName.Contains("AzureServiceBusSenderSetting", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateAzureServiceBusSenderName(setting);
            }

            if (typeName.Contains("DicomSenderSetting", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateDicomSenderName(setting);
            }

            if (typeName.Contains("DicomReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateDicomReceiverName(setting);
            }

            if (typeName.Contains("WebServiceSenderSetting", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateWebServiceSenderName(setting);
            }

            if (typeName.Contains("CustomActivityContainerSetting", StringComparison.OrdinalIgnoreCase))
            {
                // Prefers the activity's own name, then its type name, then the fixed label;
                // whitespace-only values count as missing at each step.
                return GetNonEmptyValue(setting, "CustomActivityName",
                    GetNonEmptyValue(setting, "CustomActivityTypeName", "Custom Activity"));
            }

            // For unrecognised types, for example "Ns.Sub.FooSetting, SomeAssembly" becomes
            // "FooSetting".
            return GetShortTypeName(typeName);
        }

        /// <summary>
        /// Mutates the document in place, and only the Name of qualifying entries. It does nothing
        /// when WorkflowPattern is missing or is not an array. Entries that are not objects are
        /// skipped.
        /// </summary>
        internal static void MaterializeAutomaticNames(JObject document, JObject? nameModes)
        {
            var pattern = document["WorkflowPattern"] as JArray;
            if (pattern is null)
            {
                return;
            }

            foreach (var setting in pattern.OfType<JObject>())
            {
                var nameToken = setting["Name"];
                // The Name property must already exist as a string or JSON null. Names of other
                // token types are left untouched, and filter and transformer support settings are
                // never renamed.
                if (nameToken is null || nameToken.Type is not (JTokenType.String or JTokenType.Null) || IsSupportSetting(setting))
                {
                    continue;
                }

                if (IsAutomatic(setting, nameToken, nameModes))
                {
                    setting["Name"] = DeriveAutomaticName(setting);
                }
            }
        }

        /// <summary>
        /// Decides whether the stored name should be regenerated. A JSON null, empty or whitespace
        /// name is always regenerated. Otherwise an explicit mode on the setting itself wins. Only
        /// when that is absent or unrecognised is the nameModes map consulted, and only if the
        /// setting has a parseable Guid Id. Only a final mode of "auto" returns true, so "custom"
        /// or no mode at all keeps the existing name.
        /// </summary>
        private static bool IsAutomatic(JObject setting, JToken name, JObject? nameModes)
        {
            var value = name.Type == JTokenType.String ? name.Value<string>() ?? string.Empty : string.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            var mode = ReadNameMode(setting["WorkflowDesignerNameMode"]);
            if (mode is null && nameModes is not null && Guid.TryParse(setting["Id"]?.ToString(), out var settingId))
            {
                // The Guid is formatted as "D" (hyphenated) and looked up case-insensitively, so
                // map keys match regardless of letter case.
                mode = ReadNameMode(nameModes.Property(settingId.ToString("D"), StringComparison.OrdinalIgnoreCase)?.Value);
            }

            return string.Equals(mode, "auto", StringComparison.Ordinal);
        }

        /// <summary>
        /// Normalises a mode token to "auto" or "custom" regardless of letter case. Non-string
        /// tokens and any other text yield null, which callers treat as "no mode set".
        /// </summary>
        private static string? ReadNameMode(JToken? token)
        {
            var value = token?.Type == JTokenType.String ? token.Value<string>() : null;
            if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase))
            {
                return "auto";
            }

            if (string.Equals(value, "custom", StringComparison.OrdinalIgnoreCase))
            {
                return "custom";
            }

            return null;
        }

        /// <summary>
        /// Identifies filter hosts and transformer settings by three $type patterns.
        /// MaterializeAutomaticNames leaves these settings' names alone.
        /// </summary>
        private static bool IsSupportSetting(JObject setting)
        {
            var typeName = setting["$type"]?.ToString() ?? string.Empty;
            return typeName.Contains("FilterHostSetting", StringComparison.OrdinalIgnoreCase) ||
                typeName.EndsWith(".TransformerSetting, DravaZoWorkflow", StringComparison.OrdinalIgnoreCase) ||
                typeName.Contains("Functions.Settings.TransformerSetting", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetTypeName(JObject setting)
        {
            return setting["$type"]?.ToString() ?? "Unknown setting";
        }

        /// <summary>
        /// Drops the assembly part after the first comma, then keeps the segment after the last
        /// dot. A name with no dots is returned whole.
        /// </summary>
        private static string GetShortTypeName(string typeName)
        {
            var assemblyQualifiedName = typeName.Split(',')[0].Trim();
            var parts = assemblyQualifiedName.Split('.');
            return parts.LastOrDefault() ?? assemblyQualifiedName;
        }

        /// <summary>
        /// Serves both MLLP receiver and sender settings, so the type is re-read to tell them
        /// apart. Server and Port default to "..." only when the property is absent.
        /// </summary>
        private static string GenerateMllpName(JObject setting)
        {
            var typeName = GetTypeName(setting);
            var server = setting["Server"]?.ToString() ?? "...";
            var port = setting["Port"]?.ToString() ?? "...";

            if (typeName.Contains("MLLPReceiverSetting", StringComparison.OrdinalIgnoreCase))
            {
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

            if (string.Equals(server, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                return "Send TCP Localhost : " + port;
            }

            return "Send TCP " + server;
        }

        /// <summary>
        /// TargetType 1 means a topic and includes the subscription, for example "Receive from
        /// Service Bus topic orders/audit". Any other value, including a missing one, is treated as
        /// a queue.
        /// </summary>
        private static string GenerateAzureServiceBusReceiverName(JObject setting)
        {
            var entityName = GetNonEmptyValue(setting, "EntityName", "...");
            var targetType = GetInt(setting, "TargetType", 0);

            if (targetType == 1)
            {
                var subscriptionName = GetNonEmptyValue(setting, "SubscriptionName", "...");
                return "Receive from Service Bus topic " + entityName + "/" + subscriptionName;
            }

            return "Receive from Service Bus queue " + entityName;
        }

        private static string GenerateAzureServiceBusSenderName(JObject setting)
        {
            var entityName = GetNonEmptyValue(setting, "EntityName", "...");
            var targetType = GetInt(setting, "TargetType", 0);
            var destinationType = targetType == 1 ? "Topic" : "Queue";

            return "Send to Azure Service Bus " + destinationType + " " + entityName;
        }

        private static string GenerateHttpReceiverName(JObject setting)
        {
            var serviceName = GetNonEmptyValue(setting, "ServiceName", "HTTP");
            var useIntegrationHostAddress = GetBool(setting, "UseIntegrationHostServiceAddress", false);
            // When the integration host's shared address is used, no port is shown. Otherwise the
            // Port (default 8080) is prefixed by the scheme chosen from UseSsl.
            var portPart = useIntegrationHostAddress
                ? string.Empty
                : GetBool(setting, "UseSsl", false) ? " HTTPS:" + GetInt(setting, "Port", 8080) : " HTTP:" + GetInt(setting, "Port", 8080);

            // For example, ServiceName "Orders", MessageType 3, UseSsl true and Port 443 give
            // "Receive FHIR with Orders HTTPS:443". MessageType defaults to 1 (HL7), and the
            // service name is cut to 30 characters.
            return $"Receive {GetWpfMessageTypeDescription(GetInt(setting, "MessageType", 1))} with {Truncate(serviceName, 30)}{portPart}";
        }

        private static string GenerateHttpSenderName(JObject setting)
        {
            var server = GetNonEmptyValue(setting, "Server", string.Empty);
            if (!string.IsNullOrWhiteSpace(server))
            {
                return "Call " + server;
            }

            return "Call Http Service";
        }

        private static string GenerateWebServiceReceiverName(JObject setting)
        {
            var serviceName = GetNonEmptyValue(setting, "ServiceName", "Web Service");
            var port = GetInt(setting, "Port", 8080);

            // Same pattern as the HTTP receiver, but the port is always shown with a WCF prefix.
            return $"Receive {GetWpfMessageTypeDescription(GetInt(setting, "MessageType", 1))} with {Truncate(serviceName, 30)} WCF:{port}";
        }

        private static string GenerateFileWriterName(JObject setting)
        {
            var filePath = setting["FilePathToWrite"]?.ToString() ?? string.Empty;
            // Long paths keep only their last 40 characters behind "...", so a 50-character path
            // becomes a 43-character label. A missing path yields just "Write to file ".
            if (filePath.Length > 40)
            {
                filePath = $"...{filePath[^40..]}";
            }

            return "Write to file " + filePath;
        }

        private static string GenerateDicomSenderName(JObject setting)
        {
            var host = GetNonEmptyValue(setting, "RemoteHost", "127.0.0.1");
            var port = GetInt(setting, "RemotePort", 104);
            var ae = GetNonEmptyValue(setting, "RemoteAET", "ANY_SCP");

            return $"Send DICOM to {host}:{port} (AET: {ae})";
        }

        private static string GenerateDicomReceiverName(JObject setting)
        {
            var port = GetInt(setting, "Port", 104);
            var ae = GetNonEmptyValue(setting, "OurAET", "EXAMPLE_SCP");

            return $"Receive on DICOM port {port} (AET: {ae})";
        }

        /// <summary>
        /// An operation name, when present, overrides the service name, which in turn overrides the
        /// fixed label. For example, an operation "GetPatient_Record" gives "Get Patient Record
        /// (WCF)".
        /// </summary>
        private static string GenerateWebServiceSenderName(JObject setting)
        {
            var label = "Call Web Service";
            var serviceName = GetNonEmptyValue(setting, "ServiceName", string.Empty);
            if (!string.IsNullOrWhiteSpace(serviceName))
            {
                label = ToDisplayWords(serviceName);
            }

            if (setting["Operation"] is JObject operation)
            {
                var operationName = operation["Name"]?.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(operationName))
                {
                    label = ToDisplayWords(operationName);
                }
            }

            return $"{label} (WCF)";
        }

        /// <summary>
        /// Cuts from the end and adds no ellipsis. Null or short values are returned unchanged.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value;
            }

            return value[..maxLength];
        }

        /// <summary>
        /// Turns identifiers into words. Runs of underscores or hyphens become a space, and a space
        /// is inserted where a lowercase letter or digit meets an uppercase letter, so
        /// "order-status_v2Update" gives "order status v2 Update". Consecutive capitals such as
        /// "HTTPServer" are not split.
        /// </summary>
        private static string ToDisplayWords(string value)
        {
            var trimmed = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return string.Empty;
            }

            var withSeparators = System.Text.RegularExpressions.Regex.Replace(trimmed, "[_\\-]+", " ");
            var withWordBoundaries = System.Text.RegularExpressions.Regex.Replace(withSeparators, "(?<=[a-z0-9])(?=[A-Z])", " ");
            return System.Text.RegularExpressions.Regex.Replace(withWordBoundaries, "\\s+", " ").Trim();
        }

        /// <summary>
        /// Whitespace-only text counts as missing, so the fallback is used for it as well as for an
        /// absent property.
        /// </summary>
        private static string GetNonEmptyValue(JObject setting, string propertyName, string fallback)
        {
            var value = setting[propertyName]?.ToString() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(value) ? value : fallback;
        }

        /// <summary>
        /// Parses the token's text, so both 8080 and "8080" work. Non-integer text such as "1.5" or
        /// true returns the fallback.
        /// </summary>
        private static int GetInt(JObject setting, string propertyName, int fallback)
        {
            var token = setting[propertyName];
            if (token is null || !int.TryParse(token.ToString(), out var value))
            {
                return fallback;
            }

            return value;
        }

        /// <summary>
        /// JSON booleans are used as is and JSON integers are true when non-zero. Any other token
        /// is true only for the text "true" in any case, so the string "1" is false.
        /// </summary>
        private static bool GetBool(JObject setting, string propertyName, bool fallback)
        {
            var token = setting[propertyName];
            if (token is null)
            {
                return fallback;
            }

            return token.Type switch
            {
                JTokenType.Boolean => token.Value<bool>(),
                JTokenType.Integer => token.Value<int>() != 0,
                _ => string.Equals(token.ToString(), "true", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// The TimeSpan text form is tried before a plain integer of seconds. Results are rounded
        /// to whole seconds and clamped at zero, so "00:00:01.6" gives 2 and "-5" gives 0.
        /// </summary>
        private static int GetTimeSpanSeconds(JToken? token, int fallback)
        {
            if (token is null)
            {
                return fallback;
            }

            if (TimeSpan.TryParse(token.ToString(), out var timeSpan))
            {
                return Math.Max(0, (int)Math.Round(timeSpan.TotalSeconds));
            }

            if (!int.TryParse(token.ToString(), out var seconds))
            {
                return fallback;
            }

            return Math.Max(0, seconds);
        }

        /// <summary>
        /// Shortens the labels for 1, 3 and 14 and defers all other codes to the general table.
        /// </summary>
        private static string GetWpfMessageTypeDescription(int messageType)
        {
            return messageType switch
            {
                1 => "HL7",
                3 => "FHIR",
                14 => "Binary",
                _ => GetMessageTypeLabel(messageType)
            };
        }

        /// <summary>
        /// Maps the codes 0 to 16 to labels; any other value gives "Unknown".
        /// </summary>
        private static string GetMessageTypeLabel(int messageType)
        {
            return messageType switch
            {
                0 => "Unknown",
                1 => "HL7V2",
                2 => "HL7V3",
                3 => "FHIRJSON",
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
                14 => "BINARY",
                15 => "MessageStructure",
                16 => "DICOM",
                _ => "Unknown"
            };
        }
    }
}
