/*
 * Wraps BlazorMonaco's standalone editor in a component whose events arrive typed as the bridge's
 * classes. MonacoEditor renders a BridgeCodeEditor, captures the construction options it builds
 * and, once the package reports the editor created, tells the bridge script which events have
 * handlers and how to set up native drag and semantic wrap. From then on every event, whether from
 * the package's listener or from the script, arrives as a name and JSON through
 * BridgeCodeEditor.EventCallback and is turned into the matching parameter callback. Instance
 * calls go to the captured BridgeCodeEditor, while the base's static theme and language calls use
 * the JS runtime of the most recently initialized instance.
 */
using System.Text.Json;
using BlazorMonaco.Editor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MessageEditor.Bridge;

/// <summary>
/// Base of the bridge's editor component: the static theme and language calls, which hand on to
/// BlazorMonaco's <see cref="Global"/> with the page's JS runtime.
/// </summary>
public abstract class MonacoEditorBase : ComponentBase
{
    /// <summary>
    /// Every instance overwrites this in OnInitialized, so the static calls use the runtime of the
    /// last instance initialized and do nothing until one has been.
    /// </summary>
    private static IJSRuntime? sharedRuntime;

    [Inject]
    protected IJSRuntime JS { get; set; } = default!;

    protected override void OnInitialized()
    {
        sharedRuntime = JS;
        base.OnInitialized();
    }

    /// <summary>
    /// Returns a completed task and changes nothing when no editor component has been initialized
    /// yet.
    /// </summary>
    public static Task SetTheme(string theme) =>
        sharedRuntime is null ? Task.CompletedTask : Global.SetTheme(sharedRuntime, theme);

    /// <summary>
    /// Also does nothing for a null model, rather than passing it to the package.
    /// </summary>
    public static Task SetModelLanguage(TextModel model, string languageId) =>
        sharedRuntime is null || model is null ? Task.CompletedTask : Global.SetModelLanguage(sharedRuntime, model, languageId);
}

/// <summary>
/// The Monaco editor component MyEditor renders. It hosts BlazorMonaco's StandaloneCodeEditor (which
/// creates the editor and serves the instance calls) and takes the editor's events itself, typed as
/// the bridge's classes: the simple ones through BlazorMonaco's own listener, the mouse, paste and
/// native drag events through the bridge script (wwwroot/messageEditor.js), which keeps the DOM
/// fields a plain JSON copy loses.
/// </summary>
public class MonacoEditor : MonacoEditorBase, IDisposable
{
    /// <summary>
    /// The names are matched in camelCase, so the script's JSON must use keys such as "leftButton"
    /// and "editorPosition".
    /// </summary>
    private static readonly JsonSerializerOptions EventJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Filled by the component reference capture during the first render; until then, every
    /// instance call throws through Editor.
    /// </summary>
    private BridgeCodeEditor? editor;
    /// <summary>
    /// Cached on the first GetModel and never cleared here, so later calls keep using that first
    /// model.
    /// </summary>
    private TextModel? model;
    /// <summary>
    /// Recorded when BridgeCodeEditor asks for its construction options, and read in
    /// InitializeAsync for the dimension and semantic wrap settings.
    /// </summary>
    private StandaloneEditorConstructionOptions? createdOptions;

