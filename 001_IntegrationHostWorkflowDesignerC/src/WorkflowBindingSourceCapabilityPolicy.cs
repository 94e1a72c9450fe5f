/*
 * Derives which messages a workflow setting can offer as a binding source, and extracts XML
 * namespace prefixes from a message template. GetCapabilities reads the setting's $type and a few
 * flags; Supports and InferDefaultRole delegate to the resulting
 * WorkflowBindingSourceCapabilities. Flags that are not JSON booleans fall back to defaults.
 */
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public static class WorkflowBindingSourceCapabilityPolicy
{
    /// <summary>
    /// Returns a prefix-to-namespace map only for message types 2 and 4; other types and text that
    /// fails to parse as XML give an empty map.
    /// </summary>
    public static JObject ExtractTemplateNamespaces(string template, int messageType)
    {
        if (messageType != 2 && messageType != 4)
        {
            return new JObject();
        }

        try
        {
            var root = System.Xml.Linq.XDocument.Parse(template).Root;
            if (root is null)
            {
                return new JObject();
            }

            var namespaces = new JObject();
            foreach (var element in root.DescendantsAndSelf())
            {
                foreach (var declaration in element.Attributes().Where(item => item.IsNamespaceDeclaration))
                {
                    // A default xmlns declaration is kept only on the root, keyed by the root's
                    // local name; elements are read in document order, so a later redeclared
                    // prefix overwrites the earlier value.
                    var prefix = string.Equals(declaration.Name.LocalName, "xmlns", StringComparison.Ordinal)
                        ? string.Empty
                        : declaration.Name.LocalName;
                    if (prefix.Length == 0 && element != root)
                    {
                        continue;
                    }
                    if (prefix.Length == 0)
                    {
                        prefix = root.Name.LocalName;
                    }
                    namespaces[prefix] = declaration.Value;
                }
            }
            // The root's own namespace, when present, is keyed by its prefix or else its local
            // name. Example: <ns:Msg xmlns:ns="urn:x"> gives {ns: urn:x}.
            var rootNamespace = root.Name.NamespaceName;
            if (!string.IsNullOrWhiteSpace(rootNamespace))
            {
                var rootPrefix = root.GetPrefixOfNamespace(root.Name.Namespace);
                namespaces[string.IsNullOrWhiteSpace(rootPrefix)
                    ? root.Name.LocalName
                    : rootPrefix] = rootNamespace;
            }
            return namespaces;
        }
        catch (System.Xml.XmlException)
        {
            // Unparsable templates yield no namespaces.
            return new JObject();
        }
    }

    public static WorkflowBindingSourceCapabilities GetCapabilities(JObject? setting)
    {
        if (setting is null)
        {
            return new WorkflowBindingSourceCapabilities(false, false, false);
        }

        if (IsReceiverSetting(setting))
        {
            return new WorkflowBindingSourceCapabilities(
                Received: true,
                Sent: false,
                Response: false);
        }

        var typeName = setting["$type"]?.ToString() ?? string.Empty;
        var isDatabaseSender = TypeContains(typeName, "DatabaseSenderSetting");
        // Non-receivers are treated as senders and offer the sent message unless they are database
        // senders or InboundMessageNotAvailable is boolean true.
        var sent = !isDatabaseSender
                   && !IsTrue(setting["InboundMessageNotAvailable"]);
        // The first matching $type substring decides: MLLP uses WaitForResponse (default true) or
        // UseResponse; HTTP and web-service senders use WaitForResponse; code senders use
        // UseResponse (default false); file-writer, DICOM and Service Bus senders have none;
        // others need ResponseNotAvailable explicitly false.
        var response = TypeContains(typeName, "MLLPSenderSetting")
            ? GetBooleanOrDefault(setting["WaitForResponse"], true)
              || GetBooleanOrDefault(setting["UseResponse"], false)
            : TypeContains(typeName, "HttpSenderSetting")
              || TypeContains(typeName, "WebServiceSenderSetting")
                ? GetBooleanOrDefault(setting["WaitForResponse"], true)
                : TypeContains(typeName, "CodeSenderSetting")
                    ? GetBooleanOrDefault(setting["UseResponse"], false)
                    : isDatabaseSender
                        ? IsFalse(setting["ResponseNotAvailable"])
                        : TypeContains(typeName, "FileWriterSenderSetting")
                          || TypeContains(typeName, "DicomSenderSetting")
                          || TypeContains(typeName, "AzureServiceBusSenderSetting")
                            ? false
                            : IsFalse(setting["ResponseNotAvailable"]);

        return new WorkflowBindingSourceCapabilities(
            Received: false,
            Sent: sent,
            Response: response);
    }

    public static bool Supports(JObject? setting, BindingMessageRole role) =>
        GetCapabilities(setting).Supports(role);

    public static BindingMessageRole InferDefaultRole(JObject? setting) =>
        GetCapabilities(setting).InferDefaultRole();

    /// <summary>
    /// Receiver when $type contains .Receivers. in any case, or a WorkflowPatternName property
    /// exists.
    /// </summary>
    internal static bool IsReceiverSetting(JObject setting) =>
        setting["$type"]?.ToString().Contains(".Receivers.",
            StringComparison.OrdinalIgnoreCase) == true
        || setting["WorkflowPatternName"] is not null;

    private static bool TypeContains(string typeName, string value) =>
        typeName.Contains(value, StringComparison.OrdinalIgnoreCase);

    private static bool IsTrue(JToken? value) =>
        value is not null
        && value.Type == JTokenType.Boolean
        && value.Value<bool>();

    private static bool IsFalse(JToken? value) =>
        value is not null
        && value.Type == JTokenType.Boolean
        && !value.Value<bool>();

    private static bool GetBooleanOrDefault(JToken? value, bool defaultValue) =>
        value is null || value.Type != JTokenType.Boolean
            ? defaultValue
            : value.Value<bool>();
}
