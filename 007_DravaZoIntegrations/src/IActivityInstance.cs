/*
 * Read-only view of an activity instance: Guid id, name, Filtered flag and two IMessage values.
 */
using System;

namespace DravaZo.Integrations
{
    public interface IActivityInstance
    {
        bool Filtered { get; }
        Guid Id { get; }
        IMessage Message { get; }
        IMessage ResponseMessage { get; }
        string Name { get; }
    }
}
