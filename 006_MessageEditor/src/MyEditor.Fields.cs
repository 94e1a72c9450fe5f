/*
 * Per-instance state of the editor component, grouped into highlight, hover card, completion and
 * text variable fields, with a few members that read from it. HighlightPath passes a highlighter's
 * paths straight to TryApplyHighlightUpdateAsync and returns its task, so the caller can await the
 * update. GetValue and TryGetPointerPointAsync only read: the first gets the text from editorx,
 * the second turns a mouse event into a text position.
 */
using DravaZo.BaseTypes;
using MessageEditor.Bridge;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace MessageEditor;

/// <summary>
/// MyEditor's state fields and constants that the other partial files use, and the members they
/// call that no partial file declares.
/// </summary>
public partial class MyEditor
{
    // Semantic wrap profiles; each is also the Monaco language id of its format.
    private const string Hl7SemanticWrapProfile = "hl7";
    private const string JsonSemanticWrapProfile = "json";
    private const string XmlSemanticWrapProfile = "xml";
    private const string CsvSemanticWrapProfile = "csv";
    private const string TextSemanticWrapProfile = "text";

    /// <summary>How far below the last line the pointer may go before the hover is dropped.</summary>
    private const int HoverAdornerMouseGraceDistancePixels = 24;
    /// <summary>
    /// The pointer and the selection have separate caps on highlighted CSV locations, and the
    /// selection's cap of 500 is the larger.
    /// </summary>
    private const int MaxCsvMouseHighlightLocations = 200;
    private const int MaxCsvSelectionHighlightLocations = 500;

    private bool isDisposed;
    private bool messageUpdating;
    private bool editLifecycleDisposalRequested;
    private Task? editLifecycleDisposalTask;
    private Guid? activeEditLifecycleId;
    private EditorInitialization? editorInitialization;
    private IMessageContainer? messageContainer;
    private IMessageHighlighter? messageHighlighter;
    private IMessageHighlighter? registeredMessageHighlighter;
    private bool messageHighlighterRegistrationReady;
    private bool appliedMessageHighlighterActive;
    private int explicitTextMutationNotificationsToSuppress;
    private Position? lastEventChangedCursorPosition;
    private bool editorCommandsInitialized;
    private bool? appliedReliableMultilineEnter;
    /// <summary>
    /// These start as empty strings, not null, so they can be compared or passed before anything
    /// has been applied.
    /// </summary>
    private string appliedSemanticWrapProfile = string.Empty;
    private string appliedSemanticWrapDelimiter = string.Empty;
    private string appliedSemanticWordWrap = string.Empty;

    // Highlight state.
    private ModelDeltaDecoration mouseLocationDecorator = new();
    private ModelDeltaDecoration selectionLocationDecorator = new();
    /// <summary>
    /// These start as empty arrays, not null, so they can be read or replaced before any decoration
    /// exists.
    /// </summary>
    private ModelDeltaDecoration[] cursorLocationDecoratorArray = Array.Empty<ModelDeltaDecoration>();
    private string[] validationDecorationIds = Array.Empty<string>();
    private string[] selectDecorationIds = Array.Empty<string>();
    private bool validationDecorationsSynchronized;
    private string currentMouseHighlightPath = string.Empty;
    private MessageTypes? currentMouseHighlightMessageType;
    private MessageTypes? currentSelectionHighlightMessageType;
    private List<string>? pendingMouseHighlightPaths;
    private MessageTypes pendingMouseHighlightMessageType;
    private MessageHighlightRange? pendingMouseHighlightRange;
    private bool mouseHighlightUpdateRunning;
    private bool mouseRangeHighlightUpdateRunning;
    private int csvViewportHighlightRefreshVersion;

    // Hover card state.
    private EditorHoverAdornerModel? hoverAdornerModel;
    private CancellationTokenSource? hoverAdornerCts;
    private CancellationTokenSource? hoverAdornerVisibilityCts;
    private ElementReference hoverAdornerElement;
    private bool hoverAdornerVisible;
    private bool hoverAdornerFastFade;
    private bool hoverAdornerPointerInside;
    private bool hoverAdornerPlaceLeft;
    private bool hoverAdornerPlaceBelow;
    private double hoverAdornerMouseX;
    private double hoverAdornerMouseY;
    private int hoverAdornerRenderKey;
    private int hoverAdornerRevealVersion;
    private long mouseHoverEventVersion;
    private long lastHoverAdornerExitTimestamp;

    // Completion state.
    private DotNetObjectReference<MyEditor>? completionJsObjectRef;
    private bool completionSourceRegistered;
    private CancellationTokenSource? completionSuggestCts;
    private int completionSuppressionVersion;
    private long suppressCompletionUntilUtcTicks;

    // Text variable state.
    private DotNetObjectReference<MyEditor>? textVariableExpressionPointerReference;
    private bool textVariableEditorHasFocus;
    private bool textVariablePillsApplied;
    private bool isNormalizingTextVariableSelection;
    private int? activeTextVariableExpressionStartOffset;
    private int textVariableExpressionActivationVersion;
    private int textVariableExpressionSelectionEvaluationVersion;

    /// <summary>The highlighter hands each control the paths to highlight.</summary>
    public Task HighlightPath(List<string> path, MessageTypes pathMessageType, HighlighterType hylighterType) =>
        TryApplyHighlightUpdateAsync(path, pathMessageType, hylighterType);

    /// <summary>
    /// Gives null while editorx is null, so callers must handle a missing text; otherwise it awaits
    /// editorx's value.
    /// </summary>
    private async Task<string?> GetValue() => editorx == null ? null : await editorx.GetValue();

    /// <summary>The text position under the pointer: the event's own, else the one at its client point.</summary>
    private async Task<(int line, int column, Position? point)> TryGetPointerPointAsync(EditorMouseEvent mouseEvent)
    {
        // The null-conditional chain gives null for a null event, target or position, which sends
        // the code to the fallback below.
        Position? point = mouseEvent?.Target?.Position;
        // The fallback runs only when no usable position came with the event, since line and
        // column numbers start at 1, and only when both clientX and clientY can be read from the
        // browser event.
        if ((point == null || point.LineNumber <= 0 || point.Column <= 0) &&
            TryGetBrowserEventNumber(mouseEvent?.Event?.BrowserEvent, "clientX", out double clientX) &&
            TryGetBrowserEventNumber(mouseEvent?.Event?.BrowserEvent, "clientY", out double clientY))
        {
            // This lookup may itself give null.
            point = await TryGetPositionAtClientPointAsync(clientX, clientY);
        }

        // Without a position the result is (0, 0, null). For example, an event whose target has no
        // position and whose browser event lacks clientY returns zeros, which callers can tell
        // apart from a real 1-based position.
        return (point?.LineNumber ?? 0, point?.Column ?? 0, point);
    }
}
