using System.Collections.Generic;
using System.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

/// <summary>One documented workflow element: rules, data shape, mapping, connections and more.</summary>
public sealed record WorkflowDocumentSection(
    string Anchor,
    string Number,
    WorkflowDocumentSectionKind Kind,
    string Title,
    string TypeLabel,
    bool Disabled,
    string? Lead,
    IReadOnlyList<WorkflowDocumentFact> Facts,
    IReadOnlyList<WorkflowDocumentBlock> Blocks,
    Guid? SettingId = null,
    string? Note = null);

/// <summary>A label and its text for the details of a section.</summary>
public sealed record WorkflowDocumentFact(
    string Label,
    IReadOnlyList<WorkflowDocumentTextPart> Value);

/// <summary>A piece of visible text. <see cref="IsVariable"/> marks a value substituted when the workflow runs.</summary>
public sealed record WorkflowDocumentTextPart(string Text, bool IsVariable = false);

/// <summary>A value made of text parts, with an optional friendly name and a label for where it comes from.</summary>
public sealed record WorkflowDocumentValue(
    WorkflowDocumentValueKind Kind,
    IReadOnlyList<WorkflowDocumentTextPart> Parts,
    string? FriendlyName = null,
    string? SourceLabel = null)
{
    /// <summary>The value as one string, with all its parts joined.</summary>
    public string PlainText => string.Concat(Parts.Select(part => part.Text));

    /// <summary>The value in short form. A path is shortened to its friendly name when it has one and starts with a bracket; a value that is pure text—possibly with variables in it—keeps its prose, with any variable cut to the part before its colon.</summary>
    public string ShortText => Kind switch
    {
        WorkflowDocumentValueKind.Path when FriendlyName is not null && PlainText.StartsWith('[') => FriendlyName,
        WorkflowDocumentValueKind.Text => string.Concat(Parts.Select(part =>
            part.IsVariable && part.Text.Contains(':')
                ? part.Text[..part.Text.IndexOf(':')]
                : part.Text)),
        _ => PlainText,
    };
}
