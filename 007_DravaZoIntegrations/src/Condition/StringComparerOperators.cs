/*
 * Operators for text comparisons, numbered 0 to 12, each with a Description phrase such as
 * "starting with" for StartsWith.
 */
using System.ComponentModel;

namespace DravaZo.Integrations.Condition
{
    public enum StringComparerOperators
    {
        [Description("equal to")]
        Equals = 0,
        [Description("containing")]
        Contains = 1,
        [Description("starting with")]
        StartsWith = 2,
        [Description("ending with")]
        EndsWith = 3,
        /// <summary>
        /// LengthGreaterThan and LengthLessThan compare a length rather than text; TextComparer
        /// pairs them with LenMore and LenLess.
        /// </summary>
        [Description("longer than")]
        LengthGreaterThan = 4,
        [Description("shorter than")]
        LengthLessThan = 5,
        [Description("empty")]
        Empty = 6,
        [Description("in message")]
        InMessage = 7,
        [Description("in data table")]
        InDataTable = 8,
        [Description("in Title Case")]
        IsTitleCase = 9,
        [Description("in UPPER case")]
        IsUpperCase = 10,
        [Description("in lower case")]
        IsLowerCase = 11,
        /// <summary>
        /// Shares the value 12 and the description "in list (csv)" with ListComparers.InList.
        /// </summary>
        [Description("in list (csv)")]
        InList = 12,
    }
}
