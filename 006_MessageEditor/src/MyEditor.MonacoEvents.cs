/*
 * Sets up a Monaco editor from an initial message and display flags, and then handles the editor's
 * events: initialization, cursor moves, mouse moves, context-menu requests and text changes. On
 * initialization it reads the live editor text back into CurrentMessage and the parser. It then
 * applies completion, Enter handling, semantic wrap, keyboard commands, variable pills and
 * validation, in that order. Cursor and mouse handlers turn a line and column into a parser path
 * and publish it to the message highlighter as a Selected, Navigational or MouseMove highlight.
 * Mouse handling uses a version counter so a newer move abandons the older one. Text changes run
 * one at a time through an edit lifecycle coordinator.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MessageEditor.Bridge;
using Microsoft.JSInterop;
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;

namespace MessageEditor
{
    public partial class MyEditor : ComponentBase, IMessageContainerControl, IMessageHighlighterRangeControl, IMessageHighlighterControl, IMessageHighlighterActivationControl, IDisposable, IAsyncDisposable
    {
       /// <summary>
       /// Builds the options Monaco is created with, and as side effects loads the parser and
       /// registers this control with the highlighter and the message container. The parser must
       /// hold text before the options object is built, because the editor's initial Value is taken
       /// from messageParser.Text.
       /// </summary>
       private StandaloneEditorConstructionOptions EditorConstructionOptions(MonacoEditor editor)
        {
            // These defaults stay in force when there is no initialization message, so a bare
            // editor opens as HL7 with wrap, JSON handling and master registration all off.
            var language = "hl7";
            var isMasterContainer = false;
            bool isJson = false;
            if (EditorInitialization != null)
            {

                var inMessage = editorInitialization.Message();
                if (inMessage != null)
                {
                    // The parser is created from an empty message of the incoming type and only
                    // then given the real text, so the parser's kind depends solely on
                    // MessageType.
                    CurrentMessage = new Message(inMessage.Text, inMessage.MessageType);
                    messageParser = MessageParser.GetMessageParser(new Message("", inMessage.MessageType));
                    messageParser.SetMessage(inMessage.Text);
                    language = GetMessageTypeStringFromMessageType(inMessage.MessageType);
                    isJson = (inMessage.MessageType == MessageTypes.JSON);
                    isMasterContainer = editorInitialization.IsMasterContainer;
                }
                else
                {
                    // With an initialization object but no message, the parser is cleared and
                    // CurrentMessage is left as it was; the wrap profile below still reads
                    // CurrentMessage.MessageType.
                    messageParser.SetMessage("");
                }
            }
            else
                messageParser.SetMessage("MSH|^~\\&|DravaZo|Instance1x|DravaZo|Instance2|200911021022||MDM^T01^MDM_T01|64322|P|2.5.1\r\nEVN|T01|200911021022|200911021022|O|74357\r\nPID|1|103456|103456||Stanley^Jim^^||19780429|M|||19 Raymond St^^Albany^^5632^UK|||||M|CHR||46264212||||London|Y||\r\nPV1|1|I|CARE POINT^5^1^Instate^^C|R||||||||||||N|||8573245|||||||||||||||||||||||||200911011122|||||\r\nTXA|1|CN|RTF|||||20081126100756||||24567^FACIL||||34252.rtf|DO|R|AV|AC||| ");

            // Set before the highlighter registration below, so the highlighter already sees
            // registration as ready when AddControl runs.
            messageHighlighterRegistrationReady = true;

            if (this.MessageHighlighter != null)
            {
                this.MessageHighlighter.AddControl(this);
                // Records which highlighter actually received this control, kept apart from the
                // MessageHighlighter parameter, which can change.
                registeredMessageHighlighter = this.MessageHighlighter;
            }
            if (MessageContainer != null)
            {
                // A master editor joins the container as a normal control. A non-master one joins
                // as a slave only when the container is an InterfaceController, and as a normal
                // control otherwise.
                if (isMasterContainer)
                    MessageContainer.AddControl(this);
                else
                {
                    if (messageContainer is InterfaceController)
                        (messageContainer as InterfaceController).AddSlaveControl(this);
                    else
                        MessageContainer.AddControl(this);
                }
            }

            var completionPopupEnabled = CompletionPopupEnabled;
            // Reliable multiline Enter is forced off in compact single-line mode, since that
            // layout is meant to stay on one line.
            var effectiveReliableMultilineEnter = ReliableMultilineEnter && !CompactSingleLine;
            var semanticWrapProfile = GetEffectiveSemanticWrapProfile(CurrentMessage.MessageType);
            var semanticWrapDelimiter = GetEffectiveSemanticWrapDelimiter(semanticWrapProfile);
            // Only the HL7 profile sets "|" as the break-after character with an empty
            // break-before set, so long segments wrap after field separators. Every other profile
            // passes null and keeps Monaco's default break characters.
            var useHl7WordWrapSeparator = string.Equals(semanticWrapProfile, Hl7SemanticWrapProfile, StringComparison.Ordinal);
            // Many options use null to keep Monaco's own default and set an explicit false, "off",
            // "none" or 0 only to turn a feature off. When the completion popup is disabled, every
            // suggestion trigger is shut off. Monaco's built-in context menu is disabled whenever
            // OnFieldContextMenu has a handler, so HandleContextMenuAsync can show its own menu
            // instead.
            StandaloneEditorConstructionOptions editorConstructionOptions = new StandaloneEditorConstructionOptions
            {
                Theme = EditorTheme,
                Language = language,
                AutomaticLayout = true,
                FixedOverflowWidgets = true,
                Contextmenu = !OnFieldContextMenu.HasDelegate,
                WordWrap = GetSemanticWordWrapMode(semanticWrapProfile, isJson),
                WordWrapBreakAfterCharacters = useHl7WordWrapSeparator ? "|" : null,
                WordWrapBreakBeforeCharacters = useHl7WordWrapSeparator ? string.Empty : null,
                IntegrationSoupSemanticWrapProfile = semanticWrapProfile,
                IntegrationSoupSemanticWrapDelimiter = semanticWrapDelimiter,
                Dimension = UseContainerDimensions ? null : new Dimension
                {
                    Height = EditorHeight,
                    Width = EditorWidth
                },
                Minimap = new MinimapOptions
                {
                    Enabled = false
                },
                Folding = false,
                OccurrencesHighlight = false,
                LineNumbersMinChars = CompactSingleLine ? 0 : 1,
                LineDecorationsWidth = CompactSingleLine ? "0" : "15",
                LineHeight = CompactSingleLine ? 24 : null,
                InsertSpaces = false,
                LineNumbers = EditorLineNumbers,
                GlyphMargin = false,
                AcceptSuggestionOnCommitCharacter = completionPopupEnabled ? null : false,
                AcceptSuggestionOnEnter = effectiveReliableMultilineEnter || !completionPopupEnabled ? "off" : null,
                FontSize = 16,
                Value = messageParser.Text,
                WordBasedSuggestions = completionPopupEnabled ? null : false,
                QuickSuggestions = completionPopupEnabled ? null : new QuickSuggestionsOptions
                {
                    Comments = false,
                    Other = false,
                    Strings = false
                },
                QuickSuggestionsDelay = completionPopupEnabled ? null : 0,
                SnippetSuggestions = completionPopupEnabled ? null : "none",
                SuggestOnTriggerCharacters = completionPopupEnabled ? null : false,
                TabCompletion = completionPopupEnabled ? null : "off",
                ParameterHints = completionPopupEnabled ? null : new ParameterHintOptions
                {
                    Enabled = false,
                    Cycle = false
                },
                ReadOnly = ReadOnly,
                AutoClosingBrackets = isJson ? "never" : null,
                AutoClosingOvertype = isJson ? "never" : null,
                HideCursorInOverviewRuler = CompactSingleLine ? true : null,
                OverviewRulerBorder = CompactSingleLine ? false : null,
                OverviewRulerLanes = CompactSingleLine ? 0 : null,
                RenderFinalNewline = CompactSingleLine ? false : null,
                RenderLineHighlight = CompactSingleLine || !ShowCurrentLineHighlight ? "none" : null,
                RevealHorizontalRightPadding = CompactSingleLine ? 0 : null,
                ScrollBeyondLastColumn = CompactSingleLine ? 0 : null,
                ScrollBeyondLastLine = !CompactSingleLine && ScrollBeyondLastLine,
                Scrollbar = CompactSingleLine ? new ScrollbarOptions
                {
                    AlwaysConsumeMouseWheel = false,
                    HandleMouseWheel = false,
                    Horizontal = "hidden",
                    HorizontalScrollbarSize = 0,
                    HorizontalSliderSize = 0,
                    UseShadows = false,
                    Vertical = "hidden",
                    VerticalScrollbarSize = 0,
                    VerticalSliderSize = 0
                } : HideVerticalScrollbar ? new ScrollbarOptions
                {
                    AlwaysConsumeMouseWheel = false,
                    HandleMouseWheel = true,
                    UseShadows = false,
                    Vertical = "hidden",
                    VerticalScrollbarSize = 0,
                    VerticalSliderSize = 0
                } : null
            };
            // The caller owns the returned options; later wrap changes go through
            // ApplySemanticWrapAsync, not through this object.
            return editorConstructionOptions;
        }

        /// <summary>
        /// Wrapping is turned off only for text that carries variables while pills are enabled; in
        /// every other case this returns "on".
        /// </summary>
        private string GetTextVariableWordWrapMode(bool isTextWithVariables)
        {
            return isTextWithVariables && TextVariablePillsEnabled ? "off" : "on";
        }

        /// <summary>
        /// Checks run in order: compact mode is always "off", any non-empty semantic profile is
        /// "on", and only then does the variable-text rule apply. For example, a JSON message with
        /// pills enabled and no profile gives "off", while an HL7 v2 message that resolves to the
        /// HL7 profile gives "on".
        /// </summary>
        private string GetSemanticWordWrapMode(string semanticWrapProfile, bool isTextWithVariables)
        {
            if (CompactSingleLine)
            {
                return "off";
            }

            if (!string.IsNullOrEmpty(semanticWrapProfile))
            {
                return "on";
            }

            return GetTextVariableWordWrapMode(isTextWithVariables);
        }

        /// <summary>
        /// Returns an empty profile unless pills are enabled, variable expressions are supported
        /// and the editor is not compact. An explicit SemanticWrapProfile is trimmed and
        /// lower-cased, then kept only if it equals one of the five known profile constants.
        /// </summary>
        private string GetEffectiveSemanticWrapProfile(MessageTypes messageType)
        {
            if (CompactSingleLine || !TextVariablePillsEnabled || !SupportsTextVariableExpressions)
            {
                return string.Empty;
            }

            var profile = (SemanticWrapProfile ?? string.Empty).Trim().ToLowerInvariant();
            if (profile == Hl7SemanticWrapProfile ||
                profile == JsonSemanticWrapProfile ||
                profile == XmlSemanticWrapProfile ||
                profile == CsvSemanticWrapProfile ||
                profile == TextSemanticWrapProfile)
            {
                return profile;
            }

            // An unrecognised or missing explicit profile falls back to the HL7 profile only for
            // HL7 v2 messages; any other message type gets no profile.
            return UsesHl7PipeWordWrap(messageType) ? Hl7SemanticWrapProfile : string.Empty;
        }

        /// <summary>
        /// A delimiter is produced only for the CSV profile, defaulting to "," when
        /// SemanticWrapDelimiter is null or empty; every other profile returns an empty string.
        /// </summary>
        private string GetEffectiveSemanticWrapDelimiter(string semanticWrapProfile)
        {
            if (!string.Equals(semanticWrapProfile, CsvSemanticWrapProfile, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            return string.IsNullOrEmpty(SemanticWrapDelimiter) ? "," : SemanticWrapDelimiter;
        }

        /// <summary>
        /// Pushes the current wrap settings to a live editor. The call is skipped when the profile,
        /// delimiter and wrap mode all match the last successful push, unless force is set.
        /// </summary>
        private async Task ApplySemanticWrapAsync(bool force = false)
        {
            // Before the editor exists there is nothing to update; the construction options
            // already carry the first wrap settings.
            if (editorx == null)
            {
                return;
            }

            var semanticWrapProfile = GetEffectiveSemanticWrapProfile(CurrentMessage.MessageType);
            var semanticWrapDelimiter = GetEffectiveSemanticWrapDelimiter(semanticWrapProfile);
            // The JSON test stands in as the variable-text flag, which matches the isJson argument
            // used when the options were built.
            var semanticWordWrap = GetSemanticWordWrapMode(semanticWrapProfile, CurrentMessage.MessageType == MessageTypes.JSON);

            if (!force &&
                string.Equals(appliedSemanticWrapProfile, semanticWrapProfile, StringComparison.Ordinal) &&
                string.Equals(appliedSemanticWrapDelimiter, semanticWrapDelimiter, StringComparison.Ordinal) &&
                string.Equals(appliedSemanticWordWrap, semanticWordWrap, StringComparison.Ordinal))
            {
                return;
            }

            var useHl7WordWrapSeparator = string.Equals(semanticWrapProfile, Hl7SemanticWrapProfile, StringComparison.Ordinal);
            var updated = await editorx.UpdateIntegrationSoupSemanticWrap(
                semanticWrapProfile,
                semanticWrapDelimiter,
                semanticWordWrap,
                useHl7WordWrapSeparator ? "|" : null,
                useHl7WordWrapSeparator ? string.Empty : null);

            // The cache is updated only when the JavaScript side reports success, so a failed
            // update is tried again on the next call instead of being treated as applied.
            if (updated)
            {
                appliedSemanticWrapProfile = semanticWrapProfile;
                appliedSemanticWrapDelimiter = semanticWrapDelimiter;
                appliedSemanticWordWrap = semanticWordWrap;
            }
        }

        /// <summary>
        /// True only for HL7 v2 messages when pills are both enabled and supported; any other
        /// message type, or pills off, yields false.
        /// </summary>
        private bool UsesHl7PipeWordWrap(MessageTypes messageType)
        {
            return messageType == MessageTypes.HL7V2 &&
                TextVariablePillsEnabled &&
                SupportsTextVariableExpressions;
        }

        /// <summary>
        /// Runs once Monaco reports that an editor instance is ready. When Monaco hands over a
        /// different instance, keyboard registrations are reset so they are bound again on the new
        /// one.
        /// </summary>
        private async Task EditorOnDidInit(MonacoEditorBase editor)
        {
            if (editor is MonacoEditor initializedEditor &&
                !ReferenceEquals(editorx, initializedEditor))
            {
                editorx = initializedEditor;
                // The registrations belonged to the previous instance, so clearing them and the
                // initialized flag lets RegisterPendingKeyboardCommandsAsync bind them again on
                // the new editor.
                registeredKeyboardCommands.Clear();
                editorCommandsInitialized = false;
            }

            // The live editor text becomes the source of truth, and it is copied into
            // CurrentMessage and the parser before anything that reads them runs.
            var editorText = await GetEditorTextAfterInitAsync();
            if (CurrentMessage != null)
            {
                CurrentMessage.Text = editorText;
            }

            if (messageParser != null)
            {
                messageParser.SetMessage(editorText);
            }

            // Completion and Enter handling come first. Semantic wrap is forced because a new
            // editor instance has not received the cached settings. Keyboard commands, pills and
            // pointer activation follow, and validation runs last against the resynced text.
            await InitializeCompletionAsync();
            await ApplyReliableMultilineEnterAsync();
            await ApplySemanticWrapAsync(true);
            await RegisterPendingKeyboardCommandsAsync();
            await RefreshTextVariablePillsAsync(editorText);
            await ConfigureTextVariableExpressionPointerActivationAsync();

            if (TypedMessageHighlighter != null)
            {
                await TypedMessageHighlighter.RefreshValidationAsync(this);
            }
        }

        /// <summary>
        /// The applied value is nullable: null means it was never applied, so the first call always
        /// reaches JavaScript, and later calls run only when the enabled state changes.
        /// </summary>
        private async Task ApplyReliableMultilineEnterAsync()
        {
            var enabled = ReliableMultilineEnter && !CompactSingleLine;
            if (appliedReliableMultilineEnter.HasValue &&
                appliedReliableMultilineEnter.Value == enabled)
            {
                return;
            }

            // The JavaScript helper finds the editor by NameControlId and returns whether it could
            // apply the setting; only a true result is cached.
            var applied = await JS.InvokeAsync<bool>(
                "blazorMonaco.editor.setReliableMultilineEnter",
                NameControlId,
                enabled);
            if (applied)
            {
                appliedReliableMultilineEnter = enabled;
            }
        }

        /// <summary>
        /// Reads the editor text up to three times, waiting 25 ms between tries, but only retries
        /// JSExceptions that IsMissingEditorException accepts. Any other exception reaches the
        /// caller. When the editor is absent or every try fails, it falls back to CurrentMessage's
        /// text or an empty string.
        /// </summary>
        private async Task<string> GetEditorTextAfterInitAsync()
        {
            if (editorx == null)
            {
                return CurrentMessage?.Text ?? string.Empty;
            }

            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    return await editorx.GetValue() ?? string.Empty;
                }
                catch (JSException ex) when (IsMissingEditorException(ex))
                {
                    // On the third failed attempt the loop ends without a further delay and falls
                    // through to the fallback text.
                    if (attempt == 2)
                    {
                        break;
                    }

                    await Task.Delay(25);
                }
            }

            return CurrentMessage?.Text ?? string.Empty;
        }

        /// <summary>
        /// This is async void because it serves as an event callback, so every exception is caught
        /// here. Each catch resets the completion auto-trigger state and clears the suggest widget,
        /// leaving no suggestion popup tied to a stale position.
        /// </summary>
        public async void EventChangedCursorPosition(CursorPositionChangedEvent e)
        {
            try
            {
                await EventChangedCursorPositionAsync(e);
            }
            catch (JSException ex) when (IsMissingEditorException(ex))
            {
                ResetCompletionAutoTriggerState(clearSuggestWidget: true);
            }
            catch
            {
                ResetCompletionAutoTriggerState(clearSuggestWidget: true);
            }
        }

        /// <summary>
        /// Ignores a repeat event at the same line and column; otherwise it turns the caret
        /// position into a parser path and publishes it.
        /// </summary>
        private async Task EventChangedCursorPositionAsync(CursorPositionChangedEvent e)
        {
            if (lastEventChangedCursorPosition != null
                && e.Position.LineNumber == lastEventChangedCursorPosition.LineNumber
                && e.Position.Column == lastEventChangedCursorPosition.Column)
            {
                return;
            }

            // The position is stored before any await, so a second event for the same spot that
            // arrives during the awaits is dropped.
            lastEventChangedCursorPosition = e.Position;
            UpdateTextVariableAccessibleDescription(e.Position);

            var path = "";
            var selection = await editorx.GetSelection();

            // In variable-only mode no parser path is looked up; completion runs with an empty
            // path and the pills are refreshed.
            if (UsesTextVariableOnlyInteraction)
            {
                await UpdateCompletionFromCursorAsync(e, selection, string.Empty);
                await RefreshTextVariablePillsAsync(null);
                return;
            }

            // This branch handles a collapsed caret: the selection starts and ends on the same
            // line and column and the cursor sits at its end. Monaco columns start at 1 and the
            // parser's start at 0, so column 5 is looked up as index 4.
            if (e.Position.LineNumber == selection.EndLineNumber &&
                selection.SelectionStartLineNumber == selection.EndLineNumber &&
                selection.SelectionStartColumn == selection.EndColumn &&
                e.Position.Column == selection.EndColumn)
            {
                // Position 1,1 skips the path lookup and all highlight publishing and only updates
                // completion.
                if (e.Position.LineNumber==1 && e.Position.Column==1)
                {
                    await UpdateCompletionFromCursorAsync(e, selection, string.Empty);
                    return;
                }
                else
                    path = await Task.Run(() => messageParser.GetPathAtLocation(e.Position.Column - 1, e.Position.LineNumber));
            }
            else
            {
                // For a real selection the path stays empty. A hover highlight still showing is
                // cleared once, and the decorator range is set to all zeros to mark it as cleared
                // so it is not cleared again.
                if (mouseLocationDecorator != null)
                {
                    if (mouseLocationDecorator.Range.StartColumn != 0 || mouseLocationDecorator.Range.EndColumn != 0 || mouseLocationDecorator.Range.StartLineNumber != 0 || mouseLocationDecorator.Range.EndLineNumber != 0)
                    {
                        await this.MessageHighlighter.PathChanged(this, new List<string> { "" }, CurrentMessage.MessageType, HighlighterType.MouseMove);
                        mouseLocationDecorator.Range = new Bridge.Range(0, 0, 0, 0);
                    }

                }
            }
            // The same path, empty when text is selected, is published as both the Selected and
            // the Navigational highlight.
            if (this.MessageHighlighter != null)
            {
                await this.MessageHighlighter.PathChanged(this, new List<string>() { path }, CurrentMessage.MessageType, HighlighterType.Selected);
                await this.MessageHighlighter.PathChanged(this, new List<string>() { path }, CurrentMessage.MessageType, HighlighterType.Navigational);
            }
            // Listeners get a semantic selection only when a field path was found, along with the
            // current text selection range.
            if (!string.IsNullOrWhiteSpace(path) && OnSemanticSelectionChanged.HasDelegate)
            {
                var textSelection = await GetTextSelectionAsync();
                await OnSemanticSelectionChanged.InvokeAsync(new EditorSemanticSelectionChangedEvent
                {
                    Path = path,
                    Start = textSelection.Start,
                    End = textSelection.End
                });
            }
            // The hover adorner follows the caret only for explicit moves from the keyboard, not
            // for mouse clicks or programmatic moves.
            if (!string.IsNullOrWhiteSpace(path)
                && e.Reason == CursorChangeReason.Explicit
                && string.Equals(e.Source, "keyboard", StringComparison.Ordinal))
            {
                await ShowHoverAdornerForKeyboardCaretAsync(e.Position, path);
            }
            // Completion runs last, with the resolved path, after every highlight update.
            await UpdateCompletionFromCursorAsync(e, selection, path);

        }
        /// <summary>
        /// Each move takes a new version number. After every await the handler checks whether a
        /// newer move has arrived and, if so, stops, so a slow older move cannot overwrite the
        /// highlight or adorner set by a newer one.
        /// </summary>
        public async Task MouseMoved(EditorMouseEvent e)
        {
            if (IsStaleMouseMove(e))
            {
                return;
            }

            var eventVersion = ++mouseHoverEventVersion;
            UpdateHoverAdornerPosition(e);
            var isSyntheticDragMouseMove = IsSyntheticDragMouseMove(e);

            // A synthetic drag move is treated as a drop when workflow template binding drop is
            // on, and is passed to the mouse-up handler.
            if (isSyntheticDragMouseMove && UsesWorkflowTemplateBindingDrop)
            {
                await HandleExpressionPillEditorMouseUpAsync(this, e);

                if (eventVersion != mouseHoverEventVersion)
                {
                    return;
                }

                hoverAdornerPointerInside = false;
            }

            if (isSyntheticDragMouseMove)
            {
                hoverAdornerPointerInside = false;
            }
            else
            {
                // For real moves, a pointer resting on the hover adorner keeps it alive and skips
                // highlighting of the text underneath.
                var pointerOverHoverAdorner = await IsPointerOverHoverAdornerAsync(e);
                if (eventVersion != mouseHoverEventVersion)
                {
                    return;
                }

                if (pointerOverHoverAdorner)
                {
                    hoverAdornerPointerInside = true;
                    RefreshHoverAdornerLifetime();
                    await InvokeAsync(StateHasChanged);
                    return;
                }
            }

            hoverAdornerPointerInside = false;

            // Variable-only mode looks only for variable tokens and never asks the parser for a
            // path.
            if (UsesTextVariableOnlyInteraction)
            {
                if (e?.Target?.Position != null &&
                    e.Target.Position.LineNumber > 0 &&
                    e.Target.Position.Column > 0)
                {
                    // Monaco's 1-based line and column are turned into a character offset in
                    // CurrentMessage's text, which is then used to find the token.
                    var hoverOffset = GetOffsetAtLineAndColumn(
                        CurrentMessage?.Text ?? string.Empty,
                        e.Target.Position.LineNumber,
                        e.Target.Position.Column);
                    var hoverToken = GetTextVariableHoverToken(hoverOffset);
                    await PublishTextVariableRangeAsync(
                        hoverToken,
                        HighlighterType.MouseMove);

                    if (eventVersion != mouseHoverEventVersion)
                    {
                        return;
                    }

                    if (hoverToken != null)
                    {
                        // A token hover shows the adorner with an empty path, since no field path
                        // applies in this mode.
                        await UpdateHoverAdornerAsync(string.Empty, hoverOffset);
                        return;
                    }
                }

                await PublishTextVariableRangeAsync(
                    null,
                    HighlighterType.MouseMove);

                if (eventVersion != mouseHoverEventVersion)
                {
                    return;
                }

                await ClearMouseHoverAsync();
                return;
            }

            // Leaving the editor clears the variable highlight, records the exit and fades the
            // adorner instead of removing it at once.
            if (IsMouseOutsideEditor(e))
            {
                await PublishTextVariableRangeAsync(
                    null,
                    HighlighterType.MouseMove);

                if (eventVersion != mouseHoverEventVersion)
                {
                    return;
                }

                RegisterMouseExit(e);
                await ClearMouseHoverAsync(fadeHoverAdorner: true);
                return;
            }

            // A pointer well below the last line of content is treated like empty space, and the
            // hover is cleared.
            if (IsMouseTooFarBelowContent(e))
            {
                await PublishTextVariableRangeAsync(
                    null,
                    HighlighterType.MouseMove);

                if (eventVersion != mouseHoverEventVersion)
                {
                    return;
                }

                await ClearMouseHoverAsync();
                return;
            }

            if (e?.Target?.Position != null && e.Target.Position.LineNumber > 0 && e.Target.Position.Column > 0)
            {
                var hoverOffset = GetOffsetAtLineAndColumn(
                    CurrentMessage?.Text ?? string.Empty,
                    e.Target.Position.LineNumber,
                    e.Target.Position.Column);
                var hoverToken = GetTextVariableHoverToken(hoverOffset);
                await PublishTextVariableRangeAsync(
                    hoverToken,
                    HighlighterType.MouseMove);

                if (eventVersion != mouseHoverEventVersion)
                {
                    return;
                }

                // Position 1,1 again yields no path; other positions use the same 1-based to
                // 0-based column change as the cursor handler.
                var hoverPath = e.Target.Position.LineNumber == 1 && e.Target.Position.Column == 1
                    ? string.Empty
                    : messageParser.GetPathAtLocation(e.Target.Position.Column - 1, e.Target.Position.LineNumber);

                // With a highlighter the path is published as a MouseMove highlight. Without one,
                // the path and message type are kept locally instead.
                if (!string.IsNullOrEmpty(hoverPath))
                {
                    if (this.MessageHighlighter != null)
                    {
                        await this.MessageHighlighter.PathChanged(
                            this,
                            new List<string> { hoverPath },
                            CurrentMessage.MessageType,
                            HighlighterType.MouseMove);

                        if (eventVersion != mouseHoverEventVersion)
                        {
                            return;
                        }
                    }
                    else
                    {
                        currentMouseHighlightPath = hoverPath;
                        currentMouseHighlightMessageType = CurrentMessage.MessageType;
                    }
                }

                // The adorner is shown when either a field path or a variable token was found; it
                // uses the same offset as the token lookup.
                if (!string.IsNullOrEmpty(hoverPath) || hoverToken != null)
                {
                    await UpdateHoverAdornerAsync(hoverPath, hoverOffset);
                    return;
                }
            }

            // Some whitespace inside the editor keeps the current hover, so the highlight does not
            // flicker between fields.
            if (ShouldPreserveMouseHoverForEditorWhitespace(e))
            {
                await PreserveMouseHoverThroughEditorWhitespaceAsync();
                return;
            }

            // Reached when nothing was found under the pointer: the variable highlight is cleared
            // first, then the hover if no newer move has arrived.
            await PublishTextVariableRangeAsync(
                null,
                HighlighterType.MouseMove);

            if (eventVersion != mouseHoverEventVersion)
            {
                return;
            }
            await ClearMouseHoverAsync();
        }

        /// <summary>
        /// Completion is suppressed briefly first, even when no handler is attached, so the
        /// right-click does not open a suggestion popup.
        /// </summary>
        private async Task HandleContextMenuAsync(EditorMouseEvent e)
        {
            SuppressCompletionTemporarily(450, true);

            if (!OnFieldContextMenu.HasDelegate)
            {
                return;
            }

            // A missing position, or one with a non-positive line or column, becomes 1,1 so the
            // request always carries a valid location.
            var position = e?.Target?.Position ?? new Position { LineNumber = 1, Column = 1 };
            if (position.LineNumber <= 0 || position.Column <= 0)
            {
                position = new Position { LineNumber = 1, Column = 1 };
            }

            // Screen coordinates default to 0, take Posx and Posy when present, and are replaced
            // by the browser event's clientX and clientY when those can be read.
            var clientX = e.Event?.Posx ?? 0d;
            var clientY = e.Event?.Posy ?? 0d;
            if (TryGetBrowserEventNumber(e.Event?.BrowserEvent, "clientX", out var browserClientX))
            {
                clientX = browserClientX;
            }

            if (TryGetBrowserEventNumber(e.Event?.BrowserEvent, "clientY", out var browserClientY))
            {
                clientY = browserClientY;
            }

            // The variable-expression request is always used unless
            // RouteLiteralContextMenuToMessageField is set. When it is set, the request is used
            // only if it names an expression, and plain literal text falls through to the
            // message-field path below.
            if (SupportsTextVariableExpressions)
            {
                var variableContextMenuRequest = await TryBuildContextMenuRequestFromPositionAsync(
                    position,
                    clientX,
                    clientY);
                if (!RouteLiteralContextMenuToMessageField ||
                    !string.IsNullOrWhiteSpace(variableContextMenuRequest.Expression))
                {
                    await OnFieldContextMenu.InvokeAsync(variableContextMenuRequest);
                    return;
                }
            }

            // The parser is called on a worker thread with a 0-based column, as in the cursor
            // handler.
            var path = await Task.Run(() => messageParser.GetPathAtLocation(position.Column - 1, position.LineNumber));
            // When no field path is found, a menu request at 1,1 without a path is raised only for
            // an empty or whitespace-only document; otherwise no menu opens.
            if (string.IsNullOrWhiteSpace(path))
            {
                var documentText = editorx == null ? string.Empty : await editorx.GetValue();
                if (string.IsNullOrWhiteSpace(documentText))
                {
                    await OnFieldContextMenu.InvokeAsync(new EditorFieldContextMenuRequest
                    {
                        ClientX = clientX,
                        ClientY = clientY,
                        LineNumber = 1,
                        Column = 1
                    });
                }

                return;
            }

            // The field is highlighted as selected before the menu opens, so the menu and the
            // highlight refer to the same path.
            if (this.MessageHighlighter != null)
            {
                await this.MessageHighlighter.PathChanged(
                    this,
                    new List<string> { path },
                    CurrentMessage.MessageType,
                    HighlighterType.Selected);
            }

            await OnFieldContextMenu.InvokeAsync(new EditorFieldContextMenuRequest
            {
                Path = path,
                ClientX = clientX,
                ClientY = clientY,
                LineNumber = position.LineNumber,
                Column = position.Column
            });
        }

        /// <summary>
        /// Replaces the editor content with a fixed two-segment HL7 v2 sample whose segments are
        /// joined by Environment.NewLine.
        /// </summary>
        public async void setValue()
        {
            await editorx.SetValue("MSH|^~\\&|DravaZo|Instance1|DravaZo|Instance2|20201009090552||ADT^A04|0000000|P|2.5.1|" + Environment.NewLine + "PID||1000|||Smith^John||||||Cnr High \\T\\ Main^^Auckland|||");
        }

        /// <summary>
        /// Sets the current model's language to the value from the change event, then re-renders.
        /// </summary>
        private async Task ChangeMessageType(ChangeEventArgs e)
        {
            await MonacoEditorBase.SetModelLanguage(await editorx.GetModel(), e.Value.ToString());
            StateHasChanged();
        }

        /// <summary>
        /// Whether to accept the event is decided right away, before the work is queued, so a
        /// change raised after disposal was requested is dropped even if the coordinator runs it
        /// later. Disposal is checked again inside the queued work.
        /// </summary>
        private Task TextChanged(ModelContentChangedEvent e)
        {
            var acceptEvent = !editLifecycleDisposalRequested && !isDisposed;
            var isFlush = e?.IsFlush ?? false;

            return CurrentEditLifecycleCoordinator.RunAsync(async () =>
            {
                if (!acceptEvent || isDisposed)
                {
                    return;
                }

                // Each explicit programmatic text change adds one to this counter, and the change
                // notification it causes takes one back off, so the editor's own edits are not
                // reported as user edits.
                if (explicitTextMutationNotificationsToSuppress > 0)
                {
                    explicitTextMutationNotificationsToSuppress--;
                    return;
                }

                // A flush replaces the whole model, so it is reported without an edit lifecycle id
                // and with the final argument false; other edits carry the active lifecycle id.
                var lifecycleId = isFlush ? null : activeEditLifecycleId;
                var lifecycleTextEdited = OnMessageTextEdited;
                var legacyTextChanged = OnMessageTextChanged;
                // The full text is read from the editor instead of applying change deltas; it is
                // not published while messageUpdating is set.
                var docString = await editorx.GetValue();
                if (!messageUpdating)
                {
                    await PublishEditorTextChangeAsync(
                        docString,
                        lifecycleId,
                        Guid.Empty,
                        lifecycleTextEdited,
                        legacyTextChanged,
                        !isFlush);
                }
            });
        }
    }
}
