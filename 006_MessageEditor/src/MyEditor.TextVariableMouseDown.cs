/*
 * Decides whether a primary mouse-down landed on a text-variable pill and, if it did, selects that
 * expression and raises OnTextVariableExpressionActivated with a context-menu request. It looks
 * for the pill in up to three ways: the event's client point, the event point converted from
 * editor-local to client coordinates, and the editor's target position mapped to a text offset. It
 * returns true only when a pill range activated or the callback was invoked, so the caller can
 * tell whether the click was consumed.
 */
using MessageEditor.Bridge;
using Microsoft.AspNetCore.Components;

namespace MessageEditor
{
    public partial class MyEditor : IMessageContainerControl, IMessageHighlighterRangeControl, IMessageHighlighterControl, IMessageHighlighterActivationControl
    {
        private async Task<bool> HandleTextVariableExpressionMouseDownAsync(EditorMouseEvent mouseEvent)
        {
            // Every guard must hold, including a delegate being attached; otherwise the method
            // returns false without querying the editor.
            if (OnTextVariableExpressionActivated.HasDelegate && TextVariablePillsEnabled && SupportsTextVariableExpressions && editorx != null && mouseEvent?.Event != null)
            {
                if (!IsPrimaryMouseDown(mouseEvent))
                    return false;

                Position mouseTargetPosition = mouseEvent.Target?.Position;
                double eventClientX = mouseEvent.Event.Posx;
                double eventClientY = mouseEvent.Event.Posy;
                // The activation point starts as the event's Posx/Posy and is replaced by the
                // browser event's clientX/clientY when those can be read. eventClientX/Y keep the
                // original values for the editor-local conversions below.
                double? activationClientX = eventClientX;
                double? activationClientY = eventClientY;

                if (TryGetBrowserEventNumber(mouseEvent.Event.BrowserEvent, "clientX", out var browserClientX))
                    activationClientX = browserClientX;

                if (TryGetBrowserEventNumber(mouseEvent.Event.BrowserEvent, "clientY", out var browserClientY))
                    activationClientY = browserClientY;

                // A null editor value becomes an empty string, so offset resolution and the
                // request's Text always get a non-null string.
                string text = await editorx.GetValue() ?? string.Empty;
                // Reading .Value is safe here because both activation coordinates were initialised
                // from non-null doubles.
                TextVariablePillTokenRange tokenRange = await TryGetTextVariablePillTokenRangeAtClientPointAsync(activationClientX.Value, activationClientY.Value);
                if (tokenRange == null)
                {
                    // Second attempt: treat the event point as editor-local and convert it to
                    // client coordinates. The converted point is adopted only if it actually hits
                    // a pill range.
                    TextVariableClientPoint editorPoint = await GetClientPointFromEditorLocalPointAsync(eventClientX, eventClientY);
                    if (editorPoint != null)
                    {
                        tokenRange = await TryGetTextVariablePillTokenRangeAtClientPointAsync(editorPoint.ClientX, editorPoint.ClientY);
                        if (tokenRange != null)
                        {
                            activationClientX = editorPoint.ClientX;
                            activationClientY = editorPoint.ClientY;
                        }
                    }
                }

                // If activating the pill range fails, control falls through to position-based
                // resolution rather than returning.
                if (tokenRange != null && await ActivateTextVariableExpressionInRangeAsync(text, tokenRange.StartOffset, tokenRange.EndOffset, activationClientX.Value, activationClientY.Value))
                    return true;

                // A position is usable only when line and column are both at least 1. Otherwise it
                // is looked up again from the activation point.
                if (mouseTargetPosition == null || mouseTargetPosition.LineNumber <= 0 || mouseTargetPosition.Column <= 0)
                {
                    mouseTargetPosition = await TryGetPositionAtClientPointAsync(activationClientX.Value, activationClientY.Value);
                    if (mouseTargetPosition == null || mouseTargetPosition.LineNumber <= 0 || mouseTargetPosition.Column <= 0)
                    {
                        // Unlike the pill lookup above, the converted point is adopted before it
                        // is known to yield a position, so the request later reports these
                        // coordinates.
                        TextVariableClientPoint editorPoint = await GetClientPointFromEditorLocalPointAsync(eventClientX, eventClientY);
                        if (editorPoint != null)
                        {
                            activationClientX = editorPoint.ClientX;
                            activationClientY = editorPoint.ClientY;
                            mouseTargetPosition = await TryGetPositionAtClientPointAsync(activationClientX.Value, activationClientY.Value);
                        }
                    }
                }

                if (mouseTargetPosition == null || mouseTargetPosition.LineNumber <= 0 || mouseTargetPosition.Column <= 0)
                    return false;

                int offset = await editorx.GetOffsetAt(mouseTargetPosition);
                // The offset must sit inside a closed expression whose kind is neither Unknown nor
                // Invalid; anything else leaves the click unhandled.
                if (!TryResolveClosedExpressionForPillActivation(text, offset, out TextVariableExpression expression) ||
                    expression.Kind == TextVariableExpressionKind.Unknown ||
                    expression.Kind == TextVariableExpressionKind.Invalid)
                {
                    return false;
                }

                // Even with a resolved expression, the pointer must be over a rendered pill. The
                // converted point is tried as a fallback and adopted only if it is over one.
                bool pointerOverPill = await IsPointerOverTextVariablePillAsync(activationClientX.Value, activationClientY.Value);
                if (!pointerOverPill)
                {
                    TextVariableClientPoint editorPoint = await GetClientPointFromEditorLocalPointAsync(eventClientX, eventClientY);
                    if (editorPoint != null)
                    {
                        pointerOverPill = await IsPointerOverTextVariablePillAsync(editorPoint.ClientX, editorPoint.ClientY);
                        if (pointerOverPill)
                        {
                            activationClientX = editorPoint.ClientX;
                            activationClientY = editorPoint.ClientY;
                        }
                    }
                }

                if (!pointerOverPill)
                    return false;

                // Selection and the published range both span ExpressionStartOffset to EndOffset.
                // For example, offsets 10 and 18 give a Range of length 8 below.
                await SetTextSelectionAsync(expression.ExpressionStartOffset, expression.EndOffset);
                await PublishSelectedTextVariableRangeAsync(expression.ExpressionStartOffset, expression.EndOffset);
                if (UsesSharedTextExpressionBehavior)
                    ActivateTextVariableExpression(expression.ExpressionStartOffset);
                var eventCallback = OnTextVariableExpressionActivated;
                EditorFieldContextMenuRequest request = new EditorFieldContextMenuRequest
                {
                    Text = text,
                    Path = expression.Body,
                    Expression = expression.Expression,
                    StartOffset = expression.ExpressionStartOffset,
                    EndOffset = expression.EndOffset,
                    Range = await CreateRangeFromOffsetsAsync(expression.ExpressionStartOffset, expression.EndOffset - expression.ExpressionStartOffset),
                    ClientX = activationClientX.Value,
                    ClientY = activationClientY.Value,
                    LineNumber = mouseTargetPosition.LineNumber,
                    Column = mouseTargetPosition.Column,
                    ExpressionBehaviorProfile = ExpressionBehaviorProfile
                };

                // The callback runs after selection and publication, so the consumer sees the
                // expression already selected.
                await eventCallback.InvokeAsync(request);
                return true;
            }

            return false;
        }
    }
}
