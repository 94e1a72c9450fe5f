/*
 * Keeps an editor's text, its parsed message and its highlight decorations in step. Edits go
 * through PublishEditorTextChangeAsync, which clears highlight state, stores and reparses the
 * text, and then notifies the container and one bound callback. Highlight requests arrive as
 * message paths or ranges. ApplyHighlightPathsAsync expands paths through structure fields,
 * rewrites them to the current message type and resolves them to locations through the parser,
 * then passes them to the decoration method for that highlighter kind. CSV messages take their own
 * route: row paths shrink to column paths, locations are capped or limited to the visible lines,
 * and scrolling re-runs them. Mouse-move requests are coalesced so only the newest pending one is
 * applied.
 */
using MessageEditor.Bridge;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using DravaZo.BaseTypes;
using DravaZo.MessageParsers;

using DravaZo.WorkflowExpressions;


using System.Runtime.CompilerServices;

using Range = MessageEditor.Bridge.Range;

namespace MessageEditor
{
    public partial class MyEditor : Microsoft.AspNetCore.Components.ComponentBase, IMessageContainerControl, IMessageHighlighterRangeControl, IMessageHighlighterControl, IMessageHighlighterActivationControl, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Steps run in a fixed order: highlight state is dropped, the text is stored and reparsed,
        /// the container is told, then one callback fires, then the expression start, and last the
        /// pill refresh. When invokeMutationCallbacks is false, only the reset, the store and
        /// reparse, the hover clearing and the pill refresh run.
        /// </summary>
        private async Task PublishEditorTextChangeAsync(string text, Guid? lifecycleId, Guid nonFocusLifecycleId, EventCallback<EditorTextEditEvent> lifecycleTextEdited, EventCallback<string> legacyTextChanged, bool invokeMutationCallbacks)
        {
            // Stored highlight paths and locations belong to the old text, so they are dropped
            // first. This also bumps the CSV refresh version, so a scroll refresh already waiting
            // in EditorScrolled gives up.
            ResetInteractiveHighlightState();
            CurrentMessage.Text = text;
            messageParser.SetMessage(text);

            ClearHoverAdornerState(true);

            // MessageContainer.MessageChanged receives this editor, and
            // GetMessageFromMessageContainer returns CurrentMessage, whose Text has already been
            // replaced above.
            if (invokeMutationCallbacks && MessageContainer != null)
            {
                await MessageContainer.MessageChanged(this);
            }
            // At most one of the three callbacks fires. A focus lifecycle id comes first and sends
            // false. Next is a non-empty non-focus id, which sends true. The legacy string
            // callback is used only when no lifecycle event was raised. Example: lifecycleId is
            // null and nonFocusLifecycleId is set, so the event carries nonFocusLifecycleId and
            // true, and legacyTextChanged is not invoked.
            if (invokeMutationCallbacks && lifecycleTextEdited.HasDelegate && lifecycleId.HasValue)
            {
                await lifecycleTextEdited.InvokeAsync(new EditorTextEditEvent(lifecycleId.Value, text, false));
            }
            else if (invokeMutationCallbacks && lifecycleTextEdited.HasDelegate && nonFocusLifecycleId != Guid.Empty)
            {
                await lifecycleTextEdited.InvokeAsync(new EditorTextEditEvent(nonFocusLifecycleId, text, true));
            }
            else if (invokeMutationCallbacks && legacyTextChanged.HasDelegate)
            {
                await legacyTextChanged.InvokeAsync(text);
            }
            if (invokeMutationCallbacks)
            {
                await TryStartTextVariableExpressionAsync(text);
            }
            // Pills are refreshed even when mutation callbacks are suppressed, so programmatic
            // text changes update them too.
            await RefreshTextVariablePillsAsync(text);
        }

        /// <summary>
        /// A paste is dropped when the editor is read-only or its interop object is not yet set.
        /// Otherwise it is forwarded to OnPasteText only when a handler is bound, and the text
        /// itself is not touched here.
        /// </summary>
        private Task HandlePasteTextAsync(EditorPasteTextEvent e)
        {
            if (ReadOnly || editorx == null)
            {
                return Task.CompletedTask;
            }

            return OnPasteText.HasDelegate
                ? OnPasteText.InvokeAsync(e)
                : Task.CompletedTask;
        }

        /// <summary>
        /// This method is called by the control's container, who
        /// is responsible for managing the conversion of one message type to another
        /// </summary>
        /// <param name="message"></param>
        public async Task SetMessageFromMessageContainer(IMessage message)
        {
            // After disposal the container's pushes are ignored, so no interop call reaches a
            // torn-down editor.
            if (isDisposed)
            {
                return;
            }

            try
            {
                // messageUpdating is true only for the duration of this call; the finally block
                // clears it even when SetMessage throws.
                messageUpdating = true;

                // SetMessage runs only when the type or the text differs. Pushing back the same
                // message, for example identical CSV text after a conversion round trip, is a
                // no-op.
                if (message.MessageType != CurrentMessage.MessageType ||
                    message.Text != CurrentMessage.Text)
                {
                    await SetMessage(message);
                }

            }
            finally
            {
                messageUpdating = false;
            }
        }

