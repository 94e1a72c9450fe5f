using System.ComponentModel;

namespace DravaZo.Integrations.MessageTypeOptions
{
    /// <summary>
    /// Output settings for HL7 messages.
    /// </summary>
    [System.Serializable]
    public class HL7MessageTypeOptions : IMessageTypeOptions
    {
        public string Header { get; set; }

        public string Footer { get; set; }

        /// <summary>
        /// Gets or sets the format of the datetimes. By default yyyyMMddHHmmss.
        /// </summary>
        [DefaultValue("yyyyMMddHHmmss")]
        public string MessageDateFormat { get; set; } = "yyyyMMddHHmmss";

        /// <summary>
        /// Gets or sets a value indicating whether [use hl7 groups] for when reading.
        /// </summary>
        public bool UseHL7Groups { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [make msh to header] which is used when sending a HL7 message.
        /// </summary>
        public bool MshToHeader { get; set; }
    }
}
