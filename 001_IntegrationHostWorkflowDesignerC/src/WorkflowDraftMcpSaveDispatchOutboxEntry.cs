/*
 * Holds one immutable pending Save dispatch: six non-empty identifiers, a frozen session version,
 * bounded references, two expiry times, two sha256 digests, the frozen workflow projection and a
 * phase. The constructor is the single validation gate, and WithPhase and Parse both route through
 * it. So every instance, whether newly built, re-phased or read back from stored JSON, has passed
 * the same checks, including re-deriving the projection and matching it against both digests.
 * ToJsonObject writes the stored form, Parse accepts only that exact shape, and ContentEquals
 * compares two entries through it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// The pending MCP Save part of a durable Save-and-Import recovery package.
/// </summary>
public sealed class WorkflowDraftMcpSaveDispatchOutboxEntry
{
    /// <summary>
    /// UTF-8 byte limit of 16 × 1024 × 1024 = 16,777,216 bytes, applied to the pattern text before
    /// it is parsed.
    /// </summary>
    public const int MaximumWorkflowPatternBytes = 16 * 1024 * 1024;

    public WorkflowDraftMcpSaveDispatchOutboxEntry(
        Guid workflowId,
        Guid grantId,
        Guid pageInstanceId,
        Guid browserSessionId,
        Guid turnId,
        Guid requestId,
        long frozenSessionVersion,
        string? preparedSaveReference,
        string? dispatchReference,
        DateTimeOffset preparedSaveExpiresAtUtc,
        DateTimeOffset dispatchExpiresAtUtc,
        string? expectedRevision,
        string? expectedDraftScopeId,
        string? canonicalSaveFingerprint,
        string? validatedPayloadDigest,
        string? workflowPatternJson,
        WorkflowDraftMcpSaveDispatchPhase phase,
        DateTimeOffset recordedAtUtc)
    {
        // Every identifier must be a non-empty GUID. A single empty value rejects the whole entry
        // with one message that does not say which identifier was empty.
        if (workflowId == Guid.Empty || grantId == Guid.Empty || pageInstanceId == Guid.Empty ||
            browserSessionId == Guid.Empty || turnId == Guid.Empty || requestId == Guid.Empty)
        {
            throw new ArgumentException("Workflow, grant, page, browser-session, turn, and request IDs are required.");
        }

        // Same range that RequireSingleVersionAdvance accepts for a pre-session version: zero up
        // to long.MaxValue - 1.
        if (frozenSessionVersion < 0 || frozenSessionVersion == long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(frozenSessionVersion));
        }

        // Parse casts any stored integer to the enum, so a number outside the declared members is
        // stopped here.
        if (!Enum.IsDefined(phase))
        {
            throw new ArgumentOutOfRangeException(nameof(phase));
        }

        WorkflowId = workflowId;
        GrantId = grantId;
        PageInstanceId = pageInstanceId;
        BrowserSessionId = browserSessionId;
        TurnId = turnId;
        RequestId = requestId;
        FrozenSessionVersion = frozenSessionVersion;
        PreparedSaveReference = RequireBounded(preparedSaveReference, 128, nameof(preparedSaveReference));
        DispatchReference = RequireBounded(dispatchReference, 128, nameof(dispatchReference));
        // Both expiries are normalized before the comparison below, so the order check works on
        // UTC values.
        PreparedSaveExpiresAtUtc = NormalizeUtc(preparedSaveExpiresAtUtc, nameof(preparedSaveExpiresAtUtc));
        DispatchExpiresAtUtc = NormalizeUtc(dispatchExpiresAtUtc, nameof(dispatchExpiresAtUtc));
        // Equal expiries pass; a dispatch expiry even one tick earlier than the prepared one
        // throws.
        if (DispatchExpiresAtUtc < PreparedSaveExpiresAtUtc)
        {
            throw new ArgumentException("The dispatch lifetime cannot end before its prepared authorization.", nameof(dispatchExpiresAtUtc));
        }

        ExpectedRevision = RequireBounded(expectedRevision, 256, nameof(expectedRevision));
        ExpectedDraftScopeId = RequireBounded(expectedDraftScopeId, 512, nameof(expectedDraftScopeId));
        // Both digests are validated before the projection check because
        // RequireCanonicalSaveProjection compares against these stored values.
        CanonicalSaveFingerprint = RequireSha256(canonicalSaveFingerprint, nameof(canonicalSaveFingerprint));
        ValidatedPayloadDigest = RequireSha256(validatedPayloadDigest, nameof(validatedPayloadDigest));
        // Stores the rebuilt canonical text, which the check has already proven equal to the
        // input.
        WorkflowPatternJson = RequireCanonicalSaveProjection(
            workflowPatternJson,
            CanonicalSaveFingerprint,
            ValidatedPayloadDigest);
        Phase = phase;
        RecordedAtUtc = NormalizeUtc(recordedAtUtc, nameof(recordedAtUtc));
    }

    public Guid WorkflowId { get; }
    public Guid GrantId { get; }
    public Guid PageInstanceId { get; }
    public Guid BrowserSessionId { get; }
    public Guid TurnId { get; }
    public Guid RequestId { get; }
    public long FrozenSessionVersion { get; }
    public string PreparedSaveReference { get; }
    public string DispatchReference { get; }
    public DateTimeOffset PreparedSaveExpiresAtUtc { get; }
    public DateTimeOffset DispatchExpiresAtUtc { get; }
    public string ExpectedRevision { get; }
    public string ExpectedDraftScopeId { get; }
    public string CanonicalSaveFingerprint { get; }
    public string ValidatedPayloadDigest { get; }
    public string WorkflowPatternJson { get; }
    public WorkflowDraftMcpSaveDispatchPhase Phase { get; }
    public DateTimeOffset RecordedAtUtc { get; }

    /// <summary>
    /// Builds a new entry through the full constructor. Changing only the phase and time still
    /// re-runs every check, including re-parsing the pattern and recomputing its digest, so the
    /// cost grows with pattern size.
    /// </summary>
    public WorkflowDraftMcpSaveDispatchOutboxEntry WithPhase(
        WorkflowDraftMcpSaveDispatchPhase phase,
        DateTimeOffset recordedAtUtc) =>
        new(
            WorkflowId,
            GrantId,
            PageInstanceId,
            BrowserSessionId,
            TurnId,
            RequestId,
            FrozenSessionVersion,
            PreparedSaveReference,
            DispatchReference,
            PreparedSaveExpiresAtUtc,
            DispatchExpiresAtUtc,
            ExpectedRevision,
            ExpectedDraftScopeId,
            CanonicalSaveFingerprint,
            ValidatedPayloadDigest,
            WorkflowPatternJson,
            phase,
            recordedAtUtc);

    /// <summary>
    /// Both storage and ContentEquals see this form: GUIDs in "N" form, times as round-trip "O"
    /// text, the pattern embedded as parsed JSON rather than as a string, and the phase as its
    /// integer value.
    /// </summary>
    internal JObject ToJsonObject() =>
        new()
        {
            ["workflowId"] = WorkflowId.ToString("N"),
            ["grantId"] = GrantId.ToString("N"),
            ["pageInstanceId"] = PageInstanceId.ToString("N"),
            ["browserSessionId"] = BrowserSessionId.ToString("N"),
            ["turnId"] = TurnId.ToString("N"),
            ["requestId"] = RequestId.ToString("N"),
            ["frozenSessionVersion"] = FrozenSessionVersion,
            ["preparedSaveReference"] = PreparedSaveReference,
            ["dispatchReference"] = DispatchReference,
            ["preparedSaveExpiresAtUtc"] =
                PreparedSaveExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture),
            ["dispatchExpiresAtUtc"] =
                DispatchExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture),
            ["expectedRevision"] = ExpectedRevision,
            ["expectedDraftScopeId"] = ExpectedDraftScopeId,
            ["canonicalSaveFingerprint"] = CanonicalSaveFingerprint,
            ["validatedPayloadDigest"] = ValidatedPayloadDigest,
            ["workflowPatternJson"] = WorkflowJsonSemantics.ParseObject(WorkflowPatternJson),
            ["phase"] = (int)Phase,
            ["recordedAtUtc"] = RecordedAtUtc.ToString("O", CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Compares the full serialized forms, so two entries are content-equal only when every field
    /// matches, including the pattern and phase; null is never equal.
    /// </summary>
    internal bool ContentEquals(WorkflowDraftMcpSaveDispatchOutboxEntry? other) =>
        other is not null && JToken.DeepEquals(ToJsonObject(), other.ToJsonObject());

    internal static WorkflowDraftMcpSaveDispatchOutboxEntry Parse(JToken token)
    {
        // The order is relied on below: the first six names are the GUIDs, index 6 is the version,
        // and the next eight (indices 7 to 14) must all be strings.
        string[] names =
        {
            "workflowId", "grantId", "pageInstanceId", "browserSessionId", "turnId", "requestId",
            "frozenSessionVersion", "preparedSaveReference", "dispatchReference",
            "preparedSaveExpiresAtUtc", "dispatchExpiresAtUtc", "expectedRevision",
            "expectedDraftScopeId", "canonicalSaveFingerprint", "validatedPayloadDigest",
            "workflowPatternJson", "phase", "recordedAtUtc"
        };
        // The count check plus set equality requires exactly these 18 property names and no
        // extras. All type checks run before any value is parsed, and a JSON null counts as a
        // wrong type, not as a missing value.
        if (token is not JObject obj || obj.Count != names.Length ||
            !obj.Properties().Select(property => property.Name).ToHashSet(StringComparer.Ordinal).SetEquals(names) ||
            names.Take(6).Any(name => obj[name] is null or not JValue { Type: JTokenType.String }) ||
            obj["frozenSessionVersion"] is not JValue { Type: JTokenType.Integer } ||
            names.Skip(7).Take(8).Any(name => obj[name] is null or not JValue { Type: JTokenType.String }) ||
            obj["workflowPatternJson"] is not JObject pattern ||
            obj["phase"] is not JValue { Type: JTokenType.Integer } ||
            obj["recordedAtUtc"] is not JValue { Type: JTokenType.String } ||
            !TryCanonicalGuid(obj["workflowId"], out var workflowId) ||
            !TryCanonicalGuid(obj["grantId"], out var grantId) ||
            !TryCanonicalGuid(obj["pageInstanceId"], out var pageInstanceId) ||
            !TryCanonicalGuid(obj["browserSessionId"], out var browserSessionId) ||
            !TryCanonicalGuid(obj["turnId"], out var turnId) ||
            !TryCanonicalGuid(obj["requestId"], out var requestId) ||
            !TryCanonicalUtc(obj["preparedSaveExpiresAtUtc"].Value<string>() ?? string.Empty, out var preparedExpires) ||
            !TryCanonicalUtc(obj["dispatchExpiresAtUtc"].Value<string>() ?? string.Empty, out var dispatchExpires) ||
            !TryCanonicalUtc(obj["recordedAtUtc"].Value<string>() ?? string.Empty, out var recordedAt))
        {
            throw new InvalidDataException("The pending MCP Save-dispatch outbox entry has an invalid shape.");
        }

        // Value conversions and the constructor can still fail. Argument, format, overflow and
        // JSON exceptions are rewrapped, so callers see InvalidDataException for any bad stored
        // entry.
        try
        {
            // The pattern object is re-serialized without whitespace, and the constructor then
            // requires that text to equal the rebuilt canonical projection. Stored key order and
            // values must therefore already be canonical.
            return new WorkflowDraftMcpSaveDispatchOutboxEntry(
                workflowId,
                grantId,
                pageInstanceId,
                browserSessionId,
                turnId,
                requestId,
                obj["frozenSessionVersion"].Value<long>(),
                obj["preparedSaveReference"].Value<string>(),
                obj["dispatchReference"].Value<string>(),
                preparedExpires,
                dispatchExpires,
                obj["expectedRevision"].Value<string>(),
                obj["expectedDraftScopeId"].Value<string>(),
                obj["canonicalSaveFingerprint"].Value<string>(),
                obj["validatedPayloadDigest"].Value<string>(),
                pattern.ToString(Formatting.None),
                (WorkflowDraftMcpSaveDispatchPhase)obj["phase"].Value<int>(),
                recordedAt);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or
            OverflowException or JsonException)
        {
            throw new InvalidDataException("The pending MCP Save-dispatch outbox entry is invalid.", exception);
        }
    }

    /// <summary>
    /// Accepts the text only if it already is its own exact canonical Save projection and both
    /// supplied digests match it.
    /// </summary>
    private static string RequireCanonicalSaveProjection(
        string? workflowPatternJson,
        string expectedFingerprint,
        string expectedPayloadDigest)
    {
        // Whitespace-only text fails like null. The limit counts UTF-8 bytes, so 16,777,216 ASCII
        // characters pass, but the same count with one two-byte character is 16,777,217 bytes and
        // fails.
        if (string.IsNullOrWhiteSpace(workflowPatternJson) ||
            Encoding.UTF8.GetByteCount(workflowPatternJson) > MaximumWorkflowPatternBytes)
        {
            throw new ArgumentException("The frozen workflow Save projection is missing or too large.", nameof(workflowPatternJson));
        }

        var loaded = WorkflowJsonSemantics.ParseObject(workflowPatternJson);
        var rebuilt = WorkflowJsonSemantics.Format(
            WorkflowJsonSemantics.BuildSaveProjection(loaded),
            WorkflowJsonFormatting.None);
        // All three comparisons are ordinal: the input must match its rebuilt projection character
        // for character, the fingerprint derived from the parsed pattern must match the stored
        // one, and the payload digest of the rebuilt text must match the stored digest.
        if (!string.Equals(rebuilt, workflowPatternJson, StringComparison.Ordinal) ||
            !string.Equals(WorkflowJsonSemantics.GetSaveFingerprint(loaded), expectedFingerprint, StringComparison.Ordinal) ||
            !string.Equals(ComputePayloadDigest(rebuilt), expectedPayloadDigest, StringComparison.Ordinal))
        {
            throw new ArgumentException("The frozen workflow Save projection does not match its bound digests.", nameof(workflowPatternJson));
        }

        return rebuilt;
    }

    private static string ComputePayloadDigest(string workflowPatternJson)
    {
        // The fixed label and its trailing NUL are hashed ahead of the JSON. The result is
        // "sha256:" plus 64 lowercase hex digits, 71 characters in all, which is the form
        // RequireSha256 accepts.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes("workflow-designer-mcp-save-preflight-payload-v1\0"));
        hash.AppendData(Encoding.UTF8.GetBytes(workflowPatternJson));
        return "sha256:" + Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Whitespace-only values fail. The limit counts UTF-16 characters, and an accepted value is
    /// stored without trimming.
    /// </summary>
    private static string RequireBounded(string? value, int maximumLength, string parameterName) =>
        string.IsNullOrWhiteSpace(value) || value.Length > maximumLength
            ? throw new ArgumentException("A bounded non-empty value is required.", parameterName)
            : value;

    /// <summary>
    /// In the pattern, 'and' binds tighter than 'or', so a character fails if it is below '0',
    /// between '9' and 'a', or above 'f'. This rejects uppercase hex. The length 71 is the
    /// 7-character prefix plus 64 digits.
    /// </summary>
    private static string RequireSha256(string? value, string parameterName) =>
        value is null || value.Length != 71 || !value.StartsWith("sha256:", StringComparison.Ordinal) ||
        value[7..].Any(character =>
            character is < '0' or > '9' and < 'a' or > 'f')
            ? throw new ArgumentException("A canonical SHA-256 digest is required.", parameterName)
            : value;

    /// <summary>
    /// Same rule as the audit validation's NormalizeUtc, but the exception carries no message.
    /// </summary>
    private static DateTimeOffset NormalizeUtc(DateTimeOffset value, string parameterName)
    {
        var result = value.ToUniversalTime();
        return result == default
            ? throw new ArgumentOutOfRangeException(parameterName)
            : result;
    }

    private static bool TryCanonicalGuid(JToken? token, out Guid value)
    {
        // A GUID parsed from "N" text must also format back to the identical string, so uppercase
        // hex is rejected even though it parses.
        var text = token.Value<string>() ?? string.Empty;
        return Guid.TryParseExact(text, "N", out value) &&
               string.Equals(text, value.ToString("N"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Same acceptance rule as the audit validation's TryCanonicalUtc: the text must be exactly
    /// what ToString("O") produces for a zero-offset value.
    /// </summary>
    private static bool TryCanonicalUtc(string value, out DateTimeOffset parsed) =>
        DateTimeOffset.TryParseExact(
            value,
            "O",
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out parsed) &&
        parsed.Offset == TimeSpan.Zero &&
        string.Equals(value, parsed.ToString("O", CultureInfo.InvariantCulture), StringComparison.Ordinal);
}
