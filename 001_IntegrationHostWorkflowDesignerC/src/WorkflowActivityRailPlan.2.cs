/*
 * Carries a preview status together with an optional change set and the diagnostics that go with
 * it.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record WorkflowActivityRailPlan(
    WorkflowCommandPreviewStatus Status,
    WorkflowChangeSet? ChangeSet,
    IReadOnlyList<WorkflowDiagnostic> Diagnostics);
