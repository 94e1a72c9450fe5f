/*
 * Runs the editor's hover adorner, a small floating panel that follows the mouse or keyboard caret
 * and shows a field path along with details of any text-variable pill under it. A hover request
 * goes through UpdateHoverAdornerAsync. That method asks EffectiveHoverAdornerSource for a model
 * for the path, merges in the pill token with ComposeHoverAdornerModel, picks the placement
 * classes and then shows the panel. Two cancellation sources are shared state: hoverAdornerCts
 * guards the model lookup, and hoverAdornerVisibilityCts guards the reveal, fade and hide timers.
 * For that reason every show, refresh or hide cancels and replaces the previous source before it
 * starts new timed work. Further helpers sort Monaco mouse events into outside, below content,
 * stale or synthetic drag cases, reading the values they need from the raw browser event JSON.
 */
using MessageEditor.Bridge;
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DravaZo.WorkflowExpressions;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Xml.Serialization;
using System.Linq;

namespace MessageEditor
{
    public partial class MyEditor :ComponentBase, IMessageContainerControl, IMessageHighlighterRangeControl, IMessageHighlighterControl, IMessageHighlighterActivationControl, IDisposable, IAsyncDisposable
    {
        [Parameter]
        public bool HandleNativeDragEvents
        {
            get;
            set;
        } = true;

        [Parameter]
        public bool MessageHighlighterActive
        {
            get;
            set;
        } = true;

        [Parameter]
        public int EditorHeight
        {
            get;
            set;
        } = 400;

        [Parameter]
        public int EditorWidth
        {
            get;
            set;
        } = 900;

        [Parameter]
        public string EditorLineNumbers
        {
            get;
            set;
        } = "on";

        [Parameter]
        public string EditorCssClass
        {
            get;
            set;
        } = string.Empty;

        [Parameter]
        public string HighlightScopeId
        {
            get;
            set;
        } = string.Empty;

        [Parameter]
        public string EditorTheme
        {
            get;
            set;
        } = "myCustomTheme";

        [Parameter]
        public bool ShowCurrentLineHighlight
        {
            get;
            set;
        } = true;

        [Parameter]
        public bool ScrollBeyondLastLine
        {
            get;
            set;
        } = true;

        [Parameter]
        public bool TextVariablePillsEnabled
        {
            get;
            set;
        } = true;

        [Parameter]
        public IReadOnlyList<string> TextVariableNames
        {
            get;
            set;
        } = Array.Empty<string>();

        private string appliedEditorTheme = "myCustomTheme";

        /// <summary>
        /// Starts as an empty HL7V2 message, so CurrentMessage.Text and CurrentMessage.MessageType
        /// can be read before any real message is loaded.
        /// </summary>
        protected IMessage CurrentMessage { get; set; } = new Message("", DravaZo.BaseTypes.MessageTypes.HL7V2);
        public Guid ControlId { get; private set; } = Guid.NewGuid();
        /// <summary>
        /// The prefix plus a fresh GUID gives each component instance its own name.
        /// </summary>
        public string NameControlId = "MainEditor" + Guid.NewGuid().ToString();
        IMessageParser messageParser = MessageParser.GetMessageParser(new Message("", MessageTypes.HL7V2));
        
        
        List<string> currentSelectionHighlightPaths = new List<string>();
        List<string> currentValidationPaths = new List<string>();
        int currentValidationVersion = -1;
        List<ModelDeltaDecoration> validationLocationDecorators = new List<ModelDeltaDecoration>();
        List<ModelDeltaDecoration> selectionLocationDecorators = new List<ModelDeltaDecoration>();
        List<ModelDeltaDecoration> mouseOverLocationDecorators = new List<ModelDeltaDecoration>();
        readonly EditorEditLifecycleCoordinator localEditLifecycleCoordinator = new();
        readonly object editLifecycleDisposalSync = new();
        /// <summary>
        /// Pill tokens searched by offset when hovering or describing the caret; while the list is
        /// empty, every lookup in this file returns null.
        /// </summary>
        IReadOnlyList<TextVariableDisplayToken> textVariableDisplayTokens = Array.Empty<TextVariableDisplayToken>();
        long appliedTextVariableDisplayTokenRefreshVersion = long.MinValue;
        int lastStartedTextVariableOffset = -1;

        [Parameter]
        public bool CompletionEnabled
        {
            get;
            set;
        } = true;

        [Parameter]
        public bool CompletionPopupEnabled
        {
            get;
            set;
        } = true;

        [Parameter]
        public bool HoverAdornerEnabled
        {
            get;
            set;
        } = true;

        /// <summary>
        /// Read by ResolveHoverAdornerPlacement: Left mode switches to the is-left class early, at
        /// 22% of the editor width. Right mode switches only past 78%, and any other mode switches
        /// past 65%.
        /// </summary>
        [Parameter]
        public EditorHoverAdornerPlacementMode HoverAdornerPlacement
        {
            get;
            set;
        } = EditorHoverAdornerPlacementMode.Right;

