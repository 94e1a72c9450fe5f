/*
 * Same four-field shape as the mapping command, but for activity notifications.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public sealed record MutateActivityNotificationV1(
    Guid ActivitySettingId,
    Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);
