/*
 * Operators for date comparisons, numbered 0 to 8, each with a Description holding its symbol or
 * phrase, such as ">=" for GreaterThanOrEqualTo and "sequential from" for Sequential.
 */
using System.ComponentModel;

namespace DravaZo.Integrations.Condition
{
    public enum DateComparerOperators
    {
        [Description("=")]
        Equals = 0,
        [Description(">")]
        GreaterThan = 1,
        [Description("<")]
        LessThan = 2,
        [Description(">=")]
        GreaterThanOrEqualTo = 3,
        [Description("<=")]
        LessThanOrEqualTo = 4,
        [Description("empty")]
        Empty = 5,
        [Description("in message")]
        InMessage = 6,
        [Description("invalid date")]
        InvalidDate = 7,
        [Description("sequential from")]
        Sequential = 8
    }
}
