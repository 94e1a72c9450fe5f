using DravaZo.WorkflowExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Xml.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// The set of message roles that a workflow setting source can provide for a Binding expression.
/// </summary>
public sealed record WorkflowBindingSourceCapabilities(
    bool Received,
    bool Sent,
    bool Response)
{
    /// <summary>Returns <see langword="true"/> when this capability set contains the given role.</summary>
    public bool Supports(BindingMessageRole role)
    {
        return role switch
        {
            BindingMessageRole.Received => Received,
            BindingMessageRole.Sent => Sent,
            BindingMessageRole.Response => Response,
            _ => false
        };
    }

    /// <summary>
    /// Infers the most appropriate default message role for a setting that supports multiple roles.
    /// Priority: Received → Response → Sent.
    /// Returns <see cref="BindingMessageRole.Message"/> when no role is supported.
    /// </summary>
    public BindingMessageRole InferDefaultRole()
    {
        // Received wins whenever it is supported. A receiver, which supports only Received,
        // therefore always defaults to it.
        if (Received)
        {
            return BindingMessageRole.Received;
        }

        if (Response)
        {
            return BindingMessageRole.Response;
        }

        return Sent ? BindingMessageRole.Sent : BindingMessageRole.Message;
    }
}

/// <summary>
/// Derives Binding source capabilities from workflow setting JSON and extracts
/// namespace declarations from XML templates.
/// </summary>
public static class WorkflowBindingSourceCapabilityPolicy
{
    /// <summary>
    /// Extracts all XML namespace declarations from <paramref name="template"/>
    /// for message types that carry XML.
    ///
    /// <para>Returns an empty <see cref="JObject"/> for non-XML message types. Also
    /// returns an empty <see cref="JObject"/> when the template is malformed XML.</para>
    /// </summary>
    /// <param name="template">The raw template XML text.</param>
    /// <param name="messageType">The message type discriminant.</param>
    /// <returns>
    /// A <see cref="JObject"/> whose keys are namespace prefixes (or the root element
    /// name for a default <c>xmlns="…"</c> binding) and values are namespace URIs.
    /// </returns>
    public static JObject ExtractTemplateNamespaces(string template, int messageType)
    {
        // Only message types 2 and 4 are read as XML. All other types yield no namespaces, even
        // when the template holds XML.
        bool isXml = messageType is 2 or 4;
        if (!isXml)
        {
            return new JObject();
        }

        try
        {
            XElement? root = XDocument.Parse(template).Root;
            if (root == null)
            {
                return new JObject();
            }

            JObject result = new JObject();
            foreach (XElement element in root.DescendantsAndSelf())
            {
                foreach (XAttribute attribute in element.Attributes().Where(item => item.IsNamespaceDeclaration))
                {
                    string prefix = string.Equals(attribute.Name.LocalName, "xmlns", StringComparison.Ordinal)
                        ? string.Empty
                        : attribute.Name.LocalName;
                    // A default namespace is kept only on the root element, stored under the
                    // root's local name. Defaults declared on descendants are skipped so they
                    // cannot overwrite it.
                    if (prefix.Length == 0)
                    {
                        if (!ReferenceEquals(element, root))
                        {
                            continue;
                        }

                        prefix = root.Name.LocalName;
                    }

                    // If a prefix is declared more than once, the last declaration in document
                    // order wins.
                    result[prefix] = attribute.Value;
                }
            }

            // Also record the root element's own namespace under its prefix, or under
            // its local name when it has no prefix.
            string rootNamespace = root.Name.NamespaceName;
            if (!string.IsNullOrWhiteSpace(rootNamespace))
            {
                // This also covers a root whose namespace comes from a declaration that is not on
                // the root itself. If the namespace has no prefix, the local name is used as the
                // key, matching the default case above.
                string rootPrefix = root.GetPrefixOfNamespace(root.Name.Namespace);
                result[string.IsNullOrWhiteSpace(rootPrefix) ? root.Name.LocalName : rootPrefix] = rootNamespace;
            }

            return result;
        }
        catch (XmlException)
        {
            // A malformed template yields no namespaces rather than failing.
            return new JObject();
        }
    }