        /// <summary>
        /// This method is called by the control's container, who
        /// is responsible for requesting the message as it appears in this editor at the right time.
        /// </summary>
        /// <returns></returns>
        public IMessage GetMessageFromMessageContainer()
        {
            // Returns the CurrentMessage instance itself, not a snapshot, so later edits to it are
            // visible through the returned reference.
            return CurrentMessage;
        }

        private void ResetInteractiveHighlightState()
        {
            currentSelectionHighlightPaths = new List<string>();
            currentMouseHighlightPath = "";
            currentSelectionHighlightMessageType = null;
            currentMouseHighlightMessageType = null;
            // Incrementing the shared version invalidates any CSV viewport refresh that captured
            // the older value in EditorScrolled.
            Interlocked.Increment(ref csvViewportHighlightRefreshVersion);
        }

        /// <summary>
        /// Null when the assigned highlighter is some other implementation, and callers use ?. on
        /// it for that reason.
        /// </summary>
        private MessageHighlighter? TypedMessageHighlighter => MessageHighlighter as MessageHighlighter;

        public async Task HighlightRange(MessageHighlightRange range, HighlighterType highlighterType)
        {
            // A range applies here only when it is non-null, HasRange is true, this pane has a
            // non-blank HighlightScopeId, and the scope ids match ordinally. Otherwise mouse-move
            // clears the hover, selection clears the selection decorations, and navigation does
            // nothing.
            bool targetsThisPane = range?.HasRange == true &&
                !string.IsNullOrWhiteSpace(HighlightScopeId) &&
                string.Equals(range.ScopeId, HighlightScopeId, StringComparison.Ordinal);

            switch (highlighterType)
            {
                case HighlighterType.MouseMove:
                    // A new range object is queued rather than the caller's, so later changes to
                    // the caller's instance do not affect the pending update.
                    QueueMouseRangeHighlightUpdate(targetsThisPane
                        ? new MessageHighlightRange { ScopeId = range.ScopeId, Start = range.Start, Length = range.Length }
                        : MessageHighlightRange.Empty(""));
                    break;
                case HighlighterType.Selected:
                    List<MessageLocation> locations = targetsThisPane
                        ? [new MessageLocation(range.Start, range.Length)]
                        : [];
                    await AddSelectionDeltas(locations);
                    break;
                case HighlighterType.Navigational:
                    if (targetsThisPane)
                    {
                        // The selection end is an offset, not a length: Start 10 with Length 5
                        // selects from 10 to 15.
                        await SetTextSelectionAsync(range.Start, range.Start + range.Length);
                        await FocusAsync();
                    }
                    break;
            }
        }

        /// <summary>
        /// Coalesces hover updates: each call overwrites the single pending slot, with a copy of
        /// the list, and starts a drain loop only if none is running. Example: requests A, B and C
        /// arrive while A is being applied; B is replaced by C before the loop looks again, so only
        /// A and then C are drawn.
        /// </summary>
        private void QueueMouseHighlightUpdate(List<string> paths, MessageTypes pathMessageType)
        {
            pendingMouseHighlightPaths = new List<string>(paths);
            pendingMouseHighlightMessageType = pathMessageType;

            if (mouseHighlightUpdateRunning)
            {
                return;
            }

            mouseHighlightUpdateRunning = true;
            // The task is not awaited so the mouse handler returns at once. Failures are caught
            // inside the loop, and the finally block always clears the running flag.
            _ = ProcessMouseHighlightUpdatesAsync();
        }

        private void QueueMouseRangeHighlightUpdate(MessageHighlightRange range)
        {
            // A null range becomes an empty one, so a null request still clears the hover, and a
            // null slot always means there is nothing pending.
            pendingMouseHighlightRange = range ?? MessageHighlightRange.Empty("");

            if (mouseRangeHighlightUpdateRunning)
            {
                return;
            }

            mouseRangeHighlightUpdateRunning = true;
            _ = ProcessMouseRangeHighlightUpdatesAsync();
        }

        private async Task ProcessMouseRangeHighlightUpdatesAsync()
        {
            try
            {
                // The slot is cleared before the await. A request queued during the await refills
                // it and is handled on the next pass instead of being lost.
                while (pendingMouseHighlightRange != null)
                {
                    MessageHighlightRange range = pendingMouseHighlightRange;
                    pendingMouseHighlightRange = null;

                    try
                    {
                        List<MessageLocation> locations = range.HasRange
                            ? [new MessageLocation(range.Start, range.Length)]
                            : [];
                        await AddMouseOverDeltas(locations);
                    }
                    catch
                    {
                        // Ignore stale or teardown-time editor/browser interop failures.
                    }
                }
            }
            finally
            {
                // Clearing the flag lets the next QueueMouseRangeHighlightUpdate start a fresh
                // loop.
                mouseRangeHighlightUpdateRunning = false;
            }
        }

