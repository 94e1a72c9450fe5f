#nullable enable
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Parsed form of one edit request; which of the nullable fields carry data depends on Kind, so
/// callers should read only those the kind uses.
/// </summary>
internal sealed record ParsedActivityFilterCriteriaMutation(
    ActivityFilterCriteriaMutationKind Kind,
    int RowIndex,
    int TargetGapIndex,
    JObject? Filter,
    JObject? Group,
    JObject? Starter,
    string? VariableName,
    JObject? VariableAction,
    JObject? Payload);

/// <summary>
/// CreateHost marks that Host is a new container, not one already in the document.
/// </summary>
internal sealed record ActivityFilterHostResolution(
    int HostIndex,
    JObject Host,
    bool CreateHost);

/// <summary>
/// ChangeSet and CandidateState are nullable, so each must be null-checked before use, since a
/// non-success Status may leave them null.
/// </summary>
internal sealed record ActivityFilterCriteriaMutationBuildResult(
    ActivityFilterCriteriaMutationBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);
