/*
 * Declares two immutable records for code transformer mutations, one for the build outcome and one
 * for parsed input with Newtonsoft JSON objects.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Only Status is required here; the change set, candidate state and diagnostic may each be null.
/// </summary>
internal sealed record ActivityCodeTransformerMutationBuildResult(
    ActivityCodeTransformerMutationBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);

/// <summary>
/// The row and gap indices are plain ints that this record stores without any range check.
/// </summary>
internal sealed record ParsedActivityCodeTransformerMutation(
    ActivityCodeTransformerMutationKind Kind,
    int RowIndex,
    int TargetGapIndex,
    JObject CodeTransformer,
    JObject Payload);
