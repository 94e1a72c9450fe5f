namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public sealed record WorkflowDocument(
    string Title,
    string Summary,
    string Overview,
    DateTimeOffset? Modified,
    DateTimeOffset? GeneratedAt,
    IReadOnlyList<WorkflowDocumentSection> Sections,
    IReadOnlyList<WorkflowDocumentDiagramStage> Diagram,
    IReadOnlyList<WorkflowDocumentConnection> Connections)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so it can be enumerated when never set.
    /// </summary>
    public IReadOnlyList<WorkflowDocumentConditionSet> ConditionSets { get; init; } = Array.Empty<WorkflowDocumentConditionSet>();
}

// A single condition-set use: which set and how many times it is used.
// A set used only once, under its own name and unchanged, is not worth showing.
public sealed record WorkflowDocumentConditionSetUse(
    Guid SetId,
    string Name,
    bool IsCustomName,
    string? Description,
    int UseCount,
    bool HasDrift,
    bool ReceiverOnly)
{
    public bool IsShared => UseCount > 1;
    public string? FullName { get; init; }

    /// <summary>
    /// Any one reason is enough: a set with UseCount 2, a default name and no drift is still shown.
    /// </summary>
    public bool IsWorthShowing => IsCustomName || IsShared || HasDrift;
}

public sealed record WorkflowDocumentConditionSet(
    Guid Id,
    string Name,
    bool IsCustomName,
    string? Description,
    bool ReceiverOnly,
    IReadOnlyList<string> UsedBy,
    bool HasDrift)
{
    public string? FullName { get; init; }
}
