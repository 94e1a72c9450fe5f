using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Diagnostic is non-nullable, so every status carries one, Ready included.
/// </summary>
internal sealed record DirectoryFileSettingBuildResult(
    DirectoryFileSettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic Diagnostic);
