/*
 * Enforces a 32 KiB UTF-8 size limit on JavaScript source.
 */
using System.Text;

namespace IntegrationHost.WorkflowDesigner.Core;

public static class WorkflowJavaScriptSource
{
    public const int MaxBytes = 32 * 1024; public const string LimitDescription = "32 KiB of UTF-8 JavaScript source";
    /// <summary>
    /// Each char needs at least one UTF-8 byte, so the length test can reject oversized strings
    /// before their bytes are counted.
    /// </summary>
    public static bool Fits(string source) => source.Length <= MaxBytes && Encoding.UTF8.GetByteCount(source) <= MaxBytes;
}
