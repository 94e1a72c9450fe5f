using System.Runtime.CompilerServices;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

/// <summary>
/// A unit of content within a WorkflowDocumentSection. Equality is nominal: two distinct blocks
/// with identical content are still unequal, so change detection works by reference.
/// </summary>
/// <param name="Title">The heading of the block.</param>
public abstract record WorkflowDocumentBlock(string Title)
{
    /// <summary>
    /// Derived records' generated Equals call this first, so even identical content compares
    /// unequal unless same instance.
    /// </summary>
    public virtual bool Equals(WorkflowDocumentBlock? other) => ReferenceEquals(this, other);
    /// <summary>
    /// Identity hash, consistent with reference equality above; content changes never alter it.
    /// </summary>
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}
