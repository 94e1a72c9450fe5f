namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

/// <summary>A connected system attached to the send or receive action.</summary>
public sealed record WorkflowDocumentConnection(
    string Direction,
    string Name,
    string Anchor,
    IReadOnlyList<WorkflowDocumentTextPart> Endpoint,
    string Security);
