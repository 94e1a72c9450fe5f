/*
 * Holds a workflow instance and an activity instance as two settable properties.
 */
namespace DravaZo.Integrations
{
	public class CodeContext
	{
		public IWorkflowInstance workflowInstance { get; set; }

		public IActivityInstance activityInstance { get; set; }
	}
}
