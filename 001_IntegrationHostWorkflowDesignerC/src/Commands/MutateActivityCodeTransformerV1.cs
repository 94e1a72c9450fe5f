/*
 * Requests a code-transformer mutation on an activity, with expected actions and mutation as JSON
 * text.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public sealed record MutateActivityCodeTransformerV1(
    Guid ActivitySettingId,
    Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);
