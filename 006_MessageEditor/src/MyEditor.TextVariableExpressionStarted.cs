using System.Threading.Tasks;

namespace MessageEditor
{
    public partial class MyEditor
    {
        /// <summary>
        /// Any early exit resets lastStartedTextVariableOffset to -1, so the next valid opener at
        /// the same offset publishes again rather than being treated as a repeat.
        /// </summary>
        private async Task TryPublishTextVariableExpressionStartedAsync(string text)
        {
            if (UsesSharedTextExpressionBehavior)
            {
                lastStartedTextVariableOffset = -1;
                return;
            }

            // Focus is checked last because it is the only condition here that needs an await; the
            // cheaper checks short-circuit before it.
            if (!OnTextVariableExpressionStarted.HasDelegate ||
                !SupportsTextVariableExpressions ||
                editorx is null ||
                !await HasTextVariableEditorFocusAsync())
            {
                lastStartedTextVariableOffset = -1;
                return;
            }

            text ??= string.Empty;

            var currentSelection = await GetTextSelectionAsync();

            if (!MyEditor.IsTextVariableStartSelection(
                text,
                currentSelection,
                out var startOffset,
                out var caretOffset,
                out var partialExpression))
            {
                // Monaco can report the post-insert cursor before the host text has fully settled when
                // the opener is the first typed text-variable character. Give the same editor-focused,
                // collapsed-caret guard one tiny extra observation window rather than firing later on a
                // broad keystroke recalculation or making any message/tree element visible.
                await Task.Delay(10);
                // The selection is read again after the delay, but the same text is reused, so the
                // retry can only succeed if the caret position settles.
                currentSelection = await GetTextSelectionAsync();

                if (!MyEditor.IsTextVariableStartSelection(
                    text,
                    currentSelection,
                    out startOffset,
                    out caretOffset,
                    out partialExpression))
                {
                    lastStartedTextVariableOffset = -1;
                    return;
                }
            }

            // Monaco's onAfterChange cannot reliably distinguish "$" followed by "{" from any
            // other incremental edit. Treat the exact $ -> ${ caret movement as the keyword opener.
            if (lastStartedTextVariableOffset == startOffset)
            {
                // A second notification for the same start offset is dropped, so one opener
                // produces at most one callback until something resets the offset.
                return;
            }

            lastStartedTextVariableOffset = startOffset;

            // The native ${ keyword is already "in the box" at this point. Suppress background
            // completion/indexing work for a very short moment so Monaco and the host UI can settle
            // before any integration callback does more expensive work.
            SuppressCompletionTemporarily(1200, true);

            // EndOffset is the caret, so Range covers startOffset up to the caret with length
            // caretOffset - startOffset. For example, start 4 and caret 6 give a length of 2.
            var clientPoint = await GetTextVariableClientPointAsync(caretOffset);
            await OnTextVariableExpressionStarted.InvokeAsync(new EditorFieldContextMenuRequest
            {
                Path = string.Empty,
                Expression = partialExpression,
                StartOffset = startOffset,
                EndOffset = caretOffset,
                Range = await CreateRangeFromOffsetsAsync(startOffset, caretOffset - startOffset),
                ClientX = clientPoint.ClientX,
                ClientY = clientPoint.ClientY,
                LineNumber = clientPoint.LineNumber,
                Column = clientPoint.Column,
                ExpressionBehaviorProfile = ExpressionBehaviorProfile
            });
        }
    }
}
