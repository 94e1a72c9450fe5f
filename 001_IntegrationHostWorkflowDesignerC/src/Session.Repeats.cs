using System.Collections.ObjectModel;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Options used when loading or regenerating a <see cref="WorkflowDocumentSession"/>.
/// </summary>
public sealed class WorkflowSessionLoadOptions
{
    /// <summary>
    /// Gets the editor state JSON block to restore, or null when none is supplied.
    /// </summary>
    public string? EditorStateJson { get; init; }

    /// <summary>
    /// Gets the server revision string at the time of load.
    /// </summary>
    public string BaseServerRevision { get; init; } = string.Empty;

    /// <summary>
    /// Gets the maximum number of entries to retain in the undo/redo history.
    /// Defaults to 80.
    /// </summary>
    public int HistoryLimit { get; init; } = 80;
}

/// <summary>
/// Describes an available custom transformer action type.
/// </summary>
/// <param name="TypeName">The action type identifier.</param>
/// <param name="CanonicalActionJson">The canonical JSON serialization of the action settings.</param>
public sealed record WorkflowCustomTransformerCatalogEntry(string TypeName, string CanonicalActionJson);

/// <summary>
/// Represents a point-in-time view of the session's undo/redo history.
/// </summary>
public sealed class WorkflowHistorySnapshot
{
    private readonly ReadOnlyCollection<WorkflowChangeSet> entries;

    internal WorkflowHistorySnapshot(
        IEnumerable<WorkflowChangeSet> entries,
        int cursor)
    {
        // The entries are copied, so the snapshot does not change when the session's history
        // changes later.
        this.entries = Array.AsReadOnly(entries.ToArray());
        Cursor = cursor;
    }

    /// <summary>
    /// Gets the retained history entries.
    /// </summary>
    public IReadOnlyList<WorkflowChangeSet> Entries => entries;

    /// <summary>
    /// Gets the current cursor position within <see cref="Entries"/>.
    /// </summary>
    public int Cursor { get; }
}

/// <summary>
/// Describes a single validation finding discovered by a <see cref="WorkflowDocumentSession"/>.
/// </summary>
/// <param name="Code">A machine-readable identifier for the diagnostic.</param>
/// <param name="Severity">The severity level of the diagnostic.</param>
/// <param name="Message">A human-readable description of the issue.</param>
/// <param name="SettingId">
/// The setting identifier this diagnostic relates to, or null for document-level diagnostics.
/// </param>
/// <param name="JsonPointer">
/// The JSON pointer within the document where the issue was detected, when available.
/// </param>
/// <param name="FieldKey">
/// The name of the specific field that triggered the diagnostic, when applicable.
/// </param>
/// <param name="Source">
/// Identifies where the diagnostic originated, defaulting to <c>Core</c>.
/// </param>
public sealed record WorkflowDiagnostic(
    string Code,
    WorkflowDiagnosticSeverity Severity,
    string Message,
    Guid? SettingId = null,
    string? JsonPointer = null,
    string? FieldKey = null,
    string Source = "Core");

/// <summary>
/// An entry in the session's lookup index mapping a setting identifier to its location
/// and metadata within the workflow document.
/// </summary>
/// <param name="PatternIndex">The zero-based position of the setting in the WorkflowPattern array.</param>
/// <param name="SettingId">The parsed GUID, or null when the raw ID is not a valid GUID.</param>
/// <param name="RawSettingId">The unparsed string identifier as it appears in the JSON.</param>
/// <param name="TypeName">The type name of the setting.</param>
/// <param name="JsonPointer">The JSON pointer to this setting within the document.</param>
/// <param name="Role">The classification of the setting's role in the workflow.</param>
public sealed record WorkflowSettingIndexEntry(
    int PatternIndex,
    Guid? SettingId,
    string RawSettingId,
    string TypeName,
    string JsonPointer,
    WorkflowSettingRole Role);
