/*
 * Defines immutable carriers for inbound templates: a peer with id, name, payload and
 * active/virtual flags, request records for rename, delete and selection, a per-role set of peers,
 * and a mutation outcome. The set finds its active template by scanning for the first active peer.
 * A mutation result always carries the set state, whether it succeeded or failed.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
///     A template identity with no persistence-specific dependency.
/// </summary>
public sealed class WorkflowInboundTemplatePeer
{
	public WorkflowInboundTemplatePeer(string id, string name, string payload, bool isActive, bool isVirtual)
	{
		Id = id;
		Name = name;
		Payload = payload;
		IsActive = isActive;
		IsVirtual = isVirtual;
	}

	public string Id { get; }
	public string Name { get; }
	public string Payload { get; }
	public bool IsActive { get; }
	public bool IsVirtual { get; }
}

public sealed record WorkflowInboundTemplateRenameRequest(string TemplateId, string Name);
public sealed record WorkflowInboundTemplateDeleteRequest(string TemplateId, string Name);
public sealed record WorkflowInboundTemplateSelectionRequest(Guid SettingId, string TemplateId);

internal sealed class WorkflowInboundTemplateSet
{
	public WorkflowInboundTemplateSet(
		WorkflowInboundTemplateRole role,
		string canonicalPropertyName,
		IReadOnlyList<WorkflowInboundTemplatePeer> templates)
	{
		Role = role;
		CanonicalPropertyName = canonicalPropertyName;
		Templates = templates;
	}

	public WorkflowInboundTemplateRole Role { get; }
	public string CanonicalPropertyName { get; }
	public IReadOnlyList<WorkflowInboundTemplatePeer> Templates { get; }
	/// <summary>
	/// Uses First, so reading this, or IsMaterialized, throws InvalidOperationException when no
	/// peer is active. When several peers are active, the earliest in list order wins.
	/// </summary>
	public WorkflowInboundTemplatePeer ActiveTemplate =>
		Templates.First(template => template.IsActive);
	/// <summary>
	/// True when the active template is not virtual.
	/// </summary>
	public bool IsMaterialized => !ActiveTemplate.IsVirtual;
	/// <summary>
	/// Depends only on Role, not on the templates in the set.
	/// </summary>
	public bool IsDatabaseRow => WorkflowInboundTemplatePeers.IsDatabaseRole(Role);
}

internal sealed class WorkflowInboundTemplateMutationResult
{
	private WorkflowInboundTemplateMutationResult(
		bool succeeded,
		WorkflowInboundTemplateSet state,
		string? error)
	{
		Succeeded = succeeded;
		State = state;
		Error = error;
	}

	public bool Succeeded { get; }
	public WorkflowInboundTemplateSet State { get; }
	public string? Error { get; }

	/// <summary>
	/// On success the optional warning is stored in Error, so a non-null Error does not mean
	/// failure. Check Succeeded instead.
	/// </summary>
	public static WorkflowInboundTemplateMutationResult Success(
		WorkflowInboundTemplateSet state,
		string? warning = null) => new(true, state, warning);

	public static WorkflowInboundTemplateMutationResult Failure(
		WorkflowInboundTemplateSet state,
		string error) => new(false, state, error);
}
