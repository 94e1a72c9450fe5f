/*
 * Renders the editor's markup and keeps the caret from stopping just inside a text-variable
 * expression. BuildRenderTree hosts a MonacoEditor child wired to this component's handlers and
 * stores it in editorx. Next to the editor it can add a hover tooltip and a screen-reader status
 * line. TryNormalizeTextVariableSelectionBoundaryAsync reads the text and caret offsets through
 * editorx, parses the expression under the caret, and snaps a single-caret move to that
 * expression's edge. editorx is set only after the first render, so the async helpers return false
 * or null until then.
 */
using DravaZo.MessageParsers;
using DravaZo.WorkflowExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using MessageEditor.Bridge;
using System.Text.Json;

namespace MessageEditor
{
    public partial class MyEditor : ComponentBase, IMessageContainerControl, IMessageHighlighterRangeControl, IMessageHighlighterControl, IMessageHighlighterActivationControl, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Filled in by the framework's dependency injection when the component is created.
        /// </summary>
        [Inject] 
        IJSRuntime JS { get; set; }

        /// <summary>
        /// The bare "${" comes last because it is a prefix of every other entry, so a first-match
        /// scan in array order reaches the longer, more specific prefixes first.
        /// </summary>
        private static readonly string[] TextVariableStartExpressions = { "${DataTable:", "${Binding:", "${HL7:", "${" };

        private sealed record CompletionLookupResult(string Path, EditorCompletionModel Model);

        /// <summary>
        /// Immutable pair of line numbers; the constructor does not check that StartLine is at most
        /// EndLine.
        /// </summary>
        private sealed class CsvVisibleLineRange
        {
            public CsvVisibleLineRange(int startLine, int endLine)
            {
                StartLine = startLine;
                EndLine = endLine;
            }

            public int StartLine { get; }

            public int EndLine { get; }
        }

        private sealed class TextVariableClientPoint
        {
            public double ClientX { get; set; } = 32;

            public double ClientY { get; set; } = 32;

            public int LineNumber { get; set; } = 1;

            public int Column { get; set; } = 1;
        }

        /// <summary>
        /// Declared public, while the neighbouring helper types are private.
        /// </summary>
        public sealed class TextVariableExpressionPointerEvent
        {
            public bool HasExpression { get; set; }

            public int StartOffset { get; set; }

            public int EndOffset { get; set; }

            public double ClientX { get; set; }

            public double ClientY { get; set; }
        }

        private sealed class MonacoClientPosition
        {
            public int LineNumber { get; set; }

            public int Column { get; set; }
        }

        private sealed class TextVariablePillTokenRange
        {
            public int StartOffset { get; set; }

            public int EndOffset { get; set; }
        }

        private sealed class TextVariablePillDropActivation
        {
            public int StartOffset { get; set; }

            public int EndOffset { get; set; }

            public string Placement { get; set; } = string.Empty;

            /// <summary>
            /// Builds a new range from the current offsets on every read, so it never drifts from
            /// StartOffset and EndOffset.
            /// </summary>
            public TextVariablePillTokenRange Token => new() { StartOffset = StartOffset, EndOffset = EndOffset };
        }

