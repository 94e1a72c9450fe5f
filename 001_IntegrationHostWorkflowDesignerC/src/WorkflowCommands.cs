/*
 * Immutable results for the command pipeline. A preview pairs an envelope and its options with the
 * base version it was computed against, the resulting change set and candidate state, and the
 * preview status. An operation result reports the status, session version and change set after a
 * command is run. Both copy the diagnostics they receive into an array at construction, so later
 * changes to the caller's sequence do not show through.
 */
using System.Collections.ObjectModel;

namespace IntegrationHost.WorkflowDesigner.Core;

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
        // ToArray enumerates the sequence once, and the read-only wrapper stops callers from
        // changing the stored list through Diagnostics.
        this.diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    internal Guid OwnerSessionId { get; }
    public long BaseVersion { get; }
    public WorkflowCommandEnvelope Envelope { get; }
    public WorkflowExecutionOptions Options { get; }
    public WorkflowCommandPreviewStatus Status { get; }
    public WorkflowChangeSet ChangeSet { get; }
    /// <summary>
    /// Candidate state, owner session and AI history batch id are internal, so code outside the
    /// assembly sees only the public preview data.
    /// </summary>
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
        // Same copy-then-wrap rule as the preview, so the diagnostics are fixed once the result is
        // built.
        this.diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    public WorkflowOperationStatus Status { get; }
    public long SessionVersion { get; }
    public WorkflowChangeSet ChangeSet { get; }
    public IReadOnlyList<WorkflowDiagnostic> Diagnostics => diagnostics;
}
