namespace IntegrationHost.WorkflowDesigner.Core.Commands;

/// <summary>
/// Sets the documentation note of the receiver or one of its activities; ProjectContext true sets
/// the receiver's project overview instead. Empty text clears the field.
/// </summary>
public sealed record SetDocumentationNoteV1(Guid SettingId, bool ProjectContext, string Text);
