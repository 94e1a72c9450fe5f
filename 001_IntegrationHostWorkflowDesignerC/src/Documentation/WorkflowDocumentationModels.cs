using IntegrationHost.WorkflowDesigner.Core.Graph;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation
{
    /// <summary>One stage shown in a workflow documentation diagram.</summary>
    public sealed record WorkflowDocumentDiagramStage(
        WorkflowDocumentDiagramStageKind Kind,
        string Title,
        string Subtitle,
        string Anchor,
        bool Disabled,
        string Condition,
        IReadOnlyList<WorkflowDocumentDiagramDetail> Details,
        int Branch = 0,
        string? BranchCondition = null)
    {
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

namespace IntegrationHost.WorkflowDesigner.Core.Commands
{
    /// <summary>Appends a new activity immediately after the specified anchor setting.</summary>
    public sealed record AddActivityAfterV1(
        Guid AnchorSettingId,
        Guid NewActivitySettingId,
        WorkflowBuiltInActivityKind ActivityKind = WorkflowBuiltInActivityKind.MllpSender,
        int? InitialMessageType = null,
        string? CustomActivitySettingJson = null);

    /// <summary>Replaces one top-level activity while preserving graph attachment.</summary>
    public sealed record ChangeActivityTypeV1(Guid SettingId, string ReplacementSettingJson);

    /// <summary>Deletes one activity.</summary>
    public sealed record DeleteActivityV1(Guid SettingId);
}
