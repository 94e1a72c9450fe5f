/*
 * Internal enum of three transformer host kinds, valued zero through two.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

enum ActivityTransformerHostKind
{
	ActivityTransformers,
	FilterPreTransformers,
	ReceiverWorkflowVariables,
}
