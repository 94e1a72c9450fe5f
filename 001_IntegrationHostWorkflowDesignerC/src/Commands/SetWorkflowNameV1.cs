/*
 * Immutable command carrying a workflow name string, compared by value as a record.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public sealed record SetWorkflowNameV1(string Name);
