/*
 * Where list values come from: CSV, a lookup table or a data table.
 */
using System.ComponentModel;

namespace DravaZo.Integrations.Validation
{
    public enum ListValueSources
    {
        [Description("CSV")]
        Csv = 0,
        [Description("Lookup Table")]
        LookupTable = 1,
        [Description("Data Table")]
        DataTable = 2
    }
}
