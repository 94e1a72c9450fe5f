/*
 * Immutable positional record carrying the ids and two JSON strings for an activity mapping
 * mutation.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public sealed record MutateActivityMappingV1(
    Guid ActivitySettingId,
    Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);
