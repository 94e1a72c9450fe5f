/*
 * Bundles a status, change set, candidate document state and diagnostic into one record with
 * value-based equality.
 */
using System.Text.Json;


namespace IntegrationHost.WorkflowDesigner.Core;


internal sealed record AzureServiceBusSettingBuildResult(
    AzureServiceBusSettingBuildStatus Status,
    WorkflowChangeSet ChangeSet,
    WorkflowDocumentState CandidateState,
    WorkflowDiagnostic Diagnostic);
