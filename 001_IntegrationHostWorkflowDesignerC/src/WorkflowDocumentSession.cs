/*
 * Keeps one editable workflow JSON document under a single lock, together with its current state,
 * a bounded undo/redo history and cursor, a session version checked against callers' expected
 * versions, and the baseline save fingerprint that decides dirtiness. Load parses and normalizes
 * the document into a fresh session at version 0 with empty history. AI edits use a batch
 * protocol: BeginAiHistoryBatch captures the base state, history and cursor, and each child
 * command is previewed and then applied. Each apply rebuilds the history from that base so that
 * all children so far collapse into a single aggregate entry. A plan variant records commands in a
 * scratch session and replays them on the live session as one aggregate command. Static helpers
 * compare and rewrite condition-set JSON when a criterion moves between workflow hosts.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Every read and write of the mutable fields below happens inside a lock on this object,
    /// including simple property getters, so values read together are consistent.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Entries before historyCursor are currently applied and can be undone; entries at or after it
    /// can be redone.
    /// </summary>
    private readonly List<WorkflowChangeSet> history;
    /// <summary>
    /// Upper bound on history entries; applying an AI aggregate trims the oldest entries until the
    /// count fits.
    /// </summary>
    private readonly int historyLimit;
    private readonly bool allowHistoricalCustomTransformerCatalogReplay;
    /// <summary>
    /// Deep-cloned in the constructor, so later changes to the caller's object do not reach the
    /// session.
    /// </summary>
    private readonly JObject draftEnvelopeExtensionData;
    /// <summary>
    /// Maps a transformer type name to its compact canonical action JSON. Keys are ordinal, so
    /// names that differ only in case are separate entries. The whole map is replaced on each
    /// catalog configuration.
    /// </summary>
    private readonly Dictionary<string, string> approvedCustomTransformerCatalogActions = new(StringComparer.Ordinal);
    private WorkflowDocumentState state;
    private int historyCursor;
    /// <summary>
    /// Compared with expectedSessionVersion and preview BaseVersion to reject stale work; each
    /// applied AI batch command increments it.
    /// </summary>
    private long version;
    /// <summary>
    /// Starts at -1, below the version 0 that Load gives a new session.
    /// </summary>
    private long lastHandEditVersion = -1;
    private string baselineSaveFingerprint;
    private string baseServerRevision;
    /// <summary>
    /// Only one AI batch can be active at a time, and BeginAiHistoryBatch refuses while a template
    /// text gesture is active.
    /// </summary>
    private TemplateTextGestureTransaction? activeTemplateTextGesture;
    private TypingStretchTransaction? activeTypingStretch;
    private AiHistoryBatchTransaction? activeAiHistoryBatch;

    /// <summary>
    /// Builds a replace operation for each workflow host row that differs between the two
    /// documents, without adding, removing or re-identifying any host.
    /// </summary>
    private static WorkflowChangeSet BuildConditionSetMoveChangeSet(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        JObject before,
        JObject after)
    {
        var beforePattern = (JArray)before["WorkflowPattern"]!;
        var afterPattern = (JArray)after["WorkflowPattern"]!;
        // The change set only replaces rows by index, so the row count has to be the same on both
        // sides.
        if (beforePattern.Count != afterPattern.Count)
        {
            throw new InvalidOperationException("Moving a criterion cannot add or remove workflow hosts.");
        }

        var forward = new List<WorkflowChangeOperation>();
        var reverse = new List<WorkflowChangeOperation>();
        for (var hostIndex = 0; hostIndex < beforePattern.Count; hostIndex++)
        {
            // Unchanged rows produce no operation, so moving a criterion between two hosts usually
            // yields exactly two replace operations.
            if (JToken.DeepEquals(beforePattern[hostIndex], afterPattern[hostIndex]))
            {
                continue;
            }

            // Ids are compared case-insensitively. A row with no Id on either side compares null
            // with null, which string.Equals treats as equal, so it passes this check.
            if (beforePattern[hostIndex] is not JObject beforeRow
                || afterPattern[hostIndex] is not JObject afterRow
                || !string.Equals(beforeRow["Id"]?.ToString(), afterRow["Id"]?.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Moving a criterion cannot replace workflow host identities.");
            }

            // For hostIndex 3 the pointer is "/WorkflowPattern/3"; the invariant culture keeps the
            // digits unaffected by locale.
            var pointer = "/WorkflowPattern/" + hostIndex.ToString(CultureInfo.InvariantCulture);
            var oldValue = beforeRow.ToString(Formatting.None);
            var newValue = afterRow.ToString(Formatting.None);
            forward.Add(new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Replace,
                pointer,
                newValue,
                oldValue));
            // The reverse operation swaps the new and old values so that undo restores the
            // original row text.
            reverse.Add(new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Replace,
                pointer,
                oldValue,
                newValue));
        }

        // Reversing the list makes undo replace rows from the highest index down, the mirror order
        // of the forward pass.
        reverse.Reverse();
        return new WorkflowChangeSet(
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            "Edit workflow condition set",
            options.HistoryGroupId,
            forward,
            reverse,
            Array.Empty<Guid>(),
            forward.Select(static operation => operation.JsonPointer));
    }

    /// <summary>
    /// Recursively checks that current matches expected, where current's properties must all appear
    /// in expected but expected may have extra ones. Arrays must have the same length and match
    /// element by element, and leaves use JToken.DeepEquals. For example, {a:1} matches {a:1,b:2},
    /// but {a:1,b:2} does not match {a:1}.
    /// </summary>
    private static bool ConditionSetLiteralJsonMatches(JToken current, JToken expected)
    {
        if (current is JObject currentObject
            && expected is JObject expectedObject)
        {
            // A criterion literal is an object that is a direct element of an array held by a
            // "Filters" or "Criteria" property, whose ToPath is not a string and whose Value is an
            // object or array.
            var parentRow = currentObject.Parent as JArray;
            var parentProperty = parentRow?.Parent as JProperty;
            var isCriterionLiteral = parentProperty is not null
                && parentProperty.Name is "Filters" or "Criteria"
                && currentObject["ToPath"]?.Type != JTokenType.String
                && currentObject["Value"] is JObject or JArray;

            // Structured criterion values are compared by their compact serialized text.
            if (isCriterionLiteral
                && !string.Equals(
                    currentObject["Value"]!.ToString(Formatting.None),
                    expectedObject["Value"]?.ToString(Formatting.None),
                    StringComparison.Ordinal))
            {
                return false;
            }

            // When the text check passes, the recursion still visits Value along with every other
            // property of current.
            return currentObject.Properties().All(property =>
                expectedObject[property.Name] is { } expectedProperty
                && ConditionSetLiteralJsonMatches(property.Value, expectedProperty));
        }

        if (current is JArray currentArray && expected is JArray expectedArray)
        {
            // Zip pairs the elements by index; the length check comes first because Zip stops at
            // the shorter array.
            return currentArray.Count == expectedArray.Count
                && currentArray.Zip(expectedArray, (left, right) => ConditionSetLiteralJsonMatches(left, right)).All(static matches => matches);
        }

        return JToken.DeepEquals(current, expected);
    }

    /// <summary>Reads an optional projected set text with an exact wire type and length cap.</summary>
    private static string? ReadSetText(JToken? token, int limit, string field)
    {
        // A missing token and an explicit JSON null are both treated as no value.
        if (token is null || token.Type == JTokenType.Null)
        {
            return null;
        }

        // A length equal to the limit is accepted. With a limit of 10, an 11-character string
        // throws, and so does a number or boolean token.
        if (token.Type != JTokenType.String || token.Value<string>()!.Length > limit)
        {
            throw new InvalidOperationException($"The group {field} is too long or invalid.");
        }

        return token.Value<string>();
    }

    /// <summary>
    /// Restricts criterion-set rewriting to the finite set of simple canonical proposition
    /// kinds.
    /// </summary>
    private static bool IsSupportedSetCriterion(JObject row)
    {
        // Keeps only the text before the first comma in "$type", which drops any assembly part
        // from an assembly-qualified name. A missing "$type" becomes an empty string and is
        // rejected.
        var typeName = row["$type"]?.ToString()?.Split(',', StringSplitOptions.None)[0]
            ?? string.Empty;
        // The match is exact and case-sensitive against three full type names, so any other or
        // differently cased filter type is unsupported.
        return typeName
            is "DravaZo.MessageFilters.StringMessageFilter"
            or "DravaZo.MessageFilters.DateMessageFilter"
            or "DravaZo.MessageFilters.ValidMessageFilter";
    }

    /// <summary>
    /// Used by Load and CreateAiPlanScratch. The history is copied into a new list, and each
    /// construction gets a fresh SessionId, so a scratch session never shares an id with its live
    /// session.
    /// </summary>
    private WorkflowDocumentSession(
        WorkflowDocumentState state,
        string baselineSaveFingerprint,
        string baseServerRevision,
        IEnumerable<WorkflowChangeSet> history,
        int historyCursor,
        int historyLimit,
        long version,
        bool allowHistoricalCustomTransformerCatalogReplay = false,
        JObject? draftEnvelopeExtensionData = null)
    {
        this.state = state;
        this.baselineSaveFingerprint = baselineSaveFingerprint;
        this.baseServerRevision = baseServerRevision;
        this.history = history.ToList();
        this.historyCursor = historyCursor;
        this.historyLimit = historyLimit;
        this.version = version;
        this.allowHistoricalCustomTransformerCatalogReplay = allowHistoricalCustomTransformerCatalogReplay;
        this.draftEnvelopeExtensionData = (JObject)(draftEnvelopeExtensionData ?? new JObject()).DeepClone();
        SessionId = Guid.NewGuid();
        // An absent WorkflowId property yields an empty string rather than null.
        WorkflowId = state.Document["WorkflowId"]?.ToString() ?? string.Empty;
    }

    public Guid SessionId { get; }

    public string WorkflowId { get; }

    public long Version
    {
        get
        {
            lock (gate)
            {
                return version;
            }
        }
    }

    /// <summary>
    /// True when the current state differs from the baseline save fingerprint,
    /// or when a save note is pending.
    /// </summary>
    public bool IsDirty
    {
        get
        {
            lock (gate)
            {
                return !string.Equals(state.SaveFingerprint, baselineSaveFingerprint, StringComparison.Ordinal)
                    || !string.IsNullOrEmpty(GetWorkflowSaveNoteUnderLock());
            }
        }
    }

    /// <summary>
    /// Returns the note to send with the next save.
    /// </summary>
    public string GetWorkflowSaveNote()
    {
        lock (gate)
        {
            return GetWorkflowSaveNoteUnderLock();
        }
    }

    public bool CanUndo
    {
        get
        {
            lock (gate)
            {
                return historyCursor > 0;
            }
        }
    }

    public bool CanRedo
    {
        get
        {
            lock (gate)
            {
                return historyCursor < history.Count;
            }
        }
    }

    public int HistoryCursor
    {
        get
        {
            lock (gate)
            {
                return historyCursor;
            }
        }
    }

    public int HistoryCount
    {
        get
        {
            lock (gate)
            {
                return history.Count;
            }
        }
    }

    internal bool HasActiveAiHistoryBatch
    {
        get
        {
            lock (gate)
            {
                return activeAiHistoryBatch is not null;
            }
        }
    }

    public string CurrentSaveFingerprint
    {
        get
        {
            lock (gate)
            {
                return state.SaveFingerprint;
            }
        }
    }

    public string BaselineSaveFingerprint
    {
        get
        {
            lock (gate)
            {
                return baselineSaveFingerprint;
            }
        }
    }

    public string BaseServerRevision
    {
        get
        {
            lock (gate)
            {
                return baseServerRevision;
            }
        }
    }

    /// <summary>
    /// Validates the options, parses the document, normalizes the editor state, extracts reserved
    /// metadata, applies editor compatibility restoration and then builds the state. The baseline
    /// fingerprint is taken from that same state, so a new session is dirty only if a save note is
    /// pending.
    /// </summary>
    public static WorkflowDocumentSession Load(
        string documentJson,
        WorkflowSessionLoadOptions? options = null)
    {
        options ??= new WorkflowSessionLoadOptions();
        // A limit of zero or less would make every history entry trimmed away at once, so it is
        // refused up front.
        if (options.HistoryLimit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "HistoryLimit must be greater than zero.");
        }

        var document = WorkflowJsonSemantics.ParseObject(documentJson);
        var editorState = WorkflowJsonSemantics.NormalizeEditorState(options.EditorStateJson);
        WorkflowJsonSemantics.ExtractReservedMetadata(document, editorState);
        JavaScriptWorkflowFileCompatibility.RestoreForEditor(document);
        var loadedState = WorkflowDocumentState.Create(document, editorState);
        return new WorkflowDocumentSession(
            loadedState,
            loadedState.SaveFingerprint,
            options.BaseServerRevision ?? string.Empty,
            Array.Empty<WorkflowChangeSet>(),
            0,
            options.HistoryLimit,
            0);
    }

    /// <summary>
    /// Reads state, version and both baseline values under one lock so the snapshot cannot mix
    /// values from before and after a concurrent edit.
    /// </summary>
    public WorkflowDocumentSnapshot GetSnapshot()
    {
        lock (gate)
        {
            return new WorkflowDocumentSnapshot(
                SessionId,
                state,
                version,
                baselineSaveFingerprint,
                baseServerRevision);
        }
    }

    public WorkflowHistorySnapshot GetHistorySnapshot()
    {
        lock (gate)
        {
            return new WorkflowHistorySnapshot(history, historyCursor);
        }
    }

    /// <summary>
    /// Public path with no batch, so it throws while any AI history batch is active.
    /// </summary>
    public void ConfigureCustomTransformerAddCatalog(
        IEnumerable<WorkflowCustomTransformerCatalogEntry> entries)
    {
        ConfigureCustomTransformerAddCatalogCore(entries, batch: null, expectedSessionVersion: null);
    }

    /// <summary>Replaces the catalog from within the active AI history batch.</summary>
    internal void ConfigureAiHistoryBatchCustomTransformerAddCatalog(
        WorkflowAiHistoryBatch batch,
        long expectedSessionVersion,
        IEnumerable<WorkflowCustomTransformerCatalogEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ConfigureCustomTransformerAddCatalogCore(entries, batch, expectedSessionVersion);
    }

    private void ConfigureCustomTransformerAddCatalogCore(
        IEnumerable<WorkflowCustomTransformerCatalogEntry> entries,
        WorkflowAiHistoryBatch? batch,
        long? expectedSessionVersion)
    {
        // Entries are filtered and parsed before the lock is taken; only the batch and version
        // checks and the final swap run under the gate.
        ArgumentNullException.ThrowIfNull(entries);
        var candidates = new Dictionary<string, string>(StringComparer.Ordinal);
        var ambiguous = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Null entries, blank type names, names with leading or trailing whitespace, and blank
            // JSON are skipped silently rather than failing the whole catalog.
            if (entry is null
                || string.IsNullOrWhiteSpace(entry.TypeName)
                || !string.Equals(entry.TypeName, entry.TypeName.Trim(), StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(entry.CanonicalActionJson))
            {
                continue;
            }

            JObject canonical;
            try
            {
                // The parsed JSON must be an object whose CustomTransformerTypeName is a string
                // equal to the entry's type name, compared ordinally.
                if (WorkflowJsonSemantics.ParseToken(entry.CanonicalActionJson) is not JObject candidate
                    || candidate["CustomTransformerTypeName"]?.Type != JTokenType.String
                    || !string.Equals(
                        candidate["CustomTransformerTypeName"]!.Value<string>(),
                        entry.TypeName,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                canonical = candidate;
            }
            catch (Exception exception) when (exception is JsonException or ArgumentException)
            {
                // Malformed rows are not offered as insertion choices.
                continue;
            }

            // The first duplicate keeps its JSON in candidates, but the name is marked ambiguous
            // and removed below. For entries A, A, B only B survives.
            if (!candidates.TryAdd(entry.TypeName, canonical.ToString(Formatting.None)))
            {
                ambiguous.Add(entry.TypeName);
            }
        }

        // Duplicate type names cannot name an unambiguous insertion, so they are omitted.
        foreach (var typeName in ambiguous)
        {
            candidates.Remove(typeName);
        }

        lock (gate)
        {
            // Inside a batch, the refresh must come from the active batch at the exact current
            // version; a mismatch throws and leaves the existing catalog unchanged.
            if (batch is not null
                && (!IsActiveAiHistoryBatch(batch)
                    || expectedSessionVersion != version))
            {
                throw new InvalidOperationException(
                    "Custom transformer metadata refresh requires the exact active AI history batch and session version.");
            }

            if (batch is null && activeAiHistoryBatch is not null)
            {
                throw new InvalidOperationException(
                    "Complete the active AI history batch before changing the custom transformer catalog.");
            }

            // The catalog is replaced as a whole, so an empty input or one with only invalid
            // entries clears all approved actions.
            approvedCustomTransformerCatalogActions.Clear();
            foreach (var (typeName, canonicalJson) in candidates)
            {
                approvedCustomTransformerCatalogActions.Add(typeName, canonicalJson);
            }
        }
    }

    internal long LastHandEditVersion
    {
        get { lock (gate) return lastHandEditVersion; }
    }

    /// <summary>
    /// The scratch copies the cloned state, both baseline values and the live version, so envelopes
    /// built from it expect the live version. It starts with empty history, and its history limit
    /// is maximumCommands.
    /// </summary>
    internal WorkflowDocumentSession CreateAiPlanScratch(int maximumCommands)
    {
        lock (gate)
        {
            return new WorkflowDocumentSession(
                state.Clone(),
                baselineSaveFingerprint,
                baseServerRevision,
                Array.Empty<WorkflowChangeSet>(),
                0,
                maximumCommands,
                version);
        }
    }

    /// <summary>
    /// Requires the live batch to be active with no applied children and the scratch batch to be
    /// active on the scratch session. It returns null when the scratch batch has no current
    /// aggregate, meaning its commands had no net effect.
    /// </summary>
    internal WorkflowCommandEnvelope? BuildAiPlanCommand(
        WorkflowDocumentSession scratch,
        WorkflowAiHistoryBatch liveBatch,
        WorkflowAiHistoryBatch scratchBatch)
    {
        lock (gate)
        {
            if (!IsActiveAiHistoryBatch(liveBatch)
                || activeAiHistoryBatch!.ChildChangeSets.Count != 0
                || !scratch.IsActiveAiHistoryBatch(scratchBatch))
            {
                throw new InvalidOperationException("A plan requires an empty, dedicated AI history batch.");
            }

            var transaction = scratch.activeAiHistoryBatch!.CurrentAggregate;
            // The envelope reuses the live batch id as its command id and the live version as its
            // expected version; ApplyAiHistoryBatchCommand checks both when isPlan is true.
            return transaction is null
                ? null
                : new WorkflowCommandEnvelope(
                    1,
                    "workflow.internal.aiHistoryBatch.v1",
                    liveBatch.BatchId,
                    version,
                    transaction.CommandPayloadJson);
        }
    }

    /// <summary>
    /// Accepts the envelope only while the batch is still active and empty, the expected version is
    /// current and the command id is the batch id. Anything else produces a Rejected preview with
    /// the aiPlan.stale diagnostic instead of throwing.
    /// </summary>
    internal WorkflowCommandPreview PreviewAiPlanCommand(
        WorkflowAiHistoryBatch batch,
        WorkflowCommandEnvelope envelope)
    {
        lock (gate)
        {
            return IsActiveAiHistoryBatch(batch)
                && activeAiHistoryBatch!.ChildChangeSets.Count == 0
                && envelope.ExpectedSessionVersion == version
                && envelope.CommandId == batch.BatchId
                ? PreviewAiHistoryBatchHistory(envelope, new WorkflowExecutionOptions(null))
                : CreatePreview(
                    envelope,
                    new WorkflowExecutionOptions(null),
                    WorkflowCommandPreviewStatus.Rejected,
                    null,
                    null,
                    [Diagnostic("aiPlan.stale", "The plan no longer owns an empty history batch at the expected revision.")]);
        }
    }

    /// <summary>
    /// Checks run in order: version, active template gesture, already active batch, version
    /// capacity. Success returns NoChange without changing the version and hands back the new batch
    /// through the out parameter.
    /// </summary>
    internal WorkflowOperationResult BeginAiHistoryBatch(
        long expectedSessionVersion,
        out WorkflowAiHistoryBatch? batch)
    {
        lock (gate)
        {
            batch = null;
            if (expectedSessionVersion != version)
            {
                return Result(
                    WorkflowOperationStatus.StaleVersion,
                    null,
                    [Diagnostic(
                        "aiHistoryBatch.sessionVersion.stale",
                        $"AI history batch expected session version {expectedSessionVersion}, but the current version is {version}.")]);
            }

            if (activeTemplateTextGesture is not null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    [Diagnostic("templateGesture.active", "Commit the active template gesture before beginning an AI history batch.")]);
            }

            if (activeAiHistoryBatch is not null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    [Diagnostic("aiHistoryBatch.active", "An AI history batch is already active in this document session.")]);
            }

            // Refuses when fewer than two version increments remain before long.MaxValue.
            if (version >= long.MaxValue - 1)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    [Diagnostic(
                        "session.version.exhausted",
                        "The document session does not have enough version capacity for a cancellable AI history batch.")]);
            }

            var created = WorkflowAiHistoryBatch.Create(SessionId);
            // The transaction records the current state, history and cursor as the base that every
            // later apply rebuilds from.
            activeAiHistoryBatch = new AiHistoryBatchTransaction(created, state, history, historyCursor);
            batch = created;
            return Result(WorkflowOperationStatus.NoChange, null);
        }
    }

    /// <summary>
    /// Returns false with a count of 0 when the batch is not the active one.
    /// </summary>
    internal bool TryGetAiHistoryBatchAppliedCommandCount(
        WorkflowAiHistoryBatch batch,
        out int appliedCommandCount)
    {
        ArgumentNullException.ThrowIfNull(batch);
        lock (gate)
        {
            appliedCommandCount = 0;
            if (!IsActiveAiHistoryBatch(batch))
            {
                return false;
            }

            appliedCommandCount = activeAiHistoryBatch!.ChildChangeSets.Count;
            return true;
        }
    }

    internal WorkflowCommandPreview PreviewAiHistoryBatchCommand(
        WorkflowAiHistoryBatch batch,
        WorkflowCommandEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(envelope);
        // The lock is held across PreviewCore, so the preview's base version is the version at the
        // moment the preview was built.
        lock (gate)
        {
            var options = new WorkflowExecutionOptions(null);
            return IsActiveAiHistoryBatch(batch)
                ? PreviewCore(envelope, options)
                : CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    null,
                    null,
                    [Diagnostic("aiHistoryBatch.inactive", "The AI history batch is not active in this document session.")]);
        }
    }

    internal WorkflowOperationResult ApplyAiHistoryBatchCommand(
        WorkflowAiHistoryBatch batch,
        WorkflowCommandPreview preview,
        bool isPlan = false)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(preview);
        lock (gate)
        {
            if (!IsActiveAiHistoryBatch(batch))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    [Diagnostic("aiHistoryBatch.inactive", "The AI history batch is not active in this document session.")]);
            }

            var batchTransaction = activeAiHistoryBatch!;
            // A preview built for another session or another batch is rejected even if its content
            // would apply.
            if (preview.OwnerSessionId != SessionId || preview.AiHistoryBatchId != batch.BatchId)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    [Diagnostic(
                        "aiHistoryBatch.preview.foreign",
                        "The preview was not created for this active AI history batch.")]);
            }

            // Any version change after the preview was built makes it stale, including a change
            // made by an earlier apply in the same batch.
            if (preview.Status == WorkflowCommandPreviewStatus.StaleVersion
                || preview.BaseVersion != version)
            {
                return Result(
                    WorkflowOperationStatus.StaleVersion,
                    null,
                    [Diagnostic("aiHistoryBatch.preview.stale", "The AI command preview is stale and cannot be applied.")]);
            }

            if (preview.Status == WorkflowCommandPreviewStatus.NoChange)
            {
                return Result(
                    WorkflowOperationStatus.NoChange,
                    null,
                    preview.Diagnostics.ToArray());
            }

            if (preview.Status != WorkflowCommandPreviewStatus.Ready
                || preview.ChangeSet is null
                || preview.CandidateState is null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    preview.Diagnostics.ToArray());
            }

            if (preview.Options.HistoryGroupId is not null
                || preview.ChangeSet.HistoryGroupId is not null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    [Diagnostic(
                        "aiHistoryBatch.historyGroup.unsupported",
                        "AI history batches cannot contain caller-selected history groups.")]);
            }

            // Keeps at least one more increment in reserve after this apply, the same threshold
            // BeginAiHistoryBatch uses.
            if (version >= long.MaxValue - 1)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    [Diagnostic(
                        "session.version.exhausted",
                        "The document session does not have enough version capacity to apply and still undo this AI command.")]);
            }

            // The new child is appended to all earlier children because the aggregate always spans
            // the whole batch from its base state.
            var futureEffectiveChangeSets = batchTransaction.ChildChangeSets
                .Append(preview.ChangeSet)
                .ToArray();
            WorkflowChangeSet? aggregate;
            if (isPlan)
            {
                // A plan is applied as its own aggregate history entry.
                if (batchTransaction.ChildChangeSets.Count != 0
                    || preview.Envelope.CommandId != batch.BatchId
                    || preview.ChangeSet.CommandKind != "workflow.internal.aiHistoryBatch.v1")
                {
                    return Result(
                        WorkflowOperationStatus.Rejected,
                        null,
                        [Diagnostic(
                            "aiPlan.history.invalid",
                            "The plan does not match its dedicated history batch.")]);
                }

                // In a plan, the replayed plan command is itself the single aggregate entry.
                aggregate = preview.ChangeSet;
            }
            else if (!WorkflowAiHistoryBatchHistory.TryCreateChangeSet(
                batchTransaction.BaseState,
                preview.CandidateState,
                batch.BatchId,
                futureEffectiveChangeSets,
                out aggregate,
                out var aggregateFailureReason))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    [Diagnostic(
                        "aiHistoryBatch.aggregate.invalid",
                        string.IsNullOrWhiteSpace(aggregateFailureReason)
                            ? "The AI command could not produce an exact aggregate history unit."
                            : aggregateFailureReason)]);
            }

            // History is rebuilt from the batch base each time, so a new aggregate replaces the
            // previous one instead of stacking on it.
            history.Clear();
            if (aggregate is null)
            {
                // A null aggregate means the children cancel out, so state, history and cursor
                // return to exactly the base values.
                state = batchTransaction.BaseState.Clone();
                history.AddRange(batchTransaction.BaseHistory);
                historyCursor = batchTransaction.BaseHistoryCursor;
            }
            else
            {
                state = preview.CandidateState.Clone();
                // Entries after the base cursor, the old redo tail, are dropped before the
                // aggregate is added.
                history.AddRange(batchTransaction.BaseHistory.Take(batchTransaction.BaseHistoryCursor));
                history.Add(aggregate);
                historyCursor = history.Count;
                // With a limit of 3, a base of 3 entries and a cursor of 3, adding the aggregate
                // gives 4 entries. One is removed and the cursor ends at 3.
                while (history.Count > historyLimit)
                {
                    history.RemoveAt(0);
                    historyCursor--;
                }
            }

            batchTransaction.RecordAppliedChild(preview.ChangeSet, aggregate);
            // The version is incremented even when the aggregate is null, so earlier previews
            // become stale either way.
            version++;
            return Result(
                WorkflowOperationStatus.Applied,
                aggregate ?? preview.ChangeSet,
                state.Projection.Diagnostics.ToArray());
        }
    }

    /// <summary>
    /// Preview and apply each take the lock separately. If the version changes between them, the
    /// apply returns StaleVersion rather than applying outdated changes.
    /// </summary>
    internal WorkflowOperationResult ExecuteAiHistoryBatchCommand(
        WorkflowAiHistoryBatch batch,
        WorkflowCommandEnvelope envelope)
    {
        var preview = PreviewAiHistoryBatchCommand(batch, envelope);
        return ApplyAiHistoryBatchCommand(batch, preview);
    }

    /// <summary>
    /// Keep and Interrupt both finish the batch through CompleteAiHistoryBatch and differ only in
    /// the disposition they pass.
    /// </summary>
    internal WorkflowOperationResult KeepAiHistoryBatch(WorkflowAiHistoryBatch batch)
    {
        return CompleteAiHistoryBatch(batch, WorkflowAiHistoryBatchDisposition.Kept);
    }

    internal WorkflowOperationResult InterruptAiHistoryBatch(WorkflowAiHistoryBatch batch)
    {
        return CompleteAiHistoryBatch(batch, WorkflowAiHistoryBatchDisposition.Interrupted);
    }
}
