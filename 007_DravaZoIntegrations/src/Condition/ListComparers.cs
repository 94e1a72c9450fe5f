/*
 * Holds only InList, valued 12 like StringComparerOperators.InList.
 */
using System.ComponentModel;

namespace DravaZo.Integrations.Condition
{
    public enum ListComparers
    {
        [Description("in list (csv)")]
        InList = 12,
    }
}
