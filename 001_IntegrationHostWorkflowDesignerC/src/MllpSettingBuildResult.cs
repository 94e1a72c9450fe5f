/*
 * Immutable result of an MLLP setting edit: status, optional change set, candidate state and
 * diagnostic.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record MllpSettingBuildResult(
    MllpSettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);
