/*
 * An IMessage for XML that can also return the structure at a path.
 */
using System;

namespace DravaZo.Integrations
{
    public interface IXmlMessage : IMessage, IDisposable
    {
        string GetStructureAtPath(string path);
    }
}