    /// <summary>
    /// Passed to the package editor and to every bridge script call, so it must match the editor
    /// the script looks up.
    /// </summary>
    [Parameter] public string Id { get; set; } = string.Empty;
    [Parameter] public Func<MonacoEditor, StandaloneEditorConstructionOptions>? ConstructionOptions { get; set; }
    [Parameter] public EventCallback<MonacoEditorBase> OnDidInit { get; set; }
    [Parameter] public EventCallback<MonacoEditorBase> OnDidDispose { get; set; }
    [Parameter] public EventCallback<MonacoEditor> OnDidFocusEditorText { get; set; }
    [Parameter] public EventCallback<MonacoEditor> OnDidBlurEditorText { get; set; }
    [Parameter] public EventCallback<EditorMouseEvent> OnContextMenu { get; set; }
    [Parameter] public EventCallback<EditorMouseEvent> OnMouseDown { get; set; }
    [Parameter] public EventCallback<EditorMouseEvent> OnMouseMove { get; set; }
    [Parameter] public EventCallback<EditorMouseEvent> OnMouseLeave { get; set; }
    [Parameter] public EventCallback<CursorPositionChangedEvent> OnDidChangeCursorPosition { get; set; }
    [Parameter] public EventCallback<CursorSelectionChangedEvent> OnDidChangeCursorSelection { get; set; }
    [Parameter] public EventCallback<ModelChangedEvent> OnDidChangeModel { get; set; }
    [Parameter] public EventCallback<ModelContentChangedEvent> OnDidChangeModelContent { get; set; }
    [Parameter] public EventCallback<ContentSizeChangedEvent> OnDidContentSizeChange { get; set; }
    [Parameter] public EventCallback<EditorLayoutInfo> OnDidLayoutChange { get; set; }
    [Parameter] public EventCallback<ScrollEvent> OnDidScrollChange { get; set; }
    [Parameter] public EventCallback<KeyboardEvent> OnKeyUp { get; set; }
    [Parameter] public EventCallback<EditorPasteTextEvent> OnPasteText { get; set; }
    [Parameter] public EventCallback<DragEventArgs> OnDragOver { get; set; }
    [Parameter] public EventCallback<DragEventArgs> OnDragLeave { get; set; }
    [Parameter] public EventCallback<DragEventArgs> OnDrop { get; set; }
    /// <summary>
    /// On its own this starts nothing: native drag is only enabled when at least one of the three
    /// drag callbacks also has a handler.
    /// </summary>
    [Parameter] public bool HandleNativeDragEvents { get; set; } = true;
    [Parameter] public bool RouteDragOverToMouseMove { get; set; }
    /// <summary>
    /// Rendered as a data attribute on the wrapper div; it is empty unless set.
    /// </summary>
    [Parameter] public string DragHoverMessageType { get; set; } = string.Empty;

