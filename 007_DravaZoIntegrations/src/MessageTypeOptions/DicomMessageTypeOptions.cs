using System;
using System.ComponentModel;

namespace DravaZo.Integrations.MessageTypeOptions
{
    /// <summary>
    /// DICOM output is JSON-based, so it takes the JSON options and adds which nodes to include.
    /// </summary>
    [Serializable]
    public class DicomMessageTypeOptions : JsonMessageTypeOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether to include the common fields node. By default true.
        /// </summary>
        [DefaultValue(true)]
        public bool IncludeCommonFieldsNode { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether to include the report node. By default true.
        /// </summary>
        [DefaultValue(true)]
        public bool IncludeReportNode { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether to include the tags node. By default true.
        /// </summary>
        [DefaultValue(true)]
        public bool IncludeTagsNode { get; set; } = true;
    }
}
