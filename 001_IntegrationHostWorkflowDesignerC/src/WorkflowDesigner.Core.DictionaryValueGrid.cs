/*
 * Internal two-member enum in which Dictionary is zero and so the default.
 */
using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

enum CustomTransformerParameterContainerKind
{
	Dictionary,
	Array,
}
