/*
 * Holds the outcome of a custom activity setting build: status, change set, candidate state and
 * diagnostic.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record CustomActivitySettingBuildResult(
    CustomActivitySettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic Diagnostic);
