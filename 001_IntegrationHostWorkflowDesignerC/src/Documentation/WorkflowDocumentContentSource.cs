/*
 * Immutable record pairing a label with a document value, plus optional When and Note texts and an
 * Otherwise flag that defaults to false.
 */
using System.Diagnostics.CodeAnalysis;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

[SuppressMessage("Design", "CA1716:Rename parameter Label so that it no longer conflicts with Visual Basic keyword 'Label'.", Justification = "Label is intentional field term.")]
public sealed record WorkflowDocumentContentSource(
    string Label,
    WorkflowDocumentValue Value,
    string? When,
    string? Note = null,
    bool Otherwise = false);
