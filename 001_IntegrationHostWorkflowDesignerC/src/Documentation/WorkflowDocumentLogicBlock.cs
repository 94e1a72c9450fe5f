/*
 * Records for two documentation blocks that pass Title to WorkflowDocumentBlock: a logic block
 * holding a tree of child-bearing nodes, and a fields block holding rows.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public sealed record WorkflowDocumentLogicNode(
    WorkflowDocumentLogicKind Kind,
    string Text,
    string? Anchor,
    IReadOnlyList<WorkflowDocumentLogicNode> Children)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set with an initializer.
    /// </summary>
    public string? FullText { get; init; }
}

public sealed record WorkflowDocumentLogicBlock(
    string Title,
    string Caption,
    IReadOnlyList<WorkflowDocumentLogicNode> Nodes) : WorkflowDocumentBlock(Title);

public sealed record WorkflowDocumentFieldsBlock(
    string Title,
    string Caption,
    IReadOnlyList<WorkflowDocumentFieldRow> Rows) : WorkflowDocumentBlock(Title);

public sealed record WorkflowDocumentFieldRow(
    WorkflowDocumentValue Field,
    string? Use,
    string Values);