        /// <summary>
        /// Returns true only when it actually moved the caret; any guard that fails leaves the
        /// selection alone and returns false.
        /// </summary>
        private async Task<bool> TryNormalizeTextVariableSelectionBoundaryAsync(CursorSelectionChangedEvent? selectionEvent)
        {
            // Skipped when expressions use the shared behavior, when text variables or pills are
            // off, before the editor reference exists, or when the event has no selection.
            if (UsesSharedTextExpressionBehavior ||
                !SupportsTextVariableExpressions ||
                !TextVariablePillsEnabled ||
                editorx == null ||
                selectionEvent?.Selection == null)
            {
                return false;
            }

            Selection selection = selectionEvent.Selection;
            // Only a collapsed caret with a valid 1-based position is handled; real range
            // selections pass through untouched.
            if (selection.StartLineNumber != selection.EndLineNumber ||
                selection.StartColumn != selection.EndColumn ||
                selection.PositionLineNumber <= 0 ||
                selection.PositionColumn <= 0)
            {
                return false;
            }

            // A null value from the editor is treated as empty text, so the parser always gets a
            // string.
            string text = await editorx.GetValue() ?? string.Empty;
            int offset = await editorx.GetOffsetAt(new Position
            {
                LineNumber = selection.PositionLineNumber,
                Column = selection.PositionColumn
            });

            // The previous caret offset gives the direction of the move; an unknown or unchanged
            // offset gives no direction, so nothing is snapped.
            int? previousOffset = await TryGetTextVariableSelectionOffsetAsync(selectionEvent.OldSelections);
            if (previousOffset == null || previousOffset.Value == offset)
            {
                return false;
            }

            // Only a closed expression of a recognised kind counts; an open or unknown one lets
            // the caret move freely.
            if (!TextVariableExpressionParser.TryParseClosedExpressionAtOffset(text, offset, TextVariableNames, out TextVariableExpression expression) ||
                expression.Kind == TextVariableExpressionKind.None ||
                expression.Kind == TextVariableExpressionKind.Unknown)
            {
                return false;
            }

            int? normalizedOffset = null;

            bool movedRight = previousOffset.Value < offset;
            bool movedLeft = previousOffset.Value > offset;

            // Example: for an expression spanning 10 to 20, a rightward move landing on 19 or 20
            // snaps to 20, and a leftward move landing on 11 or 10 snaps to 10; offsets in between
            // stay put.
            if (movedRight && offset >= expression.EndOffset - 1)
            {
                // Moving right into the end of the expression
                normalizedOffset = expression.EndOffset;
            }
            else if (movedLeft && offset <= expression.ExpressionStartOffset + 1)
            {
                // Moving left into the start of the expression
                normalizedOffset = expression.ExpressionStartOffset;
            }

            if (normalizedOffset == null)
            {
                return false;
            }

            // The flag is raised around the programmatic move so code reading it can tell this
            // move from a user move; finally clears it even if the call throws.
            isNormalizingTextVariableSelection = true;
            try
            {
                await SetTextSelectionAsync(normalizedOffset.Value, normalizedOffset.Value);
            }
            finally
            {
                isNormalizingTextVariableSelection = false;
            }

            // The deactivation callback runs only when native pointer activation is off and a
            // parent has bound a handler.
            if (!UseNativeTextVariableExpressionPointerActivation &&
                OnTextVariableExpressionDeactivated.HasDelegate)
            {
                await OnTextVariableExpressionDeactivated.InvokeAsync();
            }

            // Pills are refreshed from the text read at the start of this method.
            await RefreshTextVariablePillsAsync(text);
            return true;
        }

