/*
 * Handles pointer-driven work for the editor component: a mouse-up on an expression pill prepares
 * a workflow template binding drop, a context-menu click on a text variable expression becomes an
 * EditorFieldContextMenuRequest, and highlight path updates are checked against cached state
 * before being applied. Both context-menu builders select the found expression in the editor
 * before filling the request with text, offsets, range, screen coordinates and line/column.
 * Highlight updates keep separate cached state for mouse, selection and validation, and skip work
 * when nothing changed. Validation also tracks a version number and whether its decorations were
 * last applied successfully, so a failed apply is retried on the next call.
 */
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;
using MessageEditor.Bridge;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MessageEditor;

namespace MessageEditor
{
    public partial class MyEditor : ComponentBase, IMessageContainerControl, IMessageHighlighterRangeControl, IMessageHighlighterControl, IMessageHighlighterActivationControl, IDisposable, IAsyncDisposable
    {
        #region multiple methods
        private async Task HandleExpressionPillEditorMouseUpAsync(MyEditor editor, MessageEditor.Bridge.EditorMouseEvent mouseEvent)
        {
            // Nothing happens unless binding-drop preparation is currently possible and an event
            // was actually delivered.
            if (!CanPrepareWorkflowTemplateBindingDrop || mouseEvent == null)
            {
                return;
            }

            // Alt-click cancels any prepared drop instead of preparing a new one.
            if (mouseEvent.Event?.AltKey == true)
            {
                await ClearPreparedWorkflowTemplateBindingDropAsync();
                return;
            }

            // Ctrl or Meta asks both preparation paths below for a precise character target
            // instead of a looser one.
            var forceNavigation = mouseEvent.Event?.CtrlKey == true || mouseEvent.Event?.MetaKey == true;
            if (mouseEvent.Event != null)
            {
                // Posx/Posy are only fallbacks; the raw browser clientX/clientY replace them
                // whenever they can be read.
                var mouseEventClientX = mouseEvent.Event.Posx;
                var mouseEventClientY = mouseEvent.Event.Posy;
                if (TryGetBrowserEventNumber(mouseEvent.Event.BrowserEvent, "clientX", out var browserClientX))
                {
                    mouseEventClientX = browserClientX;
                }

                if (TryGetBrowserEventNumber(mouseEvent.Event.BrowserEvent, "clientY", out var browserClientY))
                {
                    mouseEventClientY = browserClientY;
                }

                // The selection is left untouched here, and a non-null intent means the
                // point-based attempt succeeded, so the position-based fallback is skipped.
                var pointIntent = await PrepareWorkflowTemplateBindingDropAtClientPointAsync(
                    mouseEventClientX,
                    mouseEventClientY,
                    updateSelection: false,
                    usePreciseCharacterTarget: forceNavigation);
                if (pointIntent != null)
                {
                    return;
                }
            }

            // Reached when the event had no browser data or the point attempt returned null; the
            // editor's hit-test position is used instead.
            var position = mouseEvent.Target?.Position;
            if (position != null)
            {
                await PrepareWorkflowTemplateBindingDropAtPositionAsync(
                    position,
                    false,
                    null,
                    forceNavigation);
            }
        }
        #endregion

        #region TryGetTextVariableExpressionContextMenuRequest

