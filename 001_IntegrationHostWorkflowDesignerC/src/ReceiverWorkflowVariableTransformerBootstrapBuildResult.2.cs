/*
 * Immutable result of a receiver variable-transformer bootstrap: status, optional change set,
 * candidate state and diagnostic.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record ReceiverWorkflowVariableTransformerBootstrapBuildResult(
    ReceiverWorkflowVariableTransformerBootstrapBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);
