// The editor bridge's types over the NuGet package BlazorMonaco 3.5.0. Where the package's type has
// the shape MyEditor uses, it is taken as it is (the global aliases below) or derived under the
// bridge's own name; only what the package lacks is declared here.
global using Position = BlazorMonaco.Position;
global using Selection = BlazorMonaco.Selection;
global using KeyboardEvent = BlazorMonaco.KeyboardEvent;
global using TextModel = BlazorMonaco.Editor.TextModel;
global using MouseTargetType = BlazorMonaco.Editor.MouseTargetType;
global using CursorChangeReason = BlazorMonaco.Editor.CursorChangeReason;
global using ScrollType = BlazorMonaco.Editor.ScrollType;
global using Dimension = BlazorMonaco.Editor.Dimension;

using System.Text.Json;
using BM = BlazorMonaco.Editor;

namespace MessageEditor.Bridge;

public class Range : BlazorMonaco.Range
{
    public Range() { }

    public Range(int startLineNumber, int startColumn, int endLineNumber, int endColumn)
        : base(startLineNumber, startColumn, endLineNumber, endColumn) { }
}

public class ModelDecorationOptions : BM.ModelDecorationOptions { }

public class ModelDeltaDecoration : BM.ModelDeltaDecoration { }

public class CursorPositionChangedEvent : BM.CursorPositionChangedEvent { }

public class CursorSelectionChangedEvent : BM.CursorSelectionChangedEvent { }

public class ModelChangedEvent : BM.ModelChangedEvent { }

public class ModelContentChangedEvent : BM.ModelContentChangedEvent { }

public class ContentSizeChangedEvent : BM.ContentSizeChangedEvent { }

public class EditorLayoutInfo : BM.EditorLayoutInfo { }

public class ScrollEvent : BlazorMonaco.ScrollEvent { }

public class MinimapOptions : BM.EditorMinimapOptions { }

public class ScrollbarOptions : BM.EditorScrollbarOptions { }

public class ParameterHintOptions : BM.EditorParameterHintOptions { }

/// <summary>The options MyEditor passes to updateOptions after a language change.</summary>
public class GlobalEditorOptions : BM.EditorUpdateOptions { }

/// <summary>Quick suggestions switched per context; Monaco takes "on" or "off".</summary>
public class QuickSuggestionsOptions
{
    public bool Comments { get; set; }
    public bool Other { get; set; }
    public bool Strings { get; set; }
}

/// <summary>
/// The package's construction options, with the few properties MyEditor sets in another type
/// written through to the package's own ones, and the semantic wrap settings the bridge script reads.
/// </summary>
public class StandaloneEditorConstructionOptions : BM.StandaloneEditorConstructionOptions
{
    public string? IntegrationSoupSemanticWrapProfile { get; set; }

    public string? IntegrationSoupSemanticWrapDelimiter { get; set; }

    public new bool? OccurrencesHighlight
    {
        get => base.OccurrencesHighlight is null ? null : base.OccurrencesHighlight != "off";
        set => base.OccurrencesHighlight = value is null ? null : value.Value ? "singleFile" : "off";
    }

    public new bool? RenderFinalNewline
    {
        get => base.RenderFinalNewline is null ? null : base.RenderFinalNewline != "off";
        set => base.RenderFinalNewline = value is null ? null : value.Value ? "on" : "off";
    }

    public new string? LineDecorationsWidth
    {
        get => base.LineDecorationsWidth?.ToString();
        set => base.LineDecorationsWidth = int.TryParse(value, out var width) ? width : null;
    }

    public new QuickSuggestionsOptions? QuickSuggestions
    {
        get => base.QuickSuggestions is null ? null : new QuickSuggestionsOptions
        {
            Comments = base.QuickSuggestions.Comments != "off",
            Other = base.QuickSuggestions.Other != "off",
            Strings = base.QuickSuggestions.Strings != "off"
        };
        set => base.QuickSuggestions = value is null ? null : new BM.QuickSuggestionsOptions
        {
            Comments = value.Comments ? "on" : "off",
            Other = value.Other ? "on" : "off",
            Strings = value.Strings ? "on" : "off"
        };
    }
}

/// <summary>
/// A Monaco mouse event as the bridge script sends it: the package's fields, plus the DOM event's
/// own fields (button, clientX/Y, offsetX/Y) that a plain JSON copy of the event loses.
/// </summary>
public class EditorMouseEvent
{
    public BrowserMouseEvent? Event { get; set; }

    public MouseTarget? Target { get; set; }
}

public class BrowserMouseEvent
{
    public JsonElement? BrowserEvent { get; set; }
    public bool LeftButton { get; set; }
    public bool MiddleButton { get; set; }
    public bool RightButton { get; set; }
    public int Buttons { get; set; }
    public double Posx { get; set; }
    public double Posy { get; set; }
    public bool CtrlKey { get; set; }
    public bool ShiftKey { get; set; }
    public bool AltKey { get; set; }
    public bool MetaKey { get; set; }
    public long Timestamp { get; set; }
}

public class MouseTarget
{
    public MouseTargetType Type { get; set; }
    public Position? Position { get; set; }
    public Range? Range { get; set; }
    public int MouseColumn { get; set; }
    public JsonElement? Detail { get; set; }
    /// <summary>Set for OUTSIDE_EDITOR targets: "above", "below", "left" or "right".</summary>
    public string? OutsidePosition { get; set; }
    public double OutsideDistance { get; set; }
}

/// <summary>A paste into the editor, with the pasted text and the range it now covers.</summary>
public class EditorPasteTextEvent
{
    public string Text { get; set; } = string.Empty;
    public Range? Range { get; set; }
}
