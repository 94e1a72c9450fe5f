/*
 * Immutable outcome of restoring a draft: a read status, an optional document session and a
 * read-only copy of the diagnostics.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed class WorkflowDraftRestoreResult
{
    private readonly ReadOnlyCollection<WorkflowDiagnostic> diagnostics;

    internal WorkflowDraftRestoreResult(
        WorkflowDraftReadStatus status,
        WorkflowDocumentSession? session,
        IEnumerable<WorkflowDiagnostic> diagnostics)
    {
        Status = status;
        Session = session;
        // Copied into an array, so later changes to the passed sequence don't alter Diagnostics.
        this.diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    public WorkflowDraftReadStatus Status { get; }

    public WorkflowDocumentSession? Session { get; }

    public IReadOnlyList<WorkflowDiagnostic> Diagnostics => diagnostics;
}
