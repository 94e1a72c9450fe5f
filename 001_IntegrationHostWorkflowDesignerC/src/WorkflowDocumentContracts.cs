using System.Buffers.Text;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Stable diagnostic emitted by public document and intent contracts.
/// </summary>
/// <param name="Code">Stable diagnostic code.</param>
/// <param name="Severity">Diagnostic severity.</param>
/// <param name="Message">Actionable human-readable explanation.</param>
/// <param name="SettingId">Related workflow setting identity, when available.</param>
/// <param name="JsonPointer">Related absolute RFC 6901 pointer, when available.</param>
/// <param name="FieldKey">Related typed field identity, when available.</param>
/// <param name="Source">Origin of the diagnostic, such as Core or Host.</param>
public sealed record WorkflowDiagnostic(
    string Code,
    WorkflowDiagnosticSeverity Severity,
    string Message,
    Guid? SettingId = null,
    string? JsonPointer = null,
    string? FieldKey = null,
    string Source = "Core");

/// <summary>
/// One workflow setting known to the document projection.
/// </summary>
/// <param name="PatternIndex">Matching order in the workflow pattern array.</param>
/// <param name="SettingId">Parsed setting identity, or <see langword="null"/> when the raw ID is invalid.</param>
/// <param name="RawSettingId">Raw string form of the ID value.</param>
/// <param name="TypeName">TypeName value copied from the document.</param>
/// <param name="JsonPointer">Absolute pointer to the setting object.</param>
/// <param name="Role">Structural role of the setting.</param>
public sealed record WorkflowSettingIndexEntry(
    int PatternIndex,
    Guid? SettingId,
    string RawSettingId,
    string TypeName,
    string JsonPointer,
    WorkflowSettingRole Role);

/// <summary>
/// Parent-child activity reference snapshot entry.
/// </summary>
/// <param name="ParentSettingId">Parent setting identity, or <see langword="null"/> for an invalid parent ID.</param>
/// <param name="ChildSettingId">Referenced child setting identity.</param>
/// <param name="ReferenceIndex">Zero-based position in the parent's Activities array.</param>
/// <param name="JsonPointer">Absolute pointer to the Activities array item.</param>
public sealed record WorkflowActivityReferenceSnapshot(
    Guid? ParentSettingId,
    Guid ChildSettingId,
    int ReferenceIndex,
    string JsonPointer);

/// <summary>
/// Read-only index snapshot derived from one document version.
/// </summary>
public sealed class WorkflowDocumentIndex
{
    private readonly ReadOnlyCollection<WorkflowSettingIndexEntry> settings;
    private readonly ReadOnlyCollection<WorkflowActivityReferenceSnapshot> activityReferences;

    internal WorkflowDocumentIndex(
        IEnumerable<WorkflowSettingIndexEntry> settings,
        IEnumerable<WorkflowActivityReferenceSnapshot> activityReferences)
    {
        // Both sequences are materialized with ToArray, so a lazy or later-mutated source cannot
        // change the index after construction.
        this.settings = Array.AsReadOnly(settings.ToArray());
        this.activityReferences = Array.AsReadOnly(activityReferences.ToArray());
    }

    /// <summary>
    /// Valid workflow settings in matching order.
    /// </summary>
    public IReadOnlyList<WorkflowSettingIndexEntry> Settings => settings;

    /// <summary>
    /// Activity references in matching order.
    /// </summary>
    public IReadOnlyList<WorkflowActivityReferenceSnapshot> ActivityReferences => activityReferences;
}

/// <summary>
/// Immutable local document view that can be copied to the browser.
/// </summary>
/// <remarks>
/// Properties copy backing data on each call. Long-lived callers should retain cheap
/// scalar metadata and re-read JSON only when a bounded IPC payload is required.
/// </remarks>
public sealed class WorkflowDocumentSnapshot
{
    private readonly ReadOnlyCollection<WorkflowDiagnostic> diagnostics;

