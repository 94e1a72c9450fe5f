/*
 * Holds the result of building an activity variable mutation: a status, an optional change set and
 * candidate state, and one diagnostic.
 */
using IntegrationHost.WorkflowDesigner.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record ActivityVariableMutationBuildResult(
    ActivityVariableMutationBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic Diagnostic);
