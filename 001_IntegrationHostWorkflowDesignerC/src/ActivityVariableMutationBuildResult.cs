namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Internal result for validated activity/receiver variable and filter candidates.
/// </summary>
internal sealed record ActivityVariableMutationBuildResult(
    ActivityVariableMutationBuildStatus Status,
    WorkflowChangeSet ChangeSet,
    WorkflowDocumentState CandidateState,
    WorkflowDiagnostic Diagnostic);
