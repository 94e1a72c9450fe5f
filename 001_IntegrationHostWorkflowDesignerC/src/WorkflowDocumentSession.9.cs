/*
 * Holds one workflow document in memory with its current state, a bounded undo history and cursor,
 * a session version, and the saved baseline used to judge dirtiness. Members that read or change
 * mutable fields do so under one lock, so each call sees and leaves a consistent state.
 * BeginAiHistoryBatch snapshots the base state and history. Each applied command then rebuilds a
 * single aggregate history entry from that snapshot, so the whole batch undoes as one unit, and
 * batch-level undo or redo steps move across its child change sets. The custom transformer catalog
 * is validated outside the lock and swapped in under it, and only the batch-aware path may change
 * it while a batch is active.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Undo/redo entries in order: entries before historyCursor are applied, and entries from
    /// historyCursor onward can be redone. While an AI batch is active, its one aggregate entry
    /// takes the place of everything after the batch's base cursor.
    /// </summary>
    private readonly List<WorkflowChangeSet> history;
    /// <summary>
    /// Maximum number of history entries kept. Load rejects zero or negative values, and applying a
    /// batch command drops the oldest entries to stay within it.
    /// </summary>
    private readonly int historyLimit;
    private readonly bool allowHistoricalCustomTransformerCatalogReplay;
    /// <summary>
    /// Extension data owned by this session; the constructor deep-clones it so later edits to the
    /// caller's object do not reach it.
    /// </summary>
    private readonly JObject draftEnvelopeExtensionData;
    /// <summary>
    /// Current document plus editor state. The methods here replace it as a whole with a new or
    /// cloned state and do not edit it in place.
    /// </summary>
    private WorkflowDocumentState state;
    private int historyCursor;
    /// <summary>
    /// Goes up by one per applied change or single undone step, and by count for multi-step runs.
    /// Callers pass an expected version to detect that the session moved since they last looked,
    /// and each increment is preceded by a capacity check so it cannot overflow.
    /// </summary>
    private long version;
    /// <summary>
    /// Fingerprint of the state treated as saved; IsDirty compares it with state.SaveFingerprint.
    /// </summary>
    private string baselineSaveFingerprint;
    private string baseServerRevision;
    /// <summary>
    /// While set, BeginAiHistoryBatch refuses to start a batch.
    /// </summary>
    private TemplateTextGestureTransaction? activeTemplateTextGesture;
    /// <summary>
    /// Non-null from BeginAiHistoryBatch until the batch is undone or completed; holds the base
    /// snapshot and the applied child change sets.
    /// </summary>
    private AiHistoryBatchTransaction? activeAiHistoryBatch;
    /// <summary>
    /// Single lock for all mutable fields; even simple getters take it so a reader never sees a
    /// half-updated session.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Maps an accepted TypeName to its canonical action JSON in compact form. Keys are ordinal, so
    /// names that differ only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, string> approvedCustomTransformerCatalogActions =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Load builds a fresh session through this constructor with empty history, cursor 0 and
    /// version 0.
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
        // ToList gives the session its own list, so later changes to the caller's sequence are not
        // seen here.
        this.history = history.ToList();
        this.historyCursor = historyCursor;
        this.historyLimit = historyLimit;
        this.version = version;
        this.allowHistoricalCustomTransformerCatalogReplay =
            allowHistoricalCustomTransformerCatalogReplay;
        this.draftEnvelopeExtensionData = (JObject)(
            draftEnvelopeExtensionData ?? new JObject()).DeepClone();
        // Each instance gets a new id. Previews and batches record their owner and are checked
        // against it, so objects from another session are rejected even when WorkflowId matches.
        SessionId = Guid.NewGuid();
        // A missing WorkflowId property becomes an empty string rather than null.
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
    /// Dirty when the current fingerprint differs from the baseline or when a save note is pending.
    /// For example, equal fingerprints with a non-empty note still report true.
    /// </summary>
    public bool IsDirty
    {
        get
        {
            lock (gate)
            {
                return !string.Equals(
                    state.SaveFingerprint,
                    baselineSaveFingerprint,
                    StringComparison.Ordinal)
                    || !string.IsNullOrEmpty(GetWorkflowSaveNoteUnderLock());
            }
        }
    }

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
                // Cursor 0 means no applied entry is left to undo.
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
                // True while entries remain past the cursor, which includes an AI batch aggregate
                // left there by UndoAiHistoryBatch.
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


    /// <summary>
    /// Lets callers check for a batch in progress without reaching the transaction itself.
    /// </summary>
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
    /// The history limit is checked before any parsing, so bad options fail without touching the
    /// JSON. The baseline is the freshly built state's own fingerprint, so a new session is clean
    /// unless a save note is present.
    /// </summary>
    public static WorkflowDocumentSession Load(
        string documentJson,
        WorkflowSessionLoadOptions? options = null)
    {
        options ??= new WorkflowSessionLoadOptions();
        if (options.HistoryLimit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "HistoryLimit must be greater than zero.");
        }

        var document = WorkflowJsonSemantics.ParseObject(documentJson);
        var editorState = WorkflowJsonSemantics.NormalizeEditorState(options.EditorStateJson);
        // Runs on both the document and the normalized editor state before
        // WorkflowDocumentState.Create, so the state and its fingerprint are built from the
        // result.
        WorkflowJsonSemantics.ExtractReservedMetadata(document, editorState);
        var state = WorkflowDocumentState.Create(document, editorState);
        return new WorkflowDocumentSession(
            state,
            state.SaveFingerprint,
            options.BaseServerRevision ?? string.Empty,
            Array.Empty<WorkflowChangeSet>(),
            0,
            options.HistoryLimit,
            0);
    }

    /// <summary>
    /// Reads all fields under one lock so the state, version, baseline and revision describe the
    /// same moment.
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
            // Passes the live list and cursor; how the snapshot keeps them is decided by
            // WorkflowHistorySnapshot.
            return new WorkflowHistorySnapshot(history, historyCursor);
        }
    }

    /// <summary>
    /// Replaces the caller-supplied AddCustomTransformer metadata authorities.
    /// Empty or null entries intentionally disable that facility. Entries without
    /// TypeName, entries whose TypeName has surrounding whitespace, entries without
    /// CanonicalActionJson, or entries for which authority-bound
    /// CustomTransformerTypeName
    /// does not exactly equal TypeName are ignored. Duplicate accepted TypeName rows
    /// create no ambiguous
    /// authority.
    /// </summary>
    public void ConfigureCustomTransformerAddCatalog(
        IEnumerable<WorkflowCustomTransformerCatalogEntry> entries)
    {
        // Passes no batch, so the core method throws while any AI batch is active.
        ConfigureCustomTransformerAddCatalogCore(entries, batch: null, expectedSessionVersion: null);
    }

    /// <summary>
    /// Batch variant: allowed only for the caller's own active batch at exactly the expected
    /// session version.
    /// </summary>
    internal void ConfigureAiHistoryBatchCustomTransformerAddCatalog(
        WorkflowAiHistoryBatch batch,
        long expectedSessionVersion,
        IEnumerable<WorkflowCustomTransformerCatalogEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ConfigureCustomTransformerAddCatalogCore(
            entries,
            batch,
            expectedSessionVersion);
    }

    /// <summary>
    /// Builds the accepted set entirely outside the lock, because parsing touches no session state.
    /// It then checks batch rules and replaces the whole catalog under the lock. A failed check
    /// throws and leaves the previous catalog in place.
    /// </summary>
    private void ConfigureCustomTransformerAddCatalogCore(
        IEnumerable<WorkflowCustomTransformerCatalogEntry> entries,
        WorkflowAiHistoryBatch? batch,
        long? expectedSessionVersion)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // accepted collects the first valid row per TypeName; duplicateTypeNames records names
        // seen again so they can be dropped afterwards.
        var accepted = new Dictionary<string, string>(StringComparer.Ordinal);
        var duplicateTypeNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Skips null rows, blank names, names with leading or trailing whitespace, and blank
            // action JSON. For example, a TypeName of " Foo" is skipped rather than trimmed.
            if (entry is null
                || string.IsNullOrWhiteSpace(entry.TypeName)
                || !string.Equals(entry.TypeName, entry.TypeName.Trim(), StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(entry.CanonicalActionJson))
            {
                continue;
            }

            JObject canonicalAction;
            try
            {
                // The canonical action must parse to an object whose CustomTransformerTypeName is
                // a JSON string exactly equal to TypeName. A number value, a different case or a
                // missing property all skip the row.
                if (WorkflowJsonSemantics.ParseToken(entry.CanonicalActionJson) is not JObject parsed
                    || parsed["CustomTransformerTypeName"] is not { Type: JTokenType.String } typeName
                    || !string.Equals(
                        typeName.Value<string>(),
                        entry.TypeName,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                canonicalAction = parsed;
            }
            catch (Exception exception)
                when (exception is Newtonsoft.Json.JsonException or ArgumentException)
            {
                continue;
            }

            // Stores the compact serialization. A second valid row for the same name marks it as a
            // duplicate; rows rejected earlier never reach this point, so they do not count as
            // duplicates.
            if (!accepted.TryAdd(entry.TypeName, canonicalAction.ToString(Formatting.None)))
            {
                duplicateTypeNames.Add(entry.TypeName);
            }
        }

        // Every duplicated name is dropped entirely, not resolved to either row. For example,
        // valid rows A, A, B leave only B approved.
        foreach (var duplicate in duplicateTypeNames)
        {
            accepted.Remove(duplicate);
        }

        lock (gate)
        {
            // With a batch, both checks must pass: the batch is the active one and the version is
            // exactly the expected value.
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

            // Clear then refill, so an empty or fully rejected input leaves no approved actions.
            approvedCustomTransformerCatalogActions.Clear();
            foreach (var (typeName, canonicalActionJson) in accepted)
            {
                approvedCustomTransformerCatalogActions.Add(typeName, canonicalActionJson);
            }
        }
    }




    /// <summary>
    /// Starts a batch only at the expected version and only when no template gesture or other batch
    /// is active. It does not change the document or version, hence the NoChange status on success.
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
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.sessionVersion.stale",
                            $"AI history batch expected session version {expectedSessionVersion}, but the current version is {version}.")
                    });
            }
            if (activeTemplateTextGesture is not null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "templateGesture.active",
                            "Commit the active template gesture before beginning an AI history batch.")
                    });
            }
            if (activeAiHistoryBatch is not null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.active",
                            "An AI history batch is already active in this document session.")
                    });
            }
            // Needs room for two increments, one to apply a command and one to undo the batch. For
            // example, version long.MaxValue - 1 is refused.
            if (version >= long.MaxValue - 1)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "session.version.exhausted",
                            "The document session does not have enough version capacity for a cancellable AI history batch.")
                    });
            }

            // The transaction records the current state, history and cursor as the base that every
            // later aggregate is rebuilt from.
            var sessionBatch = WorkflowAiHistoryBatch.Create(SessionId);
            activeAiHistoryBatch = new AiHistoryBatchTransaction(
                sessionBatch,
                state,
                history,
                historyCursor);
            batch = sessionBatch;
            return Result(WorkflowOperationStatus.NoChange, null);
        }
    }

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

            // Counts the child change sets currently applied in the batch; ones undone inside the
            // batch are not included.
            appliedCommandCount = activeAiHistoryBatch!.ChildChangeSets.Count;
            return true;
        }
    }

    /// <summary>
    /// Uses default execution options, which carry no history group, so previews from here pass the
    /// group check in ApplyAiHistoryBatchCommand. An inactive batch yields a rejected preview
    /// rather than an exception.
    /// </summary>
    internal WorkflowCommandPreview PreviewAiHistoryBatchCommand(
        WorkflowAiHistoryBatch batch,
        WorkflowCommandEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(envelope);

        lock (gate)
        {
            var options = new WorkflowExecutionOptions();
            if (!IsActiveAiHistoryBatch(batch))
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    null,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.inactive",
                            "The AI history batch is not active in this document session.")
                    });
            }

            return PreviewCore(envelope, options);
        }
    }

    /// <summary>
    /// Applies a preview as the next child of the active batch, then rebuilds history so the batch
    /// is one aggregate entry from the base state to the new state. Checks run in a fixed order:
    /// active batch, preview ownership, staleness, NoChange passthrough, applicability, history
    /// group, version capacity.
    /// </summary>
    internal WorkflowOperationResult ApplyAiHistoryBatchCommand(
        WorkflowAiHistoryBatch batch,
        WorkflowCommandPreview preview)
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
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.inactive",
                            "The AI history batch is not active in this document session.")
                    });
            }

            var transaction = activeAiHistoryBatch!;
            // The preview must carry both this session's id and this batch's id; a preview made
            // outside the batch is rejected.
            if (preview.OwnerSessionId != SessionId || preview.AiHistoryBatchId != batch.BatchId)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.preview.foreign",
                            "The preview was not created for this active AI history batch.")
                    });
            }
            // A preview made at another version is stale even when its own status says Applied.
            if (preview.Status == WorkflowCommandPreviewStatus.StaleVersion
                || preview.BaseVersion != version)
            {
                return Result(
                    WorkflowOperationStatus.StaleVersion,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.preview.stale",
                            "The AI command preview is stale and cannot be applied.")
                    });
            }
            // A no-op preview returns its diagnostics without recording a child or moving the
            // version.
            if (preview.Status == WorkflowCommandPreviewStatus.NoChange)
            {
                return Result(
                    WorkflowOperationStatus.NoChange,
                    null,
                    preview.Diagnostics);
            }
            if (preview.Status != WorkflowCommandPreviewStatus.Applied
                || preview.ChangeSet is null
                || preview.CandidateState is null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    preview.Diagnostics);
            }
            if (preview.Options.HistoryGroupId is not null
                || preview.ChangeSet.HistoryGroupId is not null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.historyGroup.unsupported",
                            "AI history batches cannot contain caller-selected history groups.")
                    });
            }
            // Same two-increment headroom as BeginAiHistoryBatch, so this command can still be
            // undone afterwards.
            if (version >= long.MaxValue - 1)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "session.version.exhausted",
                            "The document session does not have enough version capacity to apply and still undo this AI command.")
                    });
            }

            // The new child goes after the children already applied, giving the full ordered list
            // for the aggregate.
            var children = transaction.ChildChangeSets
                .Append(preview.ChangeSet)
                .ToArray();
            // The aggregate spans from the batch's base state to the candidate state. Failure
            // leaves state, history and version untouched because nothing has been assigned yet.
            if (!WorkflowAiHistoryBatchHistory.TryCreateChangeSet(
                    transaction.BaseState,
                    preview.CandidateState,
                    batch.BatchId,
                    children,
                    out var aggregate,
                    out var error))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.aggregate.invalid",
                            string.IsNullOrWhiteSpace(error)
                                ? "The AI command could not produce an exact aggregate history unit."
                                : error)
                    });
            }

            // History is rebuilt from the base snapshot, not from the current list, so the
            // previous aggregate of this batch is replaced rather than stacked.
            history.Clear();
            // With no aggregate produced, the session returns to the base state and the base
            // history, including any redo tail the base had.
            if (aggregate is null)
            {
                state = transaction.BaseState.Clone();
                history.AddRange(transaction.BaseHistory);
                historyCursor = transaction.BaseHistoryCursor;
            }
            else
            {
                state = preview.CandidateState.Clone();
                // Otherwise the base redo tail past the base cursor is dropped and the aggregate
                // becomes the newest applied entry.
                history.AddRange(transaction.BaseHistory.Take(
                    transaction.BaseHistoryCursor));
                history.Add(aggregate);
                historyCursor = history.Count;
                // Trims from the front, moving the cursor with it. For example, limit 3 with 3
                // base entries gives 4 entries and cursor 4, then after one removal 3 entries and
                // cursor 3.
                while (history.Count > historyLimit)
                {
                    history.RemoveAt(0);
                    historyCursor--;
                }
            }
            // Records the child even when the aggregate is null, so the transaction's child list
            // and current aggregate stay in step with the history just built.
            transaction.RecordAppliedChild(preview.ChangeSet, aggregate);
            version++;
            // The result reports the aggregate when there is one, otherwise the single child.
            return Result(WorkflowOperationStatus.Applied, aggregate ?? preview.ChangeSet, state.Projection.Diagnostics);
        }
    }

    /// <summary>
    /// Preview and apply each take the lock separately. If the session changes between them, apply
    /// sees a base version that no longer matches and returns StaleVersion.
    /// </summary>
    internal WorkflowOperationResult ExecuteAiHistoryBatchCommand(
        WorkflowAiHistoryBatch batch,
        WorkflowCommandEnvelope envelope) =>
        ApplyAiHistoryBatchCommand(batch, PreviewAiHistoryBatchCommand(batch, envelope));

    internal WorkflowOperationResult KeepAiHistoryBatch(WorkflowAiHistoryBatch batch) =>
        CompleteAiHistoryBatch(
            batch,
            WorkflowAiHistoryBatchDisposition.Kept);

    internal WorkflowOperationResult InterruptAiHistoryBatch(WorkflowAiHistoryBatch batch) =>
        CompleteAiHistoryBatch(
            batch,
            WorkflowAiHistoryBatchDisposition.Interrupted);

    /// <summary>
    /// Reverses the whole batch in one step by applying the aggregate's inverse operations, then
    /// ends the batch as Undone. Repeating the call on an already undone batch of this session
    /// returns NoChange, so it can be retried.
    /// </summary>
    internal WorkflowOperationResult UndoAiHistoryBatch(WorkflowAiHistoryBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);

        lock (gate)
        {
            if (!IsActiveAiHistoryBatch(batch))
            {
                if (batch.OwnerSessionId == SessionId
                    && batch.Disposition == WorkflowAiHistoryBatchDisposition.Undone)
                {
                    return Result(WorkflowOperationStatus.NoChange, null);
                }

                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.inactive",
                            "The AI history batch is not active in this document session.")
                    });
            }

            // Fail safe if an empty nested transaction was accidentally retained.
            var aggregate = activeAiHistoryBatch!.CurrentAggregate;
            // With no aggregate, nothing from the batch is in history; the batch simply ends as
            // Undone.
            if (aggregate is null)
            {
                activeAiHistoryBatch = null;
                batch.Complete(WorkflowAiHistoryBatchDisposition.Undone);
                return Result(WorkflowOperationStatus.NoChange, null);
            }

            // The aggregate must still be the newest applied entry with no redo tail, with the
            // same CommandId, the internal batch kind and the same replay shape. Otherwise undo is
            // refused rather than reversing the wrong entry.
            if (historyCursor == 0
                || historyCursor != history.Count
                || history[historyCursor - 1].CommandId != batch.BatchId
                || !string.Equals(
                    history[historyCursor - 1].CommandKind,
                    "workflow.internal.aiHistoryBatch.v1",
                    StringComparison.Ordinal)
                || !history[historyCursor - 1].HasSameReplayShapeAs(aggregate))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    aggregate,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.notCurrent",
                            "The exact AI history batch is no longer the current Undo unit.")
                    });
            }
            // One increment is needed here; the headroom reserved when the batch began and when
            // each command was applied leaves room for it.
            if (version == long.MaxValue)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    aggregate,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "session.version.exhausted",
                            "The document session version cannot be advanced to undo the AI request.")
                    });
            }

            // Inverse operations are applied to the current document and editor state. Failure
            // reports the applier's message and leaves the session unchanged.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    aggregate.InverseOperations,
                    out var undoneDocument,
                    out var undoneEditorState,
                    out var failure))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    aggregate,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic("aiHistoryBatch.undo.invalid", failure)
                    });
            }

            // A state that cannot be rebuilt is rejected with the exception message, still before
            // any field is assigned.
            WorkflowDocumentState rebuiltState;
            try
            {
                rebuiltState = WorkflowDocumentState.Create(
                    undoneDocument,
                    undoneEditorState);
            }
            catch (Exception exception)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    aggregate,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic("aiHistoryBatch.undo.failed", exception.Message)
                    });
            }

            // The cursor moves back by one but the aggregate stays in history, so a later redo can
            // reapply it; the batch itself is cleared and marked Undone.
            state = rebuiltState;
            historyCursor--;
            version++;
            activeAiHistoryBatch = null;
            batch.Complete(WorkflowAiHistoryBatchDisposition.Undone);
            return Result(
                WorkflowOperationStatus.Applied,
                aggregate,
                state.Projection.Diagnostics);
        }
    }

    /// <summary>
    /// Undoes only the newest child inside a still-active batch. The batch stays open and its
    /// aggregate is rebuilt from the remaining children.
    /// </summary>
    internal WorkflowOperationResult UndoLastAiHistoryBatchCommand(
        WorkflowAiHistoryBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);

        lock (gate)
        {
            if (!IsActiveAiHistoryBatch(batch))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.inactive",
                            "The AI history batch is not active in this document session.")
                    });
            }

            var transaction = activeAiHistoryBatch!;
            // Nothing left to undo inside the batch gives NoChange, not an error.
            if (!transaction.CanUndo)
            {
                return Result(WorkflowOperationStatus.NoChange, null);
            }
            if (version == long.MaxValue)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "session.version.exhausted",
                            "The document session version cannot be advanced further.")
                    });
            }

            // Children are undone newest first; ^1 is the most recent applied child.
            var childToUndo = transaction.ChildChangeSets[^1];
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    childToUndo.InverseOperations,
                    out var undoneDocument,
                    out var undoneEditorState,
                    out var failure))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    childToUndo,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic("aiHistoryBatch.undo.invalid", failure)
                    });
            }

            WorkflowDocumentState rebuiltState;
            try
            {
                rebuiltState = WorkflowDocumentState.Create(
                    undoneDocument,
                    undoneEditorState);
            }
            catch (Exception exception)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    childToUndo,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic("aiHistoryBatch.undo.failed", exception.Message)
                    });
            }

            // Every child except the one being undone, in original order.
            var remainingChildren = transaction.ChildChangeSets
                .Take(transaction.ChildChangeSets.Count - 1)
                .ToArray();
            // The rebuilt state and the remaining children go to
            // TryRebuildActiveAiHistoryUnderLock, which yields the aggregate recorded below; its
            // failure rejects with its error.
            if (!TryRebuildActiveAiHistoryUnderLock(
                    transaction,
                    rebuiltState,
                    remainingChildren,
                    out var aggregate,
                    out var error))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    childToUndo,
                    new WorkflowDiagnostic[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.undo.aggregate.invalid",
                            error)
                    });
            }

            // Records the undone child so the transaction can offer it for redo, together with the
            // new aggregate, which may be null.
            transaction.RecordUndo(childToUndo, aggregate);
            version++;
            return Result(
                WorkflowOperationStatus.Applied,
                childToUndo,
                state.Projection.Diagnostics);
        }
    }

    /// <summary>
    /// Undoes or redoes exactly count children of the active batch as one all-or-nothing step. It
    /// returns how many moved, which is either count or 0.
    /// </summary>
    internal (WorkflowOperationResult Result, int AppliedOrUndoneCommandCount)
        ExecuteAiHistoryBatchCommands(
            WorkflowAiHistoryBatch batch,
            bool undo,
            int count)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // Checked before taking the lock, so an out-of-range count throws instead of returning a
        // result.
        if (count is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        lock (gate)
        {
            if (!IsActiveAiHistoryBatch(batch))
            {
                return (
                    Result(
                        WorkflowOperationStatus.Rejected,
                        null,
                        new WorkflowDiagnostic[]
                        {
                            Diagnostic(
                                "aiHistoryBatch.inactive",
                                "The AI history batch is not active in this document session.")
                        }),
                    0);
            }

            var transaction = activeAiHistoryBatch!;
            // Undo takes the last count children newest first; redo asks the transaction for the
            // next count redoable children. For example, children [c1, c2, c3] with undo and count
            // 2 select [c3, c2].
            var selected = undo
                ? transaction.ChildChangeSets.TakeLast(count).Reverse().ToArray()
                : transaction.PeekRedo(count);
            // Fewer than count available means nothing is done at all: NoChange with 0.
            if (selected.Length != count)
            {
                return (Result(WorkflowOperationStatus.NoChange, null), 0);
            }

            // Written as a subtraction so the check itself cannot overflow; version plus count
            // must fit in a long.
            if (version > long.MaxValue - count)
            {
                return (
                    Result(
                        WorkflowOperationStatus.Rejected,
                        selected[0],
                        new WorkflowDiagnostic[]
                        {
                            Diagnostic(
                                "session.version.exhausted",
                                "The document session version cannot be advanced further.")
                        }),
                    0);
            }

            // One candidate/batch means either every allowed turn in this slice
            // succeeds or the complete predecessor remains visible.
            var candidateState = state;
            // Each selected child is applied to the candidate from the previous step, so later
            // children build on earlier ones. Any failure returns before session fields change.
            foreach (var child in selected)
            {
                var operations = undo
                    ? child.InverseOperations
                    : child.ForwardOperations;
                // Undo uses each child's inverse operations and redo its forward operations.
                if (!WorkflowChangeSetApplier.TryApplyAtomically(
                        candidateState.Document,
                        candidateState.EditorState,
                        operations,
                        out var nextDocument,
                        out var nextEditorState,
                        out var failure))
                {
                    return (
                        Result(
                            WorkflowOperationStatus.Rejected,
                            child,
                            new WorkflowDiagnostic[]
                            {
                                Diagnostic(
                                    undo
                                        ? "aiHistoryBatch.undo.invalid"
                                        : "aiHistoryBatch.redo.invalid",
                                    failure)
                            }),
                        0);
                }

                // A candidate that cannot be rebuilt is rejected with the exception message and 0.
                try
                {
                    candidateState = WorkflowDocumentState.Create(
                        nextDocument,
                        nextEditorState);
                }
                catch (Exception exception)
                {
                    return (
                        Result(
                            WorkflowOperationStatus.Rejected,
                            child,
                            new WorkflowDiagnostic[]
                            {
                                Diagnostic(
                                    undo
                                        ? "aiHistoryBatch.undo.failed"
                                        : "aiHistoryBatch.redo.failed",
                                    exception.Message)
                            }),
                        0);
                }
            }

            // The child list after the step: undo drops the last count, and redo appends the
            // selected children in order. For example, [c1, c2, c3] undone by 2 leaves [c1].
            var remaining = undo
                ? transaction.ChildChangeSets
                    .Take(transaction.ChildChangeSets.Count - count)
                    .ToArray()
                : transaction.ChildChangeSets.Concat(selected).ToArray();
            // A redo must produce an aggregate, because reapplied children leave a real change
            // from the base. An undo may end with none, for example when all children are undone.
            if (!TryRebuildActiveAiHistoryUnderLock(
                    transaction,
                    candidateState,
                    remaining,
                    out var aggregate,
                    out var error)
                || (!undo && aggregate is null))
            {
                return (
                    Result(
                        WorkflowOperationStatus.Rejected,
                        selected[0],
                        new WorkflowDiagnostic[]
                        {
                            Diagnostic(
                                undo
                                    ? "aiHistoryBatch.undo.aggregate.invalid"
                                    : "aiHistoryBatch.redo.aggregate.invalid",
                                error)
                        }),
                    0);
            }

            // Both branches record the whole range against the single rebuilt aggregate.
            if (undo)
            {
                transaction.RecordUndoRange(selected, aggregate);
            }
            else
            {
                transaction.RecordRedoRange(selected, aggregate!);
            }
            // The version moves once per child. For example, version 10 with count 2 becomes 12,
            // and the result reports the last child processed.
            version += count;
            return (
                Result(
                    WorkflowOperationStatus.Applied,
                    selected[^1],
                    state.Projection.Diagnostics),
                count);
        }
    }
}
