using System.Collections.Generic;

namespace DravaZo.Integrations
{
    /// <summary>
    /// Each tuple pairs a runtime value with the path it was read from.
    /// </summary>
    public interface IStructureField
    {
        List<(string Value, string Path)> RuntimeValues { get; }
    }
}
