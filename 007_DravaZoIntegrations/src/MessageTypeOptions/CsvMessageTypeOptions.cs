/*
 * Holds document-level CSV settings: header and footer, a column delimiter that defaults to a
 * comma, a line ending that defaults to "\r\n", and whether the header is built from field names
 * (true by default).
 */
using System.ComponentModel;

namespace DravaZo.Integrations.MessageTypeOptions
{
    [System.Serializable]
    public class CsvMessageTypeOptions : IMessageTypeOptions
    {
        public bool HasHeader { get; set; }

        public string Header { get; set; }

        public bool HasFooter { get; set; }

        public string Footer { get; set; }

        [DefaultValue(",")]
        public string Delimiter { get; set; } = ",";

        [DefaultValue(true)]
        public bool CreateHeaderFromFieldNames { get; set; } = true;

        /// <summary>
        /// Gets or sets the line ending. By default \r\n.
        /// </summary>
        [DefaultValue("\r\n")]
        public string LineDelimiter { get; set; } = "\r\n";
    }
}
