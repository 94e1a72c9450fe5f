/*
 * Data holder for a common field's path, display name, alternative names and its HL7 and FHIR
 * mappings; the alternative names list starts empty rather than null.
 */
using System.Collections.Generic;

namespace DravaZo.MessageParsers
{
    public class CommonField
    {
        public CommonField()
        {
        }

        public string Path { get; set; }
        public string DisplayName { get; set; }

        public List<string> AlternitiveNames { get; set; } = new List<string>();
        public string HL7 { get; set; }
        public string FHIR { get; set; }
    }
}
