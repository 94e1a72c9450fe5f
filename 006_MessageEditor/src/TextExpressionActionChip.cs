namespace MessageEditor;

/// <summary>
/// Represents one caller-owned action available for a token that remains atomic.
/// </summary>
/// <param name="Kind">The caller-selected action category.</param>
/// <param name="Label">The visible action label, copied without assuming localization or product behavior.</param>
/// <param name="Detail">Additional display text, copied without trimming or generation.</param>
/// <param name="ArgumentIndex">The caller-selected variable argument index, or -1 when none applies.</param>
/// <param name="FormatterBucket">The caller-selected formatter bucket, when one applies.</param>
/// <param name="FormatterIndex">The caller-selected formatter index, or -1 when none applies.</param>
/// <param name="DataTableRowMode">The caller-selected row retrieval mode, when one applies.</param>
public sealed record TextExpressionActionChip(
    TextExpressionActionChipKind Kind,
    string Label,
    string Detail,
    int ArgumentIndex = -1,
    TextExpressionFormatterBucket? FormatterBucket = null,
    int FormatterIndex = -1,
    TextExpressionDataTableRowMode? DataTableRowMode = null);
