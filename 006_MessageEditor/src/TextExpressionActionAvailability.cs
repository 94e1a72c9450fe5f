namespace MessageEditor;

/// <summary>
/// Reports which caller-supplied editor actions are currently available.
/// </summary>
/// <param name="CanChange">Whether a variable may be changed.</param>
/// <param name="CanEditArguments">Whether variable arguments may be edited.</param>
/// <param name="CanChangeDataTableRowMode">Whether a data-table row retrieval mode may be changed.</param>
/// <param name="CanFormat">Whether a formatter chain may be added, changed, or removed.</param>
/// <param name="CanDelete">Whether the expression may be deleted.</param>
public sealed record TextExpressionActionAvailability(
    bool CanChange,
    bool CanEditArguments,
    bool CanChangeDataTableRowMode,
    bool CanFormat,
    bool CanDelete);
