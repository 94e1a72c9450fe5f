/*
 * Declares the public enumerations shared across the workflow designer core. They cover JSON
 * formatting, draft read results, MCP save phases and outcomes, server save adoption results,
 * change kinds and scopes, preview and operation statuses, diagnostic severities and setting
 * roles.
 */
using Newtonsoft.Json;

namespace IntegrationHost.WorkflowDesigner.Core;

public enum WorkflowJsonFormatting
{
	None,
	Indented,
}

public enum WorkflowDraftReadStatus
{
	Success,
	Malformed,
	UnsupportedSchema,
	Invalid,
}

/// <summary>
/// Phases are numbered from 1, so an unset zero value names no phase.
/// </summary>
public enum WorkflowDraftMcpSaveDispatchPhase
{
	ReadyToApply = 1,
	Dispatching = 2,
	SavedAuditPending = 3,
	OutcomeRecoveryRequired = 4,
}

public enum WorkflowDraftMcpCompletedRequestStatus
{
	AppliedAndStored = 1,
}

public enum WorkflowDraftMcpPendingAuditOutcome
{
	AppliedAndStored = 1,
}

public enum WorkflowServerSaveAdoptionStatus
{
	Accepted,
	AcceptedAndRebased,
	ConcurrentLocalChange,
	VersionExhausted,
}

public enum WorkflowChangeKind
{
	Add,
	Remove,
	Replace,
}

public enum WorkflowChangeScope
{
	Document,
	EditorState,
}

public enum WorkflowCommandPreviewStatus
{
	Ready,
	NoChange,
	Rejected,
	StaleVersion,
}

public enum WorkflowOperationStatus
{
	Applied,
	NoChange,
	Rejected,
	StaleVersion,
}

public enum WorkflowDiagnosticSeverity
{
	Info,
	Warning,
	Error,
}

public enum WorkflowSettingRole
{
	RootActivity,
	ChildActivity,
	Support,
	Unreachable,
}
