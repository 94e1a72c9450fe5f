/*
 * Immutable types that carry workflow designer results and settings: a command preview, an
 * operation result, session load options, a custom transformer catalog entry and a history
 * snapshot. Each type copies its incoming sequence into an array and exposes it read-only, so
 * later changes to the caller's sequence do not show through. Previews, results and snapshots have
 * internal constructors, so code outside the assembly reads them but cannot build them.
 */
using System.Collections.ObjectModel;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Pairs a command envelope with its computed outcome and the session version it was computed
/// against, before the change is committed; the owner session, candidate state and history batch id
/// stay internal.
/// </summary>
public sealed class WorkflowCommandPreview
{
    private readonly ReadOnlyCollection<WorkflowDiagnostic> diagnostics;

    internal WorkflowCommandPreview(
        Guid ownerSessionId,
        long baseVersion,
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        WorkflowCommandPreviewStatus status,
        WorkflowChangeSet changeSet,
        WorkflowDocumentState candidateState,
        IEnumerable<WorkflowDiagnostic> diagnostics,
        Guid? aiHistoryBatchId = null)
    {
        OwnerSessionId = ownerSessionId;
        BaseVersion = baseVersion;
        Envelope = envelope;
        Options = options;
        Status = status;
        ChangeSet = changeSet;
        CandidateState = candidateState;
        AiHistoryBatchId = aiHistoryBatchId;
        // ToArray takes a snapshot of the sequence at construction; a null diagnostics argument
        // throws here instead of being stored.
        this.diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    /// <summary>
    /// These stay internal so outside callers see the proposed change set and diagnostics but never
    /// the candidate document state or owning session.
    /// </summary>
    internal Guid OwnerSessionId { get; }
    public long BaseVersion { get; }
    public WorkflowCommandEnvelope Envelope { get; }
    public WorkflowExecutionOptions Options { get; }
    public WorkflowCommandPreviewStatus Status { get; }
    public WorkflowChangeSet ChangeSet { get; }
    internal WorkflowDocumentState CandidateState { get; }
    internal Guid? AiHistoryBatchId { get; }

    public IReadOnlyList<WorkflowDiagnostic> Diagnostics => diagnostics;
}

public sealed class WorkflowOperationResult
{
    private readonly ReadOnlyCollection<WorkflowDiagnostic> diagnostics;

    internal WorkflowOperationResult(
        WorkflowOperationStatus status,
        long sessionVersion,
        WorkflowChangeSet changeSet,
        IEnumerable<WorkflowDiagnostic> diagnostics)
    {
        Status = status;
        SessionVersion = sessionVersion;
        ChangeSet = changeSet;
        // Same copy-on-construct rule as the preview: the diagnostics list is fixed once the
        // result exists.
        this.diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    public WorkflowOperationStatus Status { get; }
    public long SessionVersion { get; }
    public WorkflowChangeSet ChangeSet { get; }
    public IReadOnlyList<WorkflowDiagnostic> Diagnostics => diagnostics;
}

public sealed class WorkflowSessionLoadOptions
{
    /// <summary>
    /// Defaults to an empty string, not null, when the caller gives no revision.
    /// </summary>
    public string BaseServerRevision { get; init; } = string.Empty;
    public string? EditorStateJson { get; init; }
    /// <summary>
    /// Unless set, history is capped at 80 entries.
    /// </summary>
    public int HistoryLimit { get; init; } = 80;
}

public sealed record WorkflowCustomTransformerCatalogEntry(
    string TypeName,
    string CanonicalActionJson);

public sealed class WorkflowHistorySnapshot
{
    private readonly ReadOnlyCollection<WorkflowChangeSet> entries;

    internal WorkflowHistorySnapshot(
        IEnumerable<WorkflowChangeSet> entries,
        int cursor)
    {
        // Entries are copied once; Cursor is stored as given, with no range check against the
        // entry count.
        this.entries = Array.AsReadOnly(entries.ToArray());
        Cursor = cursor;
    }

    public IReadOnlyList<WorkflowChangeSet> Entries => entries;
    public int Cursor { get; }
}