        private async Task ProcessMouseHighlightUpdatesAsync()
        {
            try
            {
                // Path and message type are read together before the slot is nulled, so each
                // applied request keeps the type it was queued with.
                while (pendingMouseHighlightPaths != null)
                {
                    List<string> paths = pendingMouseHighlightPaths;
                    MessageTypes pathMessageType = pendingMouseHighlightMessageType;
                    pendingMouseHighlightPaths = null;

                    try
                    {
                        await ApplyHighlightPathsAsync(paths, pathMessageType, HighlighterType.MouseMove);
                    }
                    catch
                    {
                        // Ignore stale or teardown-time editor/browser interop failures.
                    }
                }
            }
            finally
            {
                mouseHighlightUpdateRunning = false;
            }
        }

        /// <summary>
        /// Returns false only when a null path is met, which aborts before any decoration call, or
        /// when validation decorations could not be applied. All other cases return true, including
        /// unknown highlighter kinds, which decorate nothing.
        /// </summary>
        private async Task<bool> ApplyHighlightPathsAsync(List<string> paths, MessageTypes pathMessageType, HighlighterType highlighterType)
        {
            var effectivePaths = new List<string>(paths);
            //this call comes directly from either the editor itself or the MessageTabCollection.
            //Either way, we need to also get all of its ContentMirrors and highlight those too
            //because if this is a segment we want to highlight each segment within each ContentMirror (even hidden ones)
            //if this is not a segment, then just highlight the given paths
            bool useCsvHighlightViewport = CurrentMessage?.MessageType == MessageTypes.CSV &&
                highlighterType != HighlighterType.Validation;

            // CSV wildcard rows are potentially large and should not enumerate delta locations twice.
            IMessageContainer? pathRewriteContainer = HighlightPathContainer ?? messageContainer;
            // Structure-field expansion happens only when the path container is an
            // InterfaceController with a structure parser. Validation requests and empty path
            // lists skip it.
            InterfaceController? interfaceController = pathRewriteContainer as InterfaceController;
            List<StructureField> fieldsInControl = new List<StructureField>();
            if (interfaceController?.messageStructureParser != null && highlighterType != HighlighterType.Validation && effectivePaths.Count > 0)
            {
                foreach (string path in effectivePaths.ToArray())//for safe iteration, we can modify the original while iterating over a copy
                {
                    // With an Unknown source type the path is looked up as a plain path. Otherwise
                    // it is resolved against the type it came from. Paths with no field are
                    // skipped.
                    if (pathMessageType == MessageTypes.Unknown)
                    {
                        StructureField? field = interfaceController.messageStructureParser.GetFieldByPath(path);
                        if (field != null)
                        {
                            fieldsInControl.Add(field);
                        }
                    }
                    else
                    {
                        StructureField? field = interfaceController.messageStructureParser.GetFieldByMessageTypePath(path, pathMessageType);
                        if (field != null)
                        {
                            fieldsInControl.Add(field);
                        }
                    }
                }
                if (fieldsInControl != null)
                {
                    foreach (StructureField field in fieldsInControl)
                    {
                        // Each runtime value's second item is appended as an extra path to
                        // highlight. CSV viewport highlighting skips this so large wildcard rows
                        // are not enumerated twice.
                        if (field.RuntimeValues != null && !useCsvHighlightViewport)
                        {
                            foreach ((string, string) lookup in field.RuntimeValues)
                            {
                                effectivePaths.Add(lookup.Item2);
                            }
                        }
                    }
                }
            }

            // make sure all paths match the current message type (paths can come in as examples from other messages)
            if (CurrentMessage != null && CurrentMessage.MessageType != pathMessageType && pathRewriteContainer != null)
            {
                // Every path, appended runtime paths included, is rewritten from the source type
                // to the current message type, and only when the two types differ and a container
                // exists to do it.
                for (int i = 0; i < effectivePaths.Count; i++)
                {
                    effectivePaths[i] = pathRewriteContainer.GetPathForMessageType(effectivePaths[i], pathMessageType, CurrentMessage.MessageType);
                }
            }

            List<MessageLocation> parts = new List<MessageLocation>();
            List<(MessageLocation, string)> validationParts = new List<(MessageLocation, string)>();
            // Per-path CSS classes are fetched only for validation. Other kinds never read them.
            IReadOnlyDictionary<string, string>? validationPathClasses =
                highlighterType == HighlighterType.Validation ? TypedMessageHighlighter?.CurrentValidationPathClasses : null;
            if (messageParser != null)
            {
                // Within one call this set stops two paths that reduce to the same CSV key from
                // enumerating the same column twice.
                HashSet<string>? csvHighlightKeys = useCsvHighlightViewport
                    ? new HashSet<string>(StringComparer.Ordinal)
                    : null;
                CsvVisibleLineRange? visibleLineRange = null;
                // Only hover and selection are limited to the visible lines. Navigation needs the
                // exact target, which may be off screen.
                if (useCsvHighlightViewport && (highlighterType == HighlighterType.MouseMove || highlighterType == HighlighterType.Selected))
                {
                    visibleLineRange = await GetCsvVisibleLineRangeAsync();
                }
                foreach (string path in effectivePaths)
                {
                    // Any null path abandons the whole request, leaving the existing decorations
                    // unchanged.
                    if (path == null)//If one of the paths isn't good, we should start fresh
                    {
                        return false;
                    }
                    if (CurrentMessage.MessageType != MessageTypes.CSV || highlighterType == HighlighterType.Validation)
                    {
                        // Missing locations are skipped silently. Validation entries also carry
                        // their class, with a default when the path has no usable mapping.
                        MessageLocation? loc = messageParser.GetLocationByPath(path);//this gets the location using the current message types
                        if (loc != null)
                        {
                            if (highlighterType == HighlighterType.Validation)
                            {
                                validationParts.Add((loc, GetValidationCssClass(validationPathClasses, path)));
                            }
                            else
                            {
                                parts.Add(loc);
                            }
                        }
                    }
                    else
                    {
                        //This works MUCH differently
                        AddCsvHighlightLocations(parts, (CSVParser)messageParser, path, highlighterType, csvHighlightKeys, visibleLineRange);
                    }

                }
            }
            // Each kind goes to its own decoration method. Only validation passes on that method's
            // result, and the others report true once the call finishes.
            switch (highlighterType)
            {
                case HighlighterType.MouseMove:
                    await AddMouseOverDeltas(parts);
                    return true;
                case HighlighterType.Selected:
                    await AddSelectionDeltas(parts);
                    return true;
                case HighlighterType.Navigational:
                    await RevealNavigationalLocationAsync(parts);
                    return true;
                case HighlighterType.Validation:
                    return await AddValidationDeltas(validationParts);
                default:
                    break;//Not a highlight operation
            }
            return true;
        }

