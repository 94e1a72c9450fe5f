/*
 * Rebuilds the text-variable display tokens for the given text, or the current message, and pushes
 * them to the JavaScript editor with the selection and behaviour flags. A consumer transformer may
 * replace the tokens first. textVariableDisplayTokens and textVariablePillsApplied record what the
 * editor last received, and any failure of the JS call resets them to empty and false.
 */
using MessageEditor.Bridge;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace MessageEditor
{
    partial class MyEditor
    {
        private async Task UpdateTextVariablePillsAsync(string text = null)
        {
            // With pills turned off, any existing pills are cleared instead of rendered.
            if (!ShouldUseTextVariablePills)
            {
                await ClearTextVariablePillsAsync();
                return;
            }

            if (text == null)
                text = CurrentMessage?.Text ?? string.Empty;
            var displayTokens = GetTextVariableDisplayTokens(text);
            // The transformer is called only when there is at least one token; if it throws, the
            // locally computed tokens are kept.
            if (TextVariableDisplayTokenTransformer is not null && displayTokens.Count > 0)
            {
                try
                {
                    displayTokens = await TextVariableDisplayTokenTransformer(displayTokens);
                }
                catch
                {
                    // Keep the editor's local tokens if the consumer hook throws.
                }
            }

            // The tokens are stored before the JS call and replaced with an empty array if that
            // call fails.
            textVariableDisplayTokens = displayTokens;

            EditorTextSelection selection = await GetTextSelectionAsync();
            // Without focus, -1 is sent for both selection bounds instead of the real selection.
            int selectionStart = textVariableEditorHasFocus ? selection.Start : -1;
            int selectionEnd = textVariableEditorHasFocus ? selection.End : -1;

            try
            {
                await JS.InvokeVoidAsync(
                    "blazorMonaco.editor.setTextVariablePills",
                    NameControlId,
                    displayTokens,
                    selectionStart,
                    selectionEnd,
                    textVariableEditorHasFocus,
                    UsesSharedTextExpressionBehavior,
                    !ReadOnly && ExpressionBehaviorProfile?.CanMutate == true,
                    CanRemoveTextVariablePills,
                    HoverAdornerEnabled);
                textVariablePillsApplied = true;
            }
            catch (JSException ex) when (IsMissingEditorException(ex))
            {
                // A missing editor is handled the same way as any other failure below, leaving no
                // pills recorded as applied.
                textVariablePillsApplied = false;
                textVariableDisplayTokens = Array.Empty<TextVariableDisplayToken>();
            }
            catch
            {
                textVariablePillsApplied = false;
                textVariableDisplayTokens = Array.Empty<TextVariableDisplayToken>();
            }
        }
    }
}
