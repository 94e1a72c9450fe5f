/*
 * Holds one workflow document with its editor state, change-set history and cursor, and revision
 * bookkeeping, and converts it to and from a compact JSON object. Deserialize validates the parsed
 * JSON in a fixed order: syntax, schema version, field types, timestamp, history counters,
 * baseline fingerprint, each history entry, then history size. It stops at the first problem and
 * returns a read result with one error diagnostic and no envelope. Top-level properties outside
 * the known set are kept as extension data, so they survive a Deserialize then Serialize round
 * trip. Envelope values can't change once constructed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>Canonical draft for one workflow document.</summary>
public sealed class WorkflowDraftEnvelope
{
    /// <summary>
    /// Deserialize rejects any other schemaVersion value with UnsupportedSchema status.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Top-level names the envelope owns, and Serialize writes each of them; any other property is
    /// carried as extension data. The comparison is ordinal, so "WorkflowId" counts as an unknown
    /// property.
    /// </summary>
    private static readonly HashSet<string> KnownPropertyNames = new(StringComparer.Ordinal)
    {
        "schemaVersion",
        "workflowId",
        "baseServerRevision",
        "baselineSaveFingerprint",
        "document",
        "editorState",
        "history",
        "historyCursor",
        "historyLimit",
        "sessionVersion",
        "savedAtUtc",
    };

    /// <summary>
    /// Copied into an array at construction, so later changes to the caller's sequence don't reach
    /// the envelope.
    /// </summary>
    private readonly ReadOnlyCollection<WorkflowChangeSet> history;
    /// <summary>
    /// Holds only unknown properties, deep-cloned in; callers receive clones through
    /// GetExtensionDataClone, so this object is not handed out.
    /// </summary>
    private readonly JObject extensionData;

    internal WorkflowDraftEnvelope(
        int schemaVersion,
        string workflowId,
        string baseServerRevision,
        string baselineSaveFingerprint,
        string documentJson,
        string editorStateJson,
        IEnumerable<WorkflowChangeSet> history,
        int historyCursor,
        int historyLimit,
        long sessionVersion,
        DateTimeOffset savedAtUtc,
        JObject? extensionData = null)
    {
        SchemaVersion = schemaVersion;
        // Null strings become empty and null JSON becomes "{}", so null never reaches Serialize.
        WorkflowId = workflowId ?? string.Empty;
        BaseServerRevision = baseServerRevision ?? string.Empty;
        BaselineSaveFingerprint = baselineSaveFingerprint ?? string.Empty;
        DocumentJson = documentJson ?? "{}";
        EditorStateJson = editorStateJson ?? "{}";
        this.history = Array.AsReadOnly(history.ToArray());
        HistoryCursor = historyCursor;
        HistoryLimit = historyLimit;
        SessionVersion = sessionVersion;
        // Normalized to offset zero; for example, 14:00 +02:00 is stored as 12:00 +00:00.
        SavedAtUtc = savedAtUtc.ToUniversalTime();
        // Known names are dropped even if a caller passes them, and values are deep-cloned, so
        // later edits to the caller's JObject don't affect this envelope.
        this.extensionData = new JObject(
            (extensionData ?? new JObject()).Properties()
                .Where(property => !KnownPropertyNames.Contains(property.Name))
                .Select(property => new JProperty(property.Name, property.Value.DeepClone())));
    }

    public int SchemaVersion { get; }

    public string WorkflowId { get; }

    public string BaseServerRevision { get; }

    public string BaselineSaveFingerprint { get; }

    public string DocumentJson { get; }

    public string EditorStateJson { get; }

    public IReadOnlyList<WorkflowChangeSet> History => history;

    public int HistoryCursor { get; }

    public int HistoryLimit { get; }

    public long SessionVersion { get; }

    public DateTimeOffset SavedAtUtc { get; }

    public string Serialize()
    {
        // Starting from the extension clone keeps unknown properties in the output, and the known
        // fields are added after them.
        var envelope = (JObject)extensionData.DeepClone();
        envelope["schemaVersion"] = SchemaVersion;
        envelope["workflowId"] = WorkflowId;
        envelope["baseServerRevision"] = BaseServerRevision;
        envelope["baselineSaveFingerprint"] = BaselineSaveFingerprint;
        // Re-parsed so that document and editorState are embedded as nested JSON objects rather
        // than escaped strings.
        envelope["document"] = WorkflowJsonSemantics.ParseObject(DocumentJson);
        envelope["editorState"] = WorkflowJsonSemantics.ParseObject(EditorStateJson);
        envelope["history"] = new JArray(history.Select(item => item.ToJsonObject()));
        envelope["historyCursor"] = HistoryCursor;
        envelope["historyLimit"] = HistoryLimit;
        envelope["sessionVersion"] = SessionVersion;
        // The round-trip "O" format keeps full sub-second precision and the +00:00 offset in the
        // text.
        envelope["savedAtUtc"] = SavedAtUtc.ToString("O", CultureInfo.InvariantCulture);
        return envelope.ToString(Formatting.None);
    }

    /// <summary>
    /// Returns a fresh deep copy on each call, so callers can modify it freely.
    /// </summary>
    internal JObject GetExtensionDataClone() => (JObject)extensionData.DeepClone();

    /// <summary>
    /// Checks run in a fixed order and the first failure returns. A JSON parse error yields
    /// Malformed, a wrong schema version yields UnsupportedSchema, and every other failure yields
    /// Invalid.
    /// </summary>
    public static WorkflowDraftEnvelopeReadResult Deserialize(string json)
    {
        JObject envelope;
        try
        {
            // Only JSON and argument errors are mapped to Malformed; any other exception
            // propagates to the caller.
            envelope = WorkflowJsonSemantics.ParseObject(json);
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException)
        {
            return WorkflowDraftEnvelopeReadResult.Failure(
                WorkflowDraftReadStatus.Malformed,
                "draft.malformed",
                "The draft envelope is not valid JSON.");
        }

        // A missing field or a string such as "1" fails here, because only an integer token
        // passes.
        if (envelope["schemaVersion"] is not { Type: JTokenType.Integer })
        {
            return WorkflowDraftEnvelopeReadResult.Failure(
                WorkflowDraftReadStatus.Invalid,
                "draft.schema.missing",
                "The draft envelope does not contain an integer schemaVersion.");
        }

        int schemaVersion;
        try
        {
            // A JSON integer too large for int, such as 3000000000, throws here and is reported as
            // out of range rather than as unsupported.
            schemaVersion = envelope["schemaVersion"]!.Value<int>();
        }
        catch (Exception exception) when (
            exception is FormatException or OverflowException or InvalidCastException)
        {
            return WorkflowDraftEnvelopeReadResult.Failure(
                WorkflowDraftReadStatus.Invalid,
                "draft.schema.invalid",
                "The draft schemaVersion is out of range.");
        }

        if (schemaVersion != CurrentSchemaVersion)
        {
            return WorkflowDraftEnvelopeReadResult.Failure(
                WorkflowDraftReadStatus.UnsupportedSchema,
                "draft.schema.unsupported",
                $"Draft schema version {schemaVersion} is not supported.");
        }

        // The "is not X name" patterns bind documentObject, editorStateObject and historyArray,
        // which are definitely assigned only once the whole chain has passed. Missing keys and
        // JSON nulls both fail the type checks.
        if (envelope["workflowId"] is not { Type: JTokenType.String } ||
            envelope["baseServerRevision"] is not { Type: JTokenType.String } ||
            envelope["baselineSaveFingerprint"] is not { Type: JTokenType.String } ||
            envelope["document"] is not JObject documentObject ||
            envelope["editorState"] is not JObject editorStateObject ||
            envelope["history"] is not JArray historyArray ||
            envelope["historyCursor"] is not { Type: JTokenType.Integer } ||
            envelope["historyLimit"] is not { Type: JTokenType.Integer } ||
            envelope["sessionVersion"] is not { Type: JTokenType.Integer } ||
            envelope["savedAtUtc"] is not { Type: JTokenType.String })
        {
            return WorkflowDraftEnvelopeReadResult.Failure(
                WorkflowDraftReadStatus.Invalid,
                "draft.shape.invalid",
                "The draft envelope is missing a required field or contains an invalid field type.");
        }

        // RoundtripKind keeps the offset written in the text instead of converting to local time.
        if (!DateTimeOffset.TryParse(
                envelope["savedAtUtc"]!.Value<string>(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var savedAtUtc))
        {
            return WorkflowDraftEnvelopeReadResult.Failure(
                WorkflowDraftReadStatus.Invalid,
                "draft.savedAt.invalid",
                "The draft envelope savedAtUtc value is invalid.");
        }

        int historyCursor;
        int historyLimit;
        long sessionVersion;
        try
        {
            // Overflow is handled the same way as for schemaVersion; sessionVersion is read as
            // long, so only it may exceed int range.
            historyCursor = envelope["historyCursor"]!.Value<int>();
            historyLimit = envelope["historyLimit"]!.Value<int>();
            sessionVersion = envelope["sessionVersion"]!.Value<long>();
        }
        catch (Exception exception) when (
            exception is FormatException or OverflowException or InvalidCastException)
        {
            return WorkflowDraftEnvelopeReadResult.Failure(
                WorkflowDraftReadStatus.Invalid,
                "draft.history.invalid",
                "The draft history cursor, limit, or session version is out of range.");
        }
        // Computed in long so large counts can't overflow int. For example, 5 entries with cursor
        // 3 give 5 + (5 − 3) = 7, so sessionVersion must be at least 7.
        var futureEvents = historyArray.Count + ((long)historyArray.Count - historyCursor);
        // The rules are: the limit is positive, the cursor lies between 0 and the entry count
        // inclusive, and sessionVersion is at least futureEvents and below long.MaxValue.
        if (historyLimit <= 0 ||
            historyCursor < 0 ||
            historyCursor > historyArray.Count ||
            sessionVersion < futureEvents ||
            sessionVersion == long.MaxValue)
        {
            return WorkflowDraftEnvelopeReadResult.Failure(
                WorkflowDraftReadStatus.Invalid,
                "draft.history.invalid",
                "The draft envelope history cursor, limit, or session version is invalid.");
        }

        // Checked before history entries are parsed, so a bad fingerprint is reported even when
        // entries are also bad.
        var baselineSaveFingerprint = envelope["baselineSaveFingerprint"]!.Value<string>() ?? string.Empty;
        if (!IsSha256Fingerprint(baselineSaveFingerprint))
        {
            return WorkflowDraftEnvelopeReadResult.Failure(
                WorkflowDraftReadStatus.Invalid,
                "draft.baseline.invalid",
                "The draft baseline fingerprint is invalid.");
        }

        var history = new List<WorkflowChangeSet>(historyArray.Count);
        foreach (var item in historyArray)
        {
            // Set before the call because short-circuiting skips TryFromJsonObject for non-object
            // items, which would otherwise leave summary unassigned.
            var summary = string.Empty;
            if (item is not JObject historyObject ||
                !WorkflowChangeSet.TryFromJsonObject(historyObject, out var historyItem, out summary) ||
                historyItem is null)
            {
                // The entry's own summary becomes the message when it is non-blank; otherwise the
                // generic message is used.
                return WorkflowDraftEnvelopeReadResult.Failure(
                    WorkflowDraftReadStatus.Invalid,
                    "draft.historyEntry.invalid",
                    string.IsNullOrWhiteSpace(summary)
                        ? "A draft history entry is invalid."
                        : summary);
            }

            history.Add(historyItem);
        }
        // Runs only after every entry has parsed, so a malformed entry is reported ahead of a size
        // overflow. A history exactly equal to the limit passes.
        if (history.Count > historyLimit)
        {
            return WorkflowDraftEnvelopeReadResult.Failure(
                WorkflowDraftReadStatus.Invalid,
                "draft.history.tooLarge",
                "The draft history exceeds its declared limit.");
        }

        // Unknown top-level properties are deep-cloned, so the returned envelope shares no tokens
        // with the parsed object.
        var extensionData = new JObject(
            envelope.Properties()
                .Where(property => !KnownPropertyNames.Contains(property.Name))
                .Select(property => new JProperty(property.Name, property.Value.DeepClone())));
        // Document and editorState are stored as compact JSON strings, and Serialize parses them
        // back into objects.
        return WorkflowDraftEnvelopeReadResult.Success(
            new WorkflowDraftEnvelope(
                schemaVersion,
                envelope["workflowId"]!.Value<string>() ?? string.Empty,
                envelope["baseServerRevision"]!.Value<string>() ?? string.Empty,
                baselineSaveFingerprint,
                documentObject.ToString(Formatting.None),
                editorStateObject.ToString(Formatting.None),
                history,
                historyCursor,
                historyLimit,
                sessionVersion,
                savedAtUtc,
                extensionData));
    }

    /// <summary>
    /// Accepts "sha256:" followed by exactly 64 lowercase hexadecimal characters, 71 characters in
    /// total. Uppercase hex, a different prefix or a wrong length returns false.
    /// </summary>
    private static bool IsSha256Fingerprint(string value)
    {
        const string Prefix = "sha256:";
        if (!value.StartsWith(Prefix, StringComparison.Ordinal) ||
            value.Length != Prefix.Length + 64)
        {
            return false;
        }

        return value[Prefix.Length..].All(
            character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }
}

/// <summary>
/// Outcome of Deserialize: either Success with an envelope and no diagnostics, or a failure status
/// with a null envelope and one diagnostic.
/// </summary>
public sealed class WorkflowDraftEnvelopeReadResult
{
    private readonly ReadOnlyCollection<WorkflowDiagnostic> diagnostics;

    private WorkflowDraftEnvelopeReadResult(
        WorkflowDraftReadStatus status,
        WorkflowDraftEnvelope? envelope,
        IEnumerable<WorkflowDiagnostic> diagnostics)
    {
        Status = status;
        Envelope = envelope;
        // Copied into an array, so the result's diagnostics can't change after construction.
        this.diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    public WorkflowDraftReadStatus Status { get; }

    public WorkflowDraftEnvelope? Envelope { get; }

    public IReadOnlyList<WorkflowDiagnostic> Diagnostics => diagnostics;

    internal static WorkflowDraftEnvelopeReadResult Success(WorkflowDraftEnvelope envelope) =>
        new(WorkflowDraftReadStatus.Success, envelope, Array.Empty<WorkflowDiagnostic>());

    /// <summary>
    /// Every failure carries exactly one Error-severity diagnostic with Source "Core" and the given
    /// code and message.
    /// </summary>
    internal static WorkflowDraftEnvelopeReadResult Failure(
        WorkflowDraftReadStatus status,
        string code,
        string message) =>
        new(
            status,
            null,
            [new WorkflowDiagnostic(
                code,
                WorkflowDiagnosticSeverity.Error,
                message,
                Source: "Core")]);
}
