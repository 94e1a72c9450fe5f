/*
 * Shapes the data that passes between the editor and its completion, selection, context-menu and
 * hover features, and adds a coordinator that runs asynchronous edit callbacks one at a time.
 * EditorEditLifecycleCoordinator links each callback under a lock onto the task of the one queued
 * before it, so callbacks run in the order RunAsync was called. DrainAsync returns the current end
 * of that chain. A failing callback faults only the task handed back to its caller, and later
 * callbacks still run.
 */
using DravaZo.BaseTypes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MessageEditor.Bridge;
using Range = MessageEditor.Bridge.Range;

namespace MessageEditor
{
    public sealed class EditorCompletionRequest
    {
        public MessageTypes MessageType { get; set; }
        public int LineNumber { get; set; }
        public int Column { get; set; }
        public int Offset { get; set; }
        public string Text { get; set; } = string.Empty;
        public string LineText { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
    }

    public sealed class EditorCompletionItem
    {
        public string Value { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string SortText { get; set; } = string.Empty;
        public bool Preselect { get; set; }
        public bool IsSnippet { get; set; }
    }

    public sealed class EditorCompletionModel
    {
        public string Path { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string CurrentValueText { get; set; } = string.Empty;
        public IReadOnlyList<EditorCompletionItem> Items { get; set; } = new List<EditorCompletionItem>();
        public Range ReplaceRange { get; set; }
        public bool ReplaceWholePart { get; set; } = true;
        /// <summary>
        /// Only the item count is checked here; unlike EditorJsCompletionResult, ReplaceRange plays
        /// no part.
        /// </summary>
        public bool HasItems => Items.Count > 0;
    }

    public sealed class EditorTextSelection
    {
        public int Start { get; set; }
        public int End { get; set; }
    }

    public sealed class EditorSemanticSelectionChangedEvent
    {
        public int Start { get; set; }
        public int End { get; set; }
        public string Path { get; set; } = string.Empty;
    }

    public sealed class EditorJsCompletionResult
    {
        public string Path { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string CurrentValueText { get; set; } = string.Empty;
        public IReadOnlyList<EditorCompletionItem> Items { get; set; } = new List<EditorCompletionItem>();
        public Range? ReplaceRange { get; set; }
        /// <summary>
        /// Items with no replace range count as no items, so such a result is treated as empty.
        /// </summary>
        public bool HasItems => ReplaceRange is not null && Items.Count > 0;
    }

    public sealed record EditorTextEditEvent(Guid LifecycleId, string Text, bool IsNonFocusEdit = false);

    public sealed class EditorEditLifecycleCoordinator
    {
        /// <summary>
        /// Guards tail, so concurrent RunAsync calls each link onto a distinct predecessor instead
        /// of both waiting on the same one.
        /// </summary>
        private readonly object gate = new();
        /// <summary>
        /// Task of the most recently queued callback; it starts completed so the first callback
        /// does not wait.
        /// </summary>
        private Task tail = Task.CompletedTask;

        public Task RunAsync(Func<Task> callback)
        {
            ArgumentNullException.ThrowIfNull(callback);

            // RunContinuationsAsynchronously stops SetResult from running awaiting code inline on
            // the thread that completes the source.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // RunAfterAsync first awaits this gate, so no queued work starts while the lock is
            // held; it opens only after the lock is released.
            var start = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (gate)
                tail = RunAfterAsync(start.Task, tail, callback, completion);
            start.SetResult();
            // This task carries only this callback's outcome; the chained task stored in tail
            // completes normally even when the callback throws.
            return completion.Task;
        }

        /// <summary>
        /// The returned task completes once every callback queued before this call has finished;
        /// callbacks queued afterwards are not awaited.
        /// </summary>
        public Task DrainAsync()
        {
            lock (gate)
                return tail;
        }

        private static async Task RunAfterAsync(
            Task start,
            Task predecessor,
            Func<Task> callback,
            TaskCompletionSource completion)
        {
            await start;

            try
            {
                // The predecessor is another RunAfterAsync task, which catches its own exceptions,
                // so an earlier failure does not block this callback.
                await predecessor;
                await callback();
                completion.SetResult();
            }
            catch (Exception ex)
            {
                // The exception goes to the caller's task rather than the chain, which keeps later
                // callbacks running.
                completion.SetException(ex);
            }
        }
    }

    public sealed record EditorFieldContextMenuRequest
    {
        /// <summary>
        /// Unlike the other strings, Text has no default and stays null unless set.
        /// </summary>
        public string Text { get; init; }
        public string Path { get; init; } = string.Empty;
        public string Expression { get; init; } = string.Empty;
        public int StartOffset { get; init; }
        public int EndOffset { get; init; }
        public Range Range { get; init; }
        public double ClientX { get; init; }
        public double ClientY { get; init; }
        public int LineNumber { get; init; }
        public int Column { get; init; }
        public TextExpressionContextAction RequestedTextExpressionAction { get; init; }
            = TextExpressionContextAction.Menu;
        public TextExpressionFormatterBucket? RequestedTextExpressionFormatterBucket { get; init; }
        public TextExpressionProfile ExpressionBehaviorProfile { get; init; }
        /// <summary>A menu opened while typing an opener stays active when the user clicks outside it.</summary>
        public bool ShouldStateRemainActiveOnOutsideClick { get; init; }
    }

    public sealed class EditorHoverAdornerLine
    {
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Lines with no explicit role are treated as detail lines.
        /// </summary>
        public EditorHoverAdornerLineRole Role { get; set; } = EditorHoverAdornerLineRole.Detail;
        public string CssClass { get; set; } = string.Empty;
        public string Formatter { get; set; } = string.Empty;
    }

    public sealed class EditorHoverAdornerModel
    {
        public IReadOnlyList<EditorHoverAdornerLine> Lines { get; set; } = new List<EditorHoverAdornerLine>();
        public bool HasLines => Lines.Count > 0;
    }
}
