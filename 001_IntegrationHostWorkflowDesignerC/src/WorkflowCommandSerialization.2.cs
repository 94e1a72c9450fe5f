/*
 * Converts command envelopes to and from compact JSON with Newtonsoft.Json. Serialize writes the
 * five envelope fields as one unindented object. Deserialize parses through
 * WorkflowJsonSemantics.ParseObject, checks every field's token type, parses commandId as a GUID
 * and only then builds the envelope. Each failure on the way becomes a
 * WorkflowCommandFormatException, so callers need catch just one type.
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
            ["payload"] = envelope.GetPayloadClone(),
        }.ToString(Formatting.None);
    }

    public static WorkflowCommandEnvelope Deserialize(string? json)
    {
        JObject obj;
        try
        {
            obj = WorkflowJsonSemantics.ParseObject(json);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            throw new WorkflowCommandFormatException("The command envelope is not valid JSON.", ex);
        }

        // Payload may be any token type; a JSON null literal is a JValue of type Null, not a C#
        // null, so it passes this check. Extra fields are ignored.
        if (obj["schemaVersion"]?.Type != JTokenType.Integer
            || obj["kind"]?.Type != JTokenType.String
            || obj["commandId"]?.Type != JTokenType.String
            || obj["expectedSessionVersion"]?.Type != JTokenType.Integer
            || obj["payload"] is null)
        {
            throw new WorkflowCommandFormatException("The command envelope is missing a required field or contains an invalid field type.");
        }

        if (!Guid.TryParse(obj["commandId"]!.Value<string>(), out var commandId))
        {
            throw new WorkflowCommandFormatException("The command envelope commandId is not a GUID.");
        }

        try
        {
            // The payload is kept as a compact JSON string rather than a token.
            return new WorkflowCommandEnvelope(
                obj["schemaVersion"]!.Value<int>(),
                obj["kind"]!.Value<string>() ?? string.Empty,
                commandId,
                obj["expectedSessionVersion"]!.Value<long>(),
                obj["payload"]!.ToString(Formatting.None));
        }

        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            throw new WorkflowCommandFormatException("The command envelope contains an out-of-range field.", ex);
        }
    }
}

/// <summary>
/// Deriving from FormatException lets existing FormatException handlers catch envelope errors too.
/// </summary>
public sealed class WorkflowCommandFormatException : FormatException
{
    public WorkflowCommandFormatException(string message) : base(message)
    {
    }

    public WorkflowCommandFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
