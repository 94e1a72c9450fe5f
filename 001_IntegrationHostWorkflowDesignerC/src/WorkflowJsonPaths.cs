using System.Text;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Converts Newtonsoft JSON paths into the designer's JSON message paths.
/// </summary>
internal static class WorkflowJsonPaths
{
    /// <summary>
    /// The designer writes names dotted and repeats as [n] (a.b[0].c). Newtonsoft writes the same,
    /// except that a name it cannot write bare becomes ['name'] with \ escapes; such a segment is
    /// written back as a plain dotted name.
    /// </summary>
    internal static string FromEditorPath(string jsonNetPath)
    {
        var result = new StringBuilder(jsonNetPath.Length);
        for (var index = 0; index < jsonNetPath.Length; index++)
        {
            if (jsonNetPath[index] == '[' && index + 1 < jsonNetPath.Length && jsonNetPath[index + 1] == '\'')
            {
                if (result.Length > 0) result.Append('.');
                for (index += 2; index < jsonNetPath.Length && jsonNetPath[index] != '\''; index++)
                {
                    if (jsonNetPath[index] == '\\' && index + 1 < jsonNetPath.Length) index++;
                    result.Append(jsonNetPath[index]);
                }

                index++; // the closing ]
                continue;
            }

            result.Append(jsonNetPath[index]);
        }

        return result.ToString();
    }
}
