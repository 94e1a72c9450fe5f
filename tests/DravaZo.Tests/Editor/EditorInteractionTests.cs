/*
 * Renders MyEditor with bUnit under a profile that allows mutation, variables and bindings. It
 * checks how editor events become host callbacks: typing an opener, left- or right-clicking a
 * variable pill, and the pill remove button. Every callback appends its event name and payload to
 * raised. Tests fire editor events by calling the StandaloneCodeEditor's EventCallback with JSON
 * payloads. Before firing, they seed MonacoStandIn's Texts, Carets and Answers dictionaries for
 * the JS calls the editor makes.
 */
using System.Text.Json;
using BlazorMonaco.Editor;
using Bunit;
using DravaZo.BaseTypes;
using MessageEditor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace DravaZo.Tests.Editor;

/// <summary>A text-with-variables MyEditor, as the page's template editor is set up, with Monaco stood in.</summary>
public sealed class EditorInteractionTests : IDisposable
{
    private const string Template = "Admission of ${Binding:PID-5.1}\nMessage ${MessageID}, visit ${Counter(1)}";
    private readonly BunitContext context = new();
    private readonly MonacoStandIn monaco = new();
    private readonly List<(string Event, object? Args)> raised = new();
    private readonly IRenderedComponent<MyEditor> editor;

    public EditorInteractionTests()
    {
        // Must be registered before rendering so the editor's JS interop goes to monaco.
        context.Services.AddSingleton<IJSRuntime>(monaco);
        var profile = new TextExpressionProfile("template", TextExpressionSemanticCategory.TextAndVariables, TextExpressionEditorShape.SingleLine,
            TextExpressionCapabilities.Mutation | TextExpressionCapabilities.Variables | TextExpressionCapabilities.Bindings);
        editor = context.Render<MyEditor>(parameters => parameters
            .Add(p => p.EditorInitialization, new EditorInitialization { Message = () => new Message(Template, MessageTypes.Text) })
            .Add(p => p.ExpressionBehaviorProfile, profile)
            .Add(p => p.TextVariableNames, new[] { "MessageID", "Counter(1)" })
            .Add(p => p.EnableTextVariablePillRemoveAffordance, true)
            .Add(p => p.OnTextVariableExpressionStarted, request => raised.Add(("Started", request)))
            .Add(p => p.OnTextVariableExpressionActivated, request => raised.Add(("Activated", request)))
            .Add(p => p.OnTextVariableExpressionDeactivated, () => raised.Add(("Deactivated", null)))
            .Add(p => p.OnTextVariablePillRemoveRequested, intent => raised.Add(("Remove", intent)))
            .Add(p => p.OnFieldContextMenu, request => raised.Add(("ContextMenu", request))));
        // Rendering and interop are asynchronous, so each test starts only once the editor's text
        // has reached monaco under its control ID.
        editor.WaitForAssertion(() => Assert.True(monaco.Texts.ContainsKey(Id)), TimeSpan.FromSeconds(10));
    }

    public void Dispose() => context.Dispose();

    private string Id => editor.Instance.NameControlId;

    /// <summary>
    /// Runs on the renderer's dispatcher and serializes the payload with System.Text.Json before
    /// handing it to the editor's event callback.
    /// </summary>
    private Task RaiseAsync(string eventName, object payload) =>
        editor.InvokeAsync(() => editor.FindComponent<StandaloneCodeEditor>().Instance.EventCallback(eventName, JsonSerializer.Serialize(payload)));

    private void PillAtPointer(string expression)
    {
        int start = Template.IndexOf(expression, StringComparison.Ordinal);
        // Answers the two JS calls so the pointer appears over the pill, whose span is computed
        // from Template.IndexOf.
        monaco.Answers["blazorMonaco.editor.getTextVariablePillTokenAtClientPoint"] = _ => new { startOffset = start, endOffset = start + expression.Length };
        monaco.Answers["blazorMonaco.editor.isPointOverTextVariablePill"] = _ => true;
    }