        /// <summary>
        /// Time the adorner stays fully shown after its last refresh before fading; negative values
        /// are treated as zero by EffectiveHoverAdornerFadeDelayMilliseconds.
        /// </summary>
        [Parameter]
        public int HoverAdornerFadeDelayMilliseconds
        {
            get;
            set;
        } = 1100;

        [Parameter]
        public int HoverAdornerFadeMilliseconds
        {
            get;
            set;
        } = 400;

        /// <summary>
        /// Fade length used when a hide is requested with fast set, as on mouse leave or when there
        /// is nothing to show.
        /// </summary>
        [Parameter]
        public int HoverAdornerFastFadeMilliseconds
        {
            get;
            set;
        } = 200;

        [Parameter]
        public EventCallback<KeyboardEvent> OnKeyUp
        {
            get;
            set;
        }

        [Parameter]
        public EventCallback<EditorFieldContextMenuRequest> OnFieldContextMenu
        {
            get;
            set;
        }

        [Parameter]
        public EventCallback<EditorSemanticSelectionChangedEvent> OnSemanticSelectionChanged
        {
            get;
            set;
        }

        [Parameter]
        public bool RouteLiteralContextMenuToMessageField
        {
            get;
            set;
        }

        [Parameter]
        public EventCallback<string> OnMessageTextChanged
        {
            get;
            set;
        }

        [Parameter]
        public EventCallback<EditorTextEditEvent> OnMessageTextEdited
        {
            get;
            set;
        }

        MonacoEditor editorx { get; set; }

        private readonly Guid workflowTemplateBindingDropEditorGeneration = Guid.NewGuid();
        private string appliedWorkflowTemplateBindingDropTemplateSlot = string.Empty;

        [Parameter]
        public string WorkflowTemplateBindingDropTemplateSlot { get; set; } = string.Empty;

        private string currentAutoCompletionPath = string.Empty;
        /// <summary>
        /// The path and the token start offset together identify what the adorner is showing.
        /// UpdateHoverAdornerAsync compares both to choose between extending the current panel and
        /// loading a new one, and -1 means no pill token.
        /// </summary>
        private string currentHoverAdornerPath = string.Empty;
        private int currentHoverAdornerTokenStartOffset = -1;
        /// <summary>
        /// Width and height feed the placement thresholds in ResolveHoverAdornerPlacement; 900 by
        /// 400 matches the EditorWidth and EditorHeight defaults.
        /// </summary>
        private double editorWidth = 900;
        private double editorHeight = 400;
        /// <summary>
        /// Height of the rendered lines, used by IsMouseTooFarBelowContent; a value of zero or less
        /// makes that check fall back to editorHeight.
        /// </summary>
        private double editorContentHeight = 400;
        /// <summary>
        /// Set by UpdateTextVariableAccessibleDescription; it is empty unless the caret is inside a
        /// pill or directly at its end.
        /// </summary>
        private string textVariableAccessibleDescription = string.Empty;
        readonly Dictionary<int, Func<Task>> keyboardCommands = new();
        readonly Dictionary<int, string> keyboardCommandContexts = new();
        readonly HashSet<int> registeredKeyboardCommands = new();

