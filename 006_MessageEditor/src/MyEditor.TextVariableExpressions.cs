/*
 * Drives the text-variable expression features of the editor component: it turns the editor text
 * into display tokens and sends them to the JavaScript side as pill styling, decides which
 * expression a click, a JavaScript pointer callback or a freshly typed start sequence refers to,
 * and raises the matching activation, start, deactivation or remove callbacks. Parsing goes
 * through one of two paths. A non-null ExpressionBehaviorProfile selects the semantic-kernel
 * parser, and otherwise TextVariableExpressionParser is used. Activation state is shared through
 * activeTextVariableExpressionStartOffset and textVariableExpressionActivationVersion. Every
 * activate or clear bumps the version, so asynchronous selection checks that were started earlier
 * can see they are stale. Focus and blur run through an edit-lifecycle coordinator that opens and
 * closes one edit lifecycle id at a time, and both refresh the pills.
 */
using DravaZo.MessageParsers;

using MessageEditor.Bridge;

using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Range = MessageEditor.Bridge.Range;

namespace MessageEditor;

public partial class MyEditor : ComponentBase, IMessageContainerControl, IMessageHighlighterRangeControl, IMessageHighlighterControl, IMessageHighlighterActivationControl, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Forces expression support on even without a profile or a text-type message, because it is
    /// OR-ed with those two conditions in SupportsTextVariableExpressions.
    /// </summary>
    [Parameter]
    public bool EnableTextVariableExpressions { get; set; }

    /// <summary>
    /// When true, activation comes from JavaScript through OnTextVariableExpressionPointerCallback,
    /// and HandleMouseDownAsync skips its own expression hit-testing, caret snapping and click
    /// deactivation.
    /// </summary>
    [Parameter]
    public bool UseNativeTextVariableExpressionPointerActivation { get; set; }

    /// <summary>
    /// Applied to the freshly computed tokens before they are sent to JavaScript, and only when
    /// there is at least one token; its result replaces the list.
    /// </summary>
    [Parameter]
    public Func<IReadOnlyList<TextVariableDisplayToken>, Task<IReadOnlyList<TextVariableDisplayToken>>>? TextVariableDisplayTokenTransformer { get; set; }

    [Parameter]
    public long TextVariableDisplayTokenRefreshVersion { get; set; }

    /// <summary>
    /// A non-null profile switches every parse to the semantic kernel and enables tracking of the
    /// active expression; its CanMutate flag is also one of the conditions for pill removal.
    /// </summary>
    [Parameter]
    public TextExpressionProfile? ExpressionBehaviorProfile { get; set; }

    /// <summary>
    /// Only one of four conditions checked by CanRemoveTextVariablePills; on its own it does
    /// nothing.
    /// </summary>
    [Parameter]
    public bool EnableTextVariablePillRemoveAffordance { get; set; }

    /// <summary>
    /// Receives a Delete intent built from the kernel token whose range exactly matches the offsets
    /// reported by the remove callback.
    /// </summary>
    [Parameter]
    public EventCallback<TextExpressionEditIntent> OnTextVariablePillRemoveRequested { get; set; }

    /// <summary>
    /// Raised with client coordinates and expression offsets when an existing expression is
    /// activated. It is also the fallback when a start sequence is typed and
    /// OnTextVariableExpressionStarted has no handler, and several activation paths refuse to run
    /// without it.
    /// </summary>
    [Parameter]
    public EventCallback<EditorFieldContextMenuRequest> OnTextVariableExpressionActivated { get; set; }

    /// <summary>
    /// Raised when the caret lands right after a typed start sequence; the request asks that state
    /// stay active on an outside click.
    /// </summary>
    [Parameter]
    public EventCallback<EditorFieldContextMenuRequest> OnTextVariableExpressionStarted { get; set; }

    /// <summary>
    /// Raised when the selection leaves the active token, when the JavaScript pointer event carries
    /// no expression, on a primary click with no expression handled, and after caret normalization.
    /// </summary>
    [Parameter]
    public EventCallback OnTextVariableExpressionDeactivated { get; set; }

    /// <summary>
    /// For example, a text-type message with no profile and the flag off still supports
    /// expressions, while any non-null profile enables them for every message type.
    /// </summary>
    private bool SupportsTextVariableExpressions =>
        ExpressionBehaviorProfile is not null ||
        CurrentMessage?.MessageType == DravaZo.BaseTypes.MessageTypes.Text ||
        EnableTextVariableExpressions;
    /// <summary>
    /// Chooses the semantic-kernel parsing path and active-token tracking over the plain parser.
    /// </summary>
    private bool UsesSharedTextExpressionBehavior =>
        ExpressionBehaviorProfile is not null;
    /// <summary>
    /// True for text-type messages whether or not a profile is set.
    /// </summary>
    private bool UsesTextVariableOnlyInteraction =>
        CurrentMessage?.MessageType == DravaZo.BaseTypes.MessageTypes.Text;
    /// <summary>
    /// All four must hold: a profile with CanMutate false disables removal even when the affordance
    /// flag is on, and so does a missing profile or a callback with no handler.
    /// </summary>
    private bool CanRemoveTextVariablePills =>
        EnableTextVariablePillRemoveAffordance &&
        !ReadOnly &&
        ExpressionBehaviorProfile?.CanMutate == true &&
        OnTextVariablePillRemoveRequested.HasDelegate;
    /// <summary>
    /// Gates every pill refresh, so pills are never computed or sent before the editor exists or
    /// after disposal.
    /// </summary>
    private bool ShouldUseTextVariablePills =>
        TextVariablePillsEnabled &&
        SupportsTextVariableExpressions &&
        editorx is not null &&
        !isDisposed;

    /// <summary>
    /// Compares two path lists element by element with ordinal string equality. Two nulls, or the
    /// same instance, are equal, while null against an empty list is not.
    /// </summary>
    private static bool PathsEqual(IReadOnlyList<string>? left, IReadOnlyList<string>? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left is null || right is null || left.Count != right.Count)
        {
            return false;
        }

        for (var index = 0; index < left.Count; index++)
        {
            if (!string.Equals(left[index], right[index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true as soon as any entry is non-blank; for example ["", " ", "a"] gives true, and a
    /// null, empty or all-blank list gives false.
    /// </summary>
    private static bool HasUsableHighlightPath(IReadOnlyList<string>? paths)
    {
        if (paths is null || paths.Count == 0)
        {
            return false;
        }

        foreach (var path in paths)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Recognises the editor-not-found error by its message text. A null exception becomes an empty
    /// string and yields false.
    /// </summary>
    private static bool IsMissingEditorException(JSException? exception)
    {
        var message = exception?.ToString() ?? string.Empty;
        return message.Contains("Couldn't find the editor with id:", StringComparison.Ordinal);
    }

    /// <summary>
    /// Recomputes the display tokens from the given text, or from the editor's current value when
    /// none is passed, and sends them to JavaScript. textVariablePillsApplied records whether that
    /// call succeeded, so ClearTextVariablePillsAsync knows whether JavaScript holds pills to
    /// clear.
    /// </summary>
    private async Task RefreshTextVariablePillsAsync(string? text = null)
    {
        if (!ShouldUseTextVariablePills)
        {
            return;
        }

        // A null editor value is treated as empty text, which produces no tokens.
        text ??= await GetValue() ?? string.Empty;
        textVariableDisplayTokens = GetTextVariableDisplayTokens(text);
        // Skipping the transformer for an empty list means it is only awaited when there is
        // something to transform.
        if (TextVariableDisplayTokenTransformer is not null && textVariableDisplayTokens.Count > 0)
        {
            textVariableDisplayTokens = await TextVariableDisplayTokenTransformer(textVariableDisplayTokens);
        }

        try
        {
            await JS.InvokeVoidAsync(
                "blazorMonaco.editor.applyExpressionPillStyles",
                NameControlId,
                textVariableDisplayTokens);
            textVariablePillsApplied = true;
        }
        catch
        {
            textVariablePillsApplied = false;
        }
    }

    /// <summary>
    /// Produces display tokens with start/end offsets in the raw text. Without a profile the plain
    /// parser builds them directly; with a profile each kernel token is copied field by field, and
    /// its end offset is exclusive (length is End minus Start).
    /// </summary>
    private IReadOnlyList<TextVariableDisplayToken> GetTextVariableDisplayTokens(string text)
    {
        if (!UsesSharedTextExpressionBehavior)
        {
            return TextVariableExpressionParser.GetDisplayTokens(text, TextVariableNames);
        }

        var document = TextExpressionSemanticKernel.Parse(text, TextVariableNames);
        if (document.Tokens.Count == 0)
        {
            // Returns the shared empty array rather than allocating a list when the kernel finds
            // nothing.
            return Array.Empty<TextVariableDisplayToken>();
        }

        var tokens = new List<TextVariableDisplayToken>(document.Tokens.Count);
        foreach (var token in document.Tokens)
        {
            tokens.Add(new TextVariableDisplayToken
            {
                Kind = token.Kind,
                StartOffset = token.Range.StartOffset,
                EndOffset = token.Range.EndOffset,
                Expression = token.SerializedText,
                Badge = token.Presentation.Badge,
                Label = token.Presentation.Label,
                SecondaryLabel = token.Presentation.SecondaryLabel,
                Formatter = token.Formatters.SerializedText,
                Detail = token.Presentation.Detail
            });
        }

        return tokens;
    }

    /// <summary>
    /// Resets the local token list unconditionally, even when JavaScript is not called. The flag is
    /// reset in finally, so a failed clear still leaves the component believing no pills are
    /// applied.
    /// </summary>
    private async Task ClearTextVariablePillsAsync()
    {
        textVariableDisplayTokens = Array.Empty<TextVariableDisplayToken>();

        // Skips the interop call when the last refresh failed or never ran, or when there is no
        // control id to address.
        if (!textVariablePillsApplied || string.IsNullOrWhiteSpace(NameControlId))
        {
            return;
        }

        try
        {
            await JS.InvokeVoidAsync("blazorMonaco.editor.clearTextVariablePills", NameControlId);
        }
        catch
        {
            // The editor can be reinitialized or disposed independently of Razor-side cleanup.
        }
        finally
        {
            textVariablePillsApplied = false;
        }
    }

    /// <summary>
    /// On a selection change, boundary normalization runs first unless a normalization is already
    /// in progress. When it handles the event, the deactivation check and pill refresh are skipped
    /// for this event.
    /// </summary>
    private async Task EventChangedCursorSelection(CursorSelectionChangedEvent e)
    {
        if (!isNormalizingTextVariableSelection && await TryNormalizeTextVariableSelectionBoundaryAsync(e))
        {
            return;
        }

        await DeactivateTextVariableExpressionIfSelectionLeftActiveTokenAsync();
        await RefreshTextVariablePillsAsync();
    }

    /// <summary>
    /// Decides after a selection change whether the active token is still selected, and otherwise
    /// clears it and raises OnTextVariableExpressionDeactivated. Because it awaits the selection
    /// and the text, a newer selection event or an activate/clear can happen meanwhile, and the
    /// version and offset snapshots detect that.
    /// </summary>
    private async Task DeactivateTextVariableExpressionIfSelectionLeftActiveTokenAsync()
    {
        // Bumped before the early-return checks, so even a call that does nothing invalidates any
        // earlier evaluation still awaiting. For example, if two events arrive, the first captures
        // 5, the second makes it 6, and the first then discards its result.
        var selectionEvaluationVersion = ++textVariableExpressionSelectionEvaluationVersion;

        if (!UsesSharedTextExpressionBehavior ||
            !activeTextVariableExpressionStartOffset.HasValue ||
            !OnTextVariableExpressionDeactivated.HasDelegate ||
            editorx is null)
        {
            return;
        }

        var activeTokenStartOffset = activeTextVariableExpressionStartOffset.Value;
        var activationVersion = textVariableExpressionActivationVersion;
        var selection = await GetTextSelectionAsync();
        var text = await editorx.GetValue() ?? string.Empty;
        // Abandons the decision if a newer selection evaluation started, the active expression was
        // activated or cleared, or the active start offset moved while the awaits ran.
        if (selectionEvaluationVersion != textVariableExpressionSelectionEvaluationVersion ||
            activationVersion != textVariableExpressionActivationVersion ||
            activeTextVariableExpressionStartOffset != activeTokenStartOffset)
        {
            return;
        }

        var document = TextExpressionSemanticKernel.Parse(text, TextVariableNames);
        // The kernel rule decides whether the current selection range still counts as inside the
        // token that starts at the active offset.
        if (TextExpressionAtomicEditing.SelectionKeepsTokenActive(
                document,
                activeTokenStartOffset,
                selection.Start,
                selection.End))
        {
            return;
        }

        // State is cleared before the callback runs, so the handler already sees no active
        // expression.
        ClearActiveTextVariableExpression();
        await OnTextVariableExpressionDeactivated.InvokeAsync();
    }

    /// <summary>
    /// Records the start offset of the active token. The version bump makes pending selection
    /// evaluations drop their results.
    /// </summary>
    private void ActivateTextVariableExpression(int startOffset)
    {
        activeTextVariableExpressionStartOffset = startOffset;
        textVariableExpressionActivationVersion++;
    }

    /// <summary>
    /// Clears the active token and bumps the version for the same reason as activation.
    /// </summary>
    private void ClearActiveTextVariableExpression()
    {
        activeTextVariableExpressionStartOffset = null;
        textVariableExpressionActivationVersion++;
    }

    /// <summary>
    /// Publishes a token's range to the highlighter as a start and length pair, for example offsets
    /// 4..9 give Start 4 and Length 5. A null token publishes the scope's empty range, and nothing
    /// is published without a highlighter or scope id.
    /// </summary>
    private Task PublishTextVariableRangeAsync(TextVariableDisplayToken? token, HighlighterType type)
    {
        if (MessageHighlighter is null || string.IsNullOrWhiteSpace(HighlightScopeId))
        {
            return Task.CompletedTask;
        }

        var range = token is null
            ? MessageHighlightRange.Empty(HighlightScopeId)
            : new MessageHighlightRange
              {
                  ScopeId = HighlightScopeId,
                  Start = token.StartOffset,
                  Length = token.EndOffset - token.StartOffset
              };

        return MessageHighlighter.RangeChanged(this, range, type);
    }

    /// <summary>
    /// Publishes an explicit offset range as the selected highlight; the length is clamped, so
    /// start 10 and end 7 give Length 0.
    /// </summary>
    private Task PublishSelectedTextVariableRangeAsync(int startOffset, int endOffset)
    {
        if (MessageHighlighter is null || string.IsNullOrWhiteSpace(HighlightScopeId))
        {
            return Task.CompletedTask;
        }

        return MessageHighlighter.RangeChanged(
            this,
            new MessageHighlightRange
            {
                ScopeId = HighlightScopeId,
                Start = startOffset,
                Length = Math.Max(0, endOffset - startOffset)
            },
            HighlighterType.Selected);
    }

    /// <summary>
    /// Converts a parser message location into a 1-based line/column range within the given text,
    /// choosing the conversion by location type. Offsets are mapped through
    /// GetLineAndColumnAtOffset, and line/column pairs through GetOffsetAtLineAndColumn.
    /// </summary>
    private static Range CreateRangeFromMessageLocation(DravaZo.MessageParsers.MessageLocation part, string text, bool lineColumnLengthIsSingleLine = false)
    {
        switch (part.MessageLocationType)
        {
            case MessageLocationTypes.StartAndLength:
            {
                // Negative starts are clamped to offset 0 before conversion.
                var (startLine, startColumn) = GetLineAndColumnAtOffset(text, Math.Max(part.Start, 0));
                if (part.Length == 0)
                {
                    // A zero-length location is widened around the start so it stays visible:
                    // start column 5 gives columns 4..6, and start column 1 gives 1..2.
                    return new Range(startLine, Math.Max(1, startColumn - 1), startLine, startColumn + 1);
                }

                var (endLine, endColumn) = GetLineAndColumnAtOffset(text, Math.Max(part.Start + part.Length, 0));
                return new Range(startLine, startColumn, endLine, endColumn);
            }

            case MessageLocationTypes.LineAndColumnAndLength:
            {
                // In single-line mode the text is not consulted: the range stays on part.Line and
                // spans at least one column. For example, column 0 with length 0 becomes columns
                // 1..2, and column 3 with length 4 becomes 3..7.
                if (lineColumnLengthIsSingleLine)
                {
                    var singleLineStartColumn = Math.Max(1, part.Column);
                    var singleLineEndColumn = Math.Max(singleLineStartColumn + 1, singleLineStartColumn + Math.Max(0, part.Length));
                    return new Range(part.Line, singleLineStartColumn, part.Line, singleLineEndColumn);
                }

                var startOffset = GetOffsetAtLineAndColumn(text, part.Line, part.Column);
                // A line/column that does not exist in the text falls back to an empty range at
                // the reported position.
                if (startOffset < 0)
                {
                    return new Range(part.Line, part.Column, part.Line, part.Column);
                }

                var (endLine, endColumn) = GetLineAndColumnAtOffset(text, Math.Max(startOffset + part.Length, 0));
                return new Range(part.Line, part.Column, endLine, endColumn);
            }

            // Both ends are given directly, so they are used as they are.
            case MessageLocationTypes.LineColumnAndEndLineColumn:
                return new Range(part.Line, part.Column, part.EndLine, part.EndColumn);

            // Extends the reported end position by LengthAfterEndPosition characters. For example,
            // with end at offset 12 and an extra length of 3, the end becomes the position of
            // offset 15.
            case MessageLocationTypes.LineColumnAndEndLineColumnAndLengthAfterEndPosition:
            {
                var endOffset = GetOffsetAtLineAndColumn(text, part.EndLine, part.EndColumn);
                if (endOffset < 0)
                {
                    // If the end position is not in the text, the extra length is ignored and the
                    // reported end is used.
                    return new Range(part.Line, part.Column, part.EndLine, part.EndColumn);
                }

                var (actualEndLine, actualEndColumn) = GetLineAndColumnAtOffset(text, Math.Max(endOffset + part.LengthAfterEndPosition, 0));
                return new Range(part.Line, part.Column, actualEndLine, actualEndColumn);
            }

            // Any other location type is treated as having explicit start and end line/columns.
            default:
                return new Range(part.Line, part.Column, part.EndLine, part.EndColumn);
        }
    }

    private static int GetOffsetAtLineAndColumn(string text, int line, int column)
    {
        // Non-positive lines or columns can never match, so they fail immediately.
        if (line <= 0 || column <= 0)
        {
            return -1;
        }

        var currentLine = 1;
        var currentColumn = 1;
        for (var offset = 0; offset < text.Length; offset++)
        {
            // The position is checked before the character at this offset is consumed, so the
            // returned offset is the character that sits at that line and column.
            if (currentLine == line && currentColumn == column)
            {
                return offset;
            }

            var character = text[offset];
            if (character == '\r')
            {
                if (offset + 1 < text.Length && text[offset + 1] == '\n')
                {
                    // Skips the LF of a CRLF pair so the pair advances the line only once.
                    offset++;
                }

                currentLine++;
                currentColumn = 1;
            }
            else if (character == '\n')
            {
                currentLine++;
                currentColumn = 1;
            }
            else
            {
                currentColumn++;
            }
        }

        return currentLine == line && currentColumn == column
            ? text.Length
            : -1;
    }

    /// <summary>
    /// The inverse of GetOffsetAtLineAndColumn: it counts line breaks up to a clamped offset and
    /// returns a 1-based line and column. For example, "ab\r\ncd" at offset 4 gives (2,1), and so
    /// does offset 3 between CR and LF, because the CR alone already starts the new line.
    /// </summary>
    private static (int Line, int Column) GetLineAndColumnAtOffset(string text, int offset)
    {
        // Out-of-range offsets are clamped, so negative values map to (1,1) and large ones to the
        // end of the text.
        var safeOffset = Math.Clamp(offset, 0, text.Length);
        var line = 1;
        var column = 1;
        for (var index = 0; index < safeOffset; index++)
        {
            var character = text[index];
            if (character == '\r')
            {
                // The LF is only skipped when it is still before the target offset, so a CR at the
                // boundary alone ends the line.
                if (index + 1 < safeOffset && text[index + 1] == '\n')
                {
                    index++;
                }

                line++;
                column = 1;
            }
            else if (character == '\n')
            {
                line++;
                column = 1;
            }
            else
            {
                column++;
            }
        }

        return (line, column);
    }

    /// <summary>
    /// An externally supplied coordinator takes precedence over the component's own, so both focus
    /// and blur are serialized through whichever is in use.
    /// </summary>
    private EditorEditLifecycleCoordinator CurrentEditLifecycleCoordinator =>
        EditLifecycleCoordinator ?? localEditLifecycleCoordinator;

    /// <summary>
    /// Focus opens an edit lifecycle and refreshes pills inside the coordinator. acceptEvent is
    /// captured before queuing, so a focus that arrives after disposal was requested is dropped
    /// even if it runs later, and isDisposed is checked again when it runs.
    /// </summary>
    private Task EditorTextFocused(MonacoEditor d)
    {
        var acceptEvent = !editLifecycleDisposalRequested && !isDisposed;
        return CurrentEditLifecycleCoordinator.RunAsync(async () =>
        {
            if (!acceptEvent || isDisposed)
            {
                return;
            }

            textVariableEditorHasFocus = true;

            var startCallback = OnEditStarted;
            // Only starts a new lifecycle when none is open, so repeated focus events raise
            // OnEditStarted once per lifecycle.
            if (activeEditLifecycleId is null)
            {
                var lifecycleId = Guid.NewGuid();
                activeEditLifecycleId = lifecycleId;
                await startCallback.InvokeAsync(lifecycleId);
            }

            await RefreshTextVariablePillsAsync();
        });
    }

    /// <summary>
    /// Blur closes the open lifecycle and refreshes pills. The end callback runs in finally, so
    /// OnEditEnded fires even if the refresh throws, but only when a lifecycle was actually open.
    /// </summary>
    private Task EditorTextBlurred(MonacoEditor d)
    {
        var acceptEvent = !editLifecycleDisposalRequested && !isDisposed;
        return CurrentEditLifecycleCoordinator.RunAsync(async () =>
        {
            if (!acceptEvent || isDisposed)
            {
                return;
            }

            // Taking the id first clears it, so a second blur before the next focus finds nothing
            // to end.
            var lifecycleId = TakeActiveEditLifecycle();
            var endedCallback = OnEditEnded;

            try
            {
                await RefreshTextVariablePillsAsync();
            }
            finally
            {
                if (lifecycleId is not null)
                {
                    await endedCallback.InvokeAsync(lifecycleId.Value);
                }
            }
        });
    }

    /// <summary>
    /// Returns the open lifecycle id, clears it and marks the editor unfocused, so a later focus
    /// can start a fresh lifecycle.
    /// </summary>
    private Guid? TakeActiveEditLifecycle()
    {
        var lifecycleId = activeEditLifecycleId;
        activeEditLifecycleId = null;
        textVariableEditorHasFocus = false;
        return lifecycleId;
    }

    /// <summary>
    /// Runs mouse-down handlers in order, and the first that reports handling the click stops the
    /// rest: expression hit-testing, then caret snapping, then deactivation on a plain primary
    /// click. Completion handling runs last, unless an earlier handler took the click.
    /// </summary>
    private async Task HandleMouseDownAsync(EditorMouseEvent mouseEvent)
    {
        if (!UseNativeTextVariableExpressionPointerActivation &&
            await HandleTextVariableExpressionMouseDownAsync(mouseEvent))
        {
            return;
        }

        if (!UseNativeTextVariableExpressionPointerActivation &&
            await TryNormalizeTextVariableCaretAsync(mouseEvent))
        {
            return;
        }

        // A primary click that reached here hit no expression, so any active expression is cleared
        // and the deactivation callback raised.
        if (SupportsTextVariableExpressions &&
            !UseNativeTextVariableExpressionPointerActivation &&
            OnTextVariableExpressionDeactivated.HasDelegate &&
            IsPrimaryMouseDown(mouseEvent))
        {
            ClearActiveTextVariableExpression();
            await OnTextVariableExpressionDeactivated.InvokeAsync();
        }

        await HandleCompletionMouseDownAsync(mouseEvent);
    }

    /// <summary>
    /// Resolves which expression, if any, a mouse event targets, and activates it. With a profile,
    /// the clicked text range must match a kernel token exactly. Without one, it asks JavaScript
    /// for the pill token or drop activation at the pointer, then parses around the pointer offset.
    /// A primary click that finds no expression raises an activation request with an empty
    /// expression.
    /// </summary>
    private async Task<bool> TryActivateTextVariableExpressionAsync(EditorMouseEvent mouseEvent)
    {
        var text = await editorx!.GetValue() ?? string.Empty;
        int startOffset;
        int endOffset;
        string expressionText;

        // Converts the target's line/column range to offsets, and in shared mode requires an exact
        // kernel token there.
        if (mouseEvent.Target.Type == MouseTargetType.CONTENT_TEXT &&
            mouseEvent.Target.Range is not null &&
            mouseEvent.Target.Position is not null &&
            UsesSharedTextExpressionBehavior &&
            TryParseAtomicPillExpressionInRange(
                text,
                startOffset: await editorx.GetOffsetAt(new Position
                {
                    LineNumber = mouseEvent.Target.Range.StartLineNumber,
                    Column = mouseEvent.Target.Range.StartColumn
                }),
                endOffset: await editorx.GetOffsetAt(new Position
                {
                    LineNumber = mouseEvent.Target.Range.EndLineNumber,
                    Column = mouseEvent.Target.Range.EndColumn
                }),
                out var expression))
        {
            // Re-parses to recover the kernel token with exactly those offsets, taking its
            // serialized text as the expression.
            var token = TextExpressionSemanticKernel.Parse(text, TextVariableNames)
                .Tokens.FirstOrDefault(candidate =>
                    candidate.Range.StartOffset == expression.ExpressionStartOffset &&
                    candidate.Range.EndOffset == expression.EndOffset);
            if (token is not null)
            {
                startOffset = token.Range.StartOffset;
                endOffset = token.Range.EndOffset;
                expressionText = token.SerializedText;
            }
            else if (UsesSharedTextExpressionBehavior || !SupportsTextVariableExpressions || !OnTextVariableExpressionActivated.HasDelegate)
            {
                return false;
            }
            else
            {
                var pillClientPoint = await GetClientPointFromEditorLocalPointAsync(mouseEvent.Event.Posx, mouseEvent.Event.Posy);
                if (pillClientPoint is not null &&
                    TryParseAtomicPillExpressionInRange(
                        text,
                        startOffset: await editorx.GetOffsetAt(new Position
                        {
                            LineNumber = mouseEvent.Target.Range.StartLineNumber,
                            Column = mouseEvent.Target.Range.StartColumn
                        }),
                        endOffset: await editorx.GetOffsetAt(new Position
                        {
                            LineNumber = mouseEvent.Target.Range.EndLineNumber,
                            Column = mouseEvent.Target.Range.EndColumn
                        }),
                        out expression))
                {
                    startOffset = expression.ExpressionStartOffset;
                    endOffset = expression.EndOffset;
                    expressionText = expression.Expression;
                }
                else if (await IsPointerOverTextVariablePillAsync(pillClientPoint.ClientX, pillClientPoint.ClientY))
                {
                    var pillToken = (await TryGetTextVariablePillTokenRangeAtClientPointAsync(
                        pillClientPoint.ClientX,
                        pillClientPoint.ClientY))
                        ?? (await TryGetTextVariablePillDropActivationAtClientPointAsync(
                            pillClientPoint.ClientX,
                            pillClientPoint.ClientY))?.Token;

                    if (pillToken is not null &&
                        TryParsePillExpressionInRange(
                            text,
                            pillToken.StartOffset,
                            pillToken.EndOffset,
                            out expression))
                    {
                        startOffset = expression.ExpressionStartOffset;
                        endOffset = expression.EndOffset;
                        expressionText = expression.Expression;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }
        else if (UsesSharedTextExpressionBehavior)
        {
            return false;
        }
        else if (!OnTextVariableExpressionActivated.HasDelegate)
        {
            return false;
        }
        else
        {
            // Converts the event's editor-local coordinates to client coordinates; null means
            // JavaScript could not be reached or there is no control id.
            var pointClientPoint = await GetClientPointFromEditorLocalPointAsync(mouseEvent.Event.Posx, mouseEvent.Event.Posy);
            if (pointClientPoint is null)
            {
                return false;
            }

            // A rendered pill at the point is preferred; the drop activation's token is used only
            // when no pill range is found.
            var pillToken = await TryGetTextVariablePillTokenRangeAtClientPointAsync(
                pointClientPoint.ClientX,
                pointClientPoint.ClientY);
            pillToken ??= (await TryGetTextVariablePillDropActivationAtClientPointAsync(
                    pointClientPoint.ClientX,
                    pointClientPoint.ClientY))?.Token;

            if (pillToken is not null &&
                TryParsePillExpressionInRange(
                    text,
                    pillToken.StartOffset,
                    pillToken.EndOffset,
                    out var pillExpression))
            {
                startOffset = pillExpression.ExpressionStartOffset;
                endOffset = pillExpression.EndOffset;
                expressionText = pillExpression.Expression;
            }
            else if (SupportsTextVariableExpressions &&
                     !UseNativeTextVariableExpressionPointerActivation)
            {
                // Maps the pointer to an editor position so the closed expression around that text
                // offset can be parsed.
                var (line, column, point) = await TryGetPointerPointAsync(mouseEvent);
                if (point is not null)
                {
                    var offset = await editorx.GetOffsetAt(point);
                    if (TextVariableExpressionParser.TryParseClosedExpressionAtOffset(
                            text,
                            offset,
                            TextVariableNames,
                            out var pointerExpression)
                        && pointerExpression.HasExpression)
                    {
                        startOffset = pointerExpression.ExpressionStartOffset;
                        endOffset = pointerExpression.EndOffset;
                        expressionText = pointerExpression.Expression;
                    }
                    else
                    {
                        // Non-primary clicks with no expression under them leave everything
                        // untouched.
                        if (!IsPrimaryMouseDown(mouseEvent))
                        {
                            return false;
                        }

                        // Empty expression and -1 offsets tell the handler that the click
                        // activated the field without any expression.
                        await OnTextVariableExpressionActivated.InvokeAsync(new EditorFieldContextMenuRequest
                        {
                            ClientX = pointClientPoint.ClientX,
                            ClientY = pointClientPoint.ClientY,
                            Expression = string.Empty,
                            StartOffset = -1,
                            EndOffset = -1,
                            ShouldStateRemainActiveOnOutsideClick = false
                        });
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        // With native pointer activation the menu is anchored at the pointer's client point.
        if (UseNativeTextVariableExpressionPointerActivation)
        {
            var pointerPoint = await GetClientPointFromEditorLocalPointAsync(
                mouseEvent.Event.Posx,
                mouseEvent.Event.Posy);
            if (pointerPoint is null)
            {
                return false;
            }

            return await ActivateTextVariableExpressionInRangeAsync(
                text,
                startOffset,
                endOffset,
                pointerPoint.ClientX,
                pointerPoint.ClientY);
        }

        // Otherwise the menu is anchored at the expression's last character: an expression
        // spanning 10..15 uses offset 14.
        var menuClientPoint = (await GetTextVariableClientPointAsync(endOffset - 1)) ??
                              new TextVariableClientPoint();
        return await ActivateTextVariableExpressionInRangeAsync(
            text,
            startOffset,
            endOffset,
            menuClientPoint.ClientX,
            menuClientPoint.ClientY);
    }

    /// <summary>
    /// Called from JavaScript when native pointer activation is on. It ignores events unless native
    /// activation, pills, support, a handler and the editor are all present. An event without an
    /// expression deactivates, and one with an expression goes through the same validation as a
    /// mouse activation.
    /// </summary>
    [JSInvokable]
    public async Task OnTextVariableExpressionPointerCallback(TextVariableExpressionPointerEvent pointerEvent)
    {
        if (!UseNativeTextVariableExpressionPointerActivation ||
            !OnTextVariableExpressionActivated.HasDelegate ||
            !TextVariablePillsEnabled ||
            !SupportsTextVariableExpressions ||
            editorx is null ||
            pointerEvent is null)
        {
            return;
        }

        if (!pointerEvent.HasExpression)
        {
            if (OnTextVariableExpressionDeactivated.HasDelegate)
            {
                ClearActiveTextVariableExpression();
                await OnTextVariableExpressionDeactivated.InvokeAsync();
            }
            return;
        }

        var text = await editorx.GetValue() ?? string.Empty;
        await ActivateTextVariableExpressionInRangeAsync(
            text,
            pointerEvent.StartOffset,
            pointerEvent.EndOffset,
            pointerEvent.ClientX,
            pointerEvent.ClientY);
    }

    /// <summary>
    /// Called from JavaScript when a pill's remove affordance is used. It only raises a removal
    /// when the reported offsets match a kernel token exactly. The first match wins, and no match
    /// does nothing.
    /// </summary>
    [JSInvokable]
    public async Task OnTextVariablePillRemoveCallback(int startOffset, int endOffset)
    {
        if (!CanRemoveTextVariablePills ||
            editorx is null)
        {
            return;
        }

        var text = await editorx.GetValue() ?? string.Empty;
        var document = TextExpressionSemanticKernel.Parse(text, TextVariableNames);
        foreach (var token in document.Tokens)
        {
            if (token.Range.StartOffset != startOffset ||
                token.Range.EndOffset != endOffset)
            {
                continue;
            }

            await OnTextVariablePillRemoveRequested.InvokeAsync(TextExpressionEditIntent.Delete(token));
            return;
        }
    }

    /// <summary>
    /// Validates the expression at the given range and raises the activation request at the given
    /// client point. It rejects ranges with no parseable expression and brace syntax that only
    /// triggers activation. With a profile it also rejects unknown kinds and variable names not in
    /// TextVariableNames.
    /// </summary>
    private async Task<bool> ActivateTextVariableExpressionInRangeAsync(
        string text,
        int startOffset,
        int endOffset,
        double clientX,
        double clientY)
    {
        if (!TryParsePillExpressionInRange(text, startOffset, endOffset, out var pillExpression)
            || !pillExpression.HasExpression
            || TextVariableExpressionParser.IsActivationOnlyBraceSyntax(pillExpression.Expression)
            || (UsesSharedTextExpressionBehavior &&
                (pillExpression.Kind == TextVariableExpressionKind.Unknown ||
                 !TextVariableExpressionParser.IsKnownVariableExpression(pillExpression.Expression, TextVariableNames))))
        {
            return false;
        }

        // With a profile the active token is recorded even without a handler, and true is still
        // returned so the click counts as handled.
        if (UsesSharedTextExpressionBehavior)
        {
            ActivateTextVariableExpression(pillExpression.ExpressionStartOffset);
            if (!OnTextVariableExpressionActivated.HasDelegate)
            {
                return true;
            }
        }

        await OnTextVariableExpressionActivated.InvokeAsync(new EditorFieldContextMenuRequest
        {
            ClientX = clientX,
            ClientY = clientY,
            Expression = pillExpression.Expression,
            StartOffset = pillExpression.ExpressionStartOffset,
            EndOffset = pillExpression.EndOffset,
            ShouldStateRemainActiveOnOutsideClick = false
        });

        return true;
    }

    /// <summary>
    /// With a profile it demands an exact kernel token at startOffset..endOffset and re-parses its
    /// serialized text, succeeding only for an expression with a closing brace. Without a profile
    /// it falls back to the tolerant range parse.
    /// </summary>
    private bool TryParseAtomicPillExpressionInRange(string text, int startOffset, int endOffset, out TextVariableExpression expression)
    {
        if (!UsesSharedTextExpressionBehavior)
        {
            return TryParsePillExpressionInRange(text, startOffset, endOffset, out expression);
        }

        var document = TextExpressionSemanticKernel.Parse(text, TextVariableNames);
        TextExpressionToken? match = null;
        foreach (var token in document.Tokens)
        {
            if (token.Range.StartOffset != startOffset || token.Range.EndOffset != endOffset)
            {
                continue;
            }

            match = token;
            break;
        }

        if (match is null)
        {
            expression = TextVariableExpression.None(startOffset);
            return false;
        }

        expression = TextVariableExpressionParser.ParseExpression(
            match.SerializedText,
            match.Range.StartOffset,
            match.Range.EndOffset,
            TextVariableNames);
        return expression.HasExpression && expression.HasClosingBrace;
    }

    /// <summary>
    /// Registers the JavaScript pointer listener when native activation or the remove affordance is
    /// needed, and otherwise unregisters it. The object reference is created once and reused across
    /// calls, so repeated configuration does not leak references.
    /// </summary>
    private async Task ConfigureTextVariableExpressionPointerActivationAsync()
    {
        var nativePointerActivation = UseNativeTextVariableExpressionPointerActivation;
        var removeAffordance = CanRemoveTextVariablePills;
        if ((!nativePointerActivation && !removeAffordance) || editorx is null)
        {
            await ClearTextVariableExpressionPointerActivationAsync();
            return;
        }

        textVariableExpressionPointerReference ??= DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync(
            "blazorMonaco.editor.setTextVariableExpressionPointerListener",
            NameControlId,
            textVariableExpressionPointerReference,
            true,
            nativePointerActivation,
            removeAffordance);
    }

    /// <summary>
    /// Unregisters the listener by passing a null reference and all flags off. It then disposes the
    /// reference even if that call failed, so JavaScript can no longer call back into the
    /// component.
    /// </summary>
    private async Task ClearTextVariableExpressionPointerActivationAsync()
    {
        try
        {
            await JS.InvokeVoidAsync(
                "blazorMonaco.editor.setTextVariableExpressionPointerListener",
                NameControlId,
                null,
                false,
                false,
                false);
        }
        catch
        {
            // The editor can already be disposed during page teardown.
        }

        textVariableExpressionPointerReference?.Dispose();
        textVariableExpressionPointerReference = null;
    }

    /// <summary>
    /// Clamps the range into the text and parses the substring. For a text of length 20, offsets
    /// -3..50 become 0..20, while 25..30 becomes 20..20, which is empty and fails. If the substring
    /// is not a known expression, it searches for a closed expression near one past the start.
    /// </summary>
    private bool TryParsePillExpressionInRange(string text, int startOffset, int endOffset, out TextVariableExpression expression)
    {
        text ??= string.Empty;
        var textLength = text.Length;
        var safeStartOffset = Math.Max(0, Math.Min(startOffset, textLength));
        var safeEndOffset = Math.Max(safeStartOffset, Math.Min(endOffset, textLength));

        if (safeEndOffset <= safeStartOffset)
        {
            expression = TextVariableExpression.None(safeStartOffset);
            return false;
        }

        var pillText = text.Substring(safeStartOffset, safeEndOffset - safeStartOffset);
        expression = TextVariableExpressionParser.ParseExpression(
            pillText,
            safeStartOffset,
            safeEndOffset,
            TextVariableNames);

        if (expression.Kind != TextVariableExpressionKind.None &&
            expression.Kind != TextVariableExpressionKind.Unknown &&
            expression.HasExpression)
        {
            return true;
        }

        // Starting one past the start puts the search inside the opening character of a range that
        // begins exactly at an expression.
        return TryResolveClosedExpressionForPillActivation(text, safeStartOffset + 1, out expression);
    }

    /// <summary>
    /// Searches outward from an offset for a closed known expression, trying distance 0, then
    /// offset-1 before offset+1 at each distance, up to 8 characters either way. The nearest hit
    /// wins, and at equal distance the one to the left wins. Empty text fails at once.
    /// </summary>
    private bool TryResolveClosedExpressionForPillActivation(string text, int offset, out TextVariableExpression expression)
    {
        text ??= string.Empty;
        var textLength = text.Length;
        if (textLength == 0)
        {
            expression = TextVariableExpression.None(offset);
            return false;
        }

        const int maximumOffset = 8;
        for (var delta = 0; delta <= maximumOffset; delta++)
        {
            int[] candidates = delta == 0
                ? [offset - delta]
                : [offset - delta, offset + delta];

            foreach (var candidateOffset in candidates)
            {
                // Offsets equal to the text length are allowed, so an expression ending at the
                // very end can still be found.
                if (candidateOffset < 0 || candidateOffset > textLength)
                {
                    continue;
                }

                if (TryParsePillExpressionAtOffset(text, candidateOffset, out expression))
                {
                    return true;
                }
            }
        }

        expression = TextVariableExpression.None(offset);
        return false;
    }

    /// <summary>
    /// Tries a closed known expression at the candidate offset and then at the offset just before
    /// it. This covers an offset sitting right after a closing character; None and Unknown results
    /// are not accepted.
    /// </summary>
    private bool TryParsePillExpressionAtOffset(string text, int candidateOffset, out TextVariableExpression expression)
    {
        if (candidateOffset < 0)
        {
            expression = TextVariableExpression.None(candidateOffset);
            return false;
        }

        if (TextVariableExpressionParser.TryParseClosedExpressionAtOffset(
                text,
                candidateOffset,
                TextVariableNames,
                out expression) &&
            expression.Kind != TextVariableExpressionKind.None &&
            expression.Kind != TextVariableExpressionKind.Unknown)
        {
            return true;
        }

        if (candidateOffset > 0 &&
            TextVariableExpressionParser.TryParseClosedExpressionAtOffset(
                text,
                candidateOffset - 1,
                TextVariableNames,
                out expression) &&
            expression.Kind != TextVariableExpressionKind.None &&
            expression.Kind != TextVariableExpressionKind.Unknown)
        {
            return true;
        }

        expression = TextVariableExpression.None(candidateOffset);
        return false;
    }

    /// <summary>
    /// Checks whether the caret sits right after a start sequence and, if so, announces a new
    /// expression. OnTextVariableExpressionStarted is preferred, and
    /// OnTextVariableExpressionActivated is the fallback. With a profile the new start offset also
    /// becomes the active token.
    /// </summary>
    private async Task TryStartTextVariableExpressionAsync(string text)
    {
        var selection = await GetTextSelectionAsync();
        if (!IsTextVariableStartSelection(text, selection, out var startOffset, out var endOffset, out var expressionText))
        {
            return;
        }

        if (UsesSharedTextExpressionBehavior)
        {
            ActivateTextVariableExpression(startOffset);
        }

        if (OnTextVariableExpressionStarted.HasDelegate)
        {
            // The menu is placed at the sequence start, or failing that at the character before
            // the caret, or at a default point.
            var menuClientPoint = (await GetTextVariableClientPointAsync(startOffset)) ??
                                  (await GetTextVariableClientPointAsync(selection.Start - 1)) ??
                                  new TextVariableClientPoint();
            await OnTextVariableExpressionStarted.InvokeAsync(new EditorFieldContextMenuRequest
            {
                ClientX = menuClientPoint.ClientX,
                ClientY = menuClientPoint.ClientY,
                Expression = expressionText,
                StartOffset = startOffset,
                EndOffset = endOffset,
                ShouldStateRemainActiveOnOutsideClick = true
            });
        }
        else if (OnTextVariableExpressionActivated.HasDelegate)
        {
            var menuClientPoint = (await GetTextVariableClientPointAsync(startOffset)) ??
                                  (await GetTextVariableClientPointAsync(selection.Start - 1)) ??
                                  new TextVariableClientPoint();
            await OnTextVariableExpressionActivated.InvokeAsync(new EditorFieldContextMenuRequest
            {
                ClientX = menuClientPoint.ClientX,
                ClientY = menuClientPoint.ClientY,
                Expression = expressionText,
                StartOffset = startOffset,
                EndOffset = endOffset,
                ShouldStateRemainActiveOnOutsideClick = true
            });
        }
    }

    /// <summary>
    /// Succeeds only for a collapsed caret at least two characters into the text whose preceding
    /// characters match an entry of TextVariableStartExpressions, ignoring case. The first matching
    /// entry wins. For a two-character entry and caret 7, it gives startOffset 5 and endOffset 7,
    /// with the text as typed. endOffset is the caret even on failure.
    /// </summary>
    private static bool IsTextVariableStartSelection(
        string text,
        EditorTextSelection selection,
        out int startOffset,
        out int endOffset,
        out string expressionText)
    {
        startOffset = -1;
        endOffset = selection.Start;
        expressionText = string.Empty;

        if (selection.Start != selection.End ||
            selection.Start < 2 ||
            selection.Start > text.Length)
        {
            return false;
        }

        foreach (var candidate in TextVariableStartExpressions)
        {
            var candidateStartOffset = selection.Start - candidate.Length;
            if (candidateStartOffset >= 0 &&
                string.Equals(text.Substring(candidateStartOffset, candidate.Length), candidate, StringComparison.OrdinalIgnoreCase))
            {
                startOffset = candidateStartOffset;
                expressionText = text.Substring(candidateStartOffset, candidate.Length);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any interop failure or missing control id counts as not over a pill.
    /// </summary>
    private async ValueTask<bool> IsPointerOverTextVariablePillAsync(double clientX, double clientY)
    {
        if (string.IsNullOrWhiteSpace(NameControlId))
        {
            return false;
        }

        try
        {
            return await JS.InvokeAsync<bool>(
                "blazorMonaco.editor.isPointOverTextVariablePill",
                NameControlId,
                clientX,
                clientY);
        }
        catch
        {
            return false;
        }
    }

    private async Task<TextVariableClientPoint?> GetClientPointFromEditorLocalPointAsync(double localX, double localY)
    {
        if (string.IsNullOrWhiteSpace(NameControlId))
        {
            return null;
        }

        try
        {
            return await JS.InvokeAsync<TextVariableClientPoint>(
                "blazorMonaco.editor.getClientPointForEditorLocalPoint",
                NameControlId,
                localX,
                localY);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Positions with a non-positive line or column are rejected, like interop failures, so callers
    /// only get valid 1-based positions.
    /// </summary>
    private async Task<Position?> TryGetPositionAtClientPointAsync(double clientX, double clientY)
    {
        if (string.IsNullOrWhiteSpace(NameControlId))
        {
            return null;
        }

        try
        {
            var monacoPosition = await JS.InvokeAsync<MonacoClientPosition>(
                "blazorMonaco.editor.getPositionAtClientPoint",
                NameControlId,
                clientX,
                clientY);
            if (monacoPosition is null || monacoPosition.LineNumber <= 0 || monacoPosition.Column <= 0)
            {
                return null;
            }

            return new Position
            {
                LineNumber = monacoPosition.LineNumber,
                Column = monacoPosition.Column
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Negative offsets are clamped to 0, and editor failures yield null rather than an exception.
    /// </summary>
    private async Task<Position?> TryGetPositionAtOffsetAsync(int offset)
    {
        if (editorx is null)
        {
            return null;
        }

        try
        {
            return await editorx.GetPositionAt(Math.Max(0, offset));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A pill range is only accepted when it covers at least one character.
    /// </summary>
    private async Task<TextVariablePillTokenRange?> TryGetTextVariablePillTokenRangeAtClientPointAsync(double clientX, double clientY)
    {
        if (string.IsNullOrWhiteSpace(NameControlId))
        {
            return null;
        }

        try
        {
            var pill = await JS.InvokeAsync<TextVariablePillTokenRange>(
                "blazorMonaco.editor.getTextVariablePillTokenAtClientPoint",
                NameControlId,
                clientX,
                clientY);

            return pill is not null && pill.EndOffset > pill.StartOffset
                ? pill
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike pill ranges, a drop activation with equal start and end offsets is accepted.
    /// </summary>
    private async Task<TextVariablePillDropActivation?> TryGetTextVariablePillDropActivationAtClientPointAsync(double clientX, double clientY)
    {
        if (string.IsNullOrWhiteSpace(NameControlId))
        {
            return null;
        }

        try
        {
            var activation = await JS.InvokeAsync<TextVariablePillDropActivation>(
                "blazorMonaco.editor.getTextVariablePillDropActivationAtClientPoint",
                NameControlId,
                clientX,
                clientY);

            return activation is not null && activation.EndOffset >= activation.StartOffset
                ? activation
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the cached focus flag first and only queries the editor when it is false. A positive
    /// answer is cached, but a negative answer never clears the flag here, and a failed query
    /// counts as unfocused.
    /// </summary>
    private async Task<bool> HasTextVariableEditorFocusAsync()
    {
        if (textVariableEditorHasFocus)
        {
            return true;
        }

        try
        {
            var hasFocus = editorx is not null && await editorx.HasTextFocus();
            if (hasFocus)
            {
                textVariableEditorHasFocus = true;
            }

            return hasFocus;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Failures and null replies yield a default point, so callers always receive a value.
    /// </summary>
    private async Task<TextVariableClientPoint?> GetTextVariableClientPointAsync(int offset)
    {
        try
        {
            return await JS.InvokeAsync<TextVariableClientPoint>(
                "blazorMonaco.editor.getClientPointForOffset",
                NameControlId,
                offset) ?? new TextVariableClientPoint();
        }
        catch
        {
            return new TextVariableClientPoint();
        }
    }

    /// <summary>
    /// Without a profile, a primary click inside a closed known expression moves the caret to one
    /// of its edges: to the start if the click is at or one past the start, otherwise to the end.
    /// For an expression spanning 10..18, offset 11 snaps to 10 and offset 14 to 18. Returning true
    /// stops further mouse-down handling.
    /// </summary>
    private async Task<bool> TryNormalizeTextVariableCaretAsync(EditorMouseEvent mouseEvent)
    {
        if (UsesSharedTextExpressionBehavior ||
            !SupportsTextVariableExpressions ||
            !TextVariablePillsEnabled ||
            editorx is null ||
            !IsPrimaryMouseDown(mouseEvent) ||
            mouseEvent?.Target?.Position is not Position position ||
            position.LineNumber <= 0 ||
            position.Column <= 0)
        {
            return false;
        }

        var text = await editorx.GetValue() ?? string.Empty;
        var offset = await editorx.GetOffsetAt(position);

        if (!TextVariableExpressionParser.TryParseClosedExpressionAtOffset(
                text,
                offset,
                TextVariableNames,
                out var expression) ||
            expression.Kind == TextVariableExpressionKind.None ||
            expression.Kind == TextVariableExpressionKind.Unknown)
        {
            return false;
        }

        var normalizedOffset = offset <= expression.ExpressionStartOffset + 1
            ? expression.ExpressionStartOffset
            : expression.EndOffset;
        await SetTextSelectionAsync(normalizedOffset, normalizedOffset);

        // Snapping the caret out of an expression also ends any active expression, unless
        // activation is native.
        if (!UseNativeTextVariableExpressionPointerActivation &&
            OnTextVariableExpressionDeactivated.HasDelegate)
        {
            await OnTextVariableExpressionDeactivated.InvokeAsync();
        }

        return true;
    }
}
