namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

/// <summary>
/// A condition with a Title, presented as if it were a sentence in otherwise normal text.
/// </summary>
public sealed record WorkflowDocumentConditionBlock(
    string Title,
    WorkflowDocumentCondition Condition,
    string Otherwise) : WorkflowDocumentBlock(Title);
