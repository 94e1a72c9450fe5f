/*
 * Immutable description of a single workflow change: scope, kind, JSON pointer, and optional value
 * and expected JSON, plus extension properties kept as a compact JSON string. The constructor
 * drops the five known property names and deep-clones the rest. GetExtensionDataClone re-parses
 * that string, so each caller gets a separate object.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed record WorkflowChangeOperation
{
    /// <summary>
    /// Matching is ordinal and case-sensitive, so a property named "Scope" is kept as extension
    /// data.
    /// </summary>
    private static readonly HashSet<string> KnownPropertyNames = new(StringComparer.Ordinal)
    {
        "scope",
        "kind",
        "jsonPointer",
        "valueJson",
        "expectedJson"
    };

    private readonly string? extensionDataJson;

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
        // For extension data {"kind":"x","note":1}, the stored string is {"note":1}. A null
        // argument stores {}.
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

    internal JObject GetExtensionDataClone() => WorkflowJsonSemantics.ParseObject(extensionDataJson);

    /// <summary>
    /// Keeps this operation's core fields and replaces its extension data with a copy of the
    /// source's.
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
    /// Compares only the five core fields, ordinally. Extension data is ignored here, unlike the
    /// record's generated equality, which also compares the private field.
    /// </summary>
    internal bool HasSameReplayShapeAs(WorkflowChangeOperation other) =>
        Scope == other.Scope &&
        Kind == other.Kind &&
        string.Equals(JsonPointer, other.JsonPointer, StringComparison.Ordinal) &&
        string.Equals(ValueJson, other.ValueJson, StringComparison.Ordinal) &&
        string.Equals(ExpectedJson, other.ExpectedJson, StringComparison.Ordinal);
}
