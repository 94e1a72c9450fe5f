/*
 * Holds XML-specific settings for one structured field: whether it is written as an attribute, its
 * namespace definitions and its namespace prefix. Static Get helpers read from the field's XML
 * option slot and return a fallback (false, an empty list or null) when the field or the slot is
 * absent. Set helpers create the slot on first use and overwrite only their one setting.
 */
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Integrations.MessageTypeOptions
{
    [Serializable]
    public class XMLFieldMessageTypeOptions : IFieldMessageTypeOptions
    {
        [DefaultValue(null)]
        public bool? IsAttribute { get; set; }

        /// <summary>
        /// Returns true only when XML options exist and IsAttribute was set explicitly to true; a
        /// null IsAttribute reads as false.
        /// </summary>
        public static bool IsAttributeGet(IFieldMessageTypeOptionsSupport structuredField)
        {
            if (structuredField != null
                && structuredField.MessageTypeOption(MessageTypes.XML) != null)
                {
                if (((XMLFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.XML)).IsAttribute.HasValue)
                {
                    return ((XMLFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.XML)).IsAttribute.Value;
                }
            }

            return false;
        }

        public static void IsAttributeSet(IFieldMessageTypeOptionsSupport structuredField, bool showNullValue)
        {
            var setting = (XMLFieldMessageTypeOptions)structuredField.MessageTypeOptionsCreateIfNotExist(MessageTypes.XML);
            setting.IsAttribute = showNullValue;
        }

        public List<NameSpaceDefinition> NameSpaceDefinitions { get; set; } = new List<NameSpaceDefinition>();

        /// <summary>
        /// Follows the ShouldSerialize naming pattern that serializers honour, so a null or empty
        /// list is left out of the output.
        /// </summary>
        public bool ShouldSerializeNameSpaceDefinitions()
        {
            return NameSpaceDefinitions != null && NameSpaceDefinitions.Count > 0;
        }

        /// <summary>
        /// Returns the list held by the options itself, so adding to it changes the stored
        /// definitions. Without options, a new empty list is returned on each call, and changes to
        /// it are not kept.
        /// </summary>
        public static List<NameSpaceDefinition> NameSpaceDefinitionsGet(IFieldMessageTypeOptionsSupport structuredField)
        {
            if (structuredField != null
                && structuredField.MessageTypeOption(MessageTypes.XML) != null)
            {
                return ((XMLFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.XML)).NameSpaceDefinitions;
            }

            return new List<NameSpaceDefinition>();
        }

        public static void NameSpaceDefinitionsSet(IFieldMessageTypeOptionsSupport structuredField, List<NameSpaceDefinition> nameSpaceDefinitions)
        {
            var setting = (XMLFieldMessageTypeOptions)structuredField.MessageTypeOptionsCreateIfNotExist(MessageTypes.XML);
            setting.NameSpaceDefinitions = nameSpaceDefinitions;
        }

        [DefaultValue("")]
        public string NamespacePrefix { get; set; } = "";

        /// <summary>
        /// Separates absence from emptiness: null means the field has no XML options, while "" is
        /// the default prefix once options exist.
        /// </summary>
        public static string NamespacePrefixGet(IFieldMessageTypeOptionsSupport structuredField)
        {
            if (structuredField?.MessageTypeOption(MessageTypes.XML) != null)
            {
                return ((XMLFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.XML)).NamespacePrefix;
            }

            return null;
        }

        public static void NamespacePrefixSet(IFieldMessageTypeOptionsSupport structuredField, string namespacePrefix)
        {
            var setting = (XMLFieldMessageTypeOptions)structuredField.MessageTypeOptionsCreateIfNotExist(MessageTypes.XML);
            setting.NamespacePrefix = namespacePrefix;
        }
    }

    /// <summary>
    /// Pairs a namespace prefix with its URI.
    /// </summary>
    public class NameSpaceDefinition
    {
        public NameSpaceDefinition(
            string prefix,
            string uri)
        {
            Uri = uri;
            Prefix = prefix;
        }

        public string Uri { get; set; }

        public string Prefix { get; set; }
    }
}
