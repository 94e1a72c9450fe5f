/*
 * A disposable message with text, path-based value reads, and value or structure writes.
 */
using System;

namespace DravaZo.Integrations
{
    public interface IMessage : IDisposable
    {
        string Text { get; }

        string GetValueAtPath(string path);
        void SetValueAtPath(string toPath, string fromValue);
        void SetStructureAtPath(string toPath, string fromValue);
    }
}
