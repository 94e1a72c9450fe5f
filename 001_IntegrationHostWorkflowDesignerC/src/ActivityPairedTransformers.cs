/*
 * Declares the immutable data shapes for structured paired-transformer edits: a family definition
 * naming its opener and closer activity types and payload properties, a command carrying
 * expected-actions and mutation JSON, a build result pairing a status with an optional change set,
 * candidate state and diagnostic, a parsed request with row and gap indexes, and a structural
 * block spanning start to end. ActivityStructuralLayout groups those blocks with keyed lookups and
 * a set of pair ids.
 */
using System.Security.Cryptography;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>Immutable metadata for one supported paired transformer family.</summary>
internal sealed record ActivityPairedTransformerDefinition(
    ActivityPairedTransformerFamily Family,
    string OpenerType,
    string CloserType,
    string OpenerPayloadProperty,
    string CloserPayloadProperty,
    string DiagnosticName,
    string DisplayName);

/// <summary>Whole-activity structured If Then command contract.</summary>
internal sealed record ActivityPairedTransformerCommand(
    Guid ActivitySettingId,
    Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);

/// <summary>Deterministic command construction diagnostic.</summary>
internal sealed record ActivityPairedTransformerMutationBuildResult(
    ActivityPairedTransformerMutationBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);

/// <summary>Typed, validated ordered-workflow structured-family request.</summary>
internal sealed record ParsedActivityPairedTransformerMutation(
    ActivityPairedTransformerMutationKind Kind,
    int RowIndex,
    int TargetGapIndex,
    Newtonsoft.Json.Linq.JObject Opener,
    Newtonsoft.Json.Linq.JObject Closer,
    Newtonsoft.Json.Linq.JObject Payload);

/// <summary>One valid same-family opener/payload/closer structural block.</summary>
internal sealed record ActivityStructuralBlock(
    ActivityPairedTransformerFamily Family,
    int StartIndex,
    int EndIndex,
    int PairId);

/// <summary>Validated structural topology cached with a workflow document.</summary>
internal sealed class ActivityStructuralLayout
{
    /// <summary>
    /// Keeps the four collections as passed and checks nothing, so agreement between the block
    /// list, both maps and the id set rests on the caller.
    /// </summary>
    internal ActivityStructuralLayout(
        IReadOnlyList<ActivityStructuralBlock> blocks,
        IReadOnlyDictionary<int, ActivityStructuralBlock> endpoints,
        IReadOnlyDictionary<int, ActivityStructuralBlock> openers,
        IReadOnlySet<int> pairIds)
    {
        Blocks = blocks;
        Endpoints = endpoints;
        Openers = openers;
        PairIds = pairIds;
    }

    /// <summary>
    /// Get-only properties fix which collections the layout refers to after construction.
    /// </summary>
    internal IReadOnlyList<ActivityStructuralBlock> Blocks { get; }
    internal IReadOnlyDictionary<int, ActivityStructuralBlock> Endpoints { get; }
    internal IReadOnlyDictionary<int, ActivityStructuralBlock> Openers { get; }
    /// <summary>
    /// Being a set, it holds each pair id once, so its count can be smaller than Blocks when blocks
    /// share a PairId.
    /// </summary>
    internal IReadOnlySet<int> PairIds { get; }
}