    /// <summary>A native drag event over the editor, with the text position under the pointer.</summary>
    public class NativeEditorDragEventArgs : DragEventArgs
    {
        /// <summary>
        /// The editor text position under the pointer, carried alongside the standard drag fields.
        /// </summary>
        public Position? EditorPosition { get; set; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // display:contents keeps the editor container's sizing rules as if this div were not there.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:contents");
        // Sequence numbers 0 to 8 are fixed, as Blazor's diffing expects for the same element on
        // every render.
        builder.AddAttribute(2, "data-drag-hover-message-type", DragHoverMessageType);
        builder.OpenComponent<BridgeCodeEditor>(3);
        builder.AddAttribute(4, "Id", Id);
        // The package's editor argument is ignored; the caller's delegate receives this
        // MonacoEditor instead, and its result is both stored and returned to the package. When
        // ConstructionOptions is null, both are null.
        builder.AddAttribute(5, "ConstructionOptions", (Func<StandaloneCodeEditor, BlazorMonaco.Editor.StandaloneEditorConstructionOptions>)(_ => createdOptions = ConstructionOptions?.Invoke(this)));
        // Bridge setup is chained to the package's own init callback, so the script only wires
        // listeners once the editor exists.
        builder.AddAttribute(6, "OnDidInit", EventCallback.Factory.Create(this, InitializeAsync));
        // Every event for this editor then flows into DispatchEventAsync.
        builder.AddAttribute(7, "EventSink", (Func<string, string, Task>)DispatchEventAsync);
        builder.AddComponentReferenceCapture(8, component => editor = (BridgeCodeEditor)component);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Only events whose parameter has a handler are listed, so the script subscribes to nothing
    /// else. The drag events are not in this list; the nativeDrag flag turns them on instead.
    /// </summary>
    private async Task InitializeAsync()
    {
        var listened = new List<string>();
        void Listen(string name, bool hasDelegate) { if (hasDelegate) listened.Add(name); }
        Listen("OnContextMenu", OnContextMenu.HasDelegate);
        Listen("OnMouseDown", OnMouseDown.HasDelegate);
        Listen("OnMouseMove", OnMouseMove.HasDelegate);
        Listen("OnMouseLeave", OnMouseLeave.HasDelegate);
        Listen("OnDidChangeCursorPosition", OnDidChangeCursorPosition.HasDelegate);
        Listen("OnDidChangeCursorSelection", OnDidChangeCursorSelection.HasDelegate);
        Listen("OnDidChangeModel", OnDidChangeModel.HasDelegate);
        Listen("OnDidChangeModelContent", OnDidChangeModelContent.HasDelegate);
        Listen("OnDidContentSizeChange", OnDidContentSizeChange.HasDelegate);
        Listen("OnDidLayoutChange", OnDidLayoutChange.HasDelegate);
        Listen("OnDidScrollChange", OnDidScrollChange.HasDelegate);
        Listen("OnKeyUp", OnKeyUp.HasDelegate);
        Listen("OnDidFocusEditorText", OnDidFocusEditorText.HasDelegate);
        Listen("OnDidBlurEditorText", OnDidBlurEditorText.HasDelegate);
        Listen("OnDidDispose", OnDidDispose.HasDelegate);
        Listen("OnPasteText", OnPasteText.HasDelegate);

        // The anonymous object's property names reach the script as written, in camelCase. A null
        // createdOptions leaves dimension and both wrap settings null.
        await JS.InvokeVoidAsync("blazorMonaco.editor.initBridge", Id, new
        {
            events = listened,
            nativeDrag = HandleNativeDragEvents && (OnDragOver.HasDelegate || OnDragLeave.HasDelegate || OnDrop.HasDelegate),
            routeDragOverToMouseMove = RouteDragOverToMouseMove,
            dimension = createdOptions?.Dimension,
            semanticWrapProfile = createdOptions?.IntegrationSoupSemanticWrapProfile,
            semanticWrapDelimiter = createdOptions?.IntegrationSoupSemanticWrapDelimiter
        });
        // Raised only after the bridge is set up, so handlers can rely on events being wired.
        await OnDidInit.InvokeAsync(this);
    }

    /// <summary>
    /// Turns an event name and its JSON into the matching typed callback. Unknown names complete
    /// without doing anything. Focus, blur and dispose ignore the JSON and pass this component.
    /// </summary>
    private Task DispatchEventAsync(string eventName, string eventJson)
    {
        // The null-forgiving operator only silences the warning; a JSON "null" still yields null
        // to the handler.
        T Read<T>() => JsonSerializer.Deserialize<T>(eventJson, EventJson)!;
        return eventName switch
        {
            "OnContextMenu" => OnContextMenu.InvokeAsync(Read<EditorMouseEvent>()),
            "OnMouseDown" => OnMouseDown.InvokeAsync(Read<EditorMouseEvent>()),
            "OnMouseMove" => OnMouseMove.InvokeAsync(Read<EditorMouseEvent>()),
            "OnMouseLeave" => OnMouseLeave.InvokeAsync(Read<EditorMouseEvent>()),
            "OnDidChangeCursorPosition" => OnDidChangeCursorPosition.InvokeAsync(Read<CursorPositionChangedEvent>()),
            "OnDidChangeCursorSelection" => OnDidChangeCursorSelection.InvokeAsync(Read<CursorSelectionChangedEvent>()),
            "OnDidChangeModel" => OnDidChangeModel.InvokeAsync(Read<ModelChangedEvent>()),
            "OnDidChangeModelContent" => OnDidChangeModelContent.InvokeAsync(Read<ModelContentChangedEvent>()),
            "OnDidContentSizeChange" => OnDidContentSizeChange.InvokeAsync(Read<ContentSizeChangedEvent>()),
            "OnDidLayoutChange" => OnDidLayoutChange.InvokeAsync(Read<EditorLayoutInfo>()),
            "OnDidScrollChange" => OnDidScrollChange.InvokeAsync(Read<ScrollEvent>()),
            "OnKeyUp" => OnKeyUp.InvokeAsync(Read<KeyboardEvent>()),
            "OnDidFocusEditorText" => OnDidFocusEditorText.InvokeAsync(this),
            "OnDidBlurEditorText" => OnDidBlurEditorText.InvokeAsync(this),
            "OnDidDispose" => OnDidDispose.InvokeAsync(this),
            "OnPasteText" => OnPasteText.InvokeAsync(Read<EditorPasteTextEvent>()),
            "OnDragOver" => OnDragOver.InvokeAsync(Read<NativeEditorDragEventArgs>()),
            "OnDragLeave" => OnDragLeave.InvokeAsync(Read<NativeEditorDragEventArgs>()),
            "OnDrop" => OnDrop.InvokeAsync(Read<NativeEditorDragEventArgs>()),
            _ => Task.CompletedTask
        };
    }

    /// <summary>
    /// Throws when called before the first render has captured the editor, naming the Id in the
    /// message.
    /// </summary>
    private BridgeCodeEditor Editor => editor ?? throw new InvalidOperationException("Couldn't find the editor with id: " + Id);

    public Task<string> GetValue() => Editor.GetValue();

    public Task SetValue(string value) => Editor.SetValue(value);

    public async Task<TextModel> GetModel() => model ??= await Editor.GetModel();

    /// <summary>
    /// Both position conversions go through the cached model, so they need the editor to have been
    /// rendered.
    /// </summary>
    public async Task<int> GetOffsetAt(Position position) => await (await GetModel()).GetOffsetAt(position);

    public async Task<Position> GetPositionAt(int offset) => await (await GetModel()).GetPositionAt(offset);

    public Task<Selection> GetSelection() => Editor.GetSelection();

    public Task<BaseMouseTarget> GetTargetAtClientPoint(int clientX, int clientY) => Editor.GetTargetAtClientPoint(clientX, clientY);

    /// <summary>
    /// A null answer becomes an empty list, and each package range is rebuilt as the bridge's Range
    /// type.
    /// </summary>
    public async Task<List<Range>> GetVisibleRanges() =>
        (await Editor.GetVisibleRanges() ?? new()).Select(r => new Range(r.StartLineNumber, r.StartColumn, r.EndLineNumber, r.EndColumn)).ToList();

    public Task<bool> HasTextFocus() => Editor.HasTextFocus();

    public Task Focus() => Editor.Focus();

    public Task RevealRangeInCenterIfOutsideViewport(Range range, ScrollType scrollType) =>
        Editor.RevealRangeInCenterIfOutsideViewport(range, scrollType);

    public Task<string[]> DeltaDecorations(string[] oldDecorationIds, ModelDeltaDecoration[] newDecorations) =>
        Editor.DeltaDecorations(oldDecorationIds, newDecorations);

    /// <summary>
    /// The handler gets this component and the key code it was registered with; the package's
    /// callback argument is discarded.
    /// </summary>
    public Task AddCommand(int keyCode, Action<MonacoEditor, int> handler, string? context) =>
        Editor.AddCommand(keyCode, _ => handler(this, keyCode), context);

    public Task UpdateOptions(GlobalEditorOptions options) => Editor.UpdateOptions(options);

    /// <summary>
    /// Goes straight to the bridge script by Id rather than through the package, and returns the
    /// script's boolean answer.
    /// </summary>
    public Task<bool> UpdateIntegrationSoupSemanticWrap(string profile, string delimiter, string wordWrap, string? breakAfter, string? breakBefore) =>
        JS.InvokeAsync<bool>("blazorMonaco.editor.updateIntegrationSoupSemanticWrap", Id, profile, delimiter, wordWrap, breakAfter, breakBefore).AsTask();

    /// <summary>
    /// The editor's disposal is started but not awaited; if the component was never rendered,
    /// nothing is disposed.
    /// </summary>
    public void Dispose()
    {
        if (editor is not null)
        {
            _ = editor.DisposeEditor();
        }
    }

    /// <summary>
    /// BlazorMonaco's editor with its event entry point handed to the bridge, so every listener on
    /// the editor (the package's and the bridge script's) reaches MonacoEditor as raw JSON.
    /// </summary>
    internal sealed class BridgeCodeEditor : StandaloneCodeEditor
    {
        /// <summary>
        /// Set by MonacoEditor to its dispatcher; without it, events are dropped.
        /// </summary>
        [Parameter] public Func<string, string, Task>? EventSink { get; set; }

        /// <summary>
        /// Overriding the package's JS-invokable entry point means the package's own listeners and
        /// the bridge script's all land in EventSink as raw JSON, rather than in the package's
        /// typed handling.
        /// </summary>
        [JSInvokable]
        public override Task EventCallback(string eventName, string eventJson) =>
            EventSink?.Invoke(eventName, eventJson) ?? Task.CompletedTask;
    }
}