    /// <summary>
    /// The baseline fingerprint and server revision are stored as given, without validation; only
    /// the session ID is checked.
    /// </summary>
    internal WorkflowDocumentSnapshot(
        Guid sessionId,
        WorkflowDocumentState state,
        long sessionVersion,
        string baselineSaveFingerprint,
        string baseServerRevision)
    {
        // An empty session ID is rejected before any state is read, so a snapshot never exists
        // without a session identity.
        if (sessionId == Guid.Empty)
            throw new ArgumentException("The document session ID must be non-empty.", nameof(sessionId));

        SessionId = sessionId;
        // The document is serialized once here, so later edits to the state's JObject cannot
        // change this snapshot; each clone getter re-parses this string into a new object.
        DocumentJson = state.Document.ToString(Formatting.None);
        EditorStateJson = state.EditorState.ToString(Formatting.None);
        SessionVersion = sessionVersion;
        SaveFingerprint = state.SaveFingerprint;
        BaselineSaveFingerprint = baselineSaveFingerprint;
        BaseServerRevision = baseServerRevision;
        // Ordinal comparison: any character difference between the current and baseline
        // fingerprints marks the snapshot dirty, so equal fingerprints are the only way to report
        // no unsaved changes.
        IsDirty = !string.Equals(state.SaveFingerprint, baselineSaveFingerprint, StringComparison.Ordinal);
        // The public index is taken from the same projection as the diagnostics, so both describe
        // this one document version.
        Index = state.Projection.CreatePublicIndex();
        // The diagnostics are copied into an array before wrapping, so later changes to the
        // projection's list do not show through this snapshot.
        diagnostics = Array.AsReadOnly(state.Projection.Diagnostics.ToArray());
    }

    public Guid SessionId { get; }
    public string DocumentJson { get; }
    public string EditorStateJson { get; }
    public long SessionVersion { get; }
    public string SaveFingerprint { get; }
    public string BaselineSaveFingerprint { get; }
    public string BaseServerRevision { get; }
    public bool IsDirty { get; }
    public WorkflowDocumentIndex Index { get; }
    public IReadOnlyList<WorkflowDiagnostic> Diagnostics => diagnostics;

    /// <summary>
    /// Returns a deep clone of the retained canonical document JSON.
    /// </summary>
    public JObject GetDocumentClone() => WorkflowJsonSemantics.ParseObject(DocumentJson);

    /// <summary>
    /// Returns a deep clone of the retained editor sidecar JSON.
    /// </summary>
    public JObject GetEditorStateClone() => WorkflowJsonSemantics.ParseObject(EditorStateJson);
}

/// <summary>
/// Internal mutable-object holder for one document version; the public snapshot is the form meant
/// to leave this assembly.
/// </summary>
internal sealed class WorkflowDocumentState
{
    private WorkflowDocumentState(JObject document, JObject editorState)
    {
        Document = document;
        EditorState = editorState;
        // The projection and fingerprint are computed once from the cloned document; they stay
        // consistent with Document only while nothing mutates that JObject. The fingerprint is
        // that of the saved projection, whose automatic names follow the editor state.
        Projection = WorkflowDocumentProjection.Build(document);
        SaveFingerprint = WorkflowJsonSemantics.GetSaveFingerprint(document, editorState);
    }

    internal JObject Document { get; }
    internal JObject EditorState { get; }
    internal WorkflowDocumentProjection Projection { get; }
    internal string SaveFingerprint { get; }

    /// <summary>
    /// Both inputs are deep-cloned before use, so the state owns its JObjects and caller edits to
    /// the originals cannot alter the projection or fingerprint computed from them.
    /// </summary>
    internal static WorkflowDocumentState Create(JObject document, JObject editorState)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(editorState);
        return new WorkflowDocumentState(
            (JObject)document.DeepClone(),
            (JObject)editorState.DeepClone());
    }

    /// <summary>
    /// Cloning goes through Create, so the copy gets fresh deep clones and rebuilds its projection
    /// and fingerprint rather than sharing them.
    /// </summary>
    internal WorkflowDocumentState Clone() => Create(Document, EditorState);
}