        /// <summary>
        /// The pointer-inside flag is cleared first, so a fade cycle polling in its 75 ms loop can
        /// move on. The editor is then asked what lies under the leave point. If the pointer went
        /// back into the editor, the adorner stays and normal mouse handling takes over; only a
        /// point outside the editor, or a missing target, hides it quickly.
        /// </summary>
        private async Task HoverAdornerMouseLeft(MouseEventArgs e)
        {
            hoverAdornerPointerInside = false;
            // A missing editor gives a null target, which is handled the same way as leaving the
            // editor.
            var leaveTarget = editorx == null ? null : await editorx.GetTargetAtClientPoint((int)e.ClientX, (int)e.ClientY);
            if (leaveTarget == null || leaveTarget.Type == MouseTargetType.OUTSIDE_EDITOR)
            {
                BeginHoverAdornerHide(fast: true, clearPath: true);
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Places the adorner for keyboard navigation. It converts the caret position to a text
        /// offset and asks for that offset's client point. Bumping mouseHoverEventVersion makes any
        /// mouse-driven lookup still in flight throw away its result, so the caret request wins.
        /// </summary>
        private async Task ShowHoverAdornerForKeyboardCaretAsync(Position position, string path)
        {
            if (!HoverAdornerEnabled || editorx == null || string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var offset = await editorx.GetOffsetAt(position);
            var point = await GetTextVariableClientPointAsync(offset);
            hoverAdornerMouseX = point.ClientX;
            // Lifts the anchor 9 pixels above the caret point so it sits on the text line, not
            // below it.
            hoverAdornerMouseY = point.ClientY - 9;
            mouseHoverEventVersion++;

            await UpdateHoverAdornerAsync(path, offset);
        }

        /// <summary>
        /// Events without browser event data leave the last known anchor unchanged, so the panel
        /// does not jump to a default position.
        /// </summary>
        private void UpdateHoverAdornerPosition(EditorMouseEvent e)
        {
            if (e?.Event == null)
            {
                return;
            }

            hoverAdornerMouseX = e.Event.Posx;
            hoverAdornerMouseY = e.Event.Posy;
        }

        /// <summary>
        /// Central hover update. A path resolves through the adorner source, and a non-negative
        /// hoverOffset can match a pill token; an offset of -1 never matches a token. When neither
        /// yields anything, the panel fades out. When both path and token start equal the current
        /// ones, only the lifetime is refreshed. Otherwise the previous lookup is cancelled and a
        /// new one runs; its result is kept only if no newer hover event arrived in the meantime.
        /// </summary>
        private async Task UpdateHoverAdornerAsync(string path, int hoverOffset = -1)
        {
            // Captured before any await, so a later mouse or caret event that increments the
            // version makes this call give up after the lookup.
            var eventVersion = mouseHoverEventVersion;
            if (!HoverAdornerEnabled)
            {
                BeginHoverAdornerHide(fast: true, clearPath: true);
                return;
            }

            var source = EffectiveHoverAdornerSource;
            var hoverToken = GetTextVariableHoverToken(hoverOffset);
            var canResolvePath = source != null && !string.IsNullOrWhiteSpace(path);
            // A blank path, or no source, with no pill under the offset leaves nothing to show.
            if (!canResolvePath && hoverToken == null)
            {
                BeginHoverAdornerHide(fast: true, clearPath: true);
                return;
            }

            var tokenStart = hoverToken?.StartOffset ?? -1;
            // Example: two mouse moves over the same field with no pill both have token start -1
            // and the same path. The second move only restarts the fade timer instead of fetching
            // the model again.
            if (string.Equals(currentHoverAdornerPath, path, StringComparison.Ordinal)
                && currentHoverAdornerTokenStartOffset == tokenStart
                && hoverAdornerModel != null)
            {
                RefreshHoverAdornerLifetime();
                await InvokeAsync(StateHasChanged);
                return;
            }

            // Cancelling the old source makes an older lookup that is still running bail out at
            // its IsCancellationRequested check, so it cannot overwrite the newer result.
            hoverAdornerCts?.Cancel();
            hoverAdornerCts?.Dispose();
            var cts = new CancellationTokenSource();
            hoverAdornerCts = cts;
            currentHoverAdornerPath = path;
            currentHoverAdornerTokenStartOffset = tokenStart;
            // When a panel is already on screen, the new content is shown without the
            // hidden-then-reveal cycle. Meanwhile the old panel is moved to the new pointer and
            // kept alive while the lookup runs, which avoids a flicker between fields.
            var preserveFadeState = hoverAdornerModel != null;
            if (preserveFadeState && hoverAdornerVisible)
            {
                ResolveHoverAdornerPlacement();
                RefreshHoverAdornerLifetime();
                await InvokeAsync(StateHasChanged);
            }

            try
            {
                // With only a pill token and no resolvable path, no lookup is made and the model
                // is built from the token alone.
                var model = canResolvePath ? await source.GetHoverAdornerAsync(path, cts.Token) : null;
                if (cts.IsCancellationRequested || eventVersion != mouseHoverEventVersion)
                {
                    return;
                }

                model = ComposeHoverAdornerModel(model, path, hoverToken);
                // A model without lines counts as nothing to show, so an empty result fades the
                // panel out instead of showing an empty box.
                hoverAdornerModel = model != null && model.HasLines ? model : null;
                if (hoverAdornerModel != null)
                {
                    ResolveHoverAdornerPlacement();
                    ShowHoverAdorner(preserveFadeState);
                }
                else
                {
                    BeginHoverAdornerHide(fast: true, clearPath: true);
                }
                await InvokeAsync(StateHasChanged);
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                // The path is still useful even when target metadata is not available.
            }

            // Fallback after a failed lookup: the panel is rebuilt from the path and pill token
            // alone. When there is no token, ComposeHoverAdornerModel returns the null model,
            // HasLines is not true, and the panel fades out.
            if (!cts.IsCancellationRequested && eventVersion == mouseHoverEventVersion)
            {
                hoverAdornerModel = ComposeHoverAdornerModel(null, path, hoverToken);
                if (hoverAdornerModel?.HasLines == true)
                {
                    ResolveHoverAdornerPlacement();
                    ShowHoverAdorner(preserveFadeState);
                }
                else
                {
                    BeginHoverAdornerHide(fast: true, clearPath: true);
                }
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Works out the screen-reader text for the caret. The offset comes from line and column
        /// against the message text, not from a call to the editor. A pill containing the offset is
        /// used first, then one that ends exactly at it. A null position clears the text.
        /// </summary>
        private void UpdateTextVariableAccessibleDescription(Position position)
        {
            if (position == null)
            {
                textVariableAccessibleDescription = string.Empty;
                return;
            }

            var offset = GetOffsetAtLineAndColumn(CurrentMessage?.Text ?? string.Empty, position.LineNumber, position.Column);
            var token = GetTextVariableHoverToken(offset) ?? GetTextVariableHoverTokenAtCaretBoundary(offset);
            textVariableAccessibleDescription = token == null
                ? string.Empty
                : BuildTextVariableAccessibleDescription(token);
        }

        /// <summary>
        /// Matches a caret sitting just after a pill. For a token spanning 10 to 15, offset 15
        /// falls outside the half-open range used by GetTextVariableHoverToken but matches here.
        /// Zero-length tokens are skipped, and the first match in list order wins.
        /// </summary>
        private TextVariableDisplayToken GetTextVariableHoverTokenAtCaretBoundary(int offset)
        {
            foreach (var token in textVariableDisplayTokens)
            {
                if (offset == token.EndOffset && token.EndOffset > token.StartOffset)
                {
                    return token;
                }
            }

            return null;
        }

        /// <summary>
        /// Joins the pill's badge, labels, formatter, detail and message type path with ". ",
        /// skipping blank and repeated parts. Example: badge "Var", label "Name" and detail "Name"
        /// give "Var. Name". The formatter gets a "Format " prefix so it reads as a phrase.
        /// </summary>
        private static string BuildTextVariableAccessibleDescription(TextVariableDisplayToken token)
        {
            var parts = new List<string>();
            AddAccessibleDescriptionPart(parts, token.Badge);
            AddAccessibleDescriptionPart(parts, token.Label);
            AddAccessibleDescriptionPart(parts, token.SecondaryLabel);
            if (!string.IsNullOrWhiteSpace(token.Formatter))
            {
                AddAccessibleDescriptionPart(parts, "Format " + token.Formatter);
            }
            AddAccessibleDescriptionPart(parts, token.Detail);
            AddAccessibleDescriptionPart(parts, token.MessageTypePath);
            return string.Join(". ", parts);
        }

        /// <summary>
        /// Values are trimmed before comparison, and duplicates are found with case-sensitive
        /// ordinal equality, so "Name" and "name" both stay.
        /// </summary>
        private static void AddAccessibleDescriptionPart(List<string> parts, string value)
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(normalized)
                && !parts.Exists(part => string.Equals(part, normalized, StringComparison.Ordinal)))
            {
                parts.Add(normalized);
            }
        }

        /// <summary>
        /// Returns the first token whose half-open range [StartOffset, EndOffset) contains the
        /// offset. A token from 10 to 15 matches offsets 10 to 14. Negative offsets, which callers
        /// pass when no position is known, return null.
        /// </summary>
        private TextVariableDisplayToken GetTextVariableHoverToken(int hoverOffset)
        {
            if (hoverOffset < 0 || textVariableDisplayTokens.Count == 0)
            {
                return null;
            }

            foreach (var token in textVariableDisplayTokens)
            {
                if (hoverOffset >= token.StartOffset && hoverOffset < token.EndOffset)
                {
                    return token;
                }
            }

            return null;
        }

        /// <summary>
        /// Merges pill details into the source model. Without a token, the model is returned as it
        /// is, including null. With a token, the lines are copied into a new list so the source
        /// model's list is not changed. A path line is added only if there were no lines at all.
        /// After that come the pill line, an optional detail line and an optional message type path
        /// line.
        /// </summary>
        private static EditorHoverAdornerModel ComposeHoverAdornerModel(EditorHoverAdornerModel model, string path, TextVariableDisplayToken token)
        {
            if (token == null)
            {
                return model;
            }

            var lines = model == null
                ? new List<EditorHoverAdornerLine>()
                : new List<EditorHoverAdornerLine>(model.Lines);
            if (lines.Count == 0 && !string.IsNullOrWhiteSpace(path))
            {
                lines.Add(new EditorHoverAdornerLine { Text = path, Role = EditorHoverAdornerLineRole.Path });
            }

            var label = token.Label?.Trim() ?? string.Empty;
            var secondary = token.SecondaryLabel?.Trim() ?? string.Empty;
            // The title joins label and secondary label with a space when both are present,
            // otherwise uses whichever one is there. Example: "Patient" and "(text)" give "Patient
            // (text)". When both are blank, the badge becomes the title.
            var title = string.IsNullOrWhiteSpace(label)
                ? secondary
                : string.IsNullOrWhiteSpace(secondary) ? label : label + " " + secondary;
            if (string.IsNullOrWhiteSpace(title))
            {
                title = token.Badge?.Trim() ?? string.Empty;
            }

            lines.Add(new EditorHoverAdornerLine
            {
                Text = title,
                Role = EditorHoverAdornerLineRole.Pill,
                CssClass = token.CssClass,
                Formatter = token.Formatter?.Trim() ?? string.Empty
            });

            var detail = token.Detail?.Trim() ?? string.Empty;
            // The detail is left out when it only repeats the title or the token's trimmed
            // expression, so the panel does not show the same text twice.
            if (!string.IsNullOrWhiteSpace(detail)
                && !string.Equals(detail, title, StringComparison.Ordinal))
            {
                if (!string.Equals(detail, token.Expression?.Trim(), StringComparison.Ordinal))
                {
                    lines.Add(new EditorHoverAdornerLine
                    {
                        Text = EditorHoverAdornerTextPreview.Format(detail),
                        Role = token.CssClass.Contains("invalid", StringComparison.OrdinalIgnoreCase)
                            ? EditorHoverAdornerLineRole.Validation
                            : EditorHoverAdornerLineRole.Detail
                    });
                }
            }

            var messageTypePath = token.MessageTypePath?.Trim() ?? string.Empty;
            // The message type path is added only if no existing line already has exactly that
            // text.
            if (!string.IsNullOrWhiteSpace(messageTypePath) &&
                !lines.Exists(line => string.Equals(line.Text, messageTypePath, StringComparison.Ordinal)))
            {
                lines.Add(new EditorHoverAdornerLine
                {
                    Text = messageTypePath,
                    Role = EditorHoverAdornerLineRole.Detail
                });
            }

            return new EditorHoverAdornerModel { Lines = lines };
        }

        

        /// <summary>
        /// With fade set, the panel fades out quickly; without it, the hover state is reset at
        /// once. In both cases, the highlighter is then sent a list holding one empty path for the
        /// MouseMove channel, which clears mouse highlighting in the controls it notifies.
        /// </summary>
        private async Task ClearMouseHoverAsync(bool fadeHoverAdorner = false)
        {
            if (fadeHoverAdorner)
            {
                BeginHoverAdornerHide(fast: true, clearPath: true);
            }
            else
            {
                ClearHoverAdornerState();
            }

            if (MessageHighlighter != null)
            {
                await MessageHighlighter.PathChanged(this, new List<string> { string.Empty }, CurrentMessage.MessageType, HighlighterType.MouseMove);
            }

            currentMouseHighlightPath = string.Empty;
        }

        /// <summary>
        /// Called when the pointer crosses empty space inside the text area; restarting the fade
        /// timer keeps the current panel from vanishing between fields.
        /// </summary>
        private async Task PreserveMouseHoverThroughEditorWhitespaceAsync()
        {
            if (hoverAdornerModel != null)
            {
                RefreshHoverAdornerLifetime();
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Decides whether a mouse event over blank editor area should keep the current hover.
        /// There must be a hover to keep. The target must be empty content or a view zone on a
        /// positive line number, and the event must not be flagged as past the last line. A missing
        /// or unreadable isAfterLines flag counts as not past the last line.
        /// </summary>
        private bool ShouldPreserveMouseHoverForEditorWhitespace(EditorMouseEvent e)
        {
            if (string.IsNullOrWhiteSpace(currentMouseHighlightPath)
                && hoverAdornerModel == null)
            {
                return false;
            }

            if (e?.Target == null)
            {
                return false;
            }

            if (e.Target.Type != MouseTargetType.CONTENT_EMPTY
                && e.Target.Type != MouseTargetType.CONTENT_VIEW_ZONE)
            {
                return false;
            }

            if (e.Target.Position == null || e.Target.Position.LineNumber <= 0)
            {
                return false;
            }

            return !TryGetJsonBoolean(e.Target.Detail, "isAfterLines", out var isAfterLines) || !isAfterLines;
        }

        private void ClearHoverAdornerState(bool refresh = true)
        {
            // A re-render is queued only if something was actually showing, so repeated resets on
            // an idle adorner do not trigger extra renders.
            var shouldRefresh = refresh
                && (hoverAdornerModel != null
                    || !string.IsNullOrEmpty(currentHoverAdornerPath)
                    || currentHoverAdornerTokenStartOffset >= 0);

            // Unlike BeginHoverAdornerHide, this reset is immediate. Both sources are cancelled
            // and every flag goes back to its idle value, including render key 0.
            hoverAdornerCts?.Cancel();
            hoverAdornerCts?.Dispose();
            hoverAdornerCts = null;
            hoverAdornerVisibilityCts?.Cancel();
            hoverAdornerVisibilityCts?.Dispose();
            hoverAdornerVisibilityCts = null;
            hoverAdornerModel = null;
            currentHoverAdornerPath = string.Empty;
            currentHoverAdornerTokenStartOffset = -1;
            hoverAdornerVisible = false;
            hoverAdornerFastFade = false;
            hoverAdornerPointerInside = false;
            hoverAdornerRenderKey = 0;

            if (shouldRefresh)
            {
                // The re-render is queued without awaiting, so this method can stay synchronous.
                _ = InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Builds the panel's class list from the placement flags and the visibility and fast-fade
        /// flags that the timers toggle. Example: left and not below while visible gives
        /// "hl7-editor-hover-adorner is-left is-above is-visible".
        /// </summary>
        private string GetHoverAdornerCssClass()
        {
            var cssClass = "hl7-editor-hover-adorner";
            cssClass += hoverAdornerPlaceLeft ? " is-left" : " is-right";
            cssClass += hoverAdornerPlaceBelow ? " is-below" : " is-above";
            if (hoverAdornerVisible)
            {
                cssClass += " is-visible";
            }
            if (hoverAdornerFastFade)
            {
                cssClass += " is-fast-fade";
            }
            return cssClass;
        }

        private string GetHoverAdornerStyle()
        {
            // The invariant culture keeps a dot as the decimal separator whatever the user's
            // culture is, and "0.##" allows at most two decimals. For example, 123.456 becomes
            // "123.46px".
            return string.Format(
                CultureInfo.InvariantCulture,
                "left:{0:0.##}px; top:{1:0.##}px;",
                hoverAdornerMouseX,
                hoverAdornerMouseY);
        }

        private static string GetHoverAdornerLineCssClass(EditorHoverAdornerLineRole role)
        {
            // Maps each line role to its style modifier; Detail and any role not listed here fall
            // through to the detail class.
            return role switch
            {
                EditorHoverAdornerLineRole.Path => "hl7-editor-hover-adorner__line hl7-editor-hover-adorner__line--path",
                EditorHoverAdornerLineRole.Title => "hl7-editor-hover-adorner__line hl7-editor-hover-adorner__line--title",
                EditorHoverAdornerLineRole.Pill => "hl7-editor-hover-adorner__line hl7-editor-hover-adorner__line--pill",
                EditorHoverAdornerLineRole.Validation => "hl7-editor-hover-adorner__line hl7-editor-hover-adorner__line--validation",
                _ => "hl7-editor-hover-adorner__line hl7-editor-hover-adorner__line--detail"
            };
        }

        /// <summary>
        /// Passes only known pill kinds into the class name after trimming and lowercasing.
        /// Example: " Binding " becomes "text-variable-pill text-variable-pill--binding". A blank
        /// or unlisted CssClass becomes the "unknown" modifier.
        /// </summary>
        private static string GetHoverAdornerPillCssClass(EditorHoverAdornerLine line)
        {
            var kind = line.CssClass?.Trim().ToLowerInvariant() ?? string.Empty;
            kind = kind switch
            {
                "variable" => kind,
                "binding" => kind,
                "binding-invalid" => kind,
                "datatable" => kind,
                "hl7-datatable" => kind,
                "hl7" => kind,
                "activity-message" => kind,
                _ => "unknown"
            };

            return "text-variable-pill text-variable-pill--" + kind;
        }

        /// <summary>
        /// Chooses the placement classes from the anchor point. Example: with width 900 in Right
        /// mode, is-left is chosen only when X is above 702. With height 400, the threshold is
        /// min(130, 120), which is 120, so is-below is used when Y is under 120.
        /// </summary>
        private void ResolveHoverAdornerPlacement()
        {
            hoverAdornerPlaceLeft = HoverAdornerPlacement switch
            {
                EditorHoverAdornerPlacementMode.Left => hoverAdornerMouseX >= editorWidth * 0.22,
                EditorHoverAdornerPlacementMode.Right => hoverAdornerMouseX > editorWidth * 0.78,
                _ => hoverAdornerMouseX > editorWidth * 0.65
            };
            hoverAdornerPlaceBelow = hoverAdornerMouseY < Math.Min(130, editorHeight * 0.3);
        }

        /// <summary>
        /// Either keeps the panel visible and only restarts its fade timer, or starts it fresh. A
        /// fresh start increments the render key, begins hidden and reveals after a yield. The
        /// reveal and the fade cycle share one token, so a single cancel stops both.
        /// </summary>
        private void ShowHoverAdorner(bool preserveCurrentOpacity = false)
        {
            if (hoverAdornerModel == null)
            {
                return;
            }

            hoverAdornerVisibilityCts?.Cancel();
            hoverAdornerVisibilityCts?.Dispose();
            hoverAdornerFastFade = false;

            if (preserveCurrentOpacity)
            {
                hoverAdornerVisible = true;
                var refreshedCts = new CancellationTokenSource();
                hoverAdornerVisibilityCts = refreshedCts;
                _ = RunHoverAdornerFadeCycleAsync(refreshedCts.Token);
                return;
            }

            hoverAdornerRenderKey++;
            hoverAdornerVisible = false;
            // Only the newest reveal may set the panel visible; an older reveal that resumes late
            // sees a different version and does nothing.
            var revealVersion = ++hoverAdornerRevealVersion;
            var cts = new CancellationTokenSource();
            hoverAdornerVisibilityCts = cts;
            _ = BeginHoverAdornerRevealAsync(revealVersion, cts.Token);
            _ = RunHoverAdornerFadeCycleAsync(cts.Token);
        }

        /// <summary>
        /// Extends the panel's life. If it is already fading or hidden while its model still
        /// exists, it is shown again at full opacity. Otherwise the running fade timer is swapped
        /// for a new one that starts counting from now.
        /// </summary>
        private void RefreshHoverAdornerLifetime()
        {
            if (hoverAdornerModel == null)
            {
                return;
            }

            if (!hoverAdornerVisible)
            {
                ShowHoverAdorner(preserveCurrentOpacity: true);
                return;
            }

            hoverAdornerVisibilityCts?.Cancel();
            hoverAdornerVisibilityCts?.Dispose();
            hoverAdornerFastFade = false;
            var cts = new CancellationTokenSource();
            hoverAdornerVisibilityCts = cts;
            _ = RunHoverAdornerFadeCycleAsync(cts.Token);
        }

        /// <summary>
        /// Starts hiding the panel. Any lookup and all timers are cancelled. When there is no
        /// model, the state is reset at once. Otherwise the panel is marked hidden and its model is
        /// dropped after the fast or normal fade time.
        /// </summary>
        private void BeginHoverAdornerHide(bool fast, bool clearPath)
        {
            hoverAdornerCts?.Cancel();
            hoverAdornerCts?.Dispose();
            hoverAdornerCts = null;
            hoverAdornerVisibilityCts?.Cancel();
            hoverAdornerVisibilityCts?.Dispose();

            if (hoverAdornerModel == null)
            {
                if (clearPath)
                {
                    currentHoverAdornerPath = string.Empty;
                    currentHoverAdornerTokenStartOffset = -1;
                }

                hoverAdornerRenderKey = 0;
                hoverAdornerVisibilityCts = null;
                return;
            }

            hoverAdornerFastFade = fast;
            hoverAdornerVisible = false;
            var cts = new CancellationTokenSource();
            hoverAdornerVisibilityCts = cts;
            _ = CompleteHoverAdornerHideAsync(
                cts.Token,
                fast ? EffectiveHoverAdornerFastFadeMilliseconds : EffectiveHoverAdornerFadeMilliseconds,
                clearPath);
        }

        /// <summary>
        /// Lifetime of a shown panel. It waits the fade delay, then waits for as long as the
        /// pointer is inside the panel, polling every 75 ms. Then it starts the fade and drops the
        /// model once the fade time has passed. With the defaults, a panel disappears about 1.5
        /// seconds after its last refresh. Cancelling the token at any await ends the cycle
        /// quietly.
        /// </summary>
        private async Task RunHoverAdornerFadeCycleAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(EffectiveHoverAdornerFadeDelayMilliseconds, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // This loop waits for HoverAdornerMouseLeft to clear the flag, or for
                // cancellation.
                while (hoverAdornerPointerInside)
                {
                    await Task.Delay(75, cancellationToken);
                }

                hoverAdornerFastFade = false;
                hoverAdornerVisible = false;
                await InvokeAsync(StateHasChanged);

                await Task.Delay(EffectiveHoverAdornerFadeMilliseconds, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                hoverAdornerModel = null;
                hoverAdornerFastFade = false;
                await InvokeAsync(StateHasChanged);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        /// <summary>
        /// Renders the hidden state first so the fade starts, then removes the model after the
        /// given duration, for example 200 ms with the default fast fade. Cancellation leaves the
        /// model in place for whatever replaced this hide.
        /// </summary>
        private async Task CompleteHoverAdornerHideAsync(CancellationToken cancellationToken, int durationMilliseconds, bool clearPath)
        {
            await InvokeAsync(StateHasChanged);

            try
            {
                await Task.Delay(durationMilliseconds, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                hoverAdornerModel = null;
                hoverAdornerFastFade = false;
                if (clearPath)
                {
                    currentHoverAdornerPath = string.Empty;
                    currentHoverAdornerTokenStartOffset = -1;
                }
                hoverAdornerRenderKey = 0;
                await InvokeAsync(StateHasChanged);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        /// <summary>
        /// Sets the panel visible after yielding once. It does nothing if it was cancelled, a newer
        /// reveal started, or the model was cleared meanwhile.
        /// </summary>
        private async Task BeginHoverAdornerRevealAsync(int revealVersion, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Yield();
                if (cancellationToken.IsCancellationRequested || revealVersion != hoverAdornerRevealVersion || hoverAdornerModel == null)
                {
                    return;
                }

                hoverAdornerVisible = true;
                await InvokeAsync(StateHasChanged);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        /// <summary>
        /// Negative parameters are clamped to zero, because Task.Delay rejects negative values
        /// other than -1 and reads -1 as an endless wait.
        /// </summary>
        private int EffectiveHoverAdornerFadeDelayMilliseconds => Math.Max(0, HoverAdornerFadeDelayMilliseconds);

        private int EffectiveHoverAdornerFadeMilliseconds => Math.Max(0, HoverAdornerFadeMilliseconds);

        private int EffectiveHoverAdornerFastFadeMilliseconds => Math.Max(0, HoverAdornerFastFadeMilliseconds);

        /// <summary>
        /// True when the pointer is well below the text. That is the case outside the editor below
        /// its bottom edge beyond the grace distance, or over empty space past the last line with
        /// offsetY beyond the content height plus the grace distance. When offsetY is unreadable,
        /// past the last line alone is enough.
        /// </summary>
        private bool IsMouseTooFarBelowContent(EditorMouseEvent e)
        {
            if (e?.Target == null)
            {
                return false;
            }

            if (e.Target.Type == MouseTargetType.OUTSIDE_EDITOR)
            {
                return string.Equals(e.Target.OutsidePosition, "below", StringComparison.OrdinalIgnoreCase)
                    && e.Target.OutsideDistance > HoverAdornerMouseGraceDistancePixels;
            }

            if (e.Target.Type != MouseTargetType.CONTENT_EMPTY)
            {
                return false;
            }

            if (!TryGetJsonBoolean(e.Target.Detail, "isAfterLines", out var isAfterLines) || !isAfterLines)
            {
                return false;
            }

            if (!TryGetBrowserEventNumber(e.Event?.BrowserEvent, "offsetY", out var offsetY))
            {
                return true;
            }

            var contentHeight = editorContentHeight > 0 ? editorContentHeight : editorHeight;

            return offsetY > contentHeight + HoverAdornerMouseGraceDistancePixels;
        }

        /// <summary>
        /// Only OUTSIDE_EDITOR counts; null events and null targets give false.
        /// </summary>
        private static bool IsMouseOutsideEditor(EditorMouseEvent e)
        {
            return e?.Target?.Type == MouseTargetType.OUTSIDE_EDITOR;
        }

        /// <summary>
        /// Reuses the cached inside flag when it is already set or when no panel exists. Otherwise
        /// it asks the browser whether the event's client point lies inside the panel element, and
        /// returns false when either coordinate cannot be read.
        /// </summary>
        private async ValueTask<bool> IsPointerOverHoverAdornerAsync(EditorMouseEvent e)
        {
            if (hoverAdornerModel == null || hoverAdornerPointerInside)
            {
                return hoverAdornerPointerInside;
            }

            if (!TryGetBrowserEventNumber(e?.Event?.BrowserEvent, "clientX", out var clientX)
                || !TryGetBrowserEventNumber(e?.Event?.BrowserEvent, "clientY", out var clientY))
            {
                return false;
            }

            return await JS.InvokeAsync<bool>("blazorMonaco.editor.isPointInsideElement", hoverAdornerElement, clientX, clientY);
        }

        /// <summary>
        /// Keeps the latest exit timestamp only, so exits arriving out of order never move it
        /// backwards.
        /// </summary>
        private void RegisterMouseExit(EditorMouseEvent e)
        {
            var timestamp = e?.Event?.Timestamp ?? 0;
            if (timestamp > lastHoverAdornerExitTimestamp)
            {
                lastHoverAdornerExitTimestamp = timestamp;
            }
        }

        /// <summary>
        /// A move stamped at or before the last exit is treated as stale and left to be ignored by
        /// the caller. A missing timestamp reads as 0 and is never stale.
        /// </summary>
        private bool IsStaleMouseMove(EditorMouseEvent e)
        {
            var timestamp = e?.Event?.Timestamp ?? 0;
            return timestamp > 0 && timestamp <= lastHoverAdornerExitTimestamp;
        }

        private static bool IsSyntheticDragMouseMove(EditorMouseEvent e)
        {
            // True only when the raw browser event carries a syntheticDragMouseMove flag that
            // reads as true.
            return TryGetJsonBoolean(e?.Event?.BrowserEvent, "syntheticDragMouseMove", out var isSynthetic) && isSynthetic;
        }

        /// <summary>
        /// Reads a number property from the raw event JSON, accepting JSON numbers and numeric
        /// strings parsed with the invariant culture. A null value, a non-object, a missing
        /// property or any other kind returns false with value 0.
        /// </summary>
        private static bool TryGetBrowserEventNumber(JsonElement? browserEvent, string propertyName, out double value)
        {
            value = 0;
            if (browserEvent is not { ValueKind: JsonValueKind.Object } element
                || !element.TryGetProperty(propertyName, out var property))
            {
                return false;
            }

            return property.ValueKind switch
            {
                JsonValueKind.Number => property.TryGetDouble(out value),
                JsonValueKind.String => double.TryParse(property.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value),
                _ => false
            };
        }

        /// <summary>
        /// Accepts JSON true and false, and strings that bool.TryParse understands, such as "True"
        /// or "false". Any other kind, a missing property or a non-object returns false with value
        /// false.
        /// </summary>
        private static bool TryGetJsonBoolean(JsonElement? elementValue, string propertyName, out bool value)
        {
            value = false;
            if (elementValue is not { ValueKind: JsonValueKind.Object } element
                || !element.TryGetProperty(propertyName, out var property))
            {
                return false;
            }

            switch (property.ValueKind)
            {
                case JsonValueKind.True:
                    value = true;
                    return true;
                case JsonValueKind.False:
                    value = false;
                    return true;
                case JsonValueKind.String:
                    return bool.TryParse(property.GetString(), out value);
                default:
                    return false;
            }
        }
    }
}
