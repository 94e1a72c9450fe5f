using System.Collections.Generic;

namespace DravaZo.Integrations
{
    /// <summary>
    /// Each tuple pairs two strings for one runtime value.
    /// </summary>
    public interface IStructureField
    {
        List<(string, string)> RuntimeValues { get; }
    }
}