    /// <summary>
    /// Derives the capabilities from a workflow setting JSON object.
    /// </summary>
    /// <returns>
    /// Capabilities for the setting. When <paramref name="setting"/> is <see langword="null"/>,
    /// all capabilities are <see langword="false"/>.
    /// </returns>
    public static WorkflowBindingSourceCapabilities GetCapabilities(JObject? setting)
    {
        if (setting == null)
        {
            return new WorkflowBindingSourceCapabilities(false, false, false);
        }

        // Receivers only supply the message they received.
        if (IsReceiverSetting(setting))
        {
            return new WorkflowBindingSourceCapabilities(true, false, false);
        }

        string typeName = setting["$type"]?.ToString() ?? string.Empty;

        bool isDatabase = TypeContains(typeName, "DatabaseSenderSetting");
        bool isQueue = TypeContains(typeName, "AzureServiceBusSenderSetting");
        // Database senders never expose a sent message. Other senders expose one unless
        // InboundMessageNotAvailable is the JSON boolean true; a string "true" does not count.
        bool sent = !isDatabase && !IsTrue(setting["InboundMessageNotAvailable"]);

        bool response;
        if (TypeContains(typeName, "MLLPSenderSetting"))
        {
            // MLLP supplies a response when WaitForResponse is missing or true, or when
            // UseResponse is true.
            response = GetBooleanOrDefault(setting["WaitForResponse"], true)
                       || GetBooleanOrDefault(setting["UseResponse"], false);
        }
        else if (TypeContains(typeName, "HttpSenderSetting") || TypeContains(typeName, "WebServiceSenderSetting"))
        {
            response = GetBooleanOrDefault(setting["WaitForResponse"], true);
        }
        else if (TypeContains(typeName, "CodeSenderSetting"))
        {
            response = GetBooleanOrDefault(setting["UseResponse"], false);
        }
        else if (isDatabase)
        {
            // For a database sender, a response is available only when ResponseNotAvailable is the
            // JSON boolean false. If the flag is missing, there is no response.
            response = IsFalse(setting["ResponseNotAvailable"]);
        }
        else if (TypeContains(typeName, "FileWriterSenderSetting")
                 || TypeContains(typeName, "DicomSenderSetting")
                 || isQueue)
        {
            response = false;
        }
        else
        {
            // Unknown senders only supply a response when the setting explicitly marks it as available.
            response = IsFalse(setting["ResponseNotAvailable"]);
        }

        return new WorkflowBindingSourceCapabilities(false, sent, response);
    }

    /// <summary>
    /// Returns <see langword="true"/> when the setting can supply the requested role.
    /// </summary>
    /// <param name="setting">The workflow setting JSON object to inspect.</param>
    /// <param name="role">The message role being requested by the Binding expression.</param>
    public static bool Supports(JObject? setting, BindingMessageRole role)
    {
        return GetCapabilities(setting).Supports(role);
    }

    /// <summary>
    /// Infers the most appropriate default message role for the given setting.
    /// Delegates to <see cref="WorkflowBindingSourceCapabilities.InferDefaultRole"/>.
    /// </summary>
    public static BindingMessageRole InferDefaultRole(JObject? setting)
    {
        return GetCapabilities(setting).InferDefaultRole();
    }

    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="typeName"/> contains <paramref name="value"/>
    /// using an ordinal case-insensitive comparison.
    /// </summary>
    private static bool TypeContains(string typeName, string value)
    {
        return typeName.Contains(value, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsReceiverSetting(JObject setting)
    {
        // A setting counts as a receiver if its type name contains ".Receivers.", or if it has a
        // WorkflowPatternName property with any value.
        return (setting["$type"]?.ToString().Contains(".Receivers.", StringComparison.OrdinalIgnoreCase) ?? false)
            || setting["WorkflowPatternName"] != null;
    }

    /// <summary>Returns <see langword="true"/> when <paramref name="value"/> is a JSON boolean with the value <see langword="true"/>.</summary>
    private static bool IsTrue(JToken? value)
    {
        return value != null && value.Type == JTokenType.Boolean && value.Value<bool>();
    }

    /// <summary>Returns <see langword="true"/> when <paramref name="value"/> is a JSON boolean with the value <see langword="false"/>.</summary>
    private static bool IsFalse(JToken? value)
    {
        return value != null && value.Type == JTokenType.Boolean && !value.Value<bool>();
    }

    /// <summary>
    /// Returns the boolean value of <paramref name="value"/> when it is a JSON boolean token;
    /// otherwise returns <paramref name="defaultValue"/>.
    /// </summary>
    private static bool GetBooleanOrDefault(JToken? value, bool defaultValue)
    {
        // Non-boolean tokens, such as the string "false", fall back to the default instead of
        // being parsed.
        return value != null && value.Type == JTokenType.Boolean ? value.Value<bool>() : defaultValue;
    }
}
