/*
 * Keeps JSON-specific settings for one structured field: its spaced name and whether a null value
 * is shown. Static helpers read these settings from, or write them into, the field's JSON option
 * slot. Readers return a fallback when the slot or the setting is absent, and writers create the
 * slot on first use.
 */
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;
using System;

namespace DravaZo.Integrations.MessageTypeOptions
{
    [Serializable]
    public class JsonFieldMessageTypeOptions : IFieldMessageTypeOptions
    {
        /// <summary>
        /// Gets or sets the display name of the field with spaces to illude NameWithSpaces option.
        /// </summary>
        public string NameWithSpaces { get; set; }

        public static string NameWithSpacesGet(IFieldMessageTypeOptionsSupport structuredField)
        {
            if (structuredField?.MessageTypeOption(MessageTypes.JSON) != null)
            {
                var settings = (JsonFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.JSON);

                if (settings.NameWithSpaces != null)
                {
                    return settings.NameWithSpaces;
                }
            }

            return structuredField.Name;
        }

        /// <summary>
        /// Acts only when the name contains a space. "Order Id" is stored as NameWithSpaces,
        /// becomes DisplayName when that is still null, and Name becomes "OrderId". A name without
        /// a space leaves the field untouched, including its Name.
        /// </summary>
        public static void NameWithSpacesSet(IFieldMessageTypeOptionsSupport structuredField, string name)
        {
            if (name.Contains(" "))
            {
                var setting = (JsonFieldMessageTypeOptions)structuredField.MessageTypeOptionsCreateIfNotExist(MessageTypes.JSON);
                setting.NameWithSpaces = name;

                if (structuredField.DisplayName == null)
                {
                    structuredField.DisplayName = name;
                }

                name = name.Replace(" ", "");
                structuredField.Name = name;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show null value].
        /// </summary>
        public bool? ShowNullValue { get; set; }

        /// <summary>
        /// Returns false unless JSON options exist and ShowNullValue was set explicitly, so an
        /// unset nullable value means nulls are not shown.
        /// </summary>
        public static bool ShowNullValueGet(IFieldMessageTypeOptionsSupport structuredField)
        {
            if (structuredField?.MessageTypeOption(MessageTypes.JSON) != null)
            {
                if (((JsonFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.JSON)).ShowNullValue.HasValue)
                {
                    return ((JsonFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.JSON)).ShowNullValue.Value;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the JSON options if they are missing, so calling this with false still stores an
        /// explicit value rather than leaving it null.
        /// </summary>
        public static void ShowNullValueSet(IFieldMessageTypeOptionsSupport structuredField, bool showNullValue)
        {
            var setting = (JsonFieldMessageTypeOptions)structuredField.MessageTypeOptionsCreateIfNotExist(MessageTypes.JSON);
            setting.ShowNullValue = showNullValue;
        }
    }
}
