/*
 * Immutable command carrying a save note string, compared by value as a record.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public sealed record SetWorkflowSaveNoteV1(string Note);
