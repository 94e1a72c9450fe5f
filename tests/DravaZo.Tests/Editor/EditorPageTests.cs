/*
 * Renders the whole App page with bUnit and drives its three Monaco editors through events, with
 * MonacoStandIn answering every JS interop call and an HttpClient that reads the app's files from
 * disk. Editor 0 holds the structure outline, editor 1 the sample HL7 message and editor 2 a
 * template. The constructor waits until all three editors exist, so each test starts from loaded
 * text. Tests change text or carets in MonacoStandIn, raise change, caret, mouse or drop events
 * through RaiseAsync, then poll recorded calls or texts until the page's asynchronous reaction
 * appears.
 */
using System.Net;
using System.Text.Json;
using BlazorMonaco.Editor;
using Bunit;
using DravaZo.BaseTypes;
using DravaZoWeb;
using DravaZoWeb.Services;
using MessageEditor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace DravaZo.Tests.Editor;

/// <summary>The program's page (App) rendered with the editor's browser side stood in.</summary>
[Collection("Helpers.StorageAddress")]
public sealed class EditorPageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own context and page, released
    /// in Dispose.
    /// </summary>
    private readonly BunitContext context = new();
    /// <summary>
    /// Shared with the page as its IJSRuntime; texts and carets are keyed by each editor's
    /// NameControlId.
    /// </summary>
    private readonly MonacoStandIn monaco = new();
    private readonly IRenderedComponent<App> page;

    public EditorPageTests() : this(new DravaZoWebSettings { BaseAddress = "http://localhost/" }) { }

    /// <summary>
    /// The private overload lets a test build a second page with other settings.
    /// </summary>
    private EditorPageTests(DravaZoWebSettings settings)
    {
        context.Services.AddSingleton(settings);
        // Requests are relative to BaseAddress and answered by SampleFiles, which maps the request
        // path into the web project's wwwroot.
        context.Services.AddSingleton(new HttpClient(new SampleFiles()) { BaseAddress = new Uri(settings.BaseAddress) });
        context.Services.AddSingleton<IJSRuntime>(monaco);
        page = context.Render<App>();
        // Each editor's create call stores its text, so three texts means every editor is up;
        // loading is asynchronous, so this waits up to ten seconds.
        page.WaitForAssertion(() => Assert.Equal(3, monaco.Texts.Count), TimeSpan.FromSeconds(10));
    }

    public void Dispose() => context.Dispose();

    /// <summary>
    /// Component order follows the render tree: the first MyEditor is the structure outline and the
    /// second the sample message.
    /// </summary>
    private MyEditor Structure => page.FindComponents<MyEditor>()[0].Instance;
    private MyEditor Sample => page.FindComponents<MyEditor>()[1].Instance;

    /// <summary>
    /// The payload is serialized to JSON as the browser would send it, then passed to the editor's
    /// event callback on the renderer's dispatcher; the index picks the editor.
    /// </summary>
    private Task RaiseAsync(int editor, string eventName, object payload) =>
        page.InvokeAsync(() => page.FindComponents<StandaloneCodeEditor>()[editor].Instance.EventCallback(eventName, JsonSerializer.Serialize(payload)));

    /// <summary>
    /// Polls up to 100 times with 50 ms pauses, about five seconds, then asserts once more so a
    /// timeout fails with a false condition.
    /// </summary>
    private static async Task Eventually(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Normalises CRLF first and returns the 1-based Monaco line number of the first line whose
    /// trimmed text begins with the prefix; First throws when no line matches.
    /// </summary>
    private static int Line(string text, string start) =>
        text.Replace("\r\n", "\n").Split('\n').Select((line, index) => (line, index)).First(l => l.line.TrimStart().StartsWith(start)).index + 1;

    [Fact]
    public void Page_shows_the_structure_outline_in_the_master_editor_and_the_sample_message_in_the_slave()
    {
        string structure = monaco.Texts[Structure.NameControlId];
        string sample = monaco.Texts[Sample.NameControlId];

        // Nesting in the outline is written with tabs.
        Assert.StartsWith("MessageHeader\n\tSendingApplication", structure);
        Assert.Contains("\tPatientName", structure);
        Assert.Equal(MessageTypes.MessageStructure, Structure.GetMessageFromMessageContainer().MessageType);
        Assert.Contains("PID|1||1000^^^Hospital^MR||Smith^John^A||19780429|M", sample);
        Assert.Equal(MessageTypes.HL7V2, Sample.GetMessageFromMessageContainer().MessageType);
        Assert.True(Structure.HoverAdornerEnabled);
        Assert.Equal(EditorHoverAdornerPlacementMode.AuthoritativeOrderSegmentFocus, Sample.HoverAdornerPlacement);
    }

    [Fact]
    public void Settings_hide_the_inline_popup_and_choose_its_side()
    {
        // A separate page built with the popup hidden and placed on the left; using disposes its
        // context.
        using var test = new EditorPageTests(new DravaZoWebSettings
        {
            BaseAddress = "http://localhost/",
            HideEditorInlinePopup = true,
            EditorInlinePopupSide = EditorHoverAdornerPlacementMode.Left
        });

        Assert.All(test.page.FindComponents<MyEditor>(), editor =>
        {
            Assert.False(editor.Instance.HoverAdornerEnabled);
            Assert.Equal(EditorHoverAdornerPlacementMode.Left, editor.Instance.HoverAdornerPlacement);
        });
    }

    [Fact]
    public async Task Editing_the_structure_outline_rebuilds_the_sample_message()
    {
        string structure = monaco.Texts[Structure.NameControlId];
        var lines = structure.Replace("\r\n", "\n").Split('\n').ToList();
        // Line is 1-based, so subtracting 1 gives the list index; the four lines from PatientName
        // are removed, and the sample should then show PID-5 as empty.
        int patientName = Line(structure, "PatientName") - 1;
        lines.RemoveRange(patientName, 4);
        monaco.Texts[Structure.NameControlId] = string.Join("\n", lines);

        // isFlush false makes the change look like an edit rather than a full model replacement.
        await RaiseAsync(0, "OnDidChangeModelContent", new { isFlush = false });

        await Eventually(() => monaco.Texts[Sample.NameControlId].Contains("PID|1||1000^^^Hospital^MR||||19780429|M"));
    }

    [Fact]
    public async Task Caret_and_pointer_on_a_field_highlight_the_same_field_in_both_editors()
    {
        string structure = monaco.Texts[Structure.NameControlId];
        string sample = monaco.Texts[Sample.NameControlId];
        var caret = new { lineNumber = Line(structure, "PatientName"), column = 4 };
        // The caret is stored before the event, so a selection read by the page returns the same
        // place.
        monaco.Carets[Structure.NameControlId] = new BlazorMonaco.Position { LineNumber = caret.lineNumber, Column = caret.column };

        await RaiseAsync(0, "OnDidChangeCursorPosition", new { position = caret, reason = 3, source = "mouse" });

        // PID-5 "Smith^John^A" is selected in the sample message.
        int start = sample.IndexOf("Smith^John^A", StringComparison.Ordinal);
        // The selection is expected as Monaco positions spanning the whole PID-5 text.
        var from = MonacoStandIn.PositionAt(sample, start);
        var to = MonacoStandIn.PositionAt(sample, start + "Smith^John^A".Length);
        // Decoration calls are recorded with the editor id first and the decorations as JSON in
        // the third argument; a match must span the field's text and carry the selected-path
        // class.
        await Eventually(() => monaco.CallsTo("blazorMonaco.editor.deltaDecorations", Sample.NameControlId).Any(call =>
            call[2] is JsonElement decorations && decorations.EnumerateArray().Any(d =>
                d.GetProperty("range").GetProperty("startLineNumber").GetInt32() == from.LineNumber &&
                d.GetProperty("range").GetProperty("startColumn").GetInt32() == from.Column &&
                d.GetProperty("range").GetProperty("endColumn").GetInt32() == to.Column &&
                d.GetProperty("options").GetProperty("className").GetString() == "decorationPathSelectedClass")));

        // The pointer on FamilyName marks PID-5.1 "Smith" with the mouse-over decoration.
        var pointer = new { lineNumber = Line(structure, "FamilyName"), column = 5 };
        // A mouse-move payload in Monaco's event shape, with the pointer on the FamilyName outline
        // line.
        await RaiseAsync(0, "OnMouseMove", new { @event = new { posx = 100, posy = 100, timestamp = 1 }, target = new { type = 6, position = pointer } });

        // The hover decoration is a single range covering the five characters of "Smith", the
        // first component of PID-5.
        await Eventually(() => monaco.CallsTo("blazorMonaco.editor.setMouseHoverDecorations", Sample.NameControlId).Any(call =>
            call[1] is MessageEditor.Bridge.Range[] ranges && ranges.Length == 1 &&
            ranges[0].StartColumn == from.Column && ranges[0].EndColumn == from.Column + "Smith".Length));
    }

    [Fact]
    public async Task Hover_card_names_the_field_under_the_pointer()
    {
        string sample = monaco.Texts[Sample.NameControlId];
        // One past the start puts the pointer inside "John", component 2 of PID-5.
        var pointer = MonacoStandIn.PositionAt(sample, sample.IndexOf("John", StringComparison.Ordinal) + 1);

        // posx and posy reappear as the card's left and top in pixels.
        await RaiseAsync(1, "OnMouseMove", new { @event = new { posx = 300, posy = 200, timestamp = 1 }, target = new { type = 6, position = new { lineNumber = pointer.LineNumber, column = pointer.Column } } });

        page.WaitForAssertion(() =>
        {
            var card = page.Find(".hl7-editor-hover-adorner");
            // The card lists the path, then the field name, then the description with its data
            // type.
            Assert.Equal("PID-5.2", card.Children[0].TextContent);
            Assert.Equal("GivenName", card.Children[1].TextContent);
            Assert.Contains(card.Children, line => line.TextContent == "Given Name (ST)");
            Assert.Equal("left:300px; top:200px;", card.GetAttribute("style"));
        }, TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Completion_offers_the_sample_values_of_the_field_at_the_caret()
    {
        string sample = monaco.Texts[Sample.NameControlId];
        int start = sample.IndexOf("Smith^", StringComparison.Ordinal);
        // Two characters into "Smith", so the caret sits inside PID-5.1.
        var caret = MonacoStandIn.PositionAt(sample, start + 2);

        var result = await page.InvokeAsync(() => Sample.ProvideCompletionItemsAsync(caret.LineNumber, caret.Column).AsTask());

        Assert.NotNull(result);
        Assert.Equal("FamilyName", result.Title);
        Assert.Equal(new[] { "Smith" }, result.Items.Select(item => item.Value));
        var from = MonacoStandIn.PositionAt(sample, start);
        // The replace range covers the whole component at the caret, five columns from the start
        // of "Smith".
        Assert.Equal((from.LineNumber, from.Column, from.Column + 5), (result.ReplaceRange!.StartLineNumber, result.ReplaceRange.StartColumn, result.ReplaceRange.EndColumn));
    }

    [Fact]
    public async Task Template_suggests_the_variable_names_for_the_expression_being_typed()
    {
        MyEditor template = page.FindComponents<MyEditor>()[2].Instance;
        string text = monaco.Texts[template.NameControlId];
        // Trimming puts the inserted text before any trailing whitespace.
        int end = text.TrimEnd().Length;
        // The six inserted characters are a space, "${" and "Mes", so the caret after them is end
        // + 6.
        monaco.Texts[template.NameControlId] = text = text.Insert(end, " ${Mes");
        var caret = MonacoStandIn.PositionAt(text, end + 6);

        var result = await page.InvokeAsync(() => template.ProvideCompletionItemsAsync(caret.LineNumber, caret.Column).AsTask());

        // The suggestion includes the closing brace, completing the expression.
        Assert.Equal(new[] { "MessageID}" }, result!.Items.Select(item => item.Value));
        var range = result.ReplaceRange!;
        // Only the three typed characters "Mes" are replaced, so "${" stays in place.
        Assert.Equal((caret.LineNumber, caret.Column - 3, caret.LineNumber, caret.Column), (range.StartLineNumber, range.StartColumn, range.EndLineNumber, range.EndColumn));
        Assert.Null(await page.InvokeAsync(() => template.ProvideCompletionItemsAsync(1, 3).AsTask()));
    }

    [Fact]
    public async Task Field_chosen_in_the_outline_and_dropped_on_the_template_is_bound_there()
    {
        string structure = monaco.Texts[Structure.NameControlId];
        var caret = new { lineNumber = Line(structure, "PatientName"), column = 4 };
        monaco.Carets[Structure.NameControlId] = new BlazorMonaco.Position { LineNumber = caret.lineNumber, Column = caret.column };
        // Choosing PatientName in the outline first gives the drop a field to bind.
        await RaiseAsync(0, "OnDidChangeCursorPosition", new { position = caret, reason = 3, source = "mouse" });
        string templateId = page.FindComponents<MyEditor>()[2].Instance.NameControlId;

        await RaiseAsync(2, "OnDrop", new { clientX = 80, clientY = 40, editorPosition = new { lineNumber = 2, column = 9 } });

        await Eventually(() => monaco.Texts[templateId].Contains("\nMessage ${Binding:PID-5}${MessageID}, visit"));
    }

    /// <summary>Serves the app's static files (the sample message) from 005_DravaZoWebServices/wwwroot.</summary>
    private sealed class SampleFiles : HttpMessageHandler
    {
        /// <summary>
        /// Walks up from the build output until the folder holding DravaZo.sln, then answers each
        /// request with the file at that path under 005_DravaZoWebServices/wwwroot; a file that
        /// does not exist makes ReadAllText throw.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "DravaZo.sln"))) root = root.Parent!;
            string file = Path.Combine(root.FullName, "005_DravaZoWebServices", "wwwroot", request.RequestUri!.AbsolutePath.TrimStart('/'));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(File.ReadAllText(file)) });
        }
    }
}