    /// <summary>
    /// A right click sets button 2 and rightButton. The client point 40, 30 is what ends up as
    /// ClientX and ClientY.
    /// </summary>
    private static object Mouse(int line, int column, bool right = false) => new
    {
        @event = new { browserEvent = new { button = right ? 2 : 0, clientX = 40, clientY = 30 }, leftButton = !right, rightButton = right, posx = 40, posy = 30, timestamp = 1 },
        target = new { type = 6, position = new { lineNumber = line, column } }
    };

    [Fact]
    public void An_editor_whose_initialization_gives_no_message_starts_empty()
    {
        // The Message delegate returns null, and the editor's text is expected to become an empty
        // string.
        var empty = context.Render<MyEditor>(parameters => parameters.Add(p => p.EditorInitialization, new EditorInitialization { Message = () => null! }));

        empty.WaitForAssertion(() => Assert.Equal(string.Empty, monaco.Texts[empty.Instance.NameControlId]), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Typing_an_opener_raises_expression_started()
    {
        monaco.Texts[Id] = Template + " ${";
        // The caret is placed at the very end of the text, just after the opener.
        monaco.Carets[Id] = MonacoStandIn.PositionAt(monaco.Texts[Id], monaco.Texts[Id].Length);

        await RaiseAsync("OnDidChangeModelContent", new { isFlush = false });

        var (_, args) = Assert.Single(raised, e => e.Event == "Started");
        var request = (EditorFieldContextMenuRequest)args!;
        Assert.Equal("${", request.Expression);
        // The opener begins one past the template's end because a space precedes it.
        Assert.Equal(Template.Length + 1, request.StartOffset);
        Assert.True(request.ShouldStateRemainActiveOnOutsideClick);
    }

    [Fact]
    public async Task Clicking_a_pill_activates_it_and_clicking_plain_text_deactivates_it()
    {
        PillAtPointer("${MessageID}");
        await RaiseAsync("OnMouseDown", Mouse(2, 12));

        var request = (EditorFieldContextMenuRequest)Assert.Single(raised, e => e.Event == "Activated").Args!;
        Assert.Equal("${MessageID}", request.Expression);
        Assert.Equal(Template.IndexOf("${MessageID}", StringComparison.Ordinal), request.StartOffset);

        monaco.Answers.Clear();
        await RaiseAsync("OnMouseDown", Mouse(1, 3));
        Assert.Equal("Deactivated", raised.Last().Event);
    }

    [Fact]
    public async Task Remove_button_asks_the_host_to_delete_exactly_that_pill()
    {
        int start = Template.IndexOf("${Counter(1)}", StringComparison.Ordinal);

        await editor.InvokeAsync(() => editor.Instance.OnTextVariablePillRemoveCallback(start, start + "${Counter(1)}".Length));
        // This range covers only three characters of the pill and raises no intent; only the
        // full-range call yields one.
        await editor.InvokeAsync(() => editor.Instance.OnTextVariablePillRemoveCallback(start, start + 3));

        var intent = (TextExpressionEditIntent)Assert.Single(raised, e => e.Event == "Remove").Args!;
        Assert.Equal(TextExpressionActionKind.DeleteExpression, intent.Kind);
        Assert.Equal("${Counter(1)}", intent.ExpectedText);
        Assert.True(intent.IsValid);
    }

    [Fact]
    public async Task Right_click_on_a_pill_requests_the_field_context_menu_for_its_expression()
    {
        PillAtPointer("${MessageID}");

        await RaiseAsync("OnContextMenu", Mouse(2, 12, right: true));

        var request = (EditorFieldContextMenuRequest)Assert.Single(raised, e => e.Event == "ContextMenu").Args!;
        Assert.Equal("${MessageID}", request.Expression);
        // Path is the variable name without its ${ and } delimiters.
        Assert.Equal("MessageID", request.Path);
        Assert.Equal((2, 12, 40d, 30d), (request.LineNumber, request.Column, request.ClientX, request.ClientY));
        Assert.Equal(new BlazorMonaco.Range(2, 9, 2, 21).EndColumn, request.Range.EndColumn);
    }
}
