/*
 * Positional records that carry the parsed input and the built output of custom transformer
 * mutations as JSON objects, with no behaviour of their own.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record ActivityCustomTransformerMutationBuildResult(
    ActivityCustomTransformerMutationBuildStatus Status,
    WorkflowChangeSet ChangeSet,
    WorkflowDocumentState CandidateState,
    WorkflowDiagnostic Diagnostic);

/// <summary>
/// Record equality compares Payload by JObject reference, not by JSON content.
/// </summary>
internal sealed record CustomTransformerParameterLocator(
    CustomTransformerParameterContainerKind Kind,
    string PropertyName,
    int ArrayIndex,
    JObject Payload);

/// <summary>
/// CreateIfMissing is the only optional parameter, so callers that omit it get false.
/// </summary>
internal sealed record ParsedActivityCustomTransformerMutation(
    ActivityCustomTransformerMutationKind Kind,
    int RowIndex,
    int TargetGapIndex,
    JObject CustomTransformer,
    CustomTransformerParameterLocator ParameterLocator,
    JObject ExpectedParameter,
    JObject ReplacementParameter,
    JObject Payload,
    bool CreateIfMissing = false);
