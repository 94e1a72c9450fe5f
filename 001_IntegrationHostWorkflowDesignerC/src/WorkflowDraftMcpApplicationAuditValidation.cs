/*
 * Static guards for application-audit values: each Require method returns its input unchanged when
 * it meets a fixed textual or numeric rule, and otherwise throws an argument exception that names
 * the caller's parameter. The four identifier kinds share one check for a prefix followed by 64
 * lowercase hex digits. Semantic codes get a character and length check, and the prepared-code
 * allow-list builds on it. The time helpers convert values to UTC and accept only exact round-trip
 * text.
 */
using System.Globalization;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class WorkflowDraftMcpApplicationAuditValidation
{
    /// <summary>
    /// In a valid identifier each prefix is followed by exactly 64 lowercase hex digits, so an
    /// outbox ID is 22 + 64 = 86 characters long.
    /// </summary>
    private const string OutboxIdPrefix = "wdmcp_audit_outbox_v1_";
    private const string EventIdPrefix = "wdmcp_audit_event_v1_";
    private const string ReceiptIdPrefix = "wdmcp_audit_receipt_v1_";
    private const string Sha256Prefix = "sha256:";

    internal static string RequireOutboxId(string? value, string parameterName) =>
        RequirePrefixedHex(value, OutboxIdPrefix, parameterName);

    internal static string RequireEventId(string? value, string parameterName) =>
        RequirePrefixedHex(value, EventIdPrefix, parameterName);

    internal static string RequireReceiptId(string? value, string parameterName) =>
        RequirePrefixedHex(value, ReceiptIdPrefix, parameterName);

    internal static string RequireSha256(string? value, string parameterName) =>
        RequirePrefixedHex(value, Sha256Prefix, parameterName);

    internal static string RequireCode(string? value, string parameterName)
    {
        // Allows 1 to 80 characters drawn from ASCII letters of either case, digits, '.', '_' and
        // '-'. Null and empty both fail, so "ai.command.filter.add" passes while a space or a
        // non-ASCII letter fails.
        if (string.IsNullOrEmpty(value) || value.Length > 80 ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '.' and not '_' and not '-'))
        {
            throw new ArgumentException("A canonical application-audit semantic code is required.", parameterName);
        }

        return value;
    }

    internal static string RequirePreparedSemanticCode(string? value, string parameterName)
    {
        // The character and length rule runs first, so malformed input gets the generic code
        // message before the allow-list is consulted. The list match is exact and case-sensitive,
        // so "AI.command.filter.add" passes RequireCode but is rejected here.
        var code = RequireCode(value, parameterName);
        var allowed = code is "ai.command.activity.create" or
            "ai.command.activity.configure" or
            "ai.command.activity.configure.mllp-sender" or
            "ai.command.activity.configure.timer-receiver" or
            "ai.command.activity.configure.dicom-sender" or
            "ai.command.activity.configure.database-sender-connection-reference" or
            "ai.command.activity.delete" or
            "ai.command.connector.mutate" or
            "ai.command.transformation.mutate" or
            "ai.command.mapping.add" or
            "ai.command.variable.add-from-field" or
            "ai.command.filter.add-field-presence" or
            "ai.command.filter.add" or
            "ai.command.authoring-item.delete" or
            "ai.command.mapping.mutate" or
            "ai.command.filter.mutate" or
            "ai.command.routing.mutate" or
            "ai.command.workflow_variable.mutate" or
            "ai.command.template.edit" or
            "ai.command.template.manage-named" or
            "ai.command.transformer.manage" or
            "ai.command.filter.manage" or
            "ai.command.formatter.change" or "ai.command.activity.convert-type" or
            "ai.command.draft-note.set" or
            "ai.command.extension.configure";
        return allowed ? code : throw new ArgumentException("The prepared MCP semantic code is not allow-listed.", parameterName);
    }

    internal static void RequireSingleVersionAdvance(long preSessionVersion, long postSessionVersion)
    {
        // Testing long.MaxValue before computing preSessionVersion + 1 keeps the addition from
        // wrapping. For example, pre 4 with post 5 passes, while post 4, post 6 or a negative pre
        // throws.
        if (preSessionVersion < 0 || preSessionVersion == long.MaxValue || postSessionVersion != preSessionVersion + 1)
        {
            throw new ArgumentOutOfRangeException(nameof(postSessionVersion), "An applied-and-stored audit outcome must advance the session exactly once.");
        }
    }

    internal static DateTimeOffset NormalizeUtc(DateTimeOffset value, string parameterName)
    {
        // The comparison with default is by UTC instant, so the minimum representable instant is
        // rejected; every accepted result carries a zero offset.
        var normalized = value.ToUniversalTime();
        return normalized == default
            ? throw new ArgumentOutOfRangeException(parameterName, "A valid UTC time is required.")
            : normalized;
    }

    /// <summary>
    /// Accepts only round-trip "O" text with a zero offset that formats back to the identical
    /// string, so "+00:00" with seven fraction digits, as the records write it, passes and "Z" or
    /// fewer digits fail.
    /// </summary>
    internal static bool TryCanonicalUtc(string value, out DateTimeOffset parsed) =>
        DateTimeOffset.TryParseExact(
            value,
            "O",
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out parsed) &&
        parsed.Offset == TimeSpan.Zero &&
        string.Equals(value, parsed.ToString("O", CultureInfo.InvariantCulture), StringComparison.Ordinal);

    private static string RequirePrefixedHex(string? value, string prefix, string parameterName)
    {
        // The hex part must be lowercase. With the "sha256:" prefix a valid value is 7 + 64 = 71
        // characters, and an uppercase 'A' fails just as a wrong length or prefix does.
        if (value is null ||
            !value.StartsWith(prefix, StringComparison.Ordinal) ||
            value.Length != prefix.Length + 64 ||
            value[prefix.Length..].Any(character =>
                !(character is >= '0' and <= '9' || character is >= 'a' and <= 'f')))
        {
            throw new ArgumentException("A canonical application-audit identifier is required.", parameterName);
        }

        return value;
    }
}
