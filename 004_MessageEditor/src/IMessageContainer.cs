/*
 * Contract for a host that registers message controls, awaits notice when a control's message
 * changes, and maps paths between message types.
 */
using System.Threading.Tasks;
using DravaZo.BaseTypes;

namespace MessageEditor
{
    public interface IMessageContainer
    {
        void AddControl(IMessageContainerControl control);

        void RemoveControl(IMessageContainerControl control);

        Task MessageChanged(IMessageContainerControl control);

        string GetPathForMessageType(string fromPath, MessageTypes fromPathMessageType, MessageTypes toMessagetype);
    }
}
