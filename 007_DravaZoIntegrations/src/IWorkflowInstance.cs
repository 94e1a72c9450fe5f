/*
 * A running workflow: its activity list, its ids, its current and receiving activities, string
 * variables and notifications.
 */
using System;
using System.Collections.Generic;

namespace DravaZo.Integrations
{
    public interface IWorkflowInstance
    {
        List<IActivityInstance> Activities { get; set; }
        int InstanceId { get; set; }
        Guid Id { get; }
        /// <summary>
        /// Looks up an activity by a Guid named settingId, the same type as
        /// ICustomActivityExecutionContext.SettingId.
        /// </summary>
        IActivityInstance GetActivityInstance(Guid settingId);
        IActivityInstance CurrentActivityInstance { get; }
        IActivityInstance ReceivingActivityInstance { get; }
        string GetVariable(string variableName);
        void SetVariable(string variableName, string value);
        /// <summary>
        /// The overloads add a uniqueness code and then a critical flag.
        /// </summary>
        void CreateNotification(string text);
        void CreateNotification(string text, string uniquenessCode);
        void CreateNotification(string text, bool critical, string uniquenessCode);
    }
}
