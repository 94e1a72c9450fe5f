using DravaZo.BaseTypes;
using DravaZo.MessageParsers;
using Range = MessageEditor.Bridge.Range;

namespace MessageEditor;

/// <summary>
/// Hover card and value suggestions for an editor whose message an InterfaceController holds: the
/// path under the pointer or caret is found among the controller's structure fields (by structure
/// path in the structure view, else by the field's path in the editor's message type). The card
/// names the field, its path in the other view and, for HL7 v2, its name and data type in the HL7
/// definitions; the suggestions are the field's sample values. In a text-with-variables editor the
/// suggestions for a ${...} being typed are the controller's variable names.
/// </summary>
public sealed class InterfaceControllerEditorSource : IEditorHoverAdornerSource, IEditorCompletionSource, IEditorTextCompletionSource
{
    private readonly InterfaceController controller;
    private readonly MessageTypes pathMessageType;
    private readonly HL7DescriptionManager? hl7Descriptions;

    public InterfaceControllerEditorSource(InterfaceController controller, MessageTypes pathMessageType, HL7DescriptionManager? hl7Descriptions = null)
    {
        this.controller = controller;
        this.pathMessageType = pathMessageType;
        this.hl7Descriptions = hl7Descriptions;
    }

    public StructureField? FindField(string path)
    {
        MessageStructureParser? parser = controller.messageStructureParser;
        if (parser == null || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        return pathMessageType == MessageTypes.MessageStructure
            ? parser.GetFieldByPath(path)
            : parser.GetFieldByMessageTypePath(path, pathMessageType);
    }

    public Task<EditorHoverAdornerModel?> GetHoverAdornerAsync(string path, CancellationToken cancellationToken)
    {
        StructureField? field = FindField(path);
        if (field == null)
        {
            return Task.FromResult<EditorHoverAdornerModel?>(null);
        }

        var lines = new List<EditorHoverAdornerLine>
        {
            new() { Text = path, Role = EditorHoverAdornerLineRole.Path },
            new() { Text = field.Name, Role = EditorHoverAdornerLineRole.Title }
        };
        if (!string.IsNullOrWhiteSpace(field.Description) && field.Description != field.Name)
        {
            lines.Add(new() { Text = EditorHoverAdornerTextPreview.Format(field.Description), Role = EditorHoverAdornerLineRole.Detail });
        }

        string messagePath = field.MessageTypePath(controller.MessageType);
        string otherPath = pathMessageType == MessageTypes.MessageStructure ? messagePath : field.StructurePath;
        if (!string.IsNullOrWhiteSpace(otherPath) && otherPath != path)
        {
            lines.Add(new() { Text = otherPath, Role = EditorHoverAdornerLineRole.Detail });
        }

        if (controller.MessageType == MessageTypes.HL7V2 && hl7Descriptions != null && !string.IsNullOrWhiteSpace(messagePath))
        {
            HL7Description definition = hl7Descriptions.GetNameByPath(messagePath, string.Empty);
            if (!string.IsNullOrWhiteSpace(definition.Type))
            {
                lines.Add(new() { Text = definition.Name + " (" + definition.Type + ")", Role = EditorHoverAdornerLineRole.Detail });
            }
        }

        return Task.FromResult<EditorHoverAdornerModel?>(new EditorHoverAdornerModel { Lines = lines });
    }

    public EditorCompletionModel? GetCompletion(IMessage message, string path)
    {
        StructureField? field = FindField(path);
        if (field?.SampleValues == null)
        {
            return null;
        }

        var items = field.SampleValues
            .Where(value => !string.IsNullOrEmpty(value))
            .Distinct(StringComparer.Ordinal)
            .Select((value, index) => new EditorCompletionItem
            {
                Value = value,
                Label = value,
                Detail = field.Name,
                Kind = "Value",
                SortText = index.ToString("D4")
            })
            .ToList();
        return new EditorCompletionModel { Path = path, Title = field.Name, Items = items };
    }

    public Task<EditorCompletionModel?> GetCompletionAsync(EditorCompletionRequest request, CancellationToken cancellationToken)
    {
        if (!TextVariableExpressionParser.TryParseAtOffset(request.Text, request.Offset, out TextVariableExpression expression))
        {
            return Task.FromResult<EditorCompletionModel?>(null);
        }

        // The typed body is replaced by the whole name; an expression still without its brace is closed.
        string typed = expression.BodyToCursor;
        var items = controller.GetVaraibles()
            .Where(name => name.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
            .Select((name, index) => new EditorCompletionItem
            {
                Value = expression.HasClosingBrace ? name : name + "}",
                Label = name,
                Kind = "Variable",
                SortText = index.ToString("D4")
            })
            .ToList();
        return Task.FromResult<EditorCompletionModel?>(new EditorCompletionModel
        {
            Title = "Variable",
            Items = items,
            ReplaceRange = new Range(request.LineNumber, request.Column - typed.Length, request.LineNumber, request.Column)
        });
    }
}
