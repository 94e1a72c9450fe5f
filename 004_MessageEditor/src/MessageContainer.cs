/*
 * Keeps one shared message in sync across registered controls. A control reports an edit, the
 * container stores the message that control returns, and after a 200 ms debounce it pushes that
 * message to every other control. A version counter and an in-progress flag fold edits that arrive
 * during the wait or the push into the running pass. Controls are matched by ControlId, so adding
 * a second control with an existing id keeps the first one.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DravaZo.BaseTypes;

namespace MessageEditor;

public class MessageContainer : IMessageContainer
{
    private IMessage? currentMessage;
    private List<IMessageContainerControl> controls = new List<IMessageContainerControl>();
    private System.Guid lastUpdatedControlId;
    private bool updatingControls;
    private int messageVersion;

    public void AddControl(IMessageContainerControl? control)
    {
        if (control == null) return;

        // Prevent duplicates by checking if control already exists
        if (!controls.Exists(c => c.ControlId == control.ControlId))
        {
            controls.Add(control);
        }
    }

    public void RemoveControl(IMessageContainerControl? control)
    {
        if (control == null) return;

        controls.RemoveAll(c => c.ControlId == control.ControlId);
    }

    public async Task MessageChanged(IMessageContainerControl control)
    {
        // With zero or one registered control nothing is stored and the version does not change,
        // because there is no other control to update.
        if (controls.Count > 1)
        {
            lastUpdatedControlId = control.ControlId;
            currentMessage = control.GetMessageFromMessageContainer();
            messageVersion++;

            await UpdateControls();
        }
    }

    private async Task UpdateControls()
    {
        // A second call while a pass is pending returns at once. The pending pass reads
        // lastUpdatedControlId and messageVersion only after its delay, so it still sends the
        // newest message.
        if(updatingControls) return;
        
        updatingControls = true;
        await Task.Delay(200); //Delay to debounce multiple rapid changes
        await UpdateControlsNow(lastUpdatedControlId);
    }

    private async Task UpdateControlsNow(System.Guid triggerByControlId)
    {
        try
        {
            int sentVersion;
            do
            {
                // The push repeats while edits keep arriving. Example: A's edit sets the version
                // to 3 and B edits mid-pass to 4. The loop then runs again with trigger B, so
                // every control except B, A included, gets B's message.
                sentVersion = messageVersion;
                foreach (var control in controls)
                {
                    if (control.ControlId != triggerByControlId)
                    {
                        await control.SetMessageFromMessageContainer(currentMessage);
                    }
                }
                triggerByControlId = lastUpdatedControlId;
            } while (sentVersion != messageVersion);
        }
        finally
        {
            // Reset in finally so an exception from a control does not leave the flag set, which
            // would make every later UpdateControls return early.
            updatingControls = false;
        }

    }

    public string GetPathForMessageType(string fromPath, MessageTypes fromPathMessageType, MessageTypes toMessagetype)
    {
        // Returns fromPath unchanged whatever the two message types are.
        return fromPath;
    }
}