        /// <summary>
        /// Gives the offset of the first old selection's caret, or null when there is no editor, no
        /// selection, a non-positive position, or the lookup fails.
        /// </summary>
        private async Task<int?> TryGetTextVariableSelectionOffsetAsync(IReadOnlyList<Selection>? selections)
        {
            if (editorx == null || selections == null || selections.Count == 0)
            {
                return null;
            }

            // With several cursors, only the first selection is used.
            Selection selection = selections[0];
            if (selection.PositionLineNumber <= 0 || selection.PositionColumn <= 0)
            {
                return null;
            }

            // Any exception from the JS round trip is swallowed and returned as null, which the
            // caller treats as no movement.
            try
            {
                return await editorx.GetOffsetAt(new Position
                {
                    LineNumber = selection.PositionLineNumber,
                    Column = selection.PositionColumn
                });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Combines Monaco's button flags with the DOM MouseEvent.button number, where 0 is the
        /// main button, 1 the middle and 2 the secondary.
        /// </summary>
        private static bool IsPrimaryMouseDown(EditorMouseEvent? mouseEvent)
        {
            if (mouseEvent?.Event == null)
            {
                return false;
            }

            bool leftButton = mouseEvent.Event.LeftButton;
            bool nonPrimaryButton = mouseEvent.Event.RightButton || mouseEvent.Event.MiddleButton;

            // Example: flags that report no left button but a browser button of 0 still count as a
            // left press; a button of 2 rejects the press even if LeftButton was set.
            if (TryGetBrowserEventNumber(mouseEvent.Event.BrowserEvent, "button", out double button))
            {
                if (!leftButton && button == 0)
                {
                    leftButton = true;
                }

                if (button == 1 || button == 2)
                {
                    nonPrimaryButton = true;
                }
            }

            return leftButton && !nonPrimaryButton;
        }

        /// <summary>
        /// Sequence numbers must stay fixed for each source position so the renderer can diff
        /// frames; reusing or reordering them breaks updates.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", GetEditorRootCssClass());
            __builder.AddAttribute(2, "b-4warxaiqt7");
            __builder.OpenComponent<MonacoEditor>(3);
            __builder.AddAttribute(4, "Id", NameControlId);
            // Monaco calls this delegate with the editor instance when it builds the editor.
            __builder.AddAttribute(5, "ConstructionOptions", (Func<MonacoEditor, MessageEditor.Bridge.StandaloneEditorConstructionOptions>)(EditorConstructionOptions));
            __builder.AddAttribute(6, "OnContextMenu", EventCallback.Factory.Create<MessageEditor.Bridge.EditorMouseEvent>(this, HandleContextMenuAsync));
            __builder.AddAttribute(7, "OnDidChangeCursorPosition", EventCallback.Factory.Create<MessageEditor.Bridge.CursorPositionChangedEvent>(this, EventChangedCursorPosition));
            __builder.AddAttribute(8, "OnDidChangeCursorSelection", EventCallback.Factory.Create<MessageEditor.Bridge.CursorSelectionChangedEvent>(this, EventChangedCursorSelection));
            __builder.AddAttribute(9, "OnDidFocusEditorText", EventCallback.Factory.Create<MonacoEditor>(this, EditorTextFocused));
            __builder.AddAttribute(10, "OnDidBlurEditorText", EventCallback.Factory.Create<MonacoEditor>(this, EditorTextBlurred));
            __builder.AddAttribute(11, "OnDidChangeModel", EventCallback.Factory.Create<MessageEditor.Bridge.ModelChangedEvent>(this, EditorModelChanged));
            __builder.AddAttribute(12, "OnDidContentSizeChange", EventCallback.Factory.Create<MessageEditor.Bridge.ContentSizeChangedEvent>(this, EditorContentSizeChanged));
            __builder.AddAttribute(13, "OnDidDispose", EventCallback.Factory.Create<MonacoEditorBase>(this, EditorDisposed));
            __builder.AddAttribute(14, "OnDidInit", EventCallback.Factory.Create<MonacoEditorBase>(this, EditorOnDidInit));
            __builder.AddAttribute(15, "OnDidLayoutChange", EventCallback.Factory.Create<MessageEditor.Bridge.EditorLayoutInfo>(this, EditorLayoutChanged));
            __builder.AddAttribute(16, "OnPasteText", EventCallback.Factory.Create<MessageEditor.Bridge.EditorPasteTextEvent>(this, HandlePasteTextAsync));
            __builder.AddAttribute(17, "OnDidScrollChange", EventCallback.Factory.Create<MessageEditor.Bridge.ScrollEvent>(this, EditorScrolled));
            __builder.AddAttribute(18, "OnDragOver", EventCallback.Factory.Create<DragEventArgs>(this, HandleEditorDragOverAsync));
            __builder.AddAttribute(19, "OnDragLeave", EventCallback.Factory.Create<DragEventArgs>(this, HandleEditorDragLeaveAsync));
            __builder.AddAttribute(20, "OnDrop", EventCallback.Factory.Create<DragEventArgs>(this, HandleEditorDropAsync));
            __builder.AddAttribute(21, "HandleNativeDragEvents", HandleNativeDragEvents);
            __builder.AddAttribute(22, "RouteDragOverToMouseMove", RouteDragOverToMouseMove);
            __builder.AddAttribute(23, "DragHoverMessageType", DragHoverMessageType);
            // Passed straight through to the child, unlike the other events, which are wrapped in
            // callbacks bound to this component.
            __builder.AddAttribute(24, "OnKeyUp", OnKeyUp);
            __builder.AddAttribute(25, "OnMouseDown", EventCallback.Factory.Create<MessageEditor.Bridge.EditorMouseEvent>(this, HandleMouseDownAsync));
            __builder.AddAttribute(26, "OnMouseMove", EventCallback.Factory.Create<MessageEditor.Bridge.EditorMouseEvent>(this, MouseMoved));
            __builder.AddAttribute(27, "OnMouseLeave", EventCallback.Factory.Create<MessageEditor.Bridge.EditorMouseEvent>(this, MouseLeft));
            __builder.AddAttribute(28, "OnDidChangeModelContent", EventCallback.Factory.Create<MessageEditor.Bridge.ModelContentChangedEvent>(this, TextChanged));
            // editorx stays null until the child has rendered, which is why every editor helper
            // checks it.
            __builder.AddComponentReferenceCapture(29, (__value) => { editorx = (MonacoEditor)__value; });
            __builder.CloseComponent();
            // The tooltip is rendered only when a model exists and has lines, so an empty model
            // removes it entirely.
            if (hoverAdornerModel is not null && hoverAdornerModel.HasLines)
            {
                __builder.OpenElement(30, "div");
                __builder.AddAttribute(31, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, HoverAdornerMouseEntered));
                __builder.AddAttribute(32, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HoverAdornerMouseLeft));
                __builder.AddAttribute(33, "class", GetHoverAdornerCssClass());
                __builder.AddAttribute(34, "role", "tooltip");
                __builder.AddAttribute(35, "style", GetHoverAdornerStyle());
                __builder.AddAttribute(36, "b-4warxaiqt7");
                // Changing hoverAdornerRenderKey makes Blazor discard the old element and create a
                // new one instead of updating it in place.
                __builder.SetKey(hoverAdornerRenderKey);
                // The captured element reference is refreshed on each render of the tooltip.
                __builder.AddElementReferenceCapture(37, (__value) => { hoverAdornerElement = __value; });
                foreach (EditorHoverAdornerLine line in hoverAdornerModel.Lines)
                {
                    // Pill lines show the text as a labelled badge and may add a formatter note;
                    // all other roles render as plain text.
                    if (line.Role == EditorHoverAdornerLineRole.Pill)
                    {
                        // Pill line
                        __builder.OpenElement(38, "div");
                        __builder.AddAttribute(39, "class", GetHoverAdornerLineCssClass(line.Role));
                        __builder.AddAttribute(40, "b-4warxaiqt7");
                        __builder.OpenElement(41, "span");
                        __builder.AddAttribute(42, "class", GetHoverAdornerPillCssClass(line));
                        __builder.AddAttribute(43, "aria-label", line.Text);
                        __builder.AddAttribute(44, "b-4warxaiqt7");
                        __builder.AddContent(45, line.Text);
                        __builder.CloseElement();
                        // The "Format" note appears only for a non-blank formatter.
                        if (!string.IsNullOrWhiteSpace(line.Formatter))
                        {
                            __builder.OpenElement(46, "span");
                            __builder.AddAttribute(47, "class", "hl7-editor-hover-adorner__pill-format");
                            __builder.AddAttribute(48, "b-4warxaiqt7");
                            __builder.AddContent(49, "Format ");
                            __builder.OpenElement(50, "code");
                            __builder.AddAttribute(51, "b-4warxaiqt7");
                            __builder.AddContent(52, line.Formatter);
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    else
                    {
                        // Normal line
                        __builder.OpenElement(53, "div");
                        __builder.AddAttribute(54, "class", GetHoverAdornerLineCssClass(line.Role));
                        __builder.AddAttribute(55, "b-4warxaiqt7");
                        __builder.AddContent(56, line.Text);
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();
            }
            // A polite, atomic live region: screen readers read the whole description when it
            // changes, and nothing is rendered while it is blank.
            if (!string.IsNullOrWhiteSpace(textVariableAccessibleDescription))
            {
                __builder.OpenElement(57, "span");
                __builder.AddAttribute(58, "class", "text-variable-pill-accessible-description");
                __builder.AddAttribute(59, "role", "status");
                __builder.AddAttribute(60, "aria-live", "polite");
                __builder.AddAttribute(61, "aria-atomic", "true");
                __builder.AddAttribute(62, "b-4warxaiqt7");
                __builder.AddContent(63, textVariableAccessibleDescription);
                __builder.CloseElement();
            }
            // Closes the root div opened at the top, which wraps the editor, the tooltip and the
            // live region.
            __builder.CloseElement();
        }
    }
}
