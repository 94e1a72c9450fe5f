/*
 * Contract for an identified control that highlights paths of a given message type and computes a
 * scroll height for one path.
 */
using DravaZo.BaseTypes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MessageEditor
{
    public interface IMessageHighlighterControl
    {
        Task HighlightPath(List<string> path, MessageTypes pathMessageType, HighlighterType hylighterType);

        Guid ControlId { get; }

        int CalculateScrollHeight(string path);
    }
}
