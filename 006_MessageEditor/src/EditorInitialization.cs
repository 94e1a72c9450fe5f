/*
 * Holds a delegate that supplies the message and a master-container flag.
 */
using System;
using MessageEditor.Bridge;

namespace MessageEditor;

public class EditorInitialization
{
    public Func<IMessage> Message { get; set; }
    public bool IsMasterContainer { get; set; }
}
