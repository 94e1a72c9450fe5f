/*
 * Format checks with Description labels. The values are explicit, so DateFormat = 6, listed
 * second, does not shift Integer = 1 or any later member.
 */
using System.ComponentModel;

namespace DravaZo.Integrations.Validation
{
    public enum FormatValidationTypes
    {
        [Description("HL7 date/time")]
        Hl7DateTime = 0,
        [Description("date format")]
        DateFormat = 6,
        [Description("whole number")]
        Integer = 1,
        [Description("decimal number")]
        Decimal = 2,
        [Description("email")]
        Email = 3,
        [Description("GUID")]
        Guid = 4,
        [Description("regex")]
        Regex = 5
    }
}
