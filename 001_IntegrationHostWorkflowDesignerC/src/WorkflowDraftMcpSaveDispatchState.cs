/*
 * Wraps the optional pending Save dispatch entry together with any sibling properties this type
 * does not know, and round-trips both through one JSON object. Instances are immutable:
 * CreatePending, ReplacePending and ClearPending return a new state, or the same instance when
 * nothing changes, and the unknown properties are carried forward each time. ToJsonObject writes
 * schemaVersion and an explicit pending value over those preserved properties, and Parse accepts
 * only that shape at schema version 1.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Validated draft-extension carrier for the MCP half of a
/// Save-and-Import recovery package. Unknown sibling extensions are preserved.
/// </summary>
public sealed class WorkflowDraftMcpSaveDispatchState
{
    public const int CurrentSchemaVersion = 1;
    internal const string DraftExtensionPropertyName = "mcpSaveDispatch";
    /// <summary>
    /// This type owns properties with these names and strips them from the preserved extras, so
    /// stale stored copies never compete with the values ToJsonObject writes.
    /// </summary>
    private static readonly HashSet<string> KnownPropertyNames = new(StringComparer.Ordinal)
    {
        "schemaVersion",
        "pending"
    };

    public static WorkflowDraftMcpSaveDispatchState Empty { get; } = new(null);

    private readonly JObject extensionData;

    private WorkflowDraftMcpSaveDispatchState(
        WorkflowDraftMcpSaveDispatchOutboxEntry? pending,
        JObject? extensionData = null)
    {
        Pending = pending;
        // The extras are filtered and deep-cloned, so later changes to the caller's JObject do not
        // reach this state.
        this.extensionData = new JObject(
            (extensionData ?? new JObject())
                .Properties()
                .Where(property => !KnownPropertyNames.Contains(property.Name))
                .Select(property => new JProperty(property.Name, property.Value.DeepClone())));
    }

    public WorkflowDraftMcpSaveDispatchOutboxEntry? Pending { get; }
    /// <summary>
    /// A state with no pending entry but some preserved extras is not empty, so ClearPending can
    /// leave a non-empty state.
    /// </summary>
    public bool IsEmpty => Pending is null && !extensionData.HasValues;

    /// <summary>Accepting a prepared Save creates the only recoverable outbox entry.</summary>
    public static WorkflowDraftMcpSaveDispatchState CreatePending(
        WorkflowDraftMcpSaveDispatchOutboxEntry pending) =>
        new(pending ?? throw new ArgumentNullException(nameof(pending)));

    /// <summary>Replaces the sole pending Save entry without rebinding its identity.</summary>
    public WorkflowDraftMcpSaveDispatchState ReplacePending(
        WorkflowDraftMcpSaveDispatchOutboxEntry pending)
    {
        ArgumentNullException.ThrowIfNull(pending);
        // Identity is the six GUIDs plus the dispatch reference; everything else, such as phase,
        // times or digests, may change. With no current entry, any entry is accepted and the
        // extras are kept.
        if (Pending is not null &&
            (Pending.WorkflowId != pending.WorkflowId ||
             Pending.GrantId != pending.GrantId ||
             Pending.PageInstanceId != pending.PageInstanceId ||
             Pending.BrowserSessionId != pending.BrowserSessionId ||
             Pending.TurnId != pending.TurnId ||
             Pending.RequestId != pending.RequestId ||
             !string.Equals(
                 Pending.DispatchReference,
                 pending.DispatchReference,
                 StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("The pending MCP Save-dispatch outbox cannot be rebound.");
        }

        // An entry equal in content returns this same instance rather than an equal copy.
        return Pending?.ContentEquals(pending) == true
            ? this
            : new WorkflowDraftMcpSaveDispatchState(pending, extensionData);
    }

    public WorkflowDraftMcpSaveDispatchState ClearPending() =>
        Pending is null
            ? this
            : new WorkflowDraftMcpSaveDispatchState(null, extensionData);

    internal JObject ToJsonObject()
    {
        var result = (JObject)extensionData.DeepClone();
        result["schemaVersion"] = CurrentSchemaVersion;
        // Pending is written as an explicit null rather than omitted, because Parse rejects an
        // object without a pending property.
        result["pending"] = Pending is null
            ? JValue.CreateNull()
            : Pending.ToJsonObject();
        return result;
    }

    internal static WorkflowDraftMcpSaveDispatchState Parse(JToken? token)
    {
        // Only a C# null means the extension is absent. A JSON null token is not a JObject and
        // fails the shape check.
        if (token is null)
        {
            return Empty;
        }

        if (token is not JObject obj ||
            obj["schemaVersion"] is not JValue { Type: JTokenType.Integer } ||
            obj["pending"] is not ({ Type: JTokenType.Object } or { Type: JTokenType.Null }))
        {
            throw new InvalidDataException("The MCP Save-dispatch draft extension has an invalid shape.");
        }

        int schemaVersion;
        try
        {
            // A conversion failure, such as an integer too large for int, is reported as invalid
            // data rather than escaping as a conversion exception.
            schemaVersion = obj["schemaVersion"]!.Value<int>();
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or InvalidCastException)
        {
            throw new InvalidDataException("The MCP Save-dispatch draft schema version is invalid.", exception);
        }

        // Only version 1 is read; any other version throws instead of being interpreted.
        if (schemaVersion != CurrentSchemaVersion)
        {
            throw new InvalidDataException("The MCP Save-dispatch draft extension schema is unsupported.");
        }

        var retainedExtensions = new JObject(
            obj.Properties()
                .Where(property => !KnownPropertyNames.Contains(property.Name))
                .Select(property => new JProperty(property.Name, property.Value.DeepClone())));
        // A non-null pending object goes through the entry's own strict Parse, and its
        // InvalidDataException passes through unchanged.
        return new WorkflowDraftMcpSaveDispatchState(
            obj["pending"]!.Type == JTokenType.Null
                ? null
                : WorkflowDraftMcpSaveDispatchOutboxEntry.Parse(obj["pending"]!),
            retainedExtensions);
    }
}
