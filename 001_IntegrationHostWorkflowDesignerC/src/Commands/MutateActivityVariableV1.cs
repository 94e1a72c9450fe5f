/*
 * Same four-field shape as the mapping command, but for activity variables.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public sealed record MutateActivityVariableV1(
    Guid ActivitySettingId,
    Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);
