namespace IntegrationHost.WorkflowDesigner.Core.Commands;

/// <summary>
/// Mutates supported variable-transformer rows under the current receiver workflow using the same
/// structured mutation vocabulary as activity workflows.
/// </summary>
public sealed record MutateReceiverWorkflowVariableTransformerV1(
    Guid ReceiverSettingId,
    Guid VariableTransformerHostSettingId,
    string ExpectedReceiverJson,
    string ExpectedActionsJson,
    string TransformerFamily,
    string MutationJson);
