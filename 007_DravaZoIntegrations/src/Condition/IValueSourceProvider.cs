/*
 * Resolves a binding part either to one string or to a read-only list of strings.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations.Condition
{
    public interface IValueSourceProvider
    {
        string GetBindingValue(IBindingValuePart part);
        IReadOnlyList<string> GetBindingValues(IBindingValuePart part);
    }
}
