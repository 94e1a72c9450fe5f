namespace IntegrationHost.WorkflowDesigner.Core.Documentation
{
    /// <summary>One stage shown in a workflow documentation diagram.</summary>
    public sealed record WorkflowDocumentDiagramStage(
        WorkflowDocumentDiagramStageKind Kind,
        string Title,
        string Subtitle,
        string Anchor,
        bool Disabled,
        string? Condition = null,
        IReadOnlyList<WorkflowDocumentDiagramDetail>? Details = null,
        int Branch = 0,
        string? BranchCondition = null)
    {
        /// <summary>A stage built without details has an empty list.</summary>
        public IReadOnlyList<WorkflowDocumentDiagramDetail> Details { get; init; } = Details ?? [];

        /// <summary>
        /// Set only through an object initializer or a with-expression, so it stays out of the
        /// positional constructor and Deconstruct but still counts in record equality. It is null
        /// unless a caller sets it.
        /// </summary>
        public string? ConditionFull { get; init; }

        /// <summary>
        /// Same rules as ConditionFull: init-only, null by default, and part of equality.
        /// </summary>
        public string? BranchConditionFull { get; init; }
    }

    /// <summary>One detail line beneath a diagram stage.</summary>
    public sealed record WorkflowDocumentDiagramDetail(string Text, string Anchor, int Depth = 0);
}
