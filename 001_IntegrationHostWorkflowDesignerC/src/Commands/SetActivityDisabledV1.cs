/*
 * Positional record pairing an activity setting id with the disabled flag requested for it.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public sealed record SetActivityDisabledV1(Guid SettingId, bool Disabled);
