/*
 * Every interop call from the page is logged in Calls under a lock, then answered by a switch on
 * its identifier; the editor id comes from the first argument. Texts and Carets are shared with
 * the tests, which write them to act as the user and read them to see what the page set. Lines,
 * OffsetAt and PositionAt do Monaco's 1-based line and column arithmetic over the stored text.
 */
using System.Text.Json;
using BlazorMonaco;
using BlazorMonaco.Editor;
using Microsoft.JSInterop;

namespace DravaZo.Tests.Editor;

/// <summary>
/// Test stand-in for the browser side of the editor: keeps each Monaco editor's text, caret and
/// decorations, answers BlazorMonaco's model calls (offsets and positions as Monaco counts them,
/// line breaks included) and records every other call. Not the editor's script.
/// </summary>
public sealed class MonacoStandIn : IJSRuntime
{
    /// <summary>
    /// Web defaults read and write camelCase names, the shape Monaco's results take in JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public Dictionary<string, string> Texts { get; } = new();
    public Dictionary<string, Position> Carets { get; } = new();
    public List<(string Identifier, object?[] Args)> Calls { get; } = new();

    /// <summary>Answers for the editor script's own functions, by identifier.</summary>
    public Dictionary<string, Func<object?[], object?>> Answers { get; } = new();

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
        InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        // A null argument array becomes empty, so logging and indexing still work.
        args ??= Array.Empty<object?>();
        // The page may call from other threads while a test reads through CallsTo, so every access
        // to Calls takes this lock.
        lock (Calls)
        {
            Calls.Add((identifier, args));
        }

        // The editor id is the first argument when that is a string, otherwise empty.
        string id = args.Length > 0 ? args[0] as string ?? string.Empty : string.Empty;
        object? result = identifier switch
        {
            "blazorMonaco.editor.create" => Texts[id] = ((JsonElement?)args[1])?.GetProperty("value").GetString() ?? string.Empty,
            "blazorMonaco.editor.getValue" => Texts.GetValueOrDefault(id),
            "blazorMonaco.editor.setValue" => Texts[id] = (string)args[1]!,
            "blazorMonaco.editor.getInstanceModel" => new TextModel { Id = id, Uri = id },
            "blazorMonaco.editor.getSelection" => Caret(id),
            "blazorMonaco.editor.model.getOffsetAt" => OffsetAt(Texts[id], (Position)args[1]!),
            "blazorMonaco.editor.model.getPositionAt" => PositionAt(Texts[id], (int)args[1]!),
            "blazorMonaco.editor.deltaDecorations" => new[] { "decoration" },
            "blazorMonaco.editor.hasTextFocus" => true,
            "blazorMonaco.editor.getTextSelectionOffsets" => new { start = CaretOffset(id), end = CaretOffset(id) },
            _ => Answers.TryGetValue(identifier, out var answer) ? answer(args) : null
        };
        // Answers of the editor's own (often private) result types go through their JSON shape.
        return new ValueTask<TValue>(result is TValue value ? value
            : result is null || typeof(TValue) == typeof(Microsoft.JSInterop.Infrastructure.IJSVoidResult) ? default! : JsonSerializer.Deserialize<TValue>(JsonSerializer.Serialize(result), Json)!);
    }

    /// <summary>
    /// The list is copied under the lock, so callers can enumerate it while the page keeps calling.
    /// </summary>
    public IEnumerable<object?[]> CallsTo(string identifier, string editorId)
    {
        lock (Calls)
        {
            return Calls.Where(c => c.Identifier == identifier && Equals(c.Args.FirstOrDefault(), editorId)).Select(c => c.Args).ToList();
        }
    }

    private int CaretOffset(string id) => OffsetAt(Texts[id], Carets.GetValueOrDefault(id) ?? new Position { LineNumber = 1, Column = 1 });

    private Selection Caret(string id)
    {
        Position caret = Carets.GetValueOrDefault(id) ?? new Position { LineNumber = 1, Column = 1 };
        return new Selection
        {
            StartLineNumber = caret.LineNumber, StartColumn = caret.Column, EndLineNumber = caret.LineNumber, EndColumn = caret.Column,
            SelectionStartLineNumber = caret.LineNumber, SelectionStartColumn = caret.Column, PositionLineNumber = caret.LineNumber, PositionColumn = caret.Column
        };
    }

    /// <summary>
    /// "\r", "\n" and "\r\n" each end one line; entries hold start offset and length without the
    /// break. "ab\r\ncd" gives (0,2) and (4,2), and a trailing break adds an empty last line.
    /// </summary>
    private static List<(int Start, int Length)> Lines(string text)
    {
        var lines = new List<(int, int)>();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r' || text[i] == '\n')
            {
                lines.Add((start, i - start));
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                start = i + 1;
            }
        }
        lines.Add((start, text.Length - start));
        return lines;
    }

    public static int OffsetAt(string text, Position position)
    {
        var lines = Lines(text);
        var (start, length) = lines[Math.Clamp(position.LineNumber, 1, lines.Count) - 1];
        return start + Math.Clamp(position.Column - 1, 0, length);
    }

    public static Position PositionAt(string text, int offset)
    {
        var lines = Lines(text);
        offset = Math.Clamp(offset, 0, text.Length);
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            if (offset >= lines[i].Start)
            {
                return new Position { LineNumber = i + 1, Column = Math.Min(offset - lines[i].Start, lines[i].Length) + 1 };
            }
        }
        return new Position { LineNumber = 1, Column = 1 };
    }
}
