namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

/// <summary>A block within a section.</summary>
public abstract record WorkflowDocumentBlock(string Title);
