/*
 * Immutable outcome of building a web service setting edit, with status and diagnostic.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record WebServiceSettingBuildResult(
    WebServiceSettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic Diagnostic);