        /// <summary>
        /// Returns false with no side effects when no atomic pill expression lies in the given
        /// offset range; otherwise it selects the expression, publishes its range, optionally
        /// activates it, invokes the callback and returns true.
        /// </summary>
        internal async Task<bool> TryGetTextVariableExpressionContextMenuRequestAsync(string text, int startOffset, int endOffset, double clientX, double clientY)
        {
            if (!TryParseAtomicPillExpressionInRange(text, startOffset, endOffset, out var expression))
            {
                return false;
            }

            var positionForOffset = await TryGetPositionAtOffsetAsync(expression.ExpressionStartOffset + 1);
            var lineNumber = positionForOffset?.LineNumber ?? 1;
            var column = positionForOffset?.Column ?? Math.Max(1, expression.ExpressionStartOffset + 1);
            // The selection is set before the range is published so listeners see the expression
            // already selected.
            await SetTextSelectionAsync(expression.ExpressionStartOffset, expression.EndOffset);
            await PublishSelectedTextVariableRangeAsync(expression.ExpressionStartOffset, expression.EndOffset);
            if (UsesSharedTextExpressionBehavior)
            {
                ActivateTextVariableExpression(expression.ExpressionStartOffset);
            }

            // The request's Range has length EndOffset minus ExpressionStartOffset, e.g. offsets
            // 10 and 18 give a range of 8 characters.
            var callback = OnTextVariableExpressionActivated;
            var request = new EditorFieldContextMenuRequest
            {
                Text = text,
                Path = expression.Body,
                Expression = expression.Expression,
                Range = await CreateRangeFromOffsetsAsync(expression.ExpressionStartOffset, expression.EndOffset - expression.ExpressionStartOffset),
                StartOffset = expression.ExpressionStartOffset,
                EndOffset = expression.EndOffset,
                ClientX = clientX,
                ClientY = clientY,
                LineNumber = lineNumber,
                Column = column,
                ExpressionBehaviorProfile = ExpressionBehaviorProfile
            };

            // Awaited so the handler has finished before true is returned.
            await callback.InvokeAsync(request);

            return true;
        }

        #endregion
        #region TryBuildContextMenuRequestFromPositionAsync

        /// <summary>
        /// A request is always returned, even when no expression is found; without an editor
        /// instance the text is empty and the offset is 0.
        /// </summary>
        internal async Task<EditorFieldContextMenuRequest?> TryBuildContextMenuRequestFromPositionAsync(Position position, double clientX, double clientY)
        {
            var text = editorx != null ? await editorx.GetValue() : string.Empty;
            var offset = editorx == null
                ? 0
                : await editorx.GetOffsetAt(position);
            // Starts as an empty expression at the caret offset, so a request without an
            // expression still carries that offset.
            var expression = TextVariableExpression.None(offset);
            // A pill token under the pointer is tried first, since it covers the whole atomic
            // expression the user clicked on.
            var tokenRangeFromPoint = await TryGetTextVariablePillTokenRangeAtClientPointAsync(clientX, clientY);
            if (tokenRangeFromPoint != null)
            {
                TryParseAtomicPillExpressionInRange(text, tokenRangeFromPoint.StartOffset, tokenRangeFromPoint.EndOffset, out expression);
            }

            // Fallback parse at the caret offset, accepted only when the expression is closed with
            // a brace, so half-typed expressions yield no path.
            if (!expression.HasExpression
                && TextVariableExpressionParser.TryParseClosedExpressionAtOffset(text, offset, TextVariableNames, out var strictExpression)
                && strictExpression.HasExpression
                && strictExpression.HasClosingBrace)
            {
                expression = strictExpression;
            }

            if (expression.HasExpression)
            {
                // The selection moves only when an expression was found.
                await SetTextSelectionAsync(expression.ExpressionStartOffset, expression.EndOffset);
            }

            // Line and column come from the given position, not from the expression start as in
            // the text-range variant above.
            var result = new EditorFieldContextMenuRequest
            {
                Text = text,
                Path = expression.Body,
                Expression = expression.Expression,
                Range = await CreateRangeFromOffsetsAsync(expression.ExpressionStartOffset, expression.EndOffset - expression.ExpressionStartOffset),
                StartOffset = expression.ExpressionStartOffset,
                EndOffset = expression.EndOffset,
                ClientX = clientX,
                ClientY = clientY,
                LineNumber = position.LineNumber,
                Column = position.Column,
                ExpressionBehaviorProfile = ExpressionBehaviorProfile
            };
            return result;
        }

        #endregion
        #region TryApplyHighlightUpdateAsync

