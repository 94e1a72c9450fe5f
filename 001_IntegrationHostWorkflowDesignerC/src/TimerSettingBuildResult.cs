/*
 * Result record of a timer setting build: a status, with an optional change set, candidate state
 * and diagnostic.
 */
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record TimerSettingBuildResult(
    TimerSettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);
