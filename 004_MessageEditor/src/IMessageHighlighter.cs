/*
 * Contract for a coordinator that registers highlighter controls and is told asynchronously when a
 * control's highlighted paths or range change, with the paths tagged by message type and each
 * change tagged by highlight kind.
 */
using DravaZo.BaseTypes;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MessageEditor
{
    public interface IMessageHighlighter
    {
        void AddControl(IMessageHighlighterControl control);

        void RemoveControl(IMessageHighlighterControl control);

        Task PathChanged(
            IMessageHighlighterControl control, 
            List<string> paths, 
            MessageTypes pathMessageType,
            HighlighterType highlighterType);

        Task RangeChanged(
            IMessageHighlighterControl control,
            MessageHighlightRange range,
            HighlighterType highlighterType);

        Task Refresh();
    }
}