        /// <summary>
        /// Null paths are ignored entirely; an empty list clears only validation highlights.
        /// </summary>
        internal async Task TryApplyHighlightUpdateAsync(List<string>? paths, MessageTypes pathMessageType, HighlighterType highlighterType)
        {
            if (paths == null)
            {
                return;
            }

            // Validation uses the highlighter's current version, or 0 without a highlighter; other
            // types use -1 because their version is never compared.
            var requestedValidationVersion = highlighterType == HighlighterType.Validation
                ? TypedMessageHighlighter?.CurrentValidationVersion ?? 0
                : -1;

            // Clearing is skipped only when validation is already empty, at the same version, and
            // the last apply succeeded.
            if (highlighterType == HighlighterType.Validation && paths.Count == 0)
            {
                if (currentValidationPaths.Count == 0
                    && currentValidationVersion == requestedValidationVersion
                    && validationDecorationsSynchronized)
                {
                    return;
                }

                currentValidationPaths = new List<string>();
                currentValidationVersion = requestedValidationVersion;
                // An empty delta list clears the decorations, and the success flag is stored so a
                // failed clear is retried later.
                var validationCleared = await AddValidationDeltas(new List<(MessageLocation location, string metadataJson)>());
                validationDecorationsSynchronized = validationCleared;
                return;
            }

            // Empty lists for mouse and selection highlights are ignored rather than treated as a
            // clear.
            if (paths.Count == 0)
            {
                return;
            }

            switch (highlighterType)
            {
                case HighlighterType.MouseMove:
                    {
                        // Only the first path counts for mouse movement; null or whitespace means
                        // remove the mouse highlight.
                        var mouseHighlightPath = paths[0] ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(mouseHighlightPath))
                        {
                            if (string.IsNullOrEmpty(currentMouseHighlightPath) && currentMouseHighlightMessageType == pathMessageType)
                            {
                                return;
                            }

                            currentMouseHighlightPath = string.Empty;
                            currentMouseHighlightMessageType = pathMessageType;
                            // Mouse updates are queued and return early, so they never reach
                            // ApplyHighlightPathsAsync below.
                            QueueMouseHighlightUpdate(new List<string>(), pathMessageType);
                            return;
                        }

                        if (currentMouseHighlightPath == mouseHighlightPath && currentMouseHighlightMessageType == pathMessageType)
                        {
                            return;
                        }

                        currentMouseHighlightPath = mouseHighlightPath;
                        currentMouseHighlightMessageType = pathMessageType;
                        QueueMouseHighlightUpdate(new List<string> { mouseHighlightPath }, pathMessageType);
                        return;
                    }
                case HighlighterType.Selected:
                    // Repeats are skipped only when both the path list and the message type match
                    // the cached selection.
                    if (PathsEqual(currentSelectionHighlightPaths, paths) && currentSelectionHighlightMessageType == pathMessageType)
                    {
                        return;
                    }

                    // The list is copied so later changes to the caller's list cannot alter the
                    // cached state used for comparison.
                    currentSelectionHighlightPaths = new List<string>(paths);
                    currentSelectionHighlightMessageType = pathMessageType;
                    break;
                case HighlighterType.Validation:
                    // The same validation paths are applied again when the version changed or the
                    // previous apply failed.
                    if (PathsEqual(currentValidationPaths, paths)
                        && currentValidationVersion == requestedValidationVersion
                        && validationDecorationsSynchronized)
                    {
                        return;
                    }

                    currentValidationPaths = new List<string>(paths);
                    currentValidationVersion = requestedValidationVersion;
                    break;
            }

            // Selection and validation updates reach here, as does any highlighter type not
            // handled by the switch, with no duplicate check.
            var highlightApplied = await ApplyHighlightPathsAsync(paths, pathMessageType, highlighterType);
            if (highlighterType == HighlighterType.Validation)
            {
                // Only validation records success, which drives the retry checks above.
                validationDecorationsSynchronized = highlightApplied;
            }
        }

        #endregion
    }
}
