/*
 * Holds document-level settings for plain text messages: optional header and footer with flags for
 * their presence, how the text is divided into messages, and a delimiter with no default.
 */
using System;
using System.ComponentModel;

namespace DravaZo.Integrations.MessageTypeOptions
{
    [Serializable]
    public class TextMessageTypeOptions : IMessageTypeOptions
    {
        public bool HasHeader { get; set; }

        public string Header { get; set; }

        public bool HasFooter { get; set; }

        public string Footer { get; set; }

        [DefaultValue(true)]
        public TextMessageDivisionType MessageDivisionType { get; set; }

        /// <summary>
        /// Gets or sets the delimiter.
        /// </summary>
        public string Delimiter { get; set; }
    }
}
