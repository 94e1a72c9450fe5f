namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Only Ready carries a change set and candidate state; every outcome carries a diagnostic.
/// </summary>
internal sealed record HttpSettingBuildResult(
    HttpSettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic Diagnostic);
