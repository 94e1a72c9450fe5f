/*
 * Bundles one parsed activity-mapping mutation's kind, indexes, mapping and payload into a single
 * value.
 */
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Positional record, so equality compares all five members.
/// </summary>
internal sealed record ParsedActivityMappingMutation(
    ActivityMappingMutationKind Kind,
    int RowIndex,
    int TargetGapIndex,
    JObject Mapping,
    JObject Payload);
