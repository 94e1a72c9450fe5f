/*
 * A condition is a list of groups, each joining its rows by a Conjunction string, optionally with
 * a set use.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public sealed record WorkflowDocumentCondition(IReadOnlyList<WorkflowDocumentConditionGroup> Groups)
{
    public bool IsEmpty => Groups.Count == 0;
}

public sealed record WorkflowDocumentConditionGroup(
    string Conjunction,
    IReadOnlyList<WorkflowDocumentConditionRow> Rows,
    WorkflowDocumentConditionSetUse? Set = null);
