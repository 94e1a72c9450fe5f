/*
 * Holds document-level XML settings: header and footer text, indented formatting (on by default),
 * and the XML declaration parts, with version "1.0" and empty encoding and standalone values.
 */
using System;
using System.ComponentModel;

namespace DravaZo.Integrations.MessageTypeOptions
{
    [Serializable]
    public class XMLMessageTypeOptions : IMessageTypeOptions
    {
        public string Header { get; set; }

        public string Footer { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [format xml].
        /// </summary>
        [DefaultValue(true)]
        public bool FormatXml { get; set; } = true;

        /// <summary>
        /// This is a public field rather than a property, and it defaults to false.
        /// </summary>
        public bool CreateXmlDeclaration;
        [DefaultValue("1.0")]
        public string XmlDeclarationVerson { get; set; } = "1.0";
        [DefaultValue("")]
        public string XmlDeclarationEncoding { get; set; } = "";
        [DefaultValue("")]
        public string XmlDeclarationStandalone { get; set; } = "";        
    }
}
