/*
 * Holds one change to a workflow JSON document as immutable data: scope, kind, target JSON
 * Pointer, and optional new and expected values kept as JSON text. Any other properties are stored
 * as compact JSON text, so the record never holds a mutable JObject, and each
 * GetExtensionDataClone call returns a fresh parse.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed record WorkflowChangeOperation
{
    /// <summary>
    /// Names that match the record's own fields; they are stripped from the extension data.
    /// </summary>
    private static readonly HashSet<string> KnownPropertyNames = new(StringComparer.Ordinal)
    {
        "scope",
        "kind",
        "jsonPointer",
        "valueJson",
        "expectedJson"
    };

    private readonly string extensionDataJson;

    internal WorkflowChangeOperation(
        WorkflowChangeScope scope,
        WorkflowChangeKind kind,
        string jsonPointer,
        string? valueJson,
        string? expectedJson,
        JObject? extensionData = null)
    {
        Scope = scope;
        Kind = kind;
        // A null pointer is stored as an empty string.
        JsonPointer = jsonPointer ?? string.Empty;
        ValueJson = valueJson;
        ExpectedJson = expectedJson;
        extensionDataJson = new JObject(
            (extensionData ?? new JObject())
                .Properties()
                .Where(property => !KnownPropertyNames.Contains(property.Name))
                .Select(property => new JProperty(property.Name, property.Value.DeepClone())))
            .ToString(Newtonsoft.Json.Formatting.None);
    }

    public WorkflowChangeScope Scope { get; }

    public WorkflowChangeKind Kind { get; }

    public string JsonPointer { get; }

    public string? ValueJson { get; }

    public string? ExpectedJson { get; }

    internal JObject GetExtensionDataClone()
    {
        return WorkflowJsonSemantics.ParseObject(extensionDataJson);
    }

    /// <summary>
    /// Returns a copy of this operation that carries the source operation's extension data instead
    /// of its own.
    /// </summary>
    internal WorkflowChangeOperation WithExtensionDataFrom(WorkflowChangeOperation source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new WorkflowChangeOperation(
            Scope,
            Kind,
            JsonPointer,
            ValueJson,
            ExpectedJson,
            source.GetExtensionDataClone());
    }

    /// <summary>
    /// Compares the five public fields ordinally and ignores extension data, unlike record
    /// equality, which also compares the private extensionDataJson string. The JSON is compared as
    /// text, so {"a":1} and { "a": 1 } count as different.
    /// </summary>
    internal bool HasSameReplayShapeAs(WorkflowChangeOperation other)
    {
        return Scope == other.Scope &&
            Kind == other.Kind &&
            string.Equals(JsonPointer, other.JsonPointer, StringComparison.Ordinal) &&
            string.Equals(ValueJson, other.ValueJson, StringComparison.Ordinal) &&
            string.Equals(ExpectedJson, other.ExpectedJson, StringComparison.Ordinal);
    }
}