        /// <summary>
        /// Adds CSV locations for one path. Navigation, and a row-specific hover or selection when
        /// no visible range is known, use that exact cell. All other cases highlight the whole
        /// column, capped by kind and limited to the visible lines when a range is given. Null or
        /// blank input adds nothing.
        /// </summary>
        private void AddCsvHighlightLocations(List<MessageLocation> parts, CSVParser parser, string path, HighlighterType highlighterType, HashSet<string>? csvHighlightKeys, CsvVisibleLineRange? visibleLineRange)
        {
            if (parts == null || parser == null || string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            bool lineSpecificCsvPath = IsCsvLineSpecificPath(path);
            bool useViewportColumnHighlights = highlighterType == HighlighterType.MouseMove ||
                highlighterType == HighlighterType.Selected;
            bool exactCsvLocation = highlighterType == HighlighterType.Navigational ||
                (lineSpecificCsvPath && useViewportColumnHighlights && visibleLineRange == null);
            string columnPath = exactCsvLocation
                ? path
                : GetCsvColumnPath(path);
            // The key holds the kind and the column path, plus the visible lines when a range is
            // used. Example: two row paths in the same column reduce to one column path, so the
            // second is skipped and the column is enumerated once.
            string csvKey = exactCsvLocation
                ? $"{highlighterType}:{columnPath}"
                : visibleLineRange == null
                    ? $"{highlighterType}:{columnPath}"
                    : $"{highlighterType}:{columnPath}:{visibleLineRange.StartLine}:{visibleLineRange.EndLine}";
            if (csvHighlightKeys != null && !csvHighlightKeys.Add(csvKey))
            {
                return;
            }

            if (exactCsvLocation)
            {
                MessageLocation? exactLocation = parser.GetLocationByPath(path);
                // For navigation only, a cell that cannot be found falls back to the first
                // location in its column, with the lookup limited to one result.
                if (exactLocation == null && highlighterType == HighlighterType.Navigational)
                {
                    List<MessageLocation> columnLocations = parser.GetLocationsBySingleColumnPath(GetCsvColumnPath(path), 1);
                    exactLocation = columnLocations.Count > 0 ? columnLocations[0] : null;
                }

                if (exactLocation != null)
                {
                    parts.Add(exactLocation);
                }
                return;
            }

            // Hover and selection have separate caps on how many column cells they add.
            int maxHighlightLocations = highlighterType == HighlighterType.MouseMove
                ? MaxCsvMouseHighlightLocations
                : MaxCsvSelectionHighlightLocations;

            // With a visible range the parser receives its start and end lines, so a long CSV only
            // produces locations near the viewport.
            List<MessageLocation> csvLocations = visibleLineRange == null
                ? parser.GetLocationsBySingleColumnPath(columnPath, maxHighlightLocations)
                : parser.GetLocationsBySingleColumnPath(columnPath, maxHighlightLocations, visibleLineRange.StartLine, visibleLineRange.EndLine);
            foreach (MessageLocation csvLocation in csvLocations)
            {
                if (csvLocation != null)
                {
                    parts.Add(csvLocation);
                }
            }
        }

        /// <summary>
        /// Cuts the path at its first space and closes it with ']'. Example: "X[a b]" has its space
        /// at 3 and last ']' at 5, so the result is "X[a]". A path with no space after the first
        /// character, or no ']' after the space, is returned unchanged.
        /// </summary>
        private static string GetCsvColumnPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            int rowPathEnd = path.IndexOf(" ", StringComparison.Ordinal);
            int columnPathEnd = path.LastIndexOf(']');
            if (rowPathEnd > 0 && columnPathEnd > rowPathEnd)
            {
                return path.Substring(0, rowPathEnd) + "]";
            }

            return path;
        }

