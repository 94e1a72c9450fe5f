/*
 * Message formats numbered 0 to 16; Unknown is 0 and so is the default. Only HL7V2 carries a
 * Description, "HL7".
 */
using System.ComponentModel;

namespace DravaZo.BaseTypes
{
    public enum MessageTypes
    {
        Unknown = 0,
        [Description("HL7")]
        HL7V2 = 1,
        HL7V3 = 2,
        FHIR = 3,
        XML = 4,
        CSV = 5,
        SQL = 6,
        TextWithVariables = 7,
        HL7V2Path = 8,
        XPath = 9,
        CSVPath = 10,
        JSON = 11,
        JSONPath = 12,
        Text = 13,
        Binary = 14,
        MessageStructure = 15,
        DICOM = 16,
    }
}
