/*
 * Carries the outcome of a mapping mutation build: its status, optional change set, candidate
 * state and diagnostic.
 */
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record ActivityMappingMutationBuildResult(
    ActivityMappingMutationBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);
