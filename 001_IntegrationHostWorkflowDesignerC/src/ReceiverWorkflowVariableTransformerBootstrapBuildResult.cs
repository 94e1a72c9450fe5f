namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>Typed preflight result for the live receiver WorkflowVariable transformer bootstrap.</summary>
internal sealed record ReceiverWorkflowVariableTransformerBootstrapBuildResult(
    ReceiverWorkflowVariableTransformerBootstrapBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);
