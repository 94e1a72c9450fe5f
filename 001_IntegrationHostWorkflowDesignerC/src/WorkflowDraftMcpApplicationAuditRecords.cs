/*
 * Defines the three records that track an applied MCP request: a pending outbox entry, the audit
 * receipt written for it, and the completed request that merges a request key with that receipt.
 * Each constructor checks every value with the shared validation helpers, so a built record always
 * holds checked data. ToJsonObject writes a fixed property set with lowercase "N" GUIDs and
 * round-trip "O" times. Parse reverses it: the shape is checked first, then the constructor
 * repeats the value checks. ContentEquals compares two records by their serialized JSON. The
 * completed request's Parse builds a receipt object from its own receipt properties and reuses the
 * receipt's Parse.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using static IntegrationHost.WorkflowDesigner.Core.WorkflowDraftMcpApplicationAuditValidation;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// An MCP request that was applied and stored in the draft, waiting for its durable audit receipt.
/// </summary>
public sealed class WorkflowDraftMcpPendingAuditOutboxEntry
{
    /// <summary>
    /// The exact property set of a serialized entry; RequireShape rejects an object with any member
    /// missing or extra.
    /// </summary>
    private static readonly string[] Names =
    [
        "turnId", "requestId", "preparedSemanticCode", "preparedSemanticDigest", "outboxId",
        "authorizationEventId", "outcome", "preSessionVersion", "postSessionVersion", "occurredAtUtc"
    ];

    /// <summary>
    /// The checks run in order: empty IDs first, then the enum, then the version pair, then each
    /// string through its Require helper. The first failure throws, and no instance is created.
    /// </summary>
    public WorkflowDraftMcpPendingAuditOutboxEntry(
        Guid turnId,
        Guid requestId,
        string preparedSemanticCode,
        string preparedSemanticDigest,
        string outboxId,
        string authorizationEventId,
        WorkflowDraftMcpPendingAuditOutcome outcome,
        long preSessionVersion,
        long postSessionVersion,
        DateTimeOffset occurredAtUtc)
    {
        if (turnId == Guid.Empty || requestId == Guid.Empty)
            throw new ArgumentException("Turn and request IDs are required.");
        // This check is needed because Parse casts any integer to the enum. An undefined value
        // such as 99 would otherwise pass.
        if (!Enum.IsDefined(outcome))
            throw new ArgumentOutOfRangeException(nameof(outcome));
        RequireSingleVersionAdvance(preSessionVersion, postSessionVersion);
        TurnId = turnId;
        RequestId = requestId;
        PreparedSemanticCode = RequirePreparedSemanticCode(preparedSemanticCode, nameof(preparedSemanticCode));
        PreparedSemanticDigest = RequireSha256(preparedSemanticDigest, nameof(preparedSemanticDigest));
        OutboxId = RequireOutboxId(outboxId, nameof(outboxId));
        AuthorizationEventId = RequireEventId(authorizationEventId, nameof(authorizationEventId));
        Outcome = outcome;
        PreSessionVersion = preSessionVersion;
        PostSessionVersion = postSessionVersion;
        OccurredAtUtc = NormalizeUtc(occurredAtUtc, nameof(occurredAtUtc));
    }

    public Guid TurnId { get; }
    public Guid RequestId { get; }
    public string PreparedSemanticCode { get; }
    public string PreparedSemanticDigest { get; }
    public string OutboxId { get; }
    public string AuthorizationEventId { get; }
    public WorkflowDraftMcpPendingAuditOutcome Outcome { get; }
    public long PreSessionVersion { get; }
    public long PostSessionVersion { get; }
    public DateTimeOffset OccurredAtUtc { get; }

    /// <summary>
    /// The key is the turn, the request and the prepared code and digest, compared ordinally.
    /// Outcome, versions and times are not part of it.
    /// </summary>
    public bool HasPreparedRequestKey(Guid turnId, Guid requestId, string preparedSemanticCode, string preparedSemanticDigest) =>
        TurnId == turnId && RequestId == requestId &&
        string.Equals(PreparedSemanticCode, preparedSemanticCode, StringComparison.Ordinal) &&
        string.Equals(PreparedSemanticDigest, preparedSemanticDigest, StringComparison.Ordinal);

    /// <summary>
    /// GUIDs go out as 32 lowercase hex digits and the time as round-trip text in the invariant
    /// culture. Guid and Utc in Parse accept only this form.
    /// </summary>
    internal JObject ToJsonObject() => new()
    {
        ["turnId"] = TurnId.ToString("N"),
        ["requestId"] = RequestId.ToString("N"),
        ["preparedSemanticCode"] = PreparedSemanticCode,
        ["preparedSemanticDigest"] = PreparedSemanticDigest,
        ["outboxId"] = OutboxId,
        ["authorizationEventId"] = AuthorizationEventId,
        ["outcome"] = (int)Outcome,
        ["preSessionVersion"] = PreSessionVersion,
        ["postSessionVersion"] = PostSessionVersion,
        ["occurredAtUtc"] = OccurredAtUtc.ToString("O", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Compares the serialized JSON, so two entries are equal only when every field, including the
    /// formatted time text, is equal.
    /// </summary>
    internal bool ContentEquals(WorkflowDraftMcpPendingAuditOutboxEntry? other) =>
        other is not null && JToken.DeepEquals(ToJsonObject(), other.ToJsonObject());

    internal static WorkflowDraftMcpPendingAuditOutboxEntry Parse(JToken token)
    {
        // The outcome and both versions must be JSON integers, and every other member a JSON
        // string. The null-forgiving reads below rely on this.
        var obj = WorkflowDraftMcpAuditJson.RequireShape(token, Names, ["outcome", "preSessionVersion", "postSessionVersion"]);
        return new WorkflowDraftMcpPendingAuditOutboxEntry(
            WorkflowDraftMcpAuditJson.Guid(obj, "turnId"),
            WorkflowDraftMcpAuditJson.Guid(obj, "requestId"),
            obj["preparedSemanticCode"]!.Value<string>()!,
            obj["preparedSemanticDigest"]!.Value<string>()!,
            obj["outboxId"]!.Value<string>()!,
            obj["authorizationEventId"]!.Value<string>()!,
            (WorkflowDraftMcpPendingAuditOutcome)obj["outcome"]!.Value<int>(),
            obj["preSessionVersion"]!.Value<long>(),
            obj["postSessionVersion"]!.Value<long>(),
            WorkflowDraftMcpAuditJson.Utc(obj, "occurredAtUtc"));
    }
}

/// <summary>
/// The durable audit receipt of one pending outbox entry: the result event and the receipt that
/// recorded it.
/// </summary>
public sealed class WorkflowDraftMcpApplicationAuditReceipt
{
    /// <summary>
    /// Six members, all strings; the receipt's Parse passes no integer names.
    /// </summary>
    private static readonly string[] Names =
        ["outboxId", "authorizationEventId", "resultEventId", "resultEventDigest", "receiptId", "recordedAtUtc"];

    public WorkflowDraftMcpApplicationAuditReceipt(
        string outboxId,
        string authorizationEventId,
        string resultEventId,
        string resultEventDigest,
        string receiptId,
        DateTimeOffset recordedAtUtc)
    {
        // Each value is checked by a shared Require helper, as in the pending entry. The receipt
        // has no GUID members.
        OutboxId = RequireOutboxId(outboxId, nameof(outboxId));
        AuthorizationEventId = RequireEventId(authorizationEventId, nameof(authorizationEventId));
        ResultEventId = RequireEventId(resultEventId, nameof(resultEventId));
        ResultEventDigest = RequireSha256(resultEventDigest, nameof(resultEventDigest));
        ReceiptId = RequireReceiptId(receiptId, nameof(receiptId));
        RecordedAtUtc = NormalizeUtc(recordedAtUtc, nameof(recordedAtUtc));
    }

    public string OutboxId { get; }
    public string AuthorizationEventId { get; }
    public string ResultEventId { get; }
    public string ResultEventDigest { get; }
    public string ReceiptId { get; }
    public DateTimeOffset RecordedAtUtc { get; }

    internal JObject ToJsonObject() => new()
    {
        ["outboxId"] = OutboxId,
        ["authorizationEventId"] = AuthorizationEventId,
        ["resultEventId"] = ResultEventId,
        ["resultEventDigest"] = ResultEventDigest,
        ["receiptId"] = ReceiptId,
        ["recordedAtUtc"] = RecordedAtUtc.ToString("O", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Compares the serialized JSON form, the same way as the pending entry.
    /// </summary>
    internal bool ContentEquals(WorkflowDraftMcpApplicationAuditReceipt? other) =>
        other is not null && JToken.DeepEquals(ToJsonObject(), other.ToJsonObject());

    internal static WorkflowDraftMcpApplicationAuditReceipt Parse(JToken token)
    {
        var obj = WorkflowDraftMcpAuditJson.RequireShape(token, Names, []);
        return new WorkflowDraftMcpApplicationAuditReceipt(
            obj["outboxId"]!.Value<string>()!,
            obj["authorizationEventId"]!.Value<string>()!,
            obj["resultEventId"]!.Value<string>()!,
            obj["resultEventDigest"]!.Value<string>()!,
            obj["receiptId"]!.Value<string>()!,
            WorkflowDraftMcpAuditJson.Utc(obj, "recordedAtUtc"));
    }
}

/// <summary>
/// An MCP request whose application is stored and whose audit receipt is durable; a retry of the
/// same prepared request is answered from it.
/// </summary>
public sealed class WorkflowDraftMcpCompletedRequest
{
    /// <summary>
    /// The request key, the status, and the six receipt members written flat in the same object.
    /// </summary>
    private static readonly string[] Names =
    [
        "turnId", "requestId", "preparedSemanticCode", "preparedSemanticDigest", "status", "outboxId",
        "authorizationEventId", "resultEventId", "resultEventDigest", "receiptId", "recordedAtUtc"
    ];

    public WorkflowDraftMcpCompletedRequest(
        Guid turnId,
        Guid requestId,
        string preparedSemanticCode,
        string preparedSemanticDigest,
        WorkflowDraftMcpCompletedRequestStatus status,
        WorkflowDraftMcpApplicationAuditReceipt receipt)
    {
        // The receipt is checked before the IDs, so a null receipt throws ArgumentNullException
        // even when the other arguments are also invalid.
        ArgumentNullException.ThrowIfNull(receipt);
        if (turnId == Guid.Empty || requestId == Guid.Empty)
            throw new ArgumentException("Turn and request IDs are required.");
        if (!Enum.IsDefined(status))
            throw new ArgumentOutOfRangeException(nameof(status));
        TurnId = turnId;
        RequestId = requestId;
        PreparedSemanticCode = RequirePreparedSemanticCode(preparedSemanticCode, nameof(preparedSemanticCode));
        PreparedSemanticDigest = RequireSha256(preparedSemanticDigest, nameof(preparedSemanticDigest));
        Status = status;
        // The receipt's values are copied into flat properties and the receipt object is not kept.
        // They were already validated when the receipt was built.
        OutboxId = receipt.OutboxId;
        AuthorizationEventId = receipt.AuthorizationEventId;
        ResultEventId = receipt.ResultEventId;
        ResultEventDigest = receipt.ResultEventDigest;
        ReceiptId = receipt.ReceiptId;
        RecordedAtUtc = receipt.RecordedAtUtc;
    }

    public Guid TurnId { get; }
    public Guid RequestId { get; }
    public string PreparedSemanticCode { get; }
    public string PreparedSemanticDigest { get; }
    public WorkflowDraftMcpCompletedRequestStatus Status { get; }
    public string OutboxId { get; }
    public string AuthorizationEventId { get; }
    public string ResultEventId { get; }
    public string ResultEventDigest { get; }
    public string ReceiptId { get; }
    public DateTimeOffset RecordedAtUtc { get; }

    /// <summary>
    /// Uses the same four-part ordinal key as the pending entry, so a retry can be matched against
    /// either record.
    /// </summary>
    public bool HasPreparedRequestKey(Guid turnId, Guid requestId, string preparedSemanticCode, string preparedSemanticDigest) =>
        TurnId == turnId && RequestId == requestId &&
        string.Equals(PreparedSemanticCode, preparedSemanticCode, StringComparison.Ordinal) &&
        string.Equals(PreparedSemanticDigest, preparedSemanticDigest, StringComparison.Ordinal);

    /// <summary>
    /// The status is written as its integer value, and the receipt members flat beside the key.
    /// </summary>
    internal JObject ToJsonObject() => new()
    {
        ["turnId"] = TurnId.ToString("N"),
        ["requestId"] = RequestId.ToString("N"),
        ["preparedSemanticCode"] = PreparedSemanticCode,
        ["preparedSemanticDigest"] = PreparedSemanticDigest,
        ["status"] = (int)Status,
        ["outboxId"] = OutboxId,
        ["authorizationEventId"] = AuthorizationEventId,
        ["resultEventId"] = ResultEventId,
        ["resultEventDigest"] = ResultEventDigest,
        ["receiptId"] = ReceiptId,
        ["recordedAtUtc"] = RecordedAtUtc.ToString("O", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Compares serialized JSON, so the status and every receipt field must also be equal.
    /// </summary>
    internal bool ContentEquals(WorkflowDraftMcpCompletedRequest? other) =>
        other is not null && JToken.DeepEquals(ToJsonObject(), other.ToJsonObject());

    internal static WorkflowDraftMcpCompletedRequest Parse(JToken token)
    {
        // Only status is an integer; every other member of the flat object must be a string.
        var obj = WorkflowDraftMcpAuditJson.RequireShape(token, Names, ["status"]);
        // Builds a new six-member object from the receipt properties so the receipt's own
        // exact-shape Parse can check it.
        return new WorkflowDraftMcpCompletedRequest(
            WorkflowDraftMcpAuditJson.Guid(obj, "turnId"),
            WorkflowDraftMcpAuditJson.Guid(obj, "requestId"),
            obj["preparedSemanticCode"]!.Value<string>()!,
            obj["preparedSemanticDigest"]!.Value<string>()!,
            (WorkflowDraftMcpCompletedRequestStatus)obj["status"]!.Value<int>(),
            WorkflowDraftMcpApplicationAuditReceipt.Parse(new JObject(obj.Properties()
                .Where(property => property.Name is "outboxId" or "authorizationEventId" or "resultEventId"
                    or "resultEventDigest" or "receiptId" or "recordedAtUtc")
                .Select(property => new JProperty(property.Name, property.Value)))));
    }
}

/// <summary>Shape checks shared by the audit records' Parse: exact names, strings or integers, canonical GUIDs and times.</summary>
internal static class WorkflowDraftMcpAuditJson
{
    /// <summary>
    /// SetEquals, together with the count check, allows only the listed names. The type test runs
    /// only after both pass, so each obj[name] lookup finds a member.
    /// </summary>
    internal static JObject RequireShape(JToken token, string[] names, string[] integerNames)
    {
        // The property set must match exactly; the integer members must be integers and every
        // other member a string. Constructor failures surface as ArgumentException, which the
        // audit state turns into InvalidDataException.
        if (token is not JObject obj || obj.Count != names.Length ||
            !obj.Properties().Select(property => property.Name).ToHashSet(StringComparer.Ordinal).SetEquals(names) ||
            names.Any(name => obj[name]!.Type != (integerNames.Contains(name) ? JTokenType.Integer : JTokenType.String)))
        {
            throw new InvalidOperationException("An MCP application-audit record has an invalid shape.");
        }

        return obj;
    }

    /// <summary>
    /// Only the 32-digit "N" form that also reads back unchanged is accepted. For example,
    /// uppercase hex parses, but its lowercase ToString("N") differs, so it is rejected.
    /// </summary>
    internal static Guid Guid(JObject obj, string name)
    {
        var text = obj[name]!.Value<string>() ?? string.Empty;
        return System.Guid.TryParseExact(text, "N", out var value) && string.Equals(text, value.ToString("N"), StringComparison.Ordinal)
            ? value
            : throw new InvalidOperationException($"The MCP application-audit {name} is not a canonical GUID.");
    }

    /// <summary>
    /// The text must pass TryCanonicalUtc from the shared validation class; any other time text is
    /// rejected.
    /// </summary>
    internal static DateTimeOffset Utc(JObject obj, string name) =>
        TryCanonicalUtc(obj[name]!.Value<string>() ?? string.Empty, out var value)
            ? value
            : throw new InvalidOperationException($"The MCP application-audit {name} is not a canonical UTC time.");
}
