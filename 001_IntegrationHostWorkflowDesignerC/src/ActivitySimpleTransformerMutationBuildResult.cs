/*
 * Immutable record bundling a mutation build's status with its change set, candidate document
 * state and diagnostic.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record ActivitySimpleTransformerMutationBuildResult(
    ActivitySimpleTransformerMutationBuildStatus Status,
    WorkflowChangeSet ChangeSet,
    WorkflowDocumentState CandidateState,
    WorkflowDiagnostic Diagnostic);
