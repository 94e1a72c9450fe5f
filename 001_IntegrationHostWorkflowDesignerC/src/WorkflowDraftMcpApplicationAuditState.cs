/*
 * Holds an immutable, bounded record of audit evidence for MCP application requests in three
 * collections (pending outbox entries, durable receipts and completed requests), and carries any
 * unrecognised JSON properties along unchanged. AddPending, RecordReceipt and AddCompletedRequest
 * either return this same instance for an identical replay or build a new one through the private
 * constructor, which re-runs ValidateCollections. Every instance therefore keeps the same
 * uniqueness and bounds rules. The intended order is: add a pending entry, record its receipt
 * (which removes the pending entry), then add the completed request, which needs that receipt
 * still retained. Parse and ToJsonObject convert between this state and its draft-extension JSON.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>Draft-scoped durable MCP application-audit evidence kept in a workflow draft extension.</summary>
public sealed class WorkflowDraftMcpApplicationAuditState
{
    /// <summary>
    /// ToJsonObject always writes this value, and Parse accepts only exactly this value. It is
    /// independent of the authorization ticket schema range below.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Together with the next constant this forms an inclusive range, so 3 and 33 are accepted
    /// while 2 and 34 are rejected.
    /// </summary>
    public const int MinimumSupportedAuthorizationTicketSchemaVersion = 3;
    public const int SupportedAuthorizationTicketSchemaVersion = 33;
    /// <summary>
    /// When the outbox reaches this size AddPending throws instead of evicting, so pending entries
    /// are never dropped silently.
    /// </summary>
    public const int MaximumPendingOutboxEntries = 32;
    /// <summary>
    /// When a new receipt pushes the count past this cap, RecordReceipt keeps only the newest
    /// receipts by RecordedAtUtc, and the oldest ones are discarded.
    /// </summary>
    public const int MaximumRetainedReceipts = 128;
    /// <summary>
    /// Completed requests are trimmed the same way in AddCompletedRequest, so the earliest-recorded
    /// completion is dropped first.
    /// </summary>
    public const int MaximumCompletedRequests = 128;
    internal const string DraftExtensionPropertyName = "mcpApplicationAudit";
    /// <summary>
    /// Parse returns this shared instance for a missing token. Sharing it cannot leak changes,
    /// because every mutator returns a new instance and the collections are exposed only as
    /// read-only views.
    /// </summary>
    public static WorkflowDraftMcpApplicationAuditState Empty { get; } = new([], [], []);

    /// <summary>
    /// These are the properties this type owns. Any other property is kept in extensionData and
    /// written back by ToJsonObject, while these are always regenerated from the typed collections.
    /// </summary>
    private static readonly HashSet<string> KnownPropertyNames = new(StringComparer.Ordinal)
    {
        "schemaVersion",
        "pendingOutbox",
        "receipts",
        "completedRequests"
    };

    /// <summary>
    /// Each collection wraps a private array copied in the constructor, so later changes to a
    /// caller's source sequence cannot alter this state.
    /// </summary>
    private readonly ReadOnlyCollection<WorkflowDraftMcpPendingAuditOutboxEntry> pendingOutbox;
    private readonly ReadOnlyCollection<WorkflowDraftMcpApplicationAuditReceipt> receipts;
    private readonly ReadOnlyCollection<WorkflowDraftMcpCompletedRequest> completedRequests;
    /// <summary>
    /// Holds deep clones of unknown properties only, so edits to the JObject they came from do not
    /// reach this instance.
    /// </summary>
    private readonly JObject extensionData;

    private WorkflowDraftMcpApplicationAuditState(
        IEnumerable<WorkflowDraftMcpPendingAuditOutboxEntry> pendingOutbox,
        IEnumerable<WorkflowDraftMcpApplicationAuditReceipt> receipts,
        IEnumerable<WorkflowDraftMcpCompletedRequest> completedRequests,
        JObject? extensionData = null)
    {
        // Materialising here is where the lazy Where and Select sequences passed by RecordReceipt
        // and Parse actually run. Exceptions from item parsers therefore surface inside this
        // constructor.
        var pending = pendingOutbox.ToArray();
        var acknowledged = receipts.ToArray();
        var completed = completedRequests.ToArray();
        // Validation runs before any field is assigned, so an invalid combination throws and no
        // instance is ever created.
        ValidateCollections(pending, acknowledged, completed);
        this.pendingOutbox = Array.AsReadOnly(pending);
        this.receipts = Array.AsReadOnly(acknowledged);
        this.completedRequests = Array.AsReadOnly(completed);
        // Known names are filtered out even if a caller passes them in, so ToJsonObject's own
        // values cannot be shadowed by stale copies.
        this.extensionData = new JObject((extensionData ?? new JObject())
            .Properties()
            .Where(property => !KnownPropertyNames.Contains(property.Name))
            .Select(property => new JProperty(property.Name, property.Value.DeepClone())));
    }

    public IReadOnlyList<WorkflowDraftMcpPendingAuditOutboxEntry> PendingOutbox => pendingOutbox;
    public IReadOnlyList<WorkflowDraftMcpApplicationAuditReceipt> Receipts => receipts;
    public IReadOnlyList<WorkflowDraftMcpCompletedRequest> CompletedRequests => completedRequests;

    public static bool IsSupportedAuthorizationTicketSchemaVersion(int schemaVersion)
    {
        return schemaVersion >= MinimumSupportedAuthorizationTicketSchemaVersion &&
            schemaVersion <= SupportedAuthorizationTicketSchemaVersion;
    }

    /// <summary>
    /// The key is (TurnId, RequestId). Adding an entry with the same key and equal content is an
    /// idempotent no-op, while the same key with different content is a conflict.
    /// </summary>
    public WorkflowDraftMcpApplicationAuditState AddPending(WorkflowDraftMcpPendingAuditOutboxEntry pending)
    {
        ArgumentNullException.ThrowIfNull(pending);
        var existing = pendingOutbox.FirstOrDefault(item =>
            item.TurnId == pending.TurnId && item.RequestId == pending.RequestId);
        if (existing is not null)
        {
            if (existing.ContentEquals(pending))
            {
                return this;
            }
            throw new InvalidOperationException("The pending MCP request key is already bound to different outbox content.");
        }
        // The outbox ID and the authorization event ID must be unused in all three collections. An
        // ID that already moved on to a receipt or a completion therefore cannot be bound to a new
        // request.
        if (pendingOutbox.Any(item =>
            string.Equals(item.OutboxId, pending.OutboxId, StringComparison.Ordinal) ||
            string.Equals(item.AuthorizationEventId, pending.AuthorizationEventId, StringComparison.Ordinal)) ||
            receipts.Any(item =>
                string.Equals(item.OutboxId, pending.OutboxId, StringComparison.Ordinal) ||
                string.Equals(item.AuthorizationEventId, pending.AuthorizationEventId, StringComparison.Ordinal)) ||
            completedRequests.Any(item =>
                string.Equals(item.OutboxId, pending.OutboxId, StringComparison.Ordinal) ||
                string.Equals(item.AuthorizationEventId, pending.AuthorizationEventId, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("The pending outbox or authorization identity is already bound to another request.");
        }
        // The capacity check comes after the idempotent return, so replaying an existing entry
        // still succeeds when the outbox is full.
        if (pendingOutbox.Count >= MaximumPendingOutboxEntries)
        {
            throw new InvalidOperationException("The pending MCP application-audit outbox is full and no entry may be evicted.");
        }

        // The new entry goes at the end, so the pending list keeps insertion order.
        return new WorkflowDraftMcpApplicationAuditState([.. pendingOutbox, pending], receipts, completedRequests, extensionData);
    }

    public WorkflowDraftMcpPendingAuditOutboxEntry? FindPendingRequest(
        Guid turnId,
        Guid requestId,
        string preparedSemanticCode,
        string preparedSemanticDigest)
    {
        // Arguments are validated before searching, so bad input throws even when no matching
        // entry exists.
        ValidatePreparedLookup(turnId, requestId, preparedSemanticCode, preparedSemanticDigest, out var code, out var digest);
        // Matching on IDs alone lets the method tell "not found" (returns null) apart from "same
        // IDs bound to other prepared semantics" (throws).
        var pending = pendingOutbox.FirstOrDefault(item => item.TurnId == turnId && item.RequestId == requestId);
        if (pending is null)
        {
            return null;
        }
        if (!pending.HasPreparedRequestKey(turnId, requestId, code, digest))
        {
            throw new InvalidOperationException("The pending MCP request IDs are bound to different prepared semantics.");
        }
        return pending;
    }

    public WorkflowDraftMcpApplicationAuditState RecordReceipt(WorkflowDraftMcpApplicationAuditReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Completed requests are checked first, so replaying a receipt for an already completed
        // request returns this instance. This holds even though its pending entry is gone and the
        // receipt may have been trimmed.
        var completed = completedRequests.FirstOrDefault(item =>
            string.Equals(item.OutboxId, receipt.OutboxId, StringComparison.Ordinal));
        if (completed is not null)
        {
            if (ReceiptMatchesCompleted(receipt, completed))
            {
                return this;
            }
            throw new InvalidOperationException("The completed MCP request is bound to a different durable receipt proof.");
        }

        var existing = receipts.FirstOrDefault(item => string.Equals(item.OutboxId, receipt.OutboxId, StringComparison.Ordinal));
        if (existing is not null)
        {
            if (existing.ContentEquals(receipt))
            {
                return this;
            }
            throw new InvalidOperationException("The pending outbox ID already has a different durable receipt.");
        }
        // The result event ID, the result digest and the receipt ID must each be new across both
        // receipts and completed requests.
        if (receipts.Any(item =>
                string.Equals(item.ResultEventId, receipt.ResultEventId, StringComparison.Ordinal) ||
                string.Equals(item.ResultEventDigest, receipt.ResultEventDigest, StringComparison.Ordinal) ||
                string.Equals(item.ReceiptId, receipt.ReceiptId, StringComparison.Ordinal)) ||
            completedRequests.Any(item =>
                string.Equals(item.ResultEventId, receipt.ResultEventId, StringComparison.Ordinal) ||
                string.Equals(item.ResultEventDigest, receipt.ResultEventDigest, StringComparison.Ordinal) ||
                string.Equals(item.ReceiptId, receipt.ReceiptId, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("A durable result or receipt identity is already bound to another outbox entry.");
        }

        // The receipt must name a still-pending outbox entry with the same authorization event. It
        // also must not be recorded earlier than that entry occurred; equal timestamps pass.
        var pending = pendingOutbox.FirstOrDefault(item => string.Equals(item.OutboxId, receipt.OutboxId, StringComparison.Ordinal));
        if (pending is null ||
            !string.Equals(pending.AuthorizationEventId, receipt.AuthorizationEventId, StringComparison.Ordinal) ||
            receipt.RecordedAtUtc < pending.OccurredAtUtc)
        {
            throw new InvalidOperationException("A receipt must match the exact pending outbox authorization and chronology.");
        }

        // Receipts are ordered by RecordedAtUtc, then by OutboxId with ordinal comparison, and the
        // last 128 are kept. With 128 already retained, adding one more drops the
        // earliest-recorded receipt, which is the new one itself if its timestamp is older than
        // all the others.
        var retained = receipts.Append(receipt)
            .OrderBy(item => item.RecordedAtUtc)
            .ThenBy(item => item.OutboxId, StringComparer.Ordinal)
            .TakeLast(MaximumRetainedReceipts)
            .ToArray();
        // The pending entry is removed even when trimming dropped the new receipt, because removal
        // happens regardless of what was retained.
        return new WorkflowDraftMcpApplicationAuditState(
            pendingOutbox.Where(item => !string.Equals(item.OutboxId, receipt.OutboxId, StringComparison.Ordinal)),
            retained,
            completedRequests,
            extensionData);
    }

    public WorkflowDraftMcpApplicationAuditState AddCompletedRequest(
        WorkflowDraftMcpCompletedRequest completedRequest)
    {
        ArgumentNullException.ThrowIfNull(completedRequest);
        // As with AddPending, the same (TurnId, RequestId) with equal content is a no-op, and
        // different content is a conflict.
        var existing = completedRequests.FirstOrDefault(item =>
            item.TurnId == completedRequest.TurnId && item.RequestId == completedRequest.RequestId);
        if (existing is not null)
        {
            if (existing.ContentEquals(completedRequest))
            {
                return this;
            }
            throw new InvalidOperationException("The completed MCP request key is already bound to different content.");
        }
        // All five proof identities must be unused among completed requests. Receipts are not
        // checked here, because the matching receipt is expected to carry the same identities.
        if (completedRequests.Any(item =>
                string.Equals(item.OutboxId, completedRequest.OutboxId, StringComparison.Ordinal) ||
                string.Equals(item.AuthorizationEventId, completedRequest.AuthorizationEventId, StringComparison.Ordinal) ||
                string.Equals(item.ResultEventId, completedRequest.ResultEventId, StringComparison.Ordinal) ||
                string.Equals(item.ResultEventDigest, completedRequest.ResultEventDigest, StringComparison.Ordinal) ||
                string.Equals(item.ReceiptId, completedRequest.ReceiptId, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("A completed MCP audit proof is already bound to another request.");
        }
        // The receipt must still be retained and match on all five IDs and the timestamp. If the
        // receipt cap has already trimmed it, completion fails.
        var receipt = receipts.FirstOrDefault(item =>
            string.Equals(item.OutboxId, completedRequest.OutboxId, StringComparison.Ordinal));
        if (receipt is null || !ReceiptMatchesCompleted(receipt, completedRequest))
        {
            throw new InvalidOperationException("A completed MCP request requires its exact retained durable receipt proof.");
        }

        // Uses the same ordering and trimming as receipts, capped at MaximumCompletedRequests.
        // Once a completion is trimmed, FindCompletedRequest returns null for its key.
        var retained = completedRequests.Append(completedRequest)
            .OrderBy(item => item.RecordedAtUtc)
            .ThenBy(item => item.OutboxId, StringComparer.Ordinal)
            .TakeLast(MaximumCompletedRequests)
            .ToArray();
        // Receipts are passed on unchanged, so the receipt stays alongside its completion.
        // ValidateCollections allows this overlap only when the two match exactly.
        return new WorkflowDraftMcpApplicationAuditState(
            pendingOutbox,
            receipts,
            retained,
            extensionData);
    }

    public WorkflowDraftMcpCompletedRequest? FindCompletedRequest(
        Guid turnId,
        Guid requestId,
        string preparedSemanticCode,
        string preparedSemanticDigest)
    {
        ValidatePreparedLookup(turnId, requestId, preparedSemanticCode, preparedSemanticDigest, out var code, out var digest);
        // As in FindPendingRequest, a missing key returns null, while a key bound to different
        // prepared semantics throws.
        var completed = completedRequests.FirstOrDefault(item => item.TurnId == turnId && item.RequestId == requestId);
        if (completed is null)
        {
            return null;
        }
        if (!completed.HasPreparedRequestKey(turnId, requestId, code, digest))
        {
            throw new InvalidOperationException("The completed MCP request IDs are bound to different prepared semantics.");
        }
        return completed;
    }

    internal JObject ToJsonObject()
    {
        // Starts from a clone of the extension data so unknown properties round-trip. The four
        // known properties are then set from current state.
        var result = (JObject)extensionData.DeepClone();
        result["schemaVersion"] = CurrentSchemaVersion;
        result["pendingOutbox"] = new JArray(pendingOutbox.Select(item => item.ToJsonObject()));
        result["receipts"] = new JArray(receipts.Select(item => item.ToJsonObject()));
        result["completedRequests"] = new JArray(completedRequests.Select(item => item.ToJsonObject()));
        return result;
    }

    internal static WorkflowDraftMcpApplicationAuditState Parse(JToken? token)
    {
        // Only a missing token yields Empty. An explicit JSON null is a JValue rather than C#
        // null, so it fails the shape check below.
        if (token is null)
        {
            return Empty;
        }
        // The shape check needs an integer schemaVersion and all three arrays present. An absent
        // array is rejected rather than treated as empty.
        if (token is not JObject obj ||
            obj["schemaVersion"]?.Type != JTokenType.Integer ||
            obj["pendingOutbox"] is not JArray pending ||
            obj["receipts"] is not JArray acknowledged ||
            obj["completedRequests"] is not JArray completed)
        {
            throw new InvalidDataException("The MCP application-audit draft extension has an invalid shape.");
        }
        int schemaVersion;
        try
        {
            // An integer outside the int range can fail conversion here, and that failure is
            // reported as invalid data.
            schemaVersion = obj["schemaVersion"]!.Value<int>();
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            throw new InvalidDataException("The MCP application-audit draft schema version is invalid.", ex);
        }
        // Bounds are checked on the raw arrays before any item is parsed, so oversized input is
        // rejected without parsing its entries.
        if (schemaVersion != CurrentSchemaVersion ||
            pending.Count > MaximumPendingOutboxEntries ||
            acknowledged.Count > MaximumRetainedReceipts ||
            completed.Count > MaximumCompletedRequests)
        {
            throw new InvalidDataException("The MCP application-audit draft extension is unsupported or exceeds its bounds.");
        }
        try
        {
            var extensionData = new JObject(
                obj.Properties()
                    .Where(property => !KnownPropertyNames.Contains(property.Name))
                    .Select(property => new JProperty(property.Name, property.Value.DeepClone())));
            // The item Parse methods run lazily inside the constructor's ToArray. Their
            // exceptions, along with ValidateCollections' InvalidOperationException, are caught by
            // this try and rethrown as InvalidDataException.
            return new WorkflowDraftMcpApplicationAuditState(
                pending.Select(WorkflowDraftMcpPendingAuditOutboxEntry.Parse),
                acknowledged.Select(WorkflowDraftMcpApplicationAuditReceipt.Parse),
                completed.Select(WorkflowDraftMcpCompletedRequest.Parse),
                extensionData);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            throw new InvalidDataException("The MCP application-audit draft extension is invalid.", ex);
        }
    }

    /// <summary>
    /// Enforces the invariants that every instance holds. These are: the size caps, no null items,
    /// unique keys and identities within each collection, and no outbox or authorization ID shared
    /// between pending and receipts or completed. A receipt and a completion that share any
    /// identity must match on all of them.
    /// </summary>
    private static void ValidateCollections(
        WorkflowDraftMcpPendingAuditOutboxEntry[] pending,
        WorkflowDraftMcpApplicationAuditReceipt[] acknowledged,
        WorkflowDraftMcpCompletedRequest[] completed)
    {
        if (pending.Length > MaximumPendingOutboxEntries ||
            acknowledged.Length > MaximumRetainedReceipts ||
            completed.Length > MaximumCompletedRequests ||
            pending.Any(item => item is null) ||
            acknowledged.Any(item => item is null) ||
            completed.Any(item => item is null) ||
            HasDuplicates(pending.Select(item => item.OutboxId)) ||
            HasDuplicates(pending.Select(item => item.AuthorizationEventId)) ||
            pending.GroupBy(item => (item.TurnId, item.RequestId)).Any(group => group.Count() != 1) ||
            HasDuplicates(acknowledged.Select(item => item.OutboxId)) ||
            HasDuplicates(acknowledged.Select(item => item.AuthorizationEventId)) ||
            HasDuplicates(acknowledged.Select(item => item.ResultEventId)) ||
            HasDuplicates(acknowledged.Select(item => item.ResultEventDigest)) ||
            HasDuplicates(acknowledged.Select(item => item.ReceiptId)) ||
            completed.GroupBy(item => (item.TurnId, item.RequestId)).Any(group => group.Count() != 1) ||
            HasDuplicates(completed.Select(item => item.OutboxId)) ||
            HasDuplicates(completed.Select(item => item.AuthorizationEventId)) ||
            HasDuplicates(completed.Select(item => item.ResultEventId)) ||
            HasDuplicates(completed.Select(item => item.ResultEventDigest)) ||
            HasDuplicates(completed.Select(item => item.ReceiptId)) ||
            pending.Select(item => item.OutboxId).Intersect(acknowledged.Select(item => item.OutboxId), StringComparer.Ordinal).Any() ||
            pending.Select(item => item.OutboxId).Intersect(completed.Select(item => item.OutboxId), StringComparer.Ordinal).Any() ||
            pending.Select(item => item.AuthorizationEventId).Intersect(acknowledged.Select(item => item.AuthorizationEventId), StringComparer.Ordinal).Any() ||
            pending.Select(item => item.AuthorizationEventId).Intersect(completed.Select(item => item.AuthorizationEventId), StringComparer.Ordinal).Any() ||
            completed.Any(item => acknowledged.Any(receipt =>
                (string.Equals(receipt.OutboxId, item.OutboxId, StringComparison.Ordinal) ||
                    string.Equals(receipt.AuthorizationEventId, item.AuthorizationEventId, StringComparison.Ordinal) ||
                    string.Equals(receipt.ResultEventId, item.ResultEventId, StringComparison.Ordinal) ||
                    string.Equals(receipt.ResultEventDigest, item.ResultEventDigest, StringComparison.Ordinal) ||
                    string.Equals(receipt.ReceiptId, item.ReceiptId, StringComparison.Ordinal)) &&
                !ReceiptMatchesCompleted(receipt, item))))
        {
            throw new InvalidOperationException(
                "The MCP application-audit draft state contains conflicts or exceeds its bounds.");
        }
    }

    /// <summary>
    /// A receipt matches a completion only when all five identities agree exactly and both carry
    /// the same RecordedAtUtc.
    /// </summary>
    private static bool ReceiptMatchesCompleted(
        WorkflowDraftMcpApplicationAuditReceipt receipt,
        WorkflowDraftMcpCompletedRequest completed)
    {
        return string.Equals(receipt.OutboxId, completed.OutboxId, StringComparison.Ordinal) &&
            string.Equals(receipt.AuthorizationEventId, completed.AuthorizationEventId, StringComparison.Ordinal) &&
            string.Equals(receipt.ResultEventId, completed.ResultEventId, StringComparison.Ordinal) &&
            string.Equals(receipt.ResultEventDigest, completed.ResultEventDigest, StringComparison.Ordinal) &&
            string.Equals(receipt.ReceiptId, completed.ReceiptId, StringComparison.Ordinal) &&
            receipt.RecordedAtUtc == completed.RecordedAtUtc;
    }

    /// <summary>
    /// Uses ordinal comparison, so "a" and "A" are distinct. For example, ["a","A","a"] gives 2
    /// distinct values against 3 items, which counts as a duplicate.
    /// </summary>
    private static bool HasDuplicates(IEnumerable<string> identities)
    {
        return identities.Distinct(StringComparer.Ordinal).Count() != identities.Count();
    }

    private static void ValidatePreparedLookup(
        Guid turnId,
        Guid requestId,
        string preparedSemanticCode,
        string preparedSemanticDigest,
        out string code,
        out string digest)
    {
        // Guid.Empty in either ID is rejected before the code and digest are checked.
        if (turnId == Guid.Empty || requestId == Guid.Empty)
        {
            throw new ArgumentException("Turn and request IDs are required for MCP request lookup.");
        }
        // The values returned by the validation helpers, not the raw arguments, are the ones later
        // compared by HasPreparedRequestKey.
        code = WorkflowDraftMcpApplicationAuditValidation.RequirePreparedSemanticCode(preparedSemanticCode, "preparedSemanticCode");
        digest = WorkflowDraftMcpApplicationAuditValidation.RequireSha256(preparedSemanticDigest, "preparedSemanticDigest");
    }
}
