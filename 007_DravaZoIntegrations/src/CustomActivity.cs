/*
 * Abstract base for custom activities: subclasses must implement Process, which receives workflow
 * and activity instances plus string parameters. The other hooks default to doing nothing, so a
 * subclass overrides only the ones it needs.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
	public abstract class CustomActivity : ICustomActivity, ICustomActivityExecutionContextAware
	{
		public abstract void Process(IWorkflowInstance workflowInstance, IActivityInstance activityInstance, Dictionary<string, string> parameters);

		/// <summary>
		/// This auto-property has no default value, so it stays null until something assigns it.
		/// </summary>
		public virtual ICustomActivityExecutionContext ExecutionContext { get; set; }

		public virtual void Prepare(IWorkflowInstance workflowInstance, IActivityInstance activityInstance)
		{
		}

		public virtual void AllFunctionsSucceded(IWorkflowInstance workflowInstance, IActivityInstance activityInstance)
		{
		}

		public virtual void RollBack(IWorkflowInstance workflowInstance, IActivityInstance activityInstance)
		{
		}

		public virtual void Cancel()
		{
		}

		public virtual void Close()
		{
		}
	}
}
