using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Ready, NoChange and Rejected are the build outcome shape that the mutation and setting builders
/// also follow.
/// </summary>
enum WorkflowTemplateBindingDropBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}
