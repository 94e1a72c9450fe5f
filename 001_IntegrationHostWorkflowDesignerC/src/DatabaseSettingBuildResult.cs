/*
 * Carries a build status plus an optional change set, candidate state and diagnostic.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record DatabaseSettingBuildResult(
    DatabaseSettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);
