/*
 * Holds document-level JSON settings: header and footer text, whether the root is an array, a
 * capped sample count, and pretty formatting, which is on by default.
 */
using System;
using System.ComponentModel;

namespace DravaZo.Integrations.MessageTypeOptions
{
    [Serializable]
    public class JsonMessageTypeOptions : IMessageTypeOptions
    {
        public string Header { get; set; }

        public string Footer { get; set; }

        /// <summary>
        /// Gets a value indicating whether [root is array].
        /// </summary>
        public bool RootIsArray { get; set; }

        public const int MaxRootIsArraySampleCount = 10;

        private int rootIsArraySampleCount;
        public int RootIsArraySampleCount
        {
            get => rootIsArraySampleCount;
            // Clamps only from above: 25 is stored as 10, while 3 or a negative number is stored
            // unchanged.
            set
            {
                rootIsArraySampleCount = Math.Min(value, MaxRootIsArraySampleCount);
            }
        }

        [DefaultValue(true)]
        public bool FormatJson { get; set; } = true;
    }
}
