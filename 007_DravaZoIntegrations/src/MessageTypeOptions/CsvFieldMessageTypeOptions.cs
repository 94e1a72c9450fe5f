/*
 * Stores the CSV-specific spaced display name of a structured field and reads or writes it through
 * the field's CSV option slot. The getter falls back to the field's own Name when there are no CSV
 * options or no spaced name. The setter keeps the spaced form in the options and strips the spaces
 * from Name.
 */
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;
using System;

namespace DravaZo.Integrations.MessageTypeOptions
{
    [System.Serializable]
    public class CsvFieldMessageTypeOptions : IFieldMessageTypeOptions
    {
        /// <summary>
        /// Gets or sets the display name of the field with spaces to illude NameWithSpaces option.
        /// </summary>
        public string NameWithSpaces { get; set; }

        public static string NameWithSpacesGet(IFieldMessageTypeOptionsSupport structuredField)
        {
            if (structuredField.MessageTypeOption(MessageTypes.CSV) != null)
            {
                var settings = (CsvFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.CSV);

                if (settings.NameWithSpaces != null)
                {
                    return settings.NameWithSpaces;
                }
            }

            return structuredField.Name;
        }

        /// <summary>
        /// Only names that contain a space do anything. "First Name" is stored as NameWithSpaces,
        /// becomes DisplayName if none is set, and Name becomes "FirstName". A name with no space
        /// leaves the field unchanged.
        /// </summary>
        public static void NameWithSpacesSet(IFieldMessageTypeOptionsSupport structuredField, string name)
        {
            if (name.Contains(" "))
            {
                var setting = (CsvFieldMessageTypeOptions)structuredField.MessageTypeOptionsCreateIfNotExist(MessageTypes.CSV);
                setting.NameWithSpaces = name;

                if (structuredField.DisplayName == null)
                {
                    structuredField.DisplayName = name;
                }

                name = name.Replace(" ", "");
                structuredField.Name = name;
            }
        }
    }
}
