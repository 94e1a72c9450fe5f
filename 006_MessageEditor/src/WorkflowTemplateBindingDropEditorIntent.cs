using System;

namespace MessageEditor;

/// <summary>
/// Carries the visible editor state needed to resolve one native DataTransfer drop.
/// </summary>
/// <param name="EditorId">The stable Monaco editor identity.</param>
/// <param name="CurrentText">The current editor text at the instant the drop is handled.</param>
/// <param name="SelectionStart">The inclusive current selection start offset.</param>
/// <param name="SelectionEnd">The exclusive current selection end offset.</param>
/// <param name="TargetPath">The selected template settings path.</param>
/// <param name="RouteToken">The active template route token.</param>
/// <param name="TargetSettingId">The selected template settings identity.</param>
/// <param name="TemplateSlot">The selected template slot.</param>
/// <param name="EditorGeneration">The editor instance generation.</param>
/// <param name="ControlKey">Whether Control was part of the completed native drop gesture.</param>
/// <param name="ShiftKey">Whether Shift was part of the completed native drop gesture.</param>
public sealed record WorkflowTemplateBindingDropEditorIntent(
    string EditorId,
    string CurrentText,
    int SelectionStart,
    int SelectionEnd,
    string TargetPath,
    Guid RouteToken,
    Guid TargetSettingId,
    string TemplateSlot,
    Guid EditorGeneration,
    bool ControlKey = false,
    bool ShiftKey = false )
{
    /// <summary>
    /// Gets whether this intent names a current, complete editor context.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace( EditorId ) &&
        CurrentText is not null &&
        SelectionStart >= 0 &&
        SelectionEnd >= SelectionStart &&
        SelectionEnd <= CurrentText.Length &&
        RouteToken != Guid.Empty &&
        TargetSettingId != Guid.Empty &&
        WorkflowTemplateBindingDropContract.IsSupportedTemplateSlot( TemplateSlot ) &&
        EditorGeneration != Guid.Empty;
}

/// <summary>
/// Carries the identity of one concrete editor context.
/// </summary>
/// <param name="EditorId">The stable Monaco editor identity.</param>
/// <param name="RouteToken">The active template route token.</param>
/// <param name="TargetSettingId">The selected template settings identity.</param>
/// <param name="TemplateSlot">The selected template slot.</param>
/// <param name="EditorGeneration">The editor instance generation.</param>
public sealed record WorkflowTemplateBindingDropEditorIdentity(
    string EditorId,
    Guid RouteToken,
    Guid TargetSettingId,
    string TemplateSlot,
    Guid EditorGeneration )
{
    /// <summary>
    /// Gets whether every editor context component is usable.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace( EditorId ) &&
        RouteToken != Guid.Empty &&
        TargetSettingId != Guid.Empty &&
        WorkflowTemplateBindingDropContract.IsSupportedTemplateSlot( TemplateSlot ) &&
        EditorGeneration != Guid.Empty;
}

/// <summary>
/// Carries one browser-owned text mutation and cursor placement for an editor.
/// </summary>
/// <param name="EditorId">The stable Monaco editor identity.</param>
/// <param name="RouteToken">The active template route token.</param>
/// <param name="TargetSettingId">The selected template settings identity.</param>
/// <param name="TemplateSlot">The selected template slot.</param>
/// <param name="EditorGeneration">The editor instance generation.</param>
/// <param name="Text">The complete replacement text.</param>
/// <param name="CaretOffset">The zero-based caret offset in the replacement text.</param>
/// <param name="Refocus">Whether the editor should receive browser focus.</param>
public sealed record WorkflowTemplateBindingDropCompletionIntent(
    string EditorId,
    Guid RouteToken,
    Guid TargetSettingId,
    string TemplateSlot,
    Guid EditorGeneration,
    string Text,
    int CaretOffset,
    bool Refocus )
{
    /// <summary>
    /// Gets whether the completion names a current, textually valid editor insertion.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace( EditorId ) &&
        RouteToken != Guid.Empty &&
        TargetSettingId != Guid.Empty &&
        WorkflowTemplateBindingDropContract.IsSupportedTemplateSlot( TemplateSlot ) &&
        EditorGeneration != Guid.Empty &&
        Text is not null &&
        CaretOffset >= 0 &&
        CaretOffset <= Text.Length;
}
