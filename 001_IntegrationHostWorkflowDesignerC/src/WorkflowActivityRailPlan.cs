namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Transactionally previews an Activity rail command. A ready plan does not
/// retain proposed document/layout snapshots; ordinary history and
/// atomic application both consume compact declarative change operations.
/// </summary>
internal sealed record WorkflowActivityRailPlan(
    WorkflowCommandPreviewStatus Status,
    WorkflowChangeSet? ChangeSet,
    IReadOnlyList<WorkflowDiagnostic> Diagnostics);
