/*
 * Immutable record holding one parsed variable change: its kind, row and gap indexes, optional
 * variable, variable list and JSON payload.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record ParsedActivityVariableMutation(
    ActivityVariableMutationKind Kind,
    int RowIndex,
    int TargetGapIndex,
    JObject? Variable,
    JArray Variables,
    JObject Payload);
