/*
 * Positional records carrying command data: the GUIDs of the settings involved plus JSON payloads
 * kept as raw strings, which nothing here parses or checks.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public sealed record SetActivityDisabledV1(Guid SettingId, bool Disabled);

public sealed record MutateActivityVariableV1(
    Guid ActivitySettingId,
    Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);

public sealed record MutateActivityNotificationV1(
    Guid ActivitySettingId,
    Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);

public sealed record MutateReceiverWorkflowVariableTransformerV1(
    Guid ReceiverSettingId,
    Guid VariableTransformerHostSettingId,
    string ExpectedReceiverJson,
    string ExpectedActionsJson,
    string TransformerFamily,
    string MutationJson);

/// <summary>
/// Only OwnerSettingId, ExpectedOwnerJson and Action must be given; when omitted, GroupIndex and
/// Conjunction default to zero and every other parameter to null.
/// </summary>
public sealed record MutateWorkflowConditionSetV1(
    Guid OwnerSettingId,
    string ExpectedOwnerJson,
    string Action,
    int GroupIndex = 0,
    Guid? ReuseSetId = null,
    string? CriteriaJson = null,
    int Conjunction = 0,
    string? CustomName = null,
    string? Description = null,
    string? CollectionName = null,
    int? ConditionalActionIndex = null,
    int? CriterionIndex = null,
    int? TargetGapIndex = null);
