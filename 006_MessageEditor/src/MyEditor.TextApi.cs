/*
 * Hosts the Monaco-based message editor's parameters, render hooks and text API, all of which
 * drive the editor through JS interop. SetMessage and the MessageTypeSet overloads copy a new type
 * and text into CurrentMessage, switch the Monaco language and options, rebuild messageParser and
 * refresh pills and hover state. Insert and replace calls go through RunExplicitTextMutationAsync,
 * which queues them on the shared edit lifecycle coordinator, compares the text before and after,
 * and publishes only real changes, optionally ending and restarting the user's focused edit
 * lifecycle. Keyboard commands are kept in dictionaries and bound to Monaco once command
 * registration is initialized. Most interop failures are swallowed so that a disposed or inactive
 * editor does not break the host.
 */
using DravaZo;
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;
using MessageEditor.Bridge;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MessageEditor
{ 
    public partial class MyEditor
    {
        /// <summary>Consumer-owned edit lifecycle coordinator shared by text and destination edits.</summary>
        [Parameter] public EditorEditLifecycleCoordinator? EditLifecycleCoordinator { get; set; }

        /// <summary>Notifies the host after text edit lifecycle events for this editor.</summary>
        [Parameter] public EventCallback<Guid> OnEditStarted { get; set; }

        /// <summary>Notifies the host after text edit lifecycle events for this editor.</summary>
        [Parameter] public EventCallback<Guid> OnEditEnded { get; set; }

        /// <summary>
        /// Host callbacks for paste and native drag events; the drag callbacks are the ones that
        /// receive browser drags when RouteDragOverToMouseMove is set.
        /// </summary>
        [Parameter] public EventCallback<EditorPasteTextEvent> OnPasteText { get; set; }
        [Parameter] public EventCallback<DragEventArgs> OnDragOver { get; set; }
        [Parameter] public EventCallback<DragEventArgs> OnDragLeave { get; set; }
        [Parameter] public EventCallback<DragEventArgs> OnDrop { get; set; }

        /// <summary>
        /// Supplemental native browser drag routing. Monaco still owns internal drags; HTML5 drags are redispatched as mouse moves so
        /// internal mechanisms like BlockHighlighter remain active while the file shelf receives the browser drag events.
        /// </summary>
        [Parameter] public bool RouteDragOverToMouseMove { get; set; }

        /// <summary>
        /// Falls back to an empty string when CurrentMessage is null, so the hover label never
        /// renders as null.
        /// </summary>
        private string DragHoverMessageType => CurrentMessage?.MessageType.ToString() ?? string.Empty;

        [Parameter]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// A highlighter that outlives this component sees it as inactive once isDisposed is set,
        /// even if the parameter is still true.
        /// </summary>
        public bool IsMessageHighlighterActive => MessageHighlighterActive && !isDisposed;

        [Parameter]
        public bool UseContainerDimensions { get; set; }

        [Parameter]
        public bool CompactSingleLine { get; set; }

        [Parameter]
        public string? SemanticWrapProfile { get; set; }

        [Parameter]
        public string? SemanticWrapDelimiter { get; set; }

        [Parameter]
        public bool HideVerticalScrollbar { get; set; }

        [Parameter]
        public bool ReliableMultilineEnter { get; set; }

        private string GetEditorRootCssClass()
        {
            // The base class is always present and each optional part is appended with a leading
            // space; for example, EditorCssClass "wide", ReadOnly true and theme "vs-dark" give
            // "hl7-editor-root wide hl7-editor-root--readonly hl7-editor-root--dark".
            System.Text.StringBuilder classNames = new System.Text.StringBuilder("hl7-editor-root");

            if (!string.IsNullOrWhiteSpace(EditorCssClass)) {
                classNames.Append(' ');
                classNames.Append(EditorCssClass);
            }

            if (ReadOnly) {
                classNames.Append(" hl7-editor-root--readonly");
            }

            if (IsDarkEditorTheme()) {
                classNames.Append(" hl7-editor-root--dark");
            }

            return classNames.ToString();
        }

        private bool IsDarkEditorTheme()
        {
            // This is a case-insensitive substring test: "vs-dark" and "hc-Dark" count as dark,
            // while "vs" does not.
            return EditorTheme.Contains("dark", System.StringComparison.OrdinalIgnoreCase);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Themes are initialized only once, but deltas and the drop-ready publication run
            // after every render.
            if (firstRender) {
                await JS.InvokeVoidAsync("initThemes");
            }

            await InitializeDeltas();
            await PublishWorkflowTemplateBindingDropEditorReadyAsync();
            await base.OnAfterRenderAsync(firstRender);
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
            await ApplyWorkflowTemplateBindingDropParametersAsync();

            // Only a false-to-true change counts, so later parameter passes with the highlighter
            // still active do not refresh overlays again.
            bool becameHighlighterActive = MessageHighlighterActive && appliedMessageHighlighterActive == false;
            appliedMessageHighlighterActive = MessageHighlighterActive;

            // Any difference in the version, up or down, triggers exactly one pill refresh,
            // because the applied value catches up immediately.
            bool refreshTextVariableDisplayTokens = appliedTextVariableDisplayTokenRefreshVersion != TextVariableDisplayTokenRefreshVersion;
            appliedTextVariableDisplayTokenRefreshVersion = TextVariableDisplayTokenRefreshVersion;

            // The multiline-enter and wrap settings are reapplied on every parameter pass once
            // Monaco exists; the wrap call passes false here, while a type change passes true.
            if (editorx != null) {
                await ApplyReliableMultilineEnterAsync();
                await ApplySemanticWrapAsync(false);

                if (refreshTextVariableDisplayTokens) {
                    ClearHoverAdornerState(true);
                    await RefreshTextVariablePillsAsync();
                }
            }

            // The theme is pushed only when it differs ordinally from the last theme applied, so
            // SetTheme is not called on every pass.
            if (!string.Equals(appliedEditorTheme, EditorTheme, System.StringComparison.Ordinal)) {
                appliedEditorTheme = EditorTheme;
                await MonacoEditorBase.SetTheme(EditorTheme);
            }

            // Re-render region overlays after parent-driven data refresh completes.
            // The same active-state transition can occur before Monaco or its selected
            // message container are attached, so use the registration retry point as well.
            if (becameHighlighterActive && editorx != null) {
                // Overlays are refreshed only if a highlighter actually registered this control
                // and it is the concrete MessageHighlighter type.
                if (registeredMessageHighlighter is MessageHighlighter messageHighlighter) {
                    await messageHighlighter.RefreshControlAsync(this);
                }
            }
        }

        /// <summary>
        /// Does nothing when disposed or when both type and text already match. New values are
        /// copied into CurrentMessage before any Monaco call, so the state is current even if
        /// Monaco is missing.
        /// </summary>
        public async Task SetMessage(IMessage message)
        {
            if (isDisposed) {
                return;
            }

            if (message.MessageType != CurrentMessage.MessageType || message.Text != CurrentMessage.Text) {

                bool hasTypeChanged = message.MessageType != CurrentMessage.MessageType;
                bool hasTextChanged = message.Text != CurrentMessage.Text;

                CurrentMessage.Text = message.Text;
                CurrentMessage.MessageType = message.MessageType;
                ResetInteractiveHighlightState();

                // Without a Monaco instance, only the parser is rebuilt; the hover, completion and
                // pill refresh at the end is skipped.
                if (editorx == null) {
                    messageParser = MessageParser.GetMessageParser(new Message(CurrentMessage.Text, CurrentMessage.MessageType));
                    messageParser.SetMessage(CurrentMessage.Text);

                    return;
                }

                try {
                    // The type is applied before the text, so Monaco has the new language and a
                    // matching parser exists before the value changes.
                    if (hasTypeChanged) {
                        await MessageTypeSet(message.MessageType);

                        messageParser = MessageParser.GetMessageParser(new Message(message.Text, message.MessageType));
                        messageParser.SetMessage(CurrentMessage.Text);
                    }

                    if (hasTextChanged) {
                        await editorx.SetValue(message.Text);

                        // The text is read back from Monaco rather than taken from message.Text,
                        // so CurrentMessage and the parser reflect what the editor actually holds.
                        string text = await editorx.GetValue();

                        CurrentMessage.Text = text;
                        messageParser.SetMessage(text);
                    }
                }
                catch (JSException ex) when (IsMissingEditorException(ex)) {
                    // If the Monaco instance has vanished mid-call, the parser is rebuilt from
                    // CurrentMessage, which already holds the new type and text.
                    messageParser = MessageParser.GetMessageParser(new Message(CurrentMessage.Text, CurrentMessage.MessageType));
                    messageParser.SetMessage(CurrentMessage.Text);
                    return;
                }

                // Reached only after Monaco accepted the change.
                ClearHoverAdornerState(true);
                ResetCompletionAutoTriggerState(false);
                await RefreshTextVariablePillsAsync(CurrentMessage.Text);
            }
        }

        public async Task<EditorTextSelection> GetTextSelectionAsync()
        {
            // With no editor, or when interop fails, an empty EditorTextSelection is returned, so
            // callers never get null.
            if (editorx == null) {
                return new EditorTextSelection();
            }

            try {
                return await JS.InvokeAsync<EditorTextSelection>("blazorMonaco.editor.getTextSelectionOffsets", NameControlId);
            }
            catch {
                return new EditorTextSelection();
            }
        }

        public async Task SetTextSelectionAsync(int startOffset, int endOffset)
        {
            if (editorx == null) {
                return;
            }

            try {
                // Offsets are passed straight through to the JS helper for this control's id.
                await JS.InvokeVoidAsync("blazorMonaco.editor.setTextSelectionOffsets", NameControlId, startOffset, endOffset);
            }
            catch {
                // The owning editor may be disposed or inactive when a batched consumer flushes commands.
            }
        }

        public Task InsertTextAsync(string text)
        {
            // Null text becomes empty. Interop errors are swallowed, and change notifications come
            // only from the surrounding wrapper when the document actually changed.
            return RunExplicitTextMutationAsync(async () => {
                try {
                    await JS.InvokeVoidAsync("blazorMonaco.editor.insertText", NameControlId, text ?? string.Empty);
                }
                catch {
                }
            });
        }

        public Task ReplaceTextRangeAsync(int startOffset, int endOffset, string text)
        {
            return RunExplicitTextMutationAsync(async () => {
                try {
                    // Replaces the range from startOffset to endOffset; with the default
                    // arguments, focus behaviour is whatever the JS helper does.
                    await JS.InvokeVoidAsync("blazorMonaco.editor.replaceTextByOffset", NameControlId, startOffset, endOffset, text ?? string.Empty);
                }
                catch {
                }
            });
        }

        /// <summary>Replaces a document range without moving focus, for echo-free external synchronization.</summary>
        public Task ReplaceTextRangeWithoutFocusAsync(int startOffset, int endOffset, string text)
        {
            return RunExplicitTextMutationAsync(async () => {
                try {
                    // The trailing false is the only difference from ReplaceTextRangeAsync.
                    await JS.InvokeVoidAsync("blazorMonaco.editor.replaceTextByOffset", NameControlId, startOffset, endOffset, text ?? string.Empty, false);
                }
                catch {
                }
            });
        }

        /// <summary>
        /// selectionAfter, when given, holds startLine, startColumn, endLine, endColumn. Isolating
        /// the call from the focused edit makes this replacement its own lifecycle instead of
        /// merging it into the user's ongoing edit.
        /// </summary>
        public Task ReplaceTextRangeAsAtomicActionAsync(int startOffset, int endOffset, string text, int[] selectionAfter = null)
        {
            return RunExplicitTextMutationAsync(async () => {
                try {
                    await JS.InvokeVoidAsync("blazorMonaco.editor.replaceTextByOffset", NameControlId, startOffset, endOffset, text ?? string.Empty, true, true, selectionAfter);
                }
                catch {
                }
            }, isolateFromFocusedEdit: true);
        }

        public Task<bool> TryReplaceDocumentTextAsAtomicActionAsync(string text)
        {
            // Whole-document replacement with no selection mapping, so selectionAfter stays null.
            return TryReplaceDocumentTextAsAtomicActionAsync(text, null);
        }

        /// <summary>
        /// Returns false when disposed, when there is no editor, or on any exception, and true when
        /// the text already matches.
        /// </summary>
        public async Task<bool> TryReplaceDocumentTextAsAtomicActionAsync(string text, System.Func<(int Line, int Offset), (int Line, int Column)> mapPosition)
        {
            if (isDisposed || editorx == null) {
                return false;
            }

            try {
                string current = await editorx.GetValue() ?? string.Empty;
                string next = text ?? string.Empty;

                // An identical document returns early, so no replace, undo step or notification
                // happens.
                if (string.Equals(current, next, System.StringComparison.Ordinal)) {
                    return true;
                }

                int[] selectionAfter = null;
                // The selection anchor (SelectionStart) and cursor (Position) are mapped
                // separately, so a backwards selection keeps its direction; each call gets a line
                // and column pair.
                if (mapPosition != null) {
                    Selection selection = await editorx.GetSelection();
                    var start = mapPosition((selection.SelectionStartLineNumber, selection.SelectionStartColumn));
                    var end = mapPosition((selection.PositionLineNumber, selection.PositionColumn));
                    selectionAfter = new[] { start.Line, start.Column, end.Line, end.Column };
                }

                // Replaces the whole document as the range 0 to current.Length.
                await ReplaceTextRangeAsAtomicActionAsync(0, current.Length, next, selectionAfter);

                string afterValue = await editorx.GetValue() ?? string.Empty;
                // Counts any change as success, or an exact match with next. For example, with
                // current "A" and next "B", an afterValue of "A" returns false and "AB" returns
                // true.
                return !string.Equals(afterValue, current, System.StringComparison.Ordinal)
                    || string.Equals(afterValue, next, System.StringComparison.Ordinal);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// The accept flag is captured when the call is made, so a mutation requested after
        /// disposal was requested is dropped even if the coordinator runs it later.
        /// </summary>
        private Task RunExplicitTextMutationAsync(Func<Task> mutation, bool isolateFromFocusedEdit = false)
        {
            ArgumentNullException.ThrowIfNull(mutation);
            bool acceptEvent = !editLifecycleDisposalRequested && !isDisposed;
            return CurrentEditLifecycleCoordinator.RunAsync(async () => {
                if (!acceptEvent || isDisposed || editorx == null) {
                    return;
                }

                // Callbacks are captured once so that parameter changes during the awaits below
                // cannot switch the notification targets mid-mutation.
                EventCallback<EditorTextEditEvent> lifecycleTextEdited = OnMessageTextEdited;
                EventCallback<string> legacyTextChanged = OnMessageTextChanged;
                // Decided before the lifecycle is ended: a restart happens only if a lifecycle was
                // active and Monaco has focus.
                bool restartFocusedLifecycle = isolateFromFocusedEdit && activeEditLifecycleId.HasValue && await HasTextFocusAsync();
                // For isolated mutations, any active lifecycle is taken and reported as ended
                // before the edit runs.
                if (isolateFromFocusedEdit && TakeActiveEditLifecycle() is { } completedLifecycleId) {
                    await OnEditEnded.InvokeAsync(completedLifecycleId);
                }

                // Non-isolated mutations join the active focused lifecycle. Otherwise a fresh id
                // is created only when a TextEdited handler exists, and Guid.Empty is used when
                // none does.
                Guid? lifecycleId = isolateFromFocusedEdit ? null : activeEditLifecycleId;
                Guid nonFocusLifecycleId = !lifecycleId.HasValue && lifecycleTextEdited.HasDelegate ? Guid.NewGuid() : Guid.Empty;

                try {
                    string before = await editorx.GetValue();
                    await mutation();
                    string after = await editorx.GetValue();
                    // A mutation that leaves the text unchanged publishes nothing and leaves the
                    // suppression counter alone.
                    if (string.Equals(before, after, System.StringComparison.Ordinal)) {
                        return;
                    }

                    // The counter is raised once per changed mutation, before the change is
                    // published.
                    explicitTextMutationNotificationsToSuppress++;
                    await PublishEditorTextChangeAsync(
                        after,
                        lifecycleId,
                        nonFocusLifecycleId,
                        lifecycleTextEdited,
                        legacyTextChanged,
                        invokeMutationCallbacks: true);
                }
                catch {
                }
                finally {
                    // Runs even when the mutation threw or changed nothing. It starts a new
                    // lifecycle only if focus is still in Monaco, the editor is alive, and nothing
                    // else has started a lifecycle meanwhile.
                    if (restartFocusedLifecycle && !isDisposed && editorx != null && !activeEditLifecycleId.HasValue && await HasTextFocusAsync()) {
                        textVariableEditorHasFocus = true;
                        Guid nextLifecycleId = Guid.NewGuid();
                        activeEditLifecycleId = nextLifecycleId;
                        await OnEditStarted.InvokeAsync(nextLifecycleId);
                    }
                }
            });
        }

        /// <summary>Moves keyboard focus to this editor and leaves text untouched.</summary>
        public async Task FocusAsync()
        {
            // The call is a silent no-op before Monaco has been created.
            if (editorx == null) {
                return;
            }

            try {
                await editorx.Focus();
            }
            catch {
                // The editor may be disposed between the host request and the DOM focus call.
            }
        }

        /// <summary>Returns whether Monaco currently has keyboard focus.</summary>
        public async Task<bool> HasTextFocusAsync()
        {
            // With no editor, or when the interop call fails, the editor is reported as unfocused.
            if (editorx == null) {
                return false;
            }

            try {
                return await editorx.HasTextFocus();
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Adds a specific keyboard command via Monaco command registration instead of any event fired mechanism.
        /// </summary>
        public async Task RegisterKeyboardCommandAsync(int keyCode, Func<Task> command, string? context = null)
        {
            // A null command is ignored, and any existing binding for the key stays unchanged.
            if (command == null) {
                return;
            }

            // Registering an existing keyCode again replaces its handler and context. The Monaco
            // callback looks the handler up when it fires, so a new handler takes effect without
            // rebinding.
            keyboardCommands[keyCode] = command;
            keyboardCommandContexts[keyCode] = context;

            // Before initialization, entries wait in the dictionaries until
            // RegisterPendingKeyboardCommandsAsync binds them.
            if (editorCommandsInitialized) {
                await RegisterKeyboardCommandWithEditorAsync(keyCode);
            }
        }

        private async Task RegisterPendingKeyboardCommandsAsync()
        {
            editorCommandsInitialized = true;

            // The keys are copied so that registrations added during the awaits do not invalidate
            // the enumeration.
            foreach (int keyCode in new List<int>(keyboardCommands.Keys)) {
                await RegisterKeyboardCommandWithEditorAsync(keyCode);
            }
        }

        private async Task RegisterKeyboardCommandWithEditorAsync(int keyCode)
        {
            // The registered set keeps one Monaco binding per key code.
            if (editorx == null || registeredKeyboardCommands.Contains(keyCode)) {
                return;
            }

            try {
                keyboardCommandContexts.TryGetValue(keyCode, out string? context);

                await editorx.AddCommand(keyCode, (monacoEditor, commandKeyCode) =>
                {
                    // Monaco's callback is synchronous, so the command is dispatched onto the
                    // component's renderer context and left to run without being awaited.
                    _ = InvokeAsync(async () => {
                        if (keyboardCommands.TryGetValue(commandKeyCode, out var customCommand)) {
                            await customCommand();
                        }
                    });
                }, context);

                // A key is marked only after AddCommand succeeds, so a failed registration can be
                // retried by a later call.
                registeredKeyboardCommands.Add(keyCode);
            }
            catch (JSException ex) when (IsMissingEditorException(ex)) {
                // The editor can be disposed while command registration is still settling.
            }
            catch {
                // Keep editor rendering alive even if command registration fails.
            }
        }

        [Parameter]
        public IMessageContainer? MessageContainer
        {
            get => messageContainer;
            set => messageContainer = value;
        }

        [Parameter]
        public IMessageContainer? HighlightPathContainer { get; set; }

        [Parameter]
        public IMessageHighlighter? MessageHighlighter
        {
            get => messageHighlighter;
            set
            {
                // Reassigning the same instance is ignored, which avoids remove and add churn on
                // every parameter pass.
                if (ReferenceEquals(messageHighlighter, value)) {
                    return;
                }

                // The old registration is dropped before the swap, so a highlighter never keeps a
                // stale reference to this control.
                if (registeredMessageHighlighter != null) {
                    registeredMessageHighlighter.RemoveControl(this);
                    registeredMessageHighlighter = null;
                }

                messageHighlighter = value;

                // Before registration is ready, or after disposal, the new highlighter is only
                // stored, not registered.
                if (messageHighlighterRegistrationReady && messageHighlighter != null && !isDisposed) {
                    messageHighlighter.AddControl(this);
                    registeredMessageHighlighter = messageHighlighter;
                }
            }
        }

        [Parameter]
        public EditorInitialization? EditorInitialization
        {
            get
            {
                return editorInitialization;
            }
            set
            {
                editorInitialization = value;           
            }
        }

        protected async Task MessageTypeSet(MessageTypes messageType)
        {
            // Converts the enum to a Monaco language id, applies it, then requests a re-render.
            string messageTypeString = GetMessageTypeStringFromMessageType(messageType);
            await MessageTypeSet(messageTypeString, messageType);

            StateHasChanged();
        }

        private static string GetMessageTypeStringFromMessageType(MessageTypes messageType)
        {
            string returnValue = "";

            // HL7V2 and any unlisted type map to the empty string, and Text maps to "hl7".
            switch (messageType) {
                case MessageTypes.HL7V2:
                    returnValue = "";
                    break;
                case MessageTypes.TextWithVariables:
                    returnValue = "textwithvariables";
                    break;
                case MessageTypes.Text:
                    returnValue = "hl7";
                    break;
                case MessageTypes.XML:
                    returnValue = XmlSemanticWrapProfile;
                    break;
                case MessageTypes.JSON:
                    returnValue = JsonSemanticWrapProfile;
                    break;
                case MessageTypes.CSV:
                    returnValue = CsvSemanticWrapProfile;
                    break;
                case MessageTypes.SQL:
                    returnValue = "sql";
                    break;
                case MessageTypes.MessageStructure:
                    returnValue = "structure";
                    break;
            }

            return returnValue;
        }

        protected async Task MessageTypeSet(string messageType)
        {
            // This is the reverse of the enum-to-language mapping, and any unrecognized string,
            // including "", falls back to HL7V2. Round trips hold: Text to "hl7" to Text, and
            // HL7V2 to "" to HL7V2.
            MessageTypes messageTypeParsed = MessageTypes.HL7V2;

            switch (messageType) {
                case "hl7":
                    messageTypeParsed = MessageTypes.Text;
                    break;
                case XmlSemanticWrapProfile:
                    messageTypeParsed = MessageTypes.XML;
                    break;
                case JsonSemanticWrapProfile:
                    messageTypeParsed = MessageTypes.JSON;
                    break;
                case CsvSemanticWrapProfile:
                    messageTypeParsed = MessageTypes.CSV;
                    break;
                case "sql":
                    messageTypeParsed = MessageTypes.SQL;
                    break;
                case "structure":
                    messageTypeParsed = MessageTypes.MessageStructure;
                    break;
                case "textwithvariables":
                    messageTypeParsed = MessageTypes.TextWithVariables;
                    break;
            }

            await MessageTypeSet(messageType, messageTypeParsed);
        }

        /// <summary>
        /// editorx is used without a null check, so callers must ensure Monaco exists; SetMessage
        /// checks this before calling.
        /// </summary>
        private async Task MessageTypeSet(string messageTypeString, MessageTypes messagetype)
        {
            this.CurrentMessage.MessageType = messagetype;

            await MonacoEditorBase.SetModelLanguage(await editorx.GetModel(), messageTypeString);

            // TextWithVariables turns off auto-closing brackets and overtype, while every other
            // type uses the language defaults.
            await editorx.UpdateOptions(new GlobalEditorOptions {
                AutoClosingBrackets = messagetype == MessageTypes.TextWithVariables ? "never" : "languageDefined",
                AutoClosingOvertype = messagetype == MessageTypes.TextWithVariables ? "never" : "auto"
            });

            // The wrap profile is reapplied with true after the language switch, then completion
            // state is reset and pills are redrawn for the new type.
            await ApplySemanticWrapAsync(true);
            ResetCompletionAutoTriggerState(true);

            await RefreshTextVariablePillsAsync();

            StateHasChanged();
        }
    }
}
