/*
 * An IMessage for JSON that can also return the structure at a path.
 */
using System;

namespace DravaZo.Integrations
{
    public interface IJsonMessage : IMessage, IDisposable
    {
        string GetStructureAtPath(string path);
    }
}
