/*
 * Turns external drags over the message editor into binding-drop intents. Each drag-over or drop
 * maps the pointer to a character range in a snapshot of the message text and stores it, and a
 * completed drop hands that intent to OnPreparedBindingDrop. When the feature is off or no handler
 * is attached, the drag handlers just forward to OnDragOver, OnDragLeave and OnDrop. The range
 * comes from one of three sources: a text-variable pill under the pointer, the message parser's
 * path at the pointer with JSON and XML narrowing, or the caret offset. Before the callback fires,
 * the intent is checked again against the live text and the identity parameters, and the active
 * edit lifecycle is ended and later renewed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DravaZo.WorkflowExpressions;
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;
using MessageEditor.Bridge;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;


namespace MessageEditor;

public partial class MyEditor
{
    /// <summary>
    /// Last intent built during drag-over or drop. A drop falls back to it when its own point
    /// yields nothing, and every clear sets it to null.
    /// </summary>
    private WorkflowTemplateBindingDropEditorIntent preparedWorkflowTemplateBindingDrop;
    /// <summary>
    /// True only when the prepared range was also pushed into the editor selection, so clearing
    /// knows whether it must collapse that selection back to a caret.
    /// </summary>
    private bool preparedWorkflowTemplateBindingDropSelectionApplied;
    private WorkflowTemplateBindingDropEditorIdentity reportedWorkflowTemplateBindingDropEditorIdentity;
    private long appliedWorkflowTemplateBindingDropCancelVersion;
    private string appliedWorkflowTemplateBindingDropEditorId;
    private Guid appliedWorkflowTemplateBindingDropRouteToken;
    private Guid appliedWorkflowTemplateBindingDropTargetSettingId;

    /// <summary>
    /// Enables external workflow-template drag preparation without turning the editor into an
    /// application intent owner. Leaving all binding-drop properties inactive preserves normal behavior.
    /// </summary>
    [Parameter]
    public bool WorkflowTemplateBindingDropEnabled { get; set; }

    /// <summary>
    /// This id is copied into every intent together with the route token, target setting id,
    /// template slot and editor generation, and all of them are compared again before dispatch. A
    /// blank id blocks preparation.
    /// </summary>
    [Parameter]
    public string WorkflowTemplateBindingDropEditorId { get; set; }

    [Parameter]
    public Guid WorkflowTemplateBindingDropRouteToken { get; set; }

    [Parameter]
    public Guid WorkflowTemplateBindingDropTargetSettingId { get; set; }

    [Parameter]
    public long WorkflowTemplateBindingDropCancelVersion { get; set; }

    /// <summary>
    /// Handler for finished drops. Without a delegate the editor keeps its ordinary drag behavior
    /// even when the feature flag is on.
    /// </summary>
    [Parameter]
    public EventCallback<WorkflowTemplateBindingDropEditorIntent> OnPreparedBindingDrop { get; set; }

    [Parameter]
    public EventCallback<WorkflowTemplateBindingDropEditorIdentity> OnBindingDropEditorReady { get; set; }

    /// <summary>
    /// Chooses the path the drag handlers take: the plain OnDrag callbacks are raised unless both
    /// the flag is set and OnPreparedBindingDrop is bound.
    /// </summary>
    private bool UsesWorkflowTemplateBindingDrop =>
        WorkflowTemplateBindingDropEnabled && OnPreparedBindingDrop.HasDelegate;

    /// <summary>
    /// Stricter gate checked on each drag event. The editor must be writable and hold a message of
    /// a supported type, the identity values must be non-empty, and the contract must accept the
    /// template slot. Failing it while the feature is in use clears the preparation instead of
    /// forwarding.
    /// </summary>
    private bool CanPrepareWorkflowTemplateBindingDrop =>
        UsesWorkflowTemplateBindingDrop &&
        WorkflowTemplateBindingDropEnabled &&
        !ReadOnly &&
        CurrentMessage is not null &&
        SupportsWorkflowTemplateBindingDrop(CurrentMessage.MessageType) &&
        !string.IsNullOrWhiteSpace(WorkflowTemplateBindingDropEditorId) &&
        WorkflowTemplateBindingDropRouteToken != Guid.Empty &&
        WorkflowTemplateBindingDropTargetSettingId != Guid.Empty &&
        WorkflowTemplateBindingDropContract.IsSupportedTemplateSlot(WorkflowTemplateBindingDropTemplateSlot);

    /// <summary>
    /// Runs on every drag-over, so it only previews: the range is recomputed and stored, but the
    /// editor selection is left untouched.
    /// </summary>
    private async Task HandleEditorDragOverAsync(DragEventArgs args)
    {
        if (!UsesWorkflowTemplateBindingDrop)
        {
            await OnDragOver.InvokeAsync(args);
            return;
        }

        if (!CanPrepareWorkflowTemplateBindingDrop || HasUnsupportedBindingDropModifier(args))
        {
            // Alt or an unusable state drops any earlier preparation but leaves the selection
            // alone, since drag-over never changed it.
            await ClearPreparedWorkflowTemplateBindingDropAsync(collapseSelection: false);
            return;
        }

        await PrepareWorkflowTemplateBindingDropAtClientPointAsync(
            args.ClientX,
            args.ClientY,
            updateSelection: false,
            usePreciseCharacterTarget: UsesPreciseBindingDropModifier(args));
    }

    /// <summary>
    /// Leaving the editor discards the preparation and collapses any selection it applied.
    /// </summary>
    private async Task HandleEditorDragLeaveAsync(DragEventArgs args)
    {
        if (!UsesWorkflowTemplateBindingDrop)
        {
            await OnDragLeave.InvokeAsync(args);
            return;
        }

        await ClearPreparedWorkflowTemplateBindingDropAsync();
    }

    private async Task HandleEditorDropAsync(DragEventArgs args)
    {
        if (!UsesWorkflowTemplateBindingDrop)
        {
            // Even without binding drops, a drop first closes the current edit lifecycle, and the
            // finally block lets a new one start afterwards, whatever OnDrop does.
            await EndActiveWorkflowTemplateBindingDropLifecycleAsync();
            try
            {
                if (!isDisposed)
                {
                    await OnDrop.InvokeAsync(args);
                }
            }
            finally
            {
                await FinishWorkflowTemplateBindingDropCallbackAsync();
            }
            return;
        }

        if (!CanPrepareWorkflowTemplateBindingDrop || HasUnsupportedBindingDropModifier(args))
        {
            await ClearPreparedWorkflowTemplateBindingDropAsync();
            return;
        }

        // Only the Monaco native drag event carries an editor position. For plain DragEventArgs
        // the hint is null and the position is looked up from the client point.
        var dropPosition = (args as MonacoEditor.NativeEditorDragEventArgs)?.EditorPosition;
        // Prepare from the native drop coordinates/editor position so the drop target
        // reflects the actual drop point.
        var intent = await PrepareWorkflowTemplateBindingDropAtClientPointAsync(
            args.ClientX,
            args.ClientY,
            updateSelection: false,
            usePreciseCharacterTarget: UsesPreciseBindingDropModifier(args),
            positionHint: dropPosition);
        // If the drop point maps to nothing, the intent stored by the last drag-over is used, and
        // the next line still requires it to match the live text and identity.
        intent ??= await GetCurrentPreparedWorkflowTemplateBindingDropAsync();
        if (intent is null || !intent.IsValid)
        {
            await ClearPreparedWorkflowTemplateBindingDropAsync(collapseSelection: true);
            return;
        }

        // Ending the edit lifecycle raises OnEditEnded, whose handlers may change the editor's
        // state or parameters, so disposal and the gate are checked again afterwards.
        await EndActiveWorkflowTemplateBindingDropLifecycleAsync();
        if (isDisposed || !CanPrepareWorkflowTemplateBindingDrop)
        {
            await ClearPreparedWorkflowTemplateBindingDropAsync(collapseSelection: true);
            return;
        }

        // Passing the intent checks it against the live text and the current identity. Text typed
        // or a generation change during the awaits makes it stale and aborts the drop.
        intent = await GetCurrentPreparedWorkflowTemplateBindingDropAsync(intent);
        if (intent is null || !intent.IsValid)
        {
            await ClearPreparedWorkflowTemplateBindingDropAsync(collapseSelection: true);
            return;
        }

        // Modifier state comes only from the drop event, because prepared intents always carry
        // false for both keys. Cmd (MetaKey) counts as Ctrl.
        intent = intent with
        {
            ControlKey = args.CtrlKey || args.MetaKey,
            ShiftKey = args.ShiftKey
        };

        // The finally block clears the preparation and may open a fresh edit lifecycle even if the
        // handler throws.
        try
        {
            await OnPreparedBindingDrop.InvokeAsync(intent);
        }
        finally
        {
            await FinishWorkflowTemplateBindingDropCallbackAsync();
        }
    }

    /// <summary>
    /// Alt is reserved: a drag with Alt held is never prepared or dispatched.
    /// </summary>
    private static bool HasUnsupportedBindingDropModifier(DragEventArgs args)
    {
        return args.AltKey;
    }

    /// <summary>
    /// Ctrl or Cmd asks for the exact caret offset under the pointer instead of the structured
    /// value range around it.
    /// </summary>
    private static bool UsesPreciseBindingDropModifier(DragEventArgs args)
    {
        return args.CtrlKey || args.MetaKey;
    }

    /// <summary>
    /// Resolves the pointer to a pill activation and an editor position, then hands both to
    /// PrepareWorkflowTemplateBindingDropAtPositionAsync. Returns null only when neither is found.
    /// </summary>
    private async Task<WorkflowTemplateBindingDropEditorIntent> PrepareWorkflowTemplateBindingDropAtClientPointAsync(
        double clientX,
        double clientY,
        bool updateSelection,
        bool usePreciseCharacterTarget,
        Position positionHint = null)
    {
        // The pill lookup always runs, because a pill under the pointer takes priority over any
        // position.
        var tokenDropActivation =
            await TryGetTextVariablePillDropActivationAtClientPointAsync(clientX, clientY);
        // A hint counts only with a positive line and column. A zero or missing hint falls back to
        // a lookup by client coordinates.
        var position = positionHint is { LineNumber: > 0, Column: > 0 }
            ? positionHint
            : await TryGetPositionAtClientPointAsync(clientX, clientY);
        if (position is null && tokenDropActivation is null)
        {
            return null;
        }

        return await PrepareWorkflowTemplateBindingDropAtPositionAsync(
            position,
            updateSelection,
            tokenDropActivation,
            usePreciseCharacterTarget);
    }

    /// <summary>
    /// Builds and stores an intent holding a text snapshot and a selection range in it, or returns
    /// null. The range is chosen in this order: the pill's own offsets; for structured types
    /// without the precise modifier, the range from TryGetWorkflowTemplateBindingDropRange;
    /// otherwise an empty range at the pointer's offset.
    /// </summary>
    private async Task<WorkflowTemplateBindingDropEditorIntent> PrepareWorkflowTemplateBindingDropAtPositionAsync(
        Position position,
        bool updateSelection,
        TextVariablePillDropActivation tokenDropActivation,
        bool usePreciseCharacterTarget)
    {
        if (!CanPrepareWorkflowTemplateBindingDrop ||
            editorx is null ||
            (tokenDropActivation is null && (position is null || position.LineNumber <= 0 || position.Column <= 0)))
        {
            return null;
        }

        // Every offset below indexes into this snapshot, and later checks compare it with the live
        // text. A null value counts as empty, and any exception abandons the preparation.
        string currentText;
        try
        {
            currentText = await editorx.GetValue() ?? string.Empty;
        }
        catch
        {
            return null;
        }

        string targetPath = string.Empty;
        int selectionStart;
        int selectionEnd;
        if (tokenDropActivation is not null)
        {
            // Clamping keeps start within 0..length and stops end from preceding start. For
            // example, offsets 12..40 on a 30-character text become 12..30.
            selectionStart = Math.Clamp(tokenDropActivation.StartOffset, 0, currentText.Length);
            selectionEnd = Math.Clamp(tokenDropActivation.EndOffset, selectionStart, currentText.Length);
        }
        else
        {
            // Text is supported but not structured, so it always takes the caret branch below.
            if (!usePreciseCharacterTarget &&
                IsStructuredWorkflowTemplateBindingDropMessageType(CurrentMessage?.MessageType ?? MessageTypes.Unknown))
            {
                // A structured type with no resolvable range produces no intent at all; it does
                // not fall back to the caret.
                if (!TryGetWorkflowTemplateBindingDropRange(
                    currentText,
                    position,
                    out targetPath,
                    out selectionStart,
                    out selectionEnd))
                {
                    return null;
                }
            }
            else
            {
                int pointerOffset;
                try
                {
                    pointerOffset = await editorx.GetOffsetAt(position);
                }
                catch
                {
                    return null;
                }

                selectionStart = Math.Clamp(pointerOffset, 0, currentText.Length);
                // An insertion point: start and end are equal.
                selectionEnd = selectionStart;
            }
        }

        var intent = new WorkflowTemplateBindingDropEditorIntent(
            WorkflowTemplateBindingDropEditorId,
            currentText,
            selectionStart,
            selectionEnd,
            targetPath,
            WorkflowTemplateBindingDropRouteToken,
            WorkflowTemplateBindingDropTargetSettingId,
            WorkflowTemplateBindingDropTemplateSlot,
            workflowTemplateBindingDropEditorGeneration,
            ControlKey: false,
            ShiftKey: false);
        // The record's own validity check runs before anything is stored, so an invalid intent
        // never replaces the prepared one.
        if (!intent.IsValid)
        {
            return null;
        }

        // A new preparation always resets the applied flag, which becomes true only after the
        // editor selection was actually set.
        preparedWorkflowTemplateBindingDrop = intent;
        preparedWorkflowTemplateBindingDropSelectionApplied = false;
        if (updateSelection)
        {
            await SetTextSelectionAsync(selectionStart, selectionEnd);
            preparedWorkflowTemplateBindingDropSelectionApplied = true;
        }
        return intent;
    }

    /// <summary>
    /// Maps a 1-based line and column to the parser's path at that spot, then to a character range,
    /// and returns false with an empty path when none can be chosen. JSON and FHIR can still
    /// succeed without a path by picking the scalar value around the pointer. HL7 paths must also
    /// pass IsWorkflowTemplateBindingDropHl7Path.
    /// </summary>
    private bool TryGetWorkflowTemplateBindingDropRange(
        string currentText,
        Position position,
        out string targetPath,
        out int selectionStart,
        out int selectionEnd)
    {
        targetPath = string.Empty;
        selectionStart = 0;
        selectionEnd = 0;
        var messageType = CurrentMessage?.MessageType ?? MessageTypes.Unknown;
        if (!IsStructuredWorkflowTemplateBindingDropMessageType(messageType) ||
            string.IsNullOrWhiteSpace(currentText))
        {
            return false;
        }

        int pointerOffset;
        try
        {
            pointerOffset = GetOffsetAtLineAndColumn(currentText, position.LineNumber, position.Column);
            // The parser is loaded with the snapshot first, because both the path query and the
            // location query read from it.
            messageParser.SetMessage(currentText);
            // The parser gets a zero-based column but the line number unchanged: column 1 becomes
            // 0, and a column of 0 stays 0.
            targetPath = messageParser.GetPathAtLocation(Math.Max(position.Column - 1, 0), position.LineNumber);

            // An HL7 path of the wrong shape, such as a lower-case segment name, is treated as no
            // path.
            if (string.IsNullOrWhiteSpace(targetPath) ||
                (messageType == MessageTypes.HL7V2 && !IsWorkflowTemplateBindingDropHl7Path(targetPath)))
            {
                targetPath = string.Empty;
                if (messageType is MessageTypes.JSON or MessageTypes.FHIR)
                {
                    return TryGetJsonWorkflowTemplateBindingDropOffsets(
                        currentText,
                        pointerOffset,
                        pointerOffset,
                        pointerOffset,
                        out selectionStart,
                        out selectionEnd);
                }
                return false;
            }

            // The path is resolved back to the span the parser reports for it, and that span is
            // then narrowed per message type.
            var location = messageParser.GetLocationByPath(targetPath);
            if (!TryGetWorkflowTemplateBindingDropOffsets(currentText, location, out selectionStart, out selectionEnd))
            {
                return false;
            }

            // JSON and FHIR narrow to the smallest scalar at the pointer or overlapping the parser
            // span. XML narrows to element text, CDATA content or an attribute value. Other types
            // keep the parser span as long as it is not reversed.
            var scopeValid = messageType switch
            {
                MessageTypes.JSON or MessageTypes.FHIR =>
                    TryGetJsonWorkflowTemplateBindingDropOffsets(
                        currentText,
                        pointerOffset,
                        selectionStart,
                        selectionEnd,
                        out selectionStart,
                        out selectionEnd),
                MessageTypes.XML =>
                    TryGetXmlWorkflowTemplateBindingDropOffsets(
                        currentText,
                        targetPath,
                        selectionStart,
                        selectionEnd,
                        out selectionStart,
                        out selectionEnd),
                _ => selectionEnd >= selectionStart
            };
            return scopeValid;
        }
        catch
        {
            // Any parser or conversion failure drops the path. JSON and FHIR retry the scalar scan
            // at the pointer; other types report failure with a collapsed range at the pointer.
            targetPath = string.Empty;
            var fallbackOffset = GetOffsetAtLineAndColumn(currentText, position.LineNumber, position.Column);
            if (messageType is MessageTypes.JSON or MessageTypes.FHIR)
            {
                return TryGetJsonWorkflowTemplateBindingDropOffsets(
                    currentText,
                    fallbackOffset,
                    fallbackOffset,
                    fallbackOffset,
                    out selectionStart,
                    out selectionEnd);
            }

            selectionStart = fallbackOffset;
            selectionEnd = fallbackOffset;
            return false;
        }
    }

    /// <summary>
    /// Message types for which binding drops are offered at all. Text is here but not in the
    /// structured list below.
    /// </summary>
    private static bool SupportsWorkflowTemplateBindingDrop(MessageTypes messageType) =>
        messageType is MessageTypes.HL7V2
            or MessageTypes.JSON
            or MessageTypes.FHIR
            or MessageTypes.XML
            or MessageTypes.CSV
            or MessageTypes.Text;

    private static bool IsStructuredWorkflowTemplateBindingDropMessageType(MessageTypes messageType) =>
        messageType is MessageTypes.HL7V2
            or MessageTypes.JSON
            or MessageTypes.FHIR
            or MessageTypes.XML
            or MessageTypes.CSV;

    /// <summary>
    /// Accepts paths made of three upper-case letters or digits, an optional bracketed repetition
    /// index without a leading zero, and then optionally a dash followed by dot-separated numbers.
    /// For example, PID, OBX[2], PID-3 and PID-3.1.2 pass, while PID[0], PID[01], PID-, PID-3. and
    /// pid-3 fail.
    /// </summary>
    private static bool IsWorkflowTemplateBindingDropHl7Path(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3)
        {
            return false;
        }

        for (var i = 0; i < 3; i++)
        {
            var value = path[i];
            if (value is < 'A' or > 'Z' && value is < '0' or > '9')
            {
                return false;
            }
        }

        var offset = 3;
        if (offset < path.Length && path[offset] == '[')
        {
            offset++;
            var indexStart = offset;
            while (offset < path.Length && path[offset] is >= '0' and <= '9')
            {
                offset++;
            }

            // Rejects an empty index, a leading zero, or a missing closing bracket. The length
            // test runs before path[offset] is read.
            if (offset == indexStart ||
                path[indexStart] == '0' ||
                offset >= path.Length ||
                path[offset] != ']')
            {
                return false;
            }

            offset++;
        }

        if (offset == path.Length)
        {
            return true;
        }

        if (path[offset] != '-')
        {
            return false;
        }

        offset++;
        while (offset < path.Length)
        {
            var fieldStart = offset;
            while (offset < path.Length && path[offset] is >= '0' and <= '9')
            {
                offset++;
            }

            // Each dot-separated part needs at least one digit, so two dots in a row fail.
            if (offset == fieldStart)
            {
                return false;
            }

            if (offset == path.Length)
            {
                return true;
            }

            if (path[offset] != '.')
            {
                return false;
            }

            offset++;
        }

        // Reached only when the text ends right after a dash or a dot.
        return false;
    }

    /// <summary>
    /// Converts each MessageLocation form into character offsets within text. A negative offset
    /// from GetOffsetAtLineAndColumn, an end before the start, a null location or an unknown
    /// location type all count as failure.
    /// </summary>
    private static bool TryGetWorkflowTemplateBindingDropOffsets(
        string text,
        MessageLocation location,
        out int start,
        out int end)
    {
        start = 0;
        end = 0;
        if (location is null)
        {
            return false;
        }

        switch (location.MessageLocationType)
        {
            case MessageLocationTypes.StartAndLength:
                start = Math.Clamp(location.Start, 0, text.Length);
                // A negative length counts as zero. With start 5 and length 10 in a 12-character
                // text, end clamps to 12.
                end = Math.Clamp(start + Math.Max(location.Length, 0), start, text.Length);
                return true;
            case MessageLocationTypes.LineAndColumnAndLength:
                start = GetOffsetAtLineAndColumn(text, location.Line, location.Column);
                if (start < 0)
                {
                    return false;
                }

                end = Math.Clamp(start + Math.Max(location.Length, 0), start, text.Length);
                return true;
            case MessageLocationTypes.LineColumnAndEndLineColumn:
                start = GetOffsetAtLineAndColumn(text, location.Line, location.Column);
                end = GetOffsetAtLineAndColumn(text, location.EndLine, location.EndColumn);
                return start >= 0 && !(end < start);
            case MessageLocationTypes.LineColumnAndEndLineColumnAndLengthAfterEndPosition:
                start = GetOffsetAtLineAndColumn(text, location.Line, location.Column);
                var endBase = GetOffsetAtLineAndColumn(text, location.EndLine, location.EndColumn);
                if (start < 0 || endBase < start)
                {
                    return false;
                }

                // The extra length reaches past the end position: an end-position offset of 20
                // plus 3 gives 23, capped at the text length.
                end = Math.Clamp(endBase + Math.Max(location.LengthAfterEndPosition, 0), start, text.Length);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Scans the text once and keeps the candidate with the smallest scope that contains the
    /// pointer or overlaps the parser range. Candidates are key-value pairs, standalone strings and
    /// bare scalars, and the selection is the value without its quotes. Example: in {"a": "bc"}
    /// with the pointer at offset 2 on a, the pair scope 1..9 contains it and selects 7..9, the
    /// letters bc.
    /// </summary>
    private static bool TryGetJsonWorkflowTemplateBindingDropOffsets(
        string text,
        int pointerOffset,
        int parserStart,
        int parserEnd,
        out int start,
        out int end)
    {
        start = 0;
        end = 0;
        var clampedPointer = Math.Clamp(pointerOffset, 0, text.Length);
        var bestScopeLength = int.MaxValue;
        var i = 0;
        while (i < text.Length)
        {
            if (text[i] == '"')
            {
                var stringEnd = FindJsonStringEnd(text, i);
                if (stringEnd < 0)
                {
                    // An unterminated string ends the scan, but candidates found before it still
                    // count.
                    break;
                }

                // A string followed by a colon is a key, and its scope runs from the key's opening
                // quote to the value's end, so pointing at a key selects its value. Objects and
                // arrays as values give no candidate.
                var colon = SkipJsonWhitespace(text, stringEnd + 1);
                if (colon < text.Length && text[colon] == ':')
                {
                    var valueStart = SkipJsonWhitespace(text, colon + 1);
                    if (TryReadJsonScalarValueRange(text, valueStart, out var valueStart0, out var valueEnd0))
                    {
                        ConsiderWorkflowTemplateBindingDropCandidate(
                            i,
                            valueEnd0,
                            valueStart0,
                            valueEnd0,
                            clampedPointer,
                            parserStart,
                            parserEnd,
                            ref bestScopeLength,
                            ref start,
                            ref end);
                    }
                }
                else
                {
                    // A string with no colon after it, such as an array item or a value, is its
                    // own candidate: its scope includes the quotes, but only its content is
                    // selected.
                    ConsiderWorkflowTemplateBindingDropCandidate(
                        i,
                        stringEnd + 1,
                        i + 1,
                        stringEnd,
                        clampedPointer,
                        parserStart,
                        parserEnd,
                        ref bestScopeLength,
                        ref start,
                        ref end);
                }

                // Resuming right after a key means its string value is scanned again as a
                // standalone candidate. That tighter scope wins when the pointer is inside the
                // value, and it selects the same range.
                i = stringEnd + 1;
                continue;
            }

            if (IsJsonScalarStart(text[i]) &&
                TryReadJsonScalarValueRange(text, i, out var scalarStart, out var scalarEnd))
            {
                ConsiderWorkflowTemplateBindingDropCandidate(
                    scalarStart,
                    scalarEnd,
                    scalarStart,
                    scalarEnd,
                    clampedPointer,
                    parserStart,
                    parserEnd,
                    ref bestScopeLength,
                    ref start,
                    ref end);
                // Max guarantees the loop advances by at least one character.
                i = Math.Max(i + 1, scalarEnd);
                continue;
            }

            i++;
        }

        // Success needs at least one accepted candidate.
        return bestScopeLength != int.MaxValue && !(end < start);
    }

    /// <summary>
    /// Keeps a candidate only if its scope is strictly shorter than the best so far, so on equal
    /// length the earlier one stays. The pointer test includes both scope ends. The parser range
    /// counts only when it is non-empty, which the pointer-only calls never pass.
    /// </summary>
    private static void ConsiderWorkflowTemplateBindingDropCandidate(
        int scopeStart,
        int scopeEnd,
        int valueStart,
        int valueEnd,
        int pointerOffset,
        int parserStart,
        int parserEnd,
        ref int bestScopeLength,
        ref int selectedStart,
        ref int selectedEnd)
    {
        var normalizedScopeStart = Math.Max(0, scopeStart);
        var normalizedScopeEnd = Math.Max(normalizedScopeStart, scopeEnd);
        var containsPointer = pointerOffset >= normalizedScopeStart && pointerOffset <= normalizedScopeEnd;
        var overlapsParserTarget = parserEnd > parserStart &&
                                   normalizedScopeStart < parserEnd &&
                                   normalizedScopeEnd > parserStart;
        if (!containsPointer && !overlapsParserTarget)
        {
            return;
        }

        var scopeLength = normalizedScopeEnd - normalizedScopeStart;
        if (scopeLength >= bestScopeLength)
        {
            return;
        }

        bestScopeLength = scopeLength;
        selectedStart = Math.Max(0, valueStart);
        selectedEnd = Math.Max(selectedStart, valueEnd);
    }

    /// <summary>
    /// Returns the index of the closing quote, skipping any character after a backslash, or -1 if
    /// the string never closes.
    /// </summary>
    private static int FindJsonStringEnd(string text, int quoteStart)
    {
        var escaped = false;
        for (var i = quoteStart + 1; i < text.Length; i++)
        {
            var value = text[i];
            if (escaped)
            {
                escaped = false;
                continue;
            }

            if (value == '\\')
            {
                escaped = true;
                continue;
            }

            if (value == '"')
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Start is clamped, so a position just past the end returns text.Length instead of reading out
    /// of range.
    /// </summary>
    private static int SkipJsonWhitespace(string text, int start)
    {
        var result = Math.Clamp(start, 0, text.Length);
        while (result < text.Length && char.IsWhiteSpace(text[result]))
        {
            result++;
        }

        return result;
    }

    /// <summary>
    /// Only the first character is checked: a minus or a digit for numbers, and f, n or t for
    /// false, null and true.
    /// </summary>
    private static bool IsJsonScalarStart(char value) =>
        value is '-' or (>= '0' and <= '9') or 'f' or 'n' or 't';

    /// <summary>
    /// For a string value the range is the content between the quotes. Anything else runs up to
    /// whitespace, a comma, or a closing bracket or brace, so a malformed token is taken as it
    /// stands.
    /// </summary>
    private static bool TryReadJsonScalarValueRange(
        string text,
        int valueStart,
        out int start,
        out int end)
    {
        start = 0;
        end = 0;
        if (valueStart < 0 || valueStart >= text.Length)
        {
            return false;
        }

        if (text[valueStart] == '"')
        {
            var stringEnd = FindJsonStringEnd(text, valueStart);
            if (stringEnd < 0)
            {
                return false;
            }

            start = valueStart + 1;
            end = stringEnd;
            return true;
        }

        if (!IsJsonScalarStart(text[valueStart]))
        {
            return false;
        }

        var cursor = valueStart + 1;
        while (cursor < text.Length &&
               !char.IsWhiteSpace(text[cursor]) &&
               text[cursor] != ',' &&
               text[cursor] != ']' &&
               text[cursor] != '}')
        {
            cursor++;
        }

        start = valueStart;
        end = cursor;
        return end > start;
    }

    /// <summary>
    /// Narrows the parser span to the bare value, searching a window that starts one character
    /// before the span and ends two after it. Attribute paths (containing /@) select the quoted
    /// value after the first equals sign in the window. Element paths select the text between the
    /// first &gt; and the last &lt;/, or the inside of a leading CDATA section. Self-closing
    /// elements and nested tags fail.
    /// </summary>
    private static bool TryGetXmlWorkflowTemplateBindingDropOffsets(
        string text,
        string path,
        int parserStart,
        int parserEnd,
        out int start,
        out int end)
    {
        start = 0;
        end = 0;
        var searchStart = Math.Clamp(parserStart - 1, 0, text.Length);
        var searchEnd = Math.Clamp(parserEnd + 2, searchStart, text.Length);
        if (searchEnd <= searchStart)
        {
            return false;
        }

        if (path.Contains("/@", StringComparison.Ordinal))
        {
            var equals = text.IndexOf('=', searchStart, searchEnd - searchStart);
            if (equals < 0)
            {
                return false;
            }

            var quoteStart = equals + 1;
            while (quoteStart < searchEnd && char.IsWhiteSpace(text[quoteStart]))
            {
                quoteStart++;
            }

            if (quoteStart >= searchEnd || (text[quoteStart] is not '"' and not '\''))
            {
                return false;
            }

            var quote = text[quoteStart];
            var quoteEnd = text.IndexOf(quote, quoteStart + 1);
            // The closing quote is searched for in the whole text but must not lie past the window
            // end.
            if (quoteEnd < 0 || quoteEnd > searchEnd)
            {
                return false;
            }

            start = quoteStart + 1;
            end = quoteEnd;
            return true;
        }

        // Example: for <a>x</a> with parser span 0..8, the window is 0..8, openEnd is 2 and
        // closeStart is 4, so the selection is x at 3..4.
        var openEnd = text.IndexOf('>', searchStart, searchEnd - searchStart);
        if (openEnd < 0 || (openEnd > searchStart && text[openEnd - 1] == '/'))
        {
            return false;
        }

        var closeStart = text.LastIndexOf("</", searchEnd - 1, searchEnd - searchStart, StringComparison.Ordinal);
        if (closeStart <= openEnd)
        {
            return false;
        }

        var contentStart = openEnd + 1;
        var contentSpan = text.AsSpan(contentStart, closeStart - contentStart);
        // The length check makes sure there is room for both the CDATA opener and closer before
        // searching backwards for ]]>.
        if (contentSpan.StartsWith("<![CDATA[".AsSpan(), StringComparison.Ordinal) &&
            closeStart - contentStart >= "<![CDATA[]]>".Length)
        {
            var cdataEnd = text.LastIndexOf("]]>", closeStart - 1, closeStart - contentStart, StringComparison.Ordinal);
            if (cdataEnd >= contentStart + "<![CDATA[".Length)
            {
                start = contentStart + "<![CDATA[".Length;
                end = cdataEnd;
                return true;
            }
        }

        // Content holding any further tag cannot be bound as a single text value.
        if (text.IndexOf('<', contentStart, closeStart - contentStart) >= 0)
        {
            return false;
        }

        start = contentStart;
        end = closeStart;
        return true;
    }

    /// <summary>
    /// Returns the given intent, or the stored one, only while the live editor text equals its
    /// snapshot and every identity value still matches. Otherwise it returns null, since the
    /// offsets would point into different text.
    /// </summary>
    private async Task<WorkflowTemplateBindingDropEditorIntent> GetCurrentPreparedWorkflowTemplateBindingDropAsync(
        WorkflowTemplateBindingDropEditorIntent intent = null)
    {
        var prepared = intent ?? preparedWorkflowTemplateBindingDrop;
        if (isDisposed ||
            prepared is null ||
            !prepared.IsValid ||
            editorx is null)
        {
            return null;
        }

        string liveText;
        try
        {
            liveText = await editorx.GetValue() ?? string.Empty;
        }
        catch
        {
            return null;
        }

        return string.Equals(liveText, prepared.CurrentText, StringComparison.Ordinal) &&
               WorkflowTemplateBindingDropIdentityMatches(prepared)
            ? prepared
            : null;
    }

    /// <summary>
    /// A change to any identity parameter or to the editor generation between preparation and drop
    /// makes the intent stale.
    /// </summary>
    private bool WorkflowTemplateBindingDropIdentityMatches(
        WorkflowTemplateBindingDropEditorIntent intent)
    {
        return string.Equals(intent.EditorId, WorkflowTemplateBindingDropEditorId, StringComparison.Ordinal) &&
               intent.RouteToken == WorkflowTemplateBindingDropRouteToken &&
               intent.TargetSettingId == WorkflowTemplateBindingDropTargetSettingId &&
               string.Equals(intent.TemplateSlot, WorkflowTemplateBindingDropTemplateSlot, StringComparison.Ordinal) &&
               intent.EditorGeneration == workflowTemplateBindingDropEditorGeneration;
    }

    /// <summary>
    /// State is read and reset before the first await, so a call arriving during the awaits finds
    /// nothing left to clear. The selection collapses to a caret at the prepared end only when
    /// requested and when this preparation had applied it.
    /// </summary>
    private async Task ClearPreparedWorkflowTemplateBindingDropAsync(bool collapseSelection)
    {
        var prepared = preparedWorkflowTemplateBindingDrop;
        preparedWorkflowTemplateBindingDrop = null;
        var selectionWasApplied = preparedWorkflowTemplateBindingDropSelectionApplied;
        preparedWorkflowTemplateBindingDropSelectionApplied = false;

        if (collapseSelection && prepared is not null && selectionWasApplied)
        {
            // Clamped to the snapshot length, so the caret offset never exceeds the text the
            // intent was built from.
            var caret = Math.Clamp(prepared.SelectionEnd, 0, prepared.CurrentText.Length);
            await SetTextSelectionAsync(caret, caret);
        }

        await ClearMouseHoverAsync(false);
    }

    /// <summary>
    /// Public entry point that always collapses an applied selection.
    /// </summary>
    public Task ClearPreparedWorkflowTemplateBindingDropAsync() =>
        ClearPreparedWorkflowTemplateBindingDropAsync(collapseSelection: true);

    /// <summary>
    /// Inside the coordinator, takes the active lifecycle id, if there is one, and reports it
    /// through OnEditEnded. Nothing is raised once the editor is disposed.
    /// </summary>
    private Task EndActiveWorkflowTemplateBindingDropLifecycleAsync() =>
        CurrentEditLifecycleCoordinator.RunAsync(async () =>
        {
            if (isDisposed)
            {
                return;
            }

            var lifecycleId = TakeActiveEditLifecycle();
            if (lifecycleId.HasValue)
            {
                await OnEditEnded.InvokeAsync(lifecycleId.Value);
            }
        });

    /// <summary>
    /// Runs after each drop callback. It clears the preparation, then renews the edit lifecycle
    /// only if the editor still exists, has text focus and no lifecycle was started in the
    /// meantime.
    /// </summary>
    private Task FinishWorkflowTemplateBindingDropCallbackAsync() =>
        CurrentEditLifecycleCoordinator.RunAsync(async () =>
        {
            await ClearPreparedWorkflowTemplateBindingDropAsync();
            if (isDisposed ||
                editorx is null ||
                activeEditLifecycleId.HasValue ||
                !await HasTextFocusAsync())
            {
                return;
            }

            await EnsureFreshWorkflowTemplateBindingDropLifecycleAsync();
        });
}
