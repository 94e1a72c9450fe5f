/*
 * Contract for a custom activity: four methods receive the workflow and activity instances,
 * Process also gets string parameters, and Cancel and Close take no arguments.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
    public interface ICustomActivity
    {
        void Prepare(IWorkflowInstance workflowInstance, IActivityInstance activityInstance);
        void AllFunctionsSucceded(IWorkflowInstance workflowInstance, IActivityInstance activityInstance);
        void RollBack(IWorkflowInstance workflowInstance, IActivityInstance activityInstance);
        void Process(IWorkflowInstance workflowInstance, IActivityInstance activityInstance, Dictionary<string, string> parameters);
        void Cancel();
        void Close();
    }
}