        /// <summary>
        /// True when the first '[' comes before the first space and the last ']' comes after that
        /// space. Example: "X[a b]" is true. "X[a]" is false because it has no space, and blank
        /// input is false.
        /// </summary>
        private static bool IsCsvLineSpecificPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            int lineStart = path.IndexOf('[');
            int searchStart = path.IndexOf(" ", StringComparison.Ordinal);
            int searchEnd = path.LastIndexOf(']');
            return lineStart >= 0 && searchStart > lineStart && searchEnd > searchStart;
        }

        /// <summary>
        /// Merges all visible ranges into one span from the lowest to the highest line, gaps
        /// included: ranges 5–9 and 20–30 give 5–30. Null ranges and non-positive line numbers are
        /// skipped. If none is usable the result is null, and callers then treat it as no viewport
        /// limit.
        /// </summary>
        private async Task<CsvVisibleLineRange?> GetCsvVisibleLineRangeAsync()
        {
            if (editorx == null)
            {
                return null;
            }

            try
            {
                List<Range>? visibleRanges = await editorx.GetVisibleRanges();
                if (visibleRanges == null || visibleRanges.Count == 0)
                {
                    return null;
                }

                int startLine = int.MaxValue;
                int endLine = 0;
                foreach (Range visibleRange in visibleRanges)
                {
                    if (visibleRange == null || visibleRange.StartLineNumber <= 0 || visibleRange.EndLineNumber <= 0)
                    {
                        continue;
                    }

                    // Taking the minimum and maximum of both ends keeps the span correct even if a
                    // range reports its ends reversed.
                    startLine = Math.Min(startLine, Math.Min(visibleRange.StartLineNumber, visibleRange.EndLineNumber));
                    endLine = Math.Max(endLine, Math.Max(visibleRange.StartLineNumber, visibleRange.EndLineNumber));
                }

                return startLine == int.MaxValue ? null : new CsvVisibleLineRange(startLine, endLine);
            }
            catch (JSException ex) when (IsMissingEditorException(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Debounces CSV scrolls: events that change neither scroll top nor scroll height are
        /// ignored. Each remaining event bumps the version and waits 50 ms, and it refreshes only
        /// if no later scroll or text reset bumped the version meanwhile. Example: events at 0 and
        /// 20 ms; the first wakes to a newer version and exits, and only the second refreshes.
        /// </summary>
        private async Task EditorScrolled(ScrollEvent e)
        {
            if (isDisposed || CurrentMessage?.MessageType != MessageTypes.CSV)
            {
                return;
            }

            // A null event is not filtered here and goes on to the debounce.
            if (e != null && !e.ScrollTopChanged && !e.ScrollHeightChanged)
            {
                return;
            }

            int refreshVersion = Interlocked.Increment(ref csvViewportHighlightRefreshVersion);
            await Task.Delay(50);

            if (isDisposed || refreshVersion != csvViewportHighlightRefreshVersion)
            {
                return;
            }

            await RefreshCsvViewportHighlightsAsync();
        }

        /// <summary>
        /// Re-applies the stored hover path and selection paths against the current viewport. The
        /// stored source type is used, or the current message type when none was kept.
        /// </summary>
        private async Task RefreshCsvViewportHighlightsAsync()
        {
            if (CurrentMessage?.MessageType != MessageTypes.CSV)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(currentMouseHighlightPath))
            {
                List<string> mousePaths = new List<string> { currentMouseHighlightPath };
                await ApplyHighlightPathsAsync(mousePaths, currentMouseHighlightMessageType ?? CurrentMessage.MessageType, HighlighterType.MouseMove);
            }

            if (HasUsableHighlightPath(currentSelectionHighlightPaths))
            {
                // A copy is passed so the stored selection list is not modified by the highlight
                // call.
                List<string> selectionPaths = new List<string>(currentSelectionHighlightPaths);
                await ApplyHighlightPathsAsync(selectionPaths, currentSelectionHighlightMessageType ?? CurrentMessage.MessageType, HighlighterType.Selected);
            }
        }

        public int CalculateScrollHeight(string paths)
        {
            return 0;
        }

        /// <summary>
        /// Scrolls to only the first non-null location, and only when it lies outside the viewport.
        /// CSV locations are turned into single-line ranges. A missing editor ends the call
        /// quietly.
        /// </summary>
        private async Task RevealNavigationalLocationAsync(IReadOnlyList<MessageLocation> parts)
        {
            if (editorx == null || parts == null || parts.Count == 0)
            {
                return;
            }

            try
            {
                string currentText = CurrentMessage?.Text ?? string.Empty;
                bool useSingleLineLineColumnRange = CurrentMessage?.MessageType == MessageTypes.CSV;
                MessageLocation? firstLocation = null;
                foreach (MessageLocation part in parts)
                {
                    if (part != null)
                    {
                        firstLocation = part;
                        break;
                    }
                }

                if (firstLocation == null)
                {
                    return;
                }

                Range range = CreateRangeFromMessageLocation(firstLocation, currentText, useSingleLineLineColumnRange);
                await editorx.RevealRangeInCenterIfOutsideViewport(range, ScrollType.Smooth);
            }
            catch (JSException ex) when (IsMissingEditorException(ex))
            {
                return;
            }
        }

        /// <summary>
        /// Turns each location into a line and column range through editor offset lookups, writing
        /// the results back onto the caller's MessageLocation objects. Identical ranges are merged
        /// into one decoration that keeps the higher-priority class. The previous validation
        /// decorations are then swapped for the new set.
        /// </summary>
        public async Task<bool> AddValidationDeltas(List<(MessageLocation, string)> parts)
        {
            // The list is cleared before the null checks, so an early return still leaves it
            // empty.
            validationLocationDecorators.Clear();
            if (editorx == null || parts == null) return false;
            try
            {
                Dictionary<string, (Range, string)> mergedValidationDecorations = new Dictionary<string, (Range, string)>(StringComparer.Ordinal);
                foreach (var validationDecoration in parts)
                {
                    MessageLocation part = validationDecoration.Item1;
                    if (part != null)
                    {
                        if (part.MessageLocationType == MessageLocationTypes.StartAndLength)
                        {
                            // A StartAndLength location is assumed to stay on one line, so its end
                            // column is column plus length. A zero length is widened one column
                            // each way so it stays visible: column 8 with length 0 becomes 7 to 9.
                            Position pos = await editorx.GetPositionAt(part.Start);
                            part.Line = pos.LineNumber;
                            part.Column = pos.Column;
                            part.EndColumn = part.Column + part.Length;
                            part.EndLine = part.Line;
                            if (part.Length == 0)
                            {
                                part.EndColumn++;
                                part.Column--;
                            }
                        }
                        else if (part.MessageLocationType == MessageLocationTypes.LineAndColumnAndLength)
                        {
                            // The end is found by offset arithmetic in the editor, so a
                            // LineAndColumnAndLength location may end on a later line.
                            int offset = await editorx.GetOffsetAt(new Position { Column = part.Column, LineNumber = part.Line });
                            Position pos = await editorx.GetPositionAt(offset + part.Length);

                            part.EndColumn = pos.Column;
                            part.EndLine = pos.LineNumber;
                        }
                        else if (part.MessageLocationType == MessageLocationTypes.LineColumnAndEndLineColumnAndLengthAfterEndPosition)
                        {
                            // Here the range is extended from its existing end position by
                            // LengthAfterEndPosition, again through editor offsets.
                            int offset = await editorx.GetOffsetAt(new Position { Column = part.EndColumn, LineNumber = part.EndLine });
                            Position pos = await editorx.GetPositionAt(offset + part.LengthAfterEndPosition);
                            part.EndColumn = pos.Column;
                            part.EndLine = pos.LineNumber;
                        }

                        Range range = new Range(part.Line, part.Column, part.EndLine, part.EndColumn);
                        string rangeKey = GetValidationRangeKey(range);
                        string allowedValidationCssClass = validationDecoration.Item2;
                        // Example: the same range arrives first as Green (priority 1) and then as
                        // Orange (3), so Orange is kept. On a tie the class already stored is
                        // kept.
                        if (mergedValidationDecorations.TryGetValue(rangeKey, out var existingDecoration))
                        {
                            mergedValidationDecorations[rangeKey] = (existingDecoration.Item1,
                                GetPreferredValidationCssClass(existingDecoration.Item2, allowedValidationCssClass));
                        }
                        else
                        {
                            mergedValidationDecorations[rangeKey] = (range, allowedValidationCssClass);
                        }
                    }
                }
                foreach ((Range range, string validationCssClass) in mergedValidationDecorations.Values)
                {
                    // The glyph class and the z-index both come from the class, so the stronger
                    // validation colour is drawn above the weaker ones.
                    MessageEditor.Bridge.ModelDecorationOptions decorationOptionsValidation = new MessageEditor.Bridge.ModelDecorationOptions
                    {
                        IsWholeLine = false,
                        ClassName = validationCssClass,
                        GlyphMarginClassName = GetValidationGlyphClass(validationCssClass),
                        ZIndex = GetValidationDecorationPriority(validationCssClass)
                    };

                    MessageEditor.Bridge.ModelDeltaDecoration validation = new MessageEditor.Bridge.ModelDeltaDecoration
                    {
                        Range = range,
                        Options = decorationOptionsValidation
                    };
                    validationLocationDecorators.Add(validation);
                }
                MessageEditor.Bridge.ModelDeltaDecoration[] decors = validationLocationDecorators.ToArray();
                // Passing the old ids replaces the earlier validation decorations instead of
                // adding to them. The returned ids are kept for the next call.
                validationDecorationIds = await editorx.DeltaDecorations(validationDecorationIds, decors);
                return true;
            }
            catch (JSException ex) when (IsMissingEditorException(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Falls back to the default validation class when there is no map, the path is blank, or
        /// the mapped class is blank.
        /// </summary>
        private static string GetValidationCssClass(IReadOnlyDictionary<string, string>? validationPathClasses, string path)
        {
            if (validationPathClasses != null &&
                !string.IsNullOrWhiteSpace(path) &&
                validationPathClasses.TryGetValue(path, out string? candidateClass) &&
                !string.IsNullOrWhiteSpace(candidateClass))
            {
                return candidateClass;
            }

            return "decorationPathValidationClass";
        }

        /// <summary>
        /// Only a strictly higher priority replaces the existing class, so the first class seen
        /// wins on a tie.
        /// </summary>
        private static string GetPreferredValidationCssClass(string existingCssClass, string newCssClass)
        {
            return GetValidationDecorationPriority(newCssClass) > GetValidationDecorationPriority(existingCssClass)
                ? newCssClass
                : existingCssClass;
        }

        /// <summary>
        /// The default validation class ranks highest, then orange, blue and green. Any unknown
        /// class ranks 0, so every known class beats it.
        /// </summary>
        private static int GetValidationDecorationPriority(string validationCssClass)
        {
            switch (validationCssClass)
            {
                case "decorationPathValidationClass":
                    return 4;
                case "decorationPathValidationOrangeClass":
                    return 3;
                case "decorationPathValidationBlueClass":
                    return 2;
                case "decorationPathValidationGreenClass":
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The key is made from all four coordinates, so only identical ranges merge. Overlapping
        /// ranges stay separate decorations.
        /// </summary>
        private static string GetValidationRangeKey(Range range)
        {
            return $"{range.StartLineNumber}:{range.StartColumn}:{range.EndLineNumber}:{range.EndColumn}";
        }

        /// <summary>
        /// Any class other than blue, green or orange, the default one included, gets the default
        /// glyph class.
        /// </summary>
        private static string GetValidationGlyphClass(string validationCssClass)
        {
            switch (validationCssClass)
            {
                case "decorationPathValidationBlueClass":
                    return "decorationGlyphMarginValidationBlueClass";
                case "decorationPathValidationGreenClass":
                    return "decorationGlyphMarginValidationGreenClass";
                case "decorationPathValidationOrangeClass":
                    return "decorationGlyphMarginValidationOrangeClass";
                default:
                    return "decorationGlyphMarginValidationClass";
            }
        }

        /// <summary>
        /// Adds a list of selected ranges to te editor to use as highlights for the user to see
        /// </summary>
        public async Task AddSelectionDeltas(List<MessageLocation> parts)
        {
            // The list is cleared before the null checks. Each call rebuilds the whole selection
            // set and then replaces the previous decorations, so nothing accumulates across calls.
            selectionLocationDecorators.Clear();
            if (editorx == null || parts == null) return;
            try
            {
                // CSV ranges are built from each location's own fields with empty text, skipping
                // the per-location editor round trips used below.
                bool useSingleLineLineColumnRanges = CurrentMessage?.MessageType == MessageTypes.CSV;
                foreach (MessageLocation part in parts)
                {
                    if (part != null)
                    {
                        if (useSingleLineLineColumnRanges)
                        {
                            Range csvRange = CreateRangeFromMessageLocation(part, string.Empty, true);
                            AddSelectionDecoration(csvRange);
                            continue;
                        }

                        // The conversions below match AddValidationDeltas, including the
                        // zero-length widening and the writes back onto the caller's locations.
                        if (part.MessageLocationType == MessageLocationTypes.StartAndLength)
                        {
                            Position pos = await editorx.GetPositionAt(part.Start);
                            part.Line = pos.LineNumber;
                            part.Column = pos.Column;
                            part.EndColumn = part.Column + part.Length;
                            part.EndLine = part.Line;
                            if (part.Length == 0)
                            {
                                part.EndColumn++;
                                part.Column--;
                            }
                        }
                        else if (part.MessageLocationType == MessageLocationTypes.LineAndColumnAndLength)
                        {
                            int offset = await editorx.GetOffsetAt(new Position { Column = part.Column, LineNumber = part.Line });
                            Position pos = await editorx.GetPositionAt(offset + part.Length);

                            part.EndColumn = pos.Column;
                            part.EndLine = pos.LineNumber;
                        }
                        else if (part.MessageLocationType == MessageLocationTypes.LineColumnAndEndLineColumnAndLengthAfterEndPosition)
                        {
                            int offset = await editorx.GetOffsetAt(new Position { Column = part.EndColumn, LineNumber = part.EndLine });
                            Position pos = await editorx.GetPositionAt(offset + part.LengthAfterEndPosition);
                            part.EndColumn = pos.Column;
                            part.EndLine = pos.LineNumber;
                        }
                        Range range = new Range(part.Line, part.Column, part.EndLine, part.EndColumn);

                        AddSelectionDecoration(range);
                    }
                }
                MessageEditor.Bridge.ModelDeltaDecoration[] decors = selectionLocationDecorators.ToArray();
                // The old selection ids are swapped for the new ones, so an empty list removes the
                // previous selection highlight.
                selectDecorationIds = await editorx.DeltaDecorations(selectDecorationIds, decors);

            }
            catch (JSException ex) when (IsMissingEditorException(ex))
            {
                return;
            }
        }

        /// <summary>
        /// Hover ranges are not tracked by id here. The whole set goes to the browser in one call
        /// for this editor's NameControlId, and an empty list still makes that call with an empty
        /// array.
        /// </summary>
        public async Task AddMouseOverDeltas(List<MessageLocation> paths)
        {
            if (editorx == null || paths == null) return;
            try
            {
                string currentText = CurrentMessage?.Text ?? string.Empty;
                bool useSingleLineLineColumnRanges = CurrentMessage?.MessageType == MessageTypes.CSV;
                List<Range> ranges = new List<Range>();

                foreach (MessageLocation? part in paths)
                {
                    if (part == null)
                    {
                        continue;
                    }

                    // Null results from the conversion are left out, so only usable ranges are
                    // sent.
                    Range? range = CreateRangeFromMessageLocation(part, currentText, useSingleLineLineColumnRanges);
                    if (range != null)
                    {
                        ranges.Add(range);
                    }
                }

                await JS.InvokeVoidAsync("blazorMonaco.editor.setMouseHoverDecorations", NameControlId, ranges.ToArray());
            }
            catch (JSException ex) when (IsMissingEditorException(ex))
            {
                return;
            }
        }

        /// <summary>
        /// Uses the same options as the selection template in InitializeDeltas. Its ZIndex of 40 is
        /// higher than the hover template's 20.
        /// </summary>
        private void AddSelectionDecoration(Range range)
        {
            MessageEditor.Bridge.ModelDecorationOptions decorationOptionsSelect = new MessageEditor.Bridge.ModelDecorationOptions
            {
                IsWholeLine = false,
                ClassName = "decorationPathSelectedClass",
                InlineClassName = "decorationPathSelectedInlineClass",
                InlineClassNameAffectsLetterSpacing = false,
                GlyphMarginClassName = "decorationGlyphMarginClass",
                ZIndex = 40
            };

            MessageEditor.Bridge.ModelDeltaDecoration locationSelect = new MessageEditor.Bridge.ModelDeltaDecoration
            {
                Range = range,
                Options = decorationOptionsSelect
            };
            selectionLocationDecorators.Add(locationSelect);
        }

        /// <summary>
        /// Builds the hover and selection template decorations with zero ranges and collects them
        /// in cursorLocationDecoratorArray. The two differ only in class names and ZIndex, 20 for
        /// hover and 40 for selection.
        /// </summary>
        public async Task InitializeDeltas()
        {
            MessageEditor.Bridge.ModelDecorationOptions decorationOptionsMouse = new MessageEditor.Bridge.ModelDecorationOptions
            {
                IsWholeLine = false,
                ClassName = "decorationPathMouseOverClass",
                InlineClassName = "decorationPathMouseOverInlineClass",
                InlineClassNameAffectsLetterSpacing = false,
                GlyphMarginClassName = "decorationGlyphMarginClass",
                ZIndex = 20
            };
            mouseLocationDecorator = new MessageEditor.Bridge.ModelDeltaDecoration
            {
                Range = new MessageEditor.Bridge.Range(0, 0, 0, 0),
                Options = decorationOptionsMouse
            };
            MessageEditor.Bridge.ModelDecorationOptions decorationOptionsSelect = new MessageEditor.Bridge.ModelDecorationOptions
            {
                IsWholeLine = false,
                ClassName = "decorationPathSelectedClass",
                InlineClassName = "decorationPathSelectedInlineClass",
                InlineClassNameAffectsLetterSpacing = false,
                GlyphMarginClassName = "decorationGlyphMarginClass",
                ZIndex = 40
            };

            selectionLocationDecorator = new MessageEditor.Bridge.ModelDeltaDecoration
            {
                Range = new MessageEditor.Bridge.Range(0, 0, 0, 0),
                Options = decorationOptionsSelect
            };

            cursorLocationDecoratorArray = [mouseLocationDecorator, selectionLocationDecorator];
        }
    }
}
