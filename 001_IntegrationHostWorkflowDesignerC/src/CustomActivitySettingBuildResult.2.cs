/*
 * Holds the outcome of building a Custom Activity setting edit: a status, plus an optional change
 * set, candidate state and diagnostic.
 */
using System.Security.Cryptography;
using DravaZo.MessageParsers;
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace IntegrationHost.WorkflowDesigner.Core;
internal sealed record CustomActivitySettingBuildResult(
    CustomActivitySettingBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);
