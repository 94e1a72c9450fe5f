/*
 * Wires a Monaco-based editor component to three jobs: workflow template binding drops, a
 * completion popup, and shutdown, plus hover and layout bookkeeping. Binding-drop parameters are
 * compared with copies from the previous render, and any change discards a prepared drop. A host
 * completion intent is checked against the editor's identity and generation, then applied inside
 * the edit-lifecycle coordinator. Caret moves and left clicks resolve a completion lookup,
 * register this component with the JS side and open the suggest widget; JS then calls back for the
 * items. A tick deadline plus a version counter suppress completion and cancel stale lookups. Both
 * dispose methods share one coordinated task that tears down the editor and then ends any active
 * edit lifecycle.
 */
using MessageEditor.Bridge;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;
using DravaZo.WorkflowExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Range = MessageEditor.Bridge.Range;

namespace MessageEditor;

public partial class MyEditor : ComponentBase, IMessageContainerControl, IMessageHighlighterRangeControl, IMessageHighlighterControl, IMessageHighlighterActivationControl, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Starts a new edit lifecycle only when the component is live and no lifecycle is active. It
    /// marks the text editor as focused, stores a fresh Guid as the active id and reports that id
    /// through OnEditStarted. A call while an id is already held returns without raising the event,
    /// so overlapping focus paths produce one start per lifecycle.
    /// </summary>
    private async Task EnsureFreshWorkflowTemplateBindingDropLifecycleAsync()
    {
        if (isDisposed || activeEditLifecycleId.HasValue)
        {
            return;
        }

        textVariableEditorHasFocus = true;
        Guid lifecycleId = Guid.NewGuid();
        // The id is stored before the callback is awaited, so a re-entrant call made during
        // OnEditStarted already sees an active lifecycle and returns.
        activeEditLifecycleId = lifecycleId;
        await OnEditStarted.InvokeAsync(lifecycleId);
    }

    /// <summary>
    /// Reports this editor's binding-drop identity to the host once per distinct identity. When the
    /// feature is off, nobody listens, the component is disposed or the editor is not yet created,
    /// the remembered identity is cleared so the next eligible call reports again.
    /// </summary>
    private async Task PublishWorkflowTemplateBindingDropEditorReadyAsync()
    {
        if (!WorkflowTemplateBindingDropEnabled ||
            !OnBindingDropEditorReady.HasDelegate ||
            isDisposed ||
            editorx is null)
        {
            reportedWorkflowTemplateBindingDropEditorIdentity = null;
            return;
        }

        // A null editor id becomes an empty string; whether the identity is usable is decided by
        // the identity type's own IsValid.
        var identity = new WorkflowTemplateBindingDropEditorIdentity(
            WorkflowTemplateBindingDropEditorId ?? string.Empty,
            WorkflowTemplateBindingDropRouteToken,
            WorkflowTemplateBindingDropTargetSettingId,
            WorkflowTemplateBindingDropTemplateSlot,
            workflowTemplateBindingDropEditorGeneration);
        // An invalid identity, or one equal to the last reported one, raises no callback.
        if (!identity.IsValid || Equals(reportedWorkflowTemplateBindingDropEditorIdentity, identity))
        {
            return;
        }

        await OnBindingDropEditorReady.InvokeAsync(identity);
        // The identity is recorded only after the callback completes; if the callback throws,
        // nothing is recorded and a later call retries.
        reportedWorkflowTemplateBindingDropEditorIdentity = identity;
    }

    /// <summary>
    /// Compares the current binding-drop parameters with the copies taken on the previous call,
    /// then takes new copies. A changed cancel version or any changed identity part discards a
    /// prepared drop, so a drop prepared for one target cannot be completed for another. Example:
    /// if only the template slot changes from "a" to "A", the ordinal comparison still makes
    /// identityChanged true.
    /// </summary>
    private async Task ApplyWorkflowTemplateBindingDropParametersAsync()
    {
        bool cancellationChanged = appliedWorkflowTemplateBindingDropCancelVersion != WorkflowTemplateBindingDropCancelVersion;
        bool identityChanged =
            !string.Equals(appliedWorkflowTemplateBindingDropEditorId, WorkflowTemplateBindingDropEditorId, StringComparison.Ordinal) ||
            appliedWorkflowTemplateBindingDropRouteToken != WorkflowTemplateBindingDropRouteToken ||
            appliedWorkflowTemplateBindingDropTargetSettingId != WorkflowTemplateBindingDropTargetSettingId ||
            !string.Equals(appliedWorkflowTemplateBindingDropTemplateSlot, WorkflowTemplateBindingDropTemplateSlot, StringComparison.Ordinal);

        // The copies are taken before the awaited clear, so the next call compares against the
        // values seen now even if the clear throws.
        appliedWorkflowTemplateBindingDropCancelVersion = WorkflowTemplateBindingDropCancelVersion;
        appliedWorkflowTemplateBindingDropEditorId = WorkflowTemplateBindingDropEditorId;
        appliedWorkflowTemplateBindingDropRouteToken = WorkflowTemplateBindingDropRouteToken;
        appliedWorkflowTemplateBindingDropTargetSettingId = WorkflowTemplateBindingDropTargetSettingId;
        appliedWorkflowTemplateBindingDropTemplateSlot = WorkflowTemplateBindingDropTemplateSlot;

        if ((cancellationChanged || identityChanged) && preparedWorkflowTemplateBindingDrop is not null)
        {
            await ClearPreparedWorkflowTemplateBindingDropAsync(true);
        }
    }

    /// <summary>
    /// Applies a host-supplied completion to the editor and reports Rejected, NotReady or Applied.
    /// A null, invalid or mismatched intent is rejected without touching the editor. Otherwise the
    /// work runs inside the edit-lifecycle coordinator. The caller gets NotReady if the component
    /// is disposed, the editor is missing, or reading the editor text throws.
    /// </summary>
    public async Task<WorkflowTemplateBindingDropEditorApplicationResult> ApplyAuthoritativeBindingDropAsync(
        WorkflowTemplateBindingDropCompletionIntent completion)
    {
        if (completion is null || !completion.IsValid ||
            !WorkflowTemplateBindingDropCompletionIdentityMatches(completion))
        {
            return BindingDropApplicationResult(
                WorkflowTemplateBindingDropEditorApplicationStatus.Rejected);
        }

        var result = BindingDropApplicationResult(
            WorkflowTemplateBindingDropEditorApplicationStatus.NotReady);

        // The lambda assigns result, so the value returned below is whatever state the coordinated
        // work reached once RunAsync completes.
        await CurrentEditLifecycleCoordinator.RunAsync(async () =>
        {
            if (isDisposed || editorx is null)
            {
                return;
            }

            string currentText;
            try
            {
                currentText = await editorx.GetValue() ?? string.Empty;
            }
            catch
            {
                return;
            }

            // Text is written only when it differs ordinally from the editor content; equal text
            // goes straight to the caret update and publishes no change.
            if (!string.Equals(currentText, completion.Text, StringComparison.Ordinal))
            {
                // The counter is raised before the write and given back on both failure paths, so
                // it stays raised only when the write took effect.
                explicitTextMutationNotificationsToSuppress++;
                try
                {
                    await editorx.SetValue(completion.Text);
                    // The value is read back after the write; if the editor holds anything other
                    // than the intended text, the drop is rejected and no change is published.
                    if (!string.Equals(
                        await editorx.GetValue() ?? string.Empty,
                        completion.Text,
                        StringComparison.Ordinal))
                    {
                        explicitTextMutationNotificationsToSuppress--;
                        result = BindingDropApplicationResult(
                            WorkflowTemplateBindingDropEditorApplicationStatus.Rejected);
                        return;
                    }
                }
                catch
                {
                    explicitTextMutationNotificationsToSuppress--;
                    result = BindingDropApplicationResult(
                        WorkflowTemplateBindingDropEditorApplicationStatus.Rejected);
                    return;
                }

                // Only a confirmed write reaches this point, so the edited and changed callbacks
                // see exactly completion.Text.
                await PublishEditorTextChangeAsync(
                    completion.Text,
                    null,
                    Guid.Empty,
                    OnMessageTextEdited,
                    OnMessageTextChanged,
                    false);
            }

            // Equal start and end offsets collapse the selection, placing the caret without
            // selecting text.
            await SetTextSelectionAsync(
                completion.CaretOffset,
                completion.CaretOffset);

            if (completion.Refocus)
            {
                // Focus is given after the caret is placed, so the editor regains focus with the
                // caret at the drop position.
                await FocusAsync();
                // An API-driven focus may not raise a focus event, so start the
                // edit lifecycle explicitly.
                await EnsureFreshWorkflowTemplateBindingDropLifecycleAsync();
            }

            // The prepared drop is cleared only on the Applied path; rejected or not-ready
            // attempts leave it in place.
            preparedWorkflowTemplateBindingDrop = null;
            result = BindingDropApplicationResult(
                WorkflowTemplateBindingDropEditorApplicationStatus.Applied);
        });

        return result;
    }

    /// <summary>
    /// Every identity part must match, including the editor generation. An intent issued for an
    /// earlier generation is rejected even when the id, route, setting and slot still agree.
    /// </summary>
    private bool WorkflowTemplateBindingDropCompletionIdentityMatches(
        WorkflowTemplateBindingDropCompletionIntent completion)
    {
        return string.Equals(completion.EditorId, WorkflowTemplateBindingDropEditorId, StringComparison.Ordinal) &&
            completion.RouteToken == WorkflowTemplateBindingDropRouteToken &&
            completion.TargetSettingId == WorkflowTemplateBindingDropTargetSettingId &&
            string.Equals(completion.TemplateSlot, WorkflowTemplateBindingDropTemplateSlot, StringComparison.Ordinal) &&
            completion.EditorGeneration == workflowTemplateBindingDropEditorGeneration;
    }

    /// <summary>
    /// Each result carries the current editor id (empty when null) and generation, so the caller
    /// can tell which editor instance answered.
    /// </summary>
    private WorkflowTemplateBindingDropEditorApplicationResult BindingDropApplicationResult(
        WorkflowTemplateBindingDropEditorApplicationStatus status)
    {
        return new WorkflowTemplateBindingDropEditorApplicationResult(
            status,
            WorkflowTemplateBindingDropEditorId ?? string.Empty,
            workflowTemplateBindingDropEditorGeneration);
    }

    [Parameter]
    public IEditorCompletionSource? CompletionSource { get; set; }

    [Parameter]
    public IEditorTextCompletionSource? TextCompletionSource { get; set; }

    /// <summary>
    /// An explicit parameter wins; otherwise the message container is used when it implements the
    /// interface.
    /// </summary>
    private IEditorCompletionSource? EffectiveCompletionSource => CompletionSource ?? messageContainer as IEditorCompletionSource;

    private IEditorTextCompletionSource? EffectiveTextCompletionSource => TextCompletionSource ?? messageContainer as IEditorTextCompletionSource;

    private bool HasEffectiveCompletionSource => EffectiveCompletionSource is not null || EffectiveTextCompletionSource is not null;

    /// <summary>
    /// Path completion applies only to HL7 v2 messages with a path source. When text completion is
    /// also available, the callers below prefer text completion.
    /// </summary>
    private bool UsesPathCompletion => CurrentMessage.MessageType == MessageTypes.HL7V2 && EffectiveCompletionSource is not null;

    private bool UsesTextCompletion => SupportsTextVariableExpressions && EffectiveTextCompletionSource is not null;

    /// <summary>
    /// Runs from OnParametersSet: once completion is switched off or no source remains, pending
    /// lookups are cancelled and the suggest widget is hidden.
    /// </summary>
    private void HandleCompletionParametersSet()
    {
        if (!CompletionEnabled || !CompletionPopupEnabled || !HasEffectiveCompletionSource)
        {
            ResetCompletionAutoTriggerState(true);
        }
    }

    /// <summary>
    /// Registers this component with the JS side as the completion provider for NameControlId, or
    /// unregisters it when completion cannot run. The object reference is created once and reused,
    /// so repeated calls re-register the same reference.
    /// </summary>
    private async Task InitializeCompletionAsync()
    {
        if (!CompletionEnabled ||
            !CompletionPopupEnabled ||
            !HasEffectiveCompletionSource ||
            editorx is null)
        {
            await UnregisterCompletionSourceAsync();
            return;
        }

        completionJsObjectRef ??= DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync("blazorMonaco.editor.registerCompletionSource", NameControlId, completionJsObjectRef);
        completionSourceRegistered = true;
    }

    /// <summary>
    /// Runs through the coordinator so it is ordered with other lifecycle work. The active
    /// lifecycle is taken and OnEditEnded captured before cleanup, and the finally block still
    /// reports the end if a cleanup step throws.
    /// </summary>
    private Task EditorDisposed(MonacoEditorBase _)
    {
        return CurrentEditLifecycleCoordinator.RunAsync(async () =>
        {
            appliedReliableMultilineEnter = null;

            Guid? lifecycleId = TakeActiveEditLifecycle();
            EventCallback<Guid> editEnded = OnEditEnded;
            try
            {
                await ClearTextVariableExpressionPointerActivationAsync();
                await ClearTextVariablePillsAsync();
                await UnregisterCompletionSourceAsync();
                // Commands and the completion flag belong to the disposed editor instance, so they
                // are cleared for the next initialization.
                registeredKeyboardCommands.Clear();
                editorCommandsInitialized = false;
                ResetCompletionAutoTriggerState();
            }
            finally
            {
                if (lifecycleId is not null)
                {
                    await editEnded.InvokeAsync(lifecycleId.Value);
                }
            }
        });
    }

    /// <summary>
    /// A new model invalidates the previous suggest context and pills, so completion is reset,
    /// registered again and the pills rebuilt.
    /// </summary>
    private async Task EditorModelChanged(ModelChangedEvent _)
    {
        ResetCompletionAutoTriggerState(true);
        await InitializeCompletionAsync();
        await RefreshTextVariablePillsAsync(null);
    }

    /// <summary>
    /// Called from JS when the editor asks for items at a 1-based position. It returns null,
    /// meaning no items, when completion is off, no source applies, no lookup succeeds or no
    /// replace range can be built. A model's own ReplaceRange wins. Otherwise the range is derived
    /// from the model path, falling back to the lookup path when the model path is blank.
    /// </summary>
    [JSInvokable]
    public async ValueTask<EditorJsCompletionResult?> ProvideCompletionItemsAsync(int lineNumber, int column)
    {
        if (!CompletionEnabled ||
            !CompletionPopupEnabled ||
            editorx is null ||
            !HasEffectiveCompletionSource ||
            !(UsesPathCompletion || UsesTextCompletion))
        {
            return null;
        }

        CompletionLookupResult? lookup = UsesTextCompletion
            ? await ResolveTextCompletionLookupAsync(lineNumber, column)
            : await ResolveCompletionLookupAsync(lineNumber, column);
        if (lookup is null)
        {
            return null;
        }

        EditorCompletionModel model = lookup.Model;
        Range? replaceRange = model.ReplaceRange ??
            await CreateReplaceRangeAsync(string.IsNullOrWhiteSpace(model.Path) ? lookup.Path : model.Path, model.ReplaceWholePart, lineNumber, column);
        if (replaceRange is null)
        {
            return null;
        }

        return new EditorJsCompletionResult
        {
            Path = model.Path,
            Title = model.Title,
            CurrentValueText = model.CurrentValueText,
            ReplaceRange = replaceRange,
            Items = model.Items
        };
    }

    /// <summary>
    /// Opens the suggest widget automatically as the caret moves. A first lookup checks whether the
    /// caret is still on the path whose widget is already visible; if so nothing changes. Otherwise
    /// any pending lookup is cancelled and a second lookup runs under a new token. Its result is
    /// used only if that token was not cancelled and no suppression happened in the meantime.
    /// </summary>
    private async Task UpdateCompletionFromCursorAsync(CursorPositionChangedEvent cursorEvent, Selection? selection, string? path)
    {
        if (!CompletionEnabled ||
            !CompletionPopupEnabled ||
            !HasEffectiveCompletionSource ||
            editorx is null ||
            !(UsesPathCompletion || UsesTextCompletion) ||
            !IsCollapsedSelection(selection))
        {
            ResetCompletionAutoTriggerState(true);
            return;
        }

        if (IsCompletionTemporarilySuppressed())
        {
            ResetCompletionAutoTriggerState(true);
            return;
        }

        string normalizedPath = path?.Trim() ?? string.Empty;
        Position? cursorPosition = cursorEvent?.Position;
        // Monaco positions are 1-based, so a zero or negative line or column means there is no
        // usable caret.
        if (cursorPosition is null || cursorPosition.LineNumber <= 0 || cursorPosition.Column <= 0)
        {
            ResetCompletionAutoTriggerState(true);
            return;
        }

        CompletionLookupResult? lookup;
        try
        {
            lookup = UsesTextCompletion
                ? await ResolveTextCompletionLookupAsync(cursorPosition.LineNumber, cursorPosition.Column)
                : await ResolveCompletionLookupAsync(cursorPosition.LineNumber, cursorPosition.Column, normalizedPath);
        }
        catch (JSException e) when (IsMissingEditorException(e))
        {
            ResetCompletionAutoTriggerState(true);
            return;
        }
        catch
        {
            ResetCompletionAutoTriggerState(true);
            return;
        }

        // A matching path is not enough on its own, because the user may have closed the widget;
        // visibility is checked before skipping.
        bool alreadyTriggeredForPath =
            lookup is not null &&
            string.Equals(currentAutoCompletionPath, lookup.Path, StringComparison.Ordinal);

        if (alreadyTriggeredForPath)
        {
            alreadyTriggeredForPath = await IsSuggestWidgetVisibleAsync();
        }

        if (alreadyTriggeredForPath)
        {
            return;
        }

        // Cancelling the previous source makes an older lookup that is still running stop at its
        // cancellation check instead of opening a stale widget.
        completionSuggestCts?.Cancel();
        completionSuggestCts?.Dispose();

        CancellationTokenSource cts = new CancellationTokenSource();
        completionSuggestCts = cts;
        // The version is captured before awaiting. Any SuppressCompletionTemporarily call during
        // the lookup increments it, and the mismatch below then discards this result.
        int suppressionVersion = completionSuppressionVersion;

        try
        {
            lookup = UsesTextCompletion
                ? await ResolveTextCompletionLookupAsync(cursorPosition.LineNumber, cursorPosition.Column, cts.Token)
                : await ResolveCompletionLookupAsync(cursorPosition.LineNumber, cursorPosition.Column, normalizedPath, cts.Token);

            if (cts.IsCancellationRequested)
            {
                return;
            }

            if (suppressionVersion != completionSuppressionVersion || IsCompletionTemporarilySuppressed())
            {
                ResetCompletionAutoTriggerState(true);
                return;
            }

            if (lookup is not null)
            {
                currentAutoCompletionPath = lookup.Path;
                await InitializeCompletionAsync();
                await TriggerSuggestAsync();
                return;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
        }

        // Reached when the lookup found nothing or threw. State is reset only if this call's
        // source is still current, so an older event cannot cancel a newer event's pending lookup.
        if (ReferenceEquals(cts, completionSuggestCts))
        {
            ResetCompletionAutoTriggerState(true);
        }
    }

    /// <summary>
    /// Opens completion on a plain left click inside text. Non-primary buttons and clicks in the
    /// empty space after the last line instead suppress completion for 450 ms, which also hides the
    /// widget.
    /// </summary>
    private async Task HandleCompletionMouseDownAsync(EditorMouseEvent mouseEvent)
    {
        if (!CompletionEnabled ||
            !CompletionPopupEnabled ||
            !HasEffectiveCompletionSource ||
            editorx is null ||
            !(UsesPathCompletion || UsesTextCompletion) ||
            mouseEvent?.Event is null)
        {
            return;
        }

        if (IsCompletionTemporarilySuppressed())
        {
            return;
        }

        bool leftButton = mouseEvent.Event.LeftButton;
        bool nonPrimaryButton = mouseEvent.Event.RightButton || mouseEvent.Event.MiddleButton;
        // The raw DOM button value can correct the wrapped flags: 0 is the primary button, while 1
        // and 2 are the middle and secondary buttons.
        if (TryGetBrowserEventNumber(mouseEvent.Event.BrowserEvent, "button", out double browserButton))
        {
            if (!leftButton && browserButton == 0)
            {
                leftButton = true;
            }

            if (browserButton == 1 || browserButton == 2)
            {
                nonPrimaryButton = true;
            }
        }

        if (!leftButton || nonPrimaryButton)
        {
            SuppressCompletionTemporarily(milliseconds: 450);
            return;
        }

        if (IsClickBelowLastLine(mouseEvent))
        {
            SuppressCompletionTemporarily(milliseconds: 450);
            return;
        }

        Position? position = mouseEvent.Target?.Position;
        if (position is null || position.LineNumber <= 0 || position.Column <= 0)
        {
            return;
        }

        Selection? selection = await editorx.GetSelection();
        if (!IsCollapsedSelection(selection))
        {
            return;
        }

        int column = position.Column;
        // The parser takes a 0-based column, so Monaco's 1-based column is reduced by one and
        // clamped at 0. The parse runs on the thread pool via Task.Run.
        string path = UsesPathCompletion
            ? (await Task.Run(() => messageParser.GetPathAtLocation(column - 1 < 0 ? 0 : column - 1, position.LineNumber)))?.Trim() ?? string.Empty
            : string.Empty;

        CompletionLookupResult? lookup = UsesTextCompletion
            ? await ResolveTextCompletionLookupAsync(position.LineNumber, position.Column)
            : await ResolveCompletionLookupAsync(position.LineNumber, position.Column, path);
        if (lookup is null)
        {
            ResetCompletionAutoTriggerState(true);
            return;
        }

        // A visible widget already showing this path is left alone rather than triggered again.
        if (await IsSuggestWidgetVisibleAsync() &&
            string.Equals(currentAutoCompletionPath, lookup.Path, StringComparison.Ordinal))
        {
            return;
        }

        currentAutoCompletionPath = lookup.Path;
        await InitializeCompletionAsync();
        await TriggerSuggestAsync();
    }

    /// <summary>
    /// Builds a request from the whole editor text and the caret, asks the text source for a model,
    /// and returns it only when it has items. The result path prefers the model's path and falls
    /// back to the request path, which is empty as built below.
    /// </summary>
    private async ValueTask<CompletionLookupResult?> ResolveTextCompletionLookupAsync(
        int lineNumber,
        int column,
        CancellationToken cancellationToken = default)
    {
        IEditorTextCompletionSource? source = EffectiveTextCompletionSource;
        if (source is null || editorx is null || lineNumber <= 0 || column <= 0)
        {
            return null;
        }

        EditorCompletionRequest? request = await CreateTextCompletionRequestAsync(lineNumber, column, cancellationToken);
        if (request is null)
        {
            return null;
        }

        EditorCompletionModel? model = await source.GetCompletionAsync(request, cancellationToken);
        if (model is null || !model.HasItems)
        {
            return null;
        }

        string resolvedPath = string.IsNullOrWhiteSpace(model.Path) ? request.Path : model.Path;
        resolvedPath ??= string.Empty;
        return new CompletionLookupResult(resolvedPath, model);
    }

    private async Task<EditorCompletionRequest?> CreateTextCompletionRequestAsync(
        int lineNumber,
        int column,
        CancellationToken cancellationToken)
    {
        try
        {
            // The null-forgiving operator relies on the caller's editorx null check.
            string? fullText = await editorx!.GetValue();
            string text = fullText ?? string.Empty;
            int offset = await editorx.GetOffsetAt(new Position
            {
                LineNumber = lineNumber,
                Column = column
            });
            cancellationToken.ThrowIfCancellationRequested();

            // The offset is clamped into 0..text.Length so it stays valid for the text snapshot
            // sent with it; for example, an offset of 12 against 10 characters becomes 10.
            return new EditorCompletionRequest
            {
                MessageType = CurrentMessage.MessageType,
                LineNumber = lineNumber,
                Column = column,
                Offset = Math.Max(0, Math.Min(offset, text.Length)),
                Text = text,
                LineText = GetLineText(text, lineNumber),
                Path = string.Empty
            };
        }
        catch (JSException e) when (IsMissingEditorException(e))
        {
            return null;
        }
    }

    private static string GetLineText(string text, int lineNumber)
    {
        if (string.IsNullOrEmpty(text) || lineNumber <= 0)
        {
            return string.Empty;
        }

        int currentLine = 1;
        int lineStart = 0;
        for (int index = 0; index < text.Length; index++)
        {
            if (currentLine == lineNumber)
            {
                int lineEnd = text.IndexOfAny(new[] { '\r', '\n' }, index);
                return lineEnd < 0 ? text[lineStart..] : text[lineStart..lineEnd];
            }

            if (text[index] == '\n')
            {
                currentLine++;
                lineStart = index + 1;
            }
        }

        return currentLine == lineNumber ? text[lineStart..] : string.Empty;
    }

    /// <summary>
    /// Finds the nearest path that has completion items. The preferred path is tried first. The
    /// parser is then asked for the path at each column, from the caret back at most 48 columns,
    /// never going below column 1. Example: a caret at column 60 probes columns 60 down to 12,
    /// while a caret at column 10 probes 10 down to 1.
    /// </summary>
    private async ValueTask<CompletionLookupResult?> ResolveCompletionLookupAsync(
        int lineNumber,
        int column,
        string? preferredPath = null,
        CancellationToken cancellationToken = default)
    {
        if (EffectiveCompletionSource is null || lineNumber <= 0 || column <= 0)
        {
            return null;
        }

        // Paths already queried are skipped, so many columns inside one field cost a single source
        // query.
        HashSet<string> seenPaths = new HashSet<string>(StringComparer.Ordinal);

        async ValueTask<CompletionLookupResult?> TryResolvePathAsync(string? candidatePath)
        {
            // A cancelled lookup yields null here. Task.Run below may still throw
            // OperationCanceledException, which UpdateCompletionFromCursorAsync catches.
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            string normalizedPath = candidatePath?.Trim() ?? string.Empty;
            // An empty path is recorded too, so a null or blank path is sent to the source at most
            // once per lookup.
            if (!seenPaths.Add(normalizedPath))
            {
                return null;
            }

            EditorCompletionModel? didModel = EffectiveCompletionSource!.GetCompletion(CurrentMessage, normalizedPath);
            if (didModel?.HasItems == true)
            {
                return new CompletionLookupResult(string.IsNullOrWhiteSpace(didModel.Path) ? normalizedPath : didModel.Path, didModel);
            }

            return null;
        }

        CompletionLookupResult? result = await TryResolvePathAsync(preferredPath);
        if (result is not null)
        {
            return result;
        }

        int minimumColumn = Math.Max(column - 48, 1);
        for (int probeColumn = column; probeColumn >= minimumColumn; probeColumn--)
        {
            // Parser columns are 0-based, so each 1-based probe column is reduced by one.
            string? candidatePath = await Task.Run(
                () => messageParser.GetPathAtLocation(probeColumn == 0 ? 0 : probeColumn - 1, lineNumber),
                cancellationToken);

            result = await TryResolvePathAsync(candidatePath);
            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Without replaceWholePart, the range is empty at the caret, so the chosen item is inserted
    /// there. Otherwise the parser's location for the path is turned into a Monaco range according
    /// to how the location is expressed. A missing location or an unknown kind gives null, which
    /// makes ProvideCompletionItemsAsync return no result.
    /// </summary>
    private async Task<Range?> CreateReplaceRangeAsync(string path, bool replaceWholePart, int lineNumber, int column)
    {
        if (editorx is null)
        {
            return null;
        }

        if (!replaceWholePart)
        {
            return new Range(lineNumber, column, lineNumber, column);
        }

        MessageLocation? location = messageParser.GetLocationByPath(path);
        if (location is null)
        {
            return null;
        }

        switch (location.MessageLocationType)
        {
            // The location is an absolute start offset plus a length.
            case MessageLocationTypes.StartAndLength:
            {
                return await CreateRangeFromOffsetsAsync(location.Start, location.Length);
            }
            case MessageLocationTypes.LineAndColumnAndLength:
            {
                // The line and column start is converted to an offset, so the length can be added
                // in offset space even across line ends.
                int startOffset = await editorx.GetOffsetAt(new Position
                {
                    LineNumber = location.Line,
                    Column = location.Column
                });

                return await CreateRangeFromOffsetsAsync(startOffset, location.Length);
            }
            case MessageLocationTypes.LineColumnAndEndLineColumn:
            {
                // Both ends are already editor positions, so no conversion is needed.
                return new Range(location.Line, location.Column, location.EndLine, location.EndColumn);
            }
            case MessageLocationTypes.LineColumnAndEndLineColumnAndLengthAfterEndPosition:
            {
                // The end position is pushed forward LengthAfterEndPosition characters through
                // offsets; for example, an end at offset 40 with 3 more characters gives the
                // position of offset 43.
                int endOffset = await editorx.GetOffsetAt(new Position
                {
                    LineNumber = location.EndLine,
                    Column = location.EndColumn
                });

                Position position = await editorx.GetPositionAt(endOffset + location.LengthAfterEndPosition);
                return new Range(location.Line, location.Column, position.LineNumber, position.Column);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// A negative start or length is clamped to 0; for example, start 5 with length -2 gives an
    /// empty range at offset 5.
    /// </summary>
    private async Task<Range> CreateRangeFromOffsetsAsync(int startOffset, int length)
    {
        Position start = await editorx!.GetPositionAt(startOffset < 0 ? 0 : startOffset);
        Position end = await editorx.GetPositionAt(Math.Max(startOffset + (length < 0 ? 0 : length), 0));

        return new Range(start.LineNumber, start.Column, end.LineNumber, end.Column);
    }

    /// <summary>
    /// A null selection counts as collapsed, so callers treat an unknown selection like a plain
    /// caret.
    /// </summary>
    private static bool IsCollapsedSelection(Selection? selection)
    {
        return selection is null ||
            (
                selection.StartLineNumber == selection.EndLineNumber &&
                selection.StartColumn == selection.EndColumn
            );
    }

    /// <summary>
    /// Compares the current time with a UTC tick deadline read atomically.
    /// </summary>
    private bool IsCompletionTemporarilySuppressed()
    {
        return DateTime.UtcNow.Ticks < Interlocked.Read(ref suppressCompletionUntilUtcTicks);
    }

    /// <summary>
    /// Moves the deadline to now plus the given milliseconds and bumps the version, so an in-flight
    /// cursor lookup can detect suppression that happened while it was awaiting. The exchange
    /// replaces the deadline even when the new one is earlier than the current one.
    /// </summary>
    private void SuppressCompletionTemporarily(int milliseconds = 450, bool clearSuggestWidget = true)
    {
        Interlocked.Exchange(ref suppressCompletionUntilUtcTicks, DateTime.UtcNow.AddMilliseconds(milliseconds).Ticks);
        Interlocked.Increment(ref completionSuppressionVersion);
        ResetCompletionAutoTriggerState(clearSuggestWidget);
    }

    /// <summary>
    /// Cancels and drops any pending auto-trigger lookup and forgets the last triggered path, so
    /// the next cursor event may trigger again. Hiding the widget is not awaited, and
    /// HideSuggestWidgetAsync swallows its own errors.
    /// </summary>
    private void ResetCompletionAutoTriggerState(bool clearSuggestWidget = false)
    {
        completionSuggestCts?.Cancel();
        completionSuggestCts?.Dispose();
        completionSuggestCts = null;
        currentAutoCompletionPath = string.Empty;

        if (clearSuggestWidget)
        {
            _ = HideSuggestWidgetAsync();
        }
    }

    private async Task TriggerSuggestAsync()
    {
        if (editorx is null)
        {
            return;
        }

        // Suggest is triggered only while the text area has focus, so caret moves in an unfocused
        // editor do not open the widget.
        if (!await HasTextFocusAsync())
        {
            return;
        }

        await JS.InvokeVoidAsync("blazorMonaco.editor.triggerSuggest", NameControlId);
    }

    /// <summary>
    /// Public entry with a longer default of 1200 ms; it completes synchronously.
    /// </summary>
    public Task SuppressCompletionAsync(int milliseconds = 1200)
    {
        SuppressCompletionTemporarily(milliseconds);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Manual trigger: unlike the cursor and click handlers, it does not check the suppression
    /// deadline or the last triggered path.
    /// </summary>
    public async Task TriggerCompletionAsync()
    {
        if (!CompletionEnabled ||
            !CompletionPopupEnabled ||
            !HasEffectiveCompletionSource ||
            editorx is null ||
            !(UsesPathCompletion || UsesTextCompletion))
        {
            return;
        }

        await InitializeCompletionAsync();
        await TriggerSuggestAsync();
    }

    private async Task HideSuggestWidgetAsync()
    {
        if (editorx is null)
        {
            return;
        }

        try
        {
            await JS.InvokeVoidAsync("blazorMonaco.editor.hideSuggestWidget", NameControlId);
        }
        catch
        {
        }
    }

    public Task HideCompletionAsync()
    {
        return HideSuggestWidgetAsync();
    }

    public Task<bool> IsCompletionVisibleAsync()
    {
        return IsSuggestWidgetVisibleAsync();
    }

    /// <summary>
    /// True only for a click on empty content whose target detail carries isAfterLines set to true,
    /// the space below the last line.
    /// </summary>
    private static bool IsClickBelowLastLine(EditorMouseEvent mouseEvent)
    {
        return mouseEvent.Target?.Type == MouseTargetType.CONTENT_EMPTY &&
            TryGetJsonBoolean(mouseEvent.Target.Detail, "isAfterLines", out bool isAfterLines) &&
            isAfterLines;
    }

    /// <summary>
    /// Any JS failure counts as not visible, so callers go on to trigger the widget again.
    /// </summary>
    private async Task<bool> IsSuggestWidgetVisibleAsync()
    {
        if (editorx is null)
        {
            return false;
        }

        try
        {
            return await JS.InvokeAsync<bool>("blazorMonaco.editor.isSuggestWidgetVisible", NameControlId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Calls JS only when a registration is recorded, and resets the flag in finally even if that
    /// call fails. It then disposes the object reference, and InitializeCompletionAsync creates a
    /// new one next time.
    /// </summary>
    private async Task UnregisterCompletionSourceAsync()
    {
        if (completionSourceRegistered)
        {
            try
            {
                await JS.InvokeVoidAsync("blazorMonaco.editor.unregisterCompletionSource", NameControlId);
            }
            catch
            {
                // Ignore dispose races.
            }
            finally
            {
                completionSourceRegistered = false;
            }
        }

        completionJsObjectRef?.Dispose();
        completionJsObjectRef = null;
    }

    /// <summary>
    /// Synchronous disposal starts the same shared disposal task without waiting for it.
    /// </summary>
    public void Dispose()
    {
        _ = EnsureLifecycleDisposalAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await EnsureLifecycleDisposalAsync();
    }

    /// <summary>
    /// Under the lock, the first caller creates the disposal task and every later caller receives
    /// that same task, so teardown runs once whichever dispose method is called and in whatever
    /// order.
    /// </summary>
    private Task EnsureLifecycleDisposalAsync()
    {
        lock (editLifecycleDisposalSync)
        {
            editLifecycleDisposalRequested = true;
            editLifecycleDisposalTask ??= CurrentEditLifecycleCoordinator.RunAsync(DisposeWithinLifecycleAsync);
            return editLifecycleDisposalTask;
        }
    }

    /// <summary>
    /// Takes the active lifecycle and captures OnEditEnded before DisposeCore runs, then reports
    /// the end last.
    /// </summary>
    private async Task DisposeWithinLifecycleAsync()
    {
        Guid? lifecycleId = TakeActiveEditLifecycle();
        EventCallback<Guid> editEnded = OnEditEnded;

        DisposeCore();

        if (lifecycleId is null)
        {
            return;
        }

        try
        {
            await editEnded.InvokeAsync(lifecycleId.Value);
        }
        catch
        {
            // The component is going away; never let host callbacks mask the disposal.
        }
    }

    /// <summary>
    /// isDisposed guards against a second run and is set first, so methods that check it stop
    /// touching the editor. Each external removal is wrapped separately, so one failure does not
    /// skip the rest.
    /// </summary>
    private void DisposeCore()
    {
        if (isDisposed)
        {
            return;
        }

        isDisposed = true;
        try
        {
            registeredMessageHighlighter?.RemoveControl(this);
            registeredMessageHighlighter = null;
        }
        catch
        {
        }
        try
        {
            MessageContainer?.RemoveControl(this);
        }
        catch
        {
        }
        try
        {
            editorx?.Dispose();
        }
        catch
        {
        }
        textVariableExpressionPointerReference?.Dispose();
        textVariableExpressionPointerReference = null;
        // Token sources are cancelled before disposal, so pending completion and hover work
        // observes cancellation.
        completionSuggestCts?.Cancel();
        completionSuggestCts?.Dispose();
        completionSuggestCts = null;
        completionJsObjectRef?.Dispose();
        completionJsObjectRef = null;
        hoverAdornerCts?.Cancel();
        hoverAdornerCts?.Dispose();
        hoverAdornerCts = null;
        hoverAdornerVisibilityCts?.Cancel();
        hoverAdornerVisibilityCts?.Dispose();
        hoverAdornerVisibilityCts = null;
    }

    [Parameter]
    public IEditorHoverAdornerSource? HoverAdornerSource { get; set; }

    private IEditorHoverAdornerSource? EffectiveHoverAdornerSource =>
        HoverAdornerSource ?? messageContainer as IEditorHoverAdornerSource;

    /// <summary>
    /// Hover state is cleared whenever the adorner is disabled, and completion availability is
    /// checked again on every parameter update.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        if (!HoverAdornerEnabled)
        {
            ClearHoverAdornerState(false);
        }

        HandleCompletionParametersSet();
    }

    /// <summary>
    /// Non-positive sizes keep the previous width and height, so a hidden or collapsed layout does
    /// not reset them to zero.
    /// </summary>
    private Task EditorLayoutChanged(EditorLayoutInfo layoutInfo)
    {
        if (layoutInfo is not null)
        {
            editorWidth = layoutInfo.Width > 0 ? layoutInfo.Width : editorWidth;
            editorHeight = layoutInfo.Height > 0 ? layoutInfo.Height : editorHeight;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A non-positive content height is ignored, so the last known height is kept.
    /// </summary>
    private Task EditorContentSizeChanged(ContentSizeChangedEvent contentSize)
    {
        if (contentSize is not null && contentSize.ContentHeight > 0)
        {
            editorContentHeight = contentSize.ContentHeight;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Each event takes a new version, and after each await a newer mouse event makes this one
    /// stop. If the pointer left the text onto the hover adorner, the adorner is kept alive.
    /// Otherwise the exit is recorded, the text-variable range is cleared, and the hover fades out.
    /// </summary>
    private async Task MouseLeft(EditorMouseEvent e)
    {
        long eventVersion = ++mouseHoverEventVersion;
        bool isPointerOverHoverAdorner = await IsPointerOverHoverAdornerAsync(e);

        if (eventVersion != mouseHoverEventVersion)
        {
            return;
        }

        if (isPointerOverHoverAdorner)
        {
            hoverAdornerPointerInside = true;
            RefreshHoverAdornerLifetime();

            await InvokeAsync(StateHasChanged);
            return;
        }

        RegisterMouseExit(e);

        await PublishTextVariableRangeAsync(null, HighlighterType.MouseMove);

        if (eventVersion != mouseHoverEventVersion)
        {
            return;
        }

        await ClearMouseHoverAsync(fadeHoverAdorner: true);
    }

    /// <summary>
    /// Marks the pointer as inside the adorner; when an adorner is shown, its lifetime is extended
    /// and the component re-renders.
    /// </summary>
    private async Task HoverAdornerMouseEntered(MouseEventArgs e)
    {
        hoverAdornerPointerInside = true;

        if (hoverAdornerModel is not null)
        {
            RefreshHoverAdornerLifetime();

            await InvokeAsync(StateHasChanged);
        }
    }
}
