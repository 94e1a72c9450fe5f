/*
 * Returns the trace string of each database input-row template on the receiver that projects as a
 * database row and whose payload is a JSON object with at least one non-null, non-empty value.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Collects the trace rows of database reader input templates that hold at
/// least one non-empty value.
/// </summary>
public static class WorkflowDatabaseReaderTraceRows
{
    public static IReadOnlyList<string> Read(JObject receiver)
    {
        System.ArgumentNullException.ThrowIfNull(receiver);
        var rows = new List<string>();
        foreach (var template in WorkflowInboundTemplatePeers.Read(
            receiver, WorkflowInboundTemplateRole.DatabaseReceiverInputRow).Templates)
        {
            // The payload is parsed only after projection succeeds. A blank payload parses as an
            // empty object, which has no properties and is excluded, and a payload that is not a
            // JSON object is excluded too.
            if (WorkflowInboundTemplatePeers.TryProjectDatabaseRow(
                    template.Payload, out var _, out var trace, out var _) &&
                JToken.Parse(string.IsNullOrWhiteSpace(template.Payload) ? "{}" : template.Payload) is JObject row &&
                row.Properties().Any(property => property.Value.Type is not JTokenType.Null
                    and not JTokenType.Undefined && property.Value.ToString().Length > 0))
            {
                rows.Add(trace);
            }
        }
        return rows;
    }
}
