using System.Collections.Generic;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

/// <summary>
/// A paragraph with a Title and text made up of text parts.
/// </summary>
public sealed record WorkflowDocumentParagraphBlock(
    string Title,
    IReadOnlyList<WorkflowDocumentTextPart> Text) : WorkflowDocumentBlock(Title);

/// <summary>
/// A code block with a Title, with the code presented as-is.
/// </summary>
public sealed record WorkflowDocumentCodeBlock(
    string Title,
    string Language,
    IReadOnlyList<WorkflowDocumentTextPart> Code,
    bool Collapsed = false) : WorkflowDocumentBlock(Title);

/// <summary>
/// A numbered list of steps with a Title.
/// </summary>
public sealed record WorkflowDocumentStepsBlock(
    string Title,
    string Caption,
    IReadOnlyList<WorkflowDocumentStep> Steps,
    string? Anchor = null,
    bool Collapsed = false) : WorkflowDocumentBlock(Title);

/// <summary>
/// A table of source elements, listed by the locations they feed, with a Title.
/// </summary>
public sealed record WorkflowDocumentContentsBlock(
    string Title,
    string Caption,
    IReadOnlyList<WorkflowDocumentContentRow> Rows) : WorkflowDocumentBlock(Title);

/// <summary>
/// One row of a WorkflowDocumentContentsBlock's table: a location in a transformed message,
/// and the source elements that fill it.
/// </summary>
public sealed record WorkflowDocumentContentRow(
    string Location,
    string LocationName,
    IReadOnlyList<WorkflowDocumentContentSource> Sources,
    IReadOnlyList<string> Notes);
