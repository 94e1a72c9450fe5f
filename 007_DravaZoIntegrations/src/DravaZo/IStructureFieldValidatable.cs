/*
 * Exposes whether a field has children, along with its list of string values.
 */
using System.Collections.Generic;

namespace DravaZo
{
    public interface IStructureFieldValidatable
    {
        bool HasChildren { get; }
        List<string> Values { get; }
    }
}
