/*
 * Converts a command envelope to and from a compact JSON object with the fields schemaVersion,
 * kind, commandId, expectedSessionVersion and payload. Serialize embeds the envelope's payload
 * clone as a nested token. Deserialize parses the text, checks each field's JSON type, and
 * rebuilds the envelope with the payload re-rendered as compact JSON text. The failures it checks
 * for are rethrown as WorkflowCommandFormatException, with the original exception attached where
 * there is one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public static class WorkflowCommandSerialization
{
    public static string Serialize(WorkflowCommandEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return new JObject
        {
            ["schemaVersion"] = envelope.SchemaVersion,
            ["kind"] = envelope.Kind,
            ["commandId"] = envelope.CommandId.ToString(),
            ["expectedSessionVersion"] = envelope.ExpectedSessionVersion,
            ["payload"] = envelope.GetPayloadClone()
        }.ToString(Formatting.None);
    }

    public static WorkflowCommandEnvelope Deserialize(string json)
    {
        JObject document;
        try { document = WorkflowJsonSemantics.ParseObject(json); }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new WorkflowCommandFormatException("The command envelope is not valid JSON.", exception);
        }
        // Token types are checked before any Value<T> call, so a string where a number belongs is
        // rejected here rather than by a cast. The payload only has to be present, so any token
        // kind, including an explicit JSON null, is accepted.
        if (document["schemaVersion"]?.Type != JTokenType.Integer || document["kind"]?.Type != JTokenType.String ||
            document["commandId"]?.Type != JTokenType.String || document["expectedSessionVersion"]?.Type != JTokenType.Integer ||
            document["payload"] is null)
        {
            throw new WorkflowCommandFormatException("The command envelope is missing a required field or contains an invalid field type.");
        }
        if (!Guid.TryParse(document["commandId"]!.Value<string>(), out var commandId))
        {
            throw new WorkflowCommandFormatException("The command envelope commandId is not a GUID.");
        }

        try
        {
            // An Integer token can still exceed the target type: a schemaVersion of 3000000000
            // passes the check above, then overflows in Value<int> and is reported below as out of
            // range.
            return new WorkflowCommandEnvelope(
                document["schemaVersion"]!.Value<int>(),
                document["kind"]!.Value<string>() ?? string.Empty,
                commandId,
                document["expectedSessionVersion"]!.Value<long>(),
                document["payload"]!.ToString(Formatting.None));
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or InvalidCastException)
        {
            throw new WorkflowCommandFormatException("The command envelope contains an out-of-range field.", exception);
        }
    }
}

/// <summary>
/// Derives from FormatException, so code that catches FormatException also catches these envelope
/// errors.
/// </summary>
public sealed class WorkflowCommandFormatException : FormatException
{
    public WorkflowCommandFormatException(string message) : base(message) { }
    public WorkflowCommandFormatException(string message, Exception innerException) : base(message, innerException) { }
}
