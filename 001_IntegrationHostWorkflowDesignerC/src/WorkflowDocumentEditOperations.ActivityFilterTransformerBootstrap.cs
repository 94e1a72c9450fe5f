/*
 * Two immutable result records pair an outcome flag or status with an optional candidate document
 * state and diagnostic.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Only Status is non-nullable; the other three members may be null.
/// </summary>
internal sealed record ActivityFilterTransformerBootstrapBuildResult(
    ActivityFilterTransformerBootstrapBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);

/// <summary>
/// Ready is a plain bool rather than a status value.
/// </summary>
internal sealed record DelegatedTransformerAddResult(
    bool Ready,
    WorkflowDocumentState? CandidateState,
    string? Description,
    WorkflowDiagnostic? Diagnostic);
