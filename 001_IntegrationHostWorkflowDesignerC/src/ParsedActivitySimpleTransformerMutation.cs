/*
 * Immutable record holding a parsed mutation's kind, row and gap indexes, and its Json.NET action
 * and payload objects.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record ParsedActivitySimpleTransformerMutation(
    ActivitySimpleTransformerMutationKind Kind,
    int RowIndex,
    int TargetGapIndex,
    JObject Action,
    JObject Payload);
