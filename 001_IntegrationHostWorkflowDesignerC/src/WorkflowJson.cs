/*
 * Parses workflow JSON strictly, builds the projection of a workflow that is saved to disk, and
 * compares documents through SHA-256 fingerprints of a key-sorted canonical form.
 * BuildSaveProjection works on a deep clone: it materializes automatic activity names using the
 * editor state's nameModes, protects JavaScript steps for older hosts, sets the top-level Name
 * from the first workflow pattern, then strips designer-only properties. GetSaveFingerprint hashes
 * that projection, so two documents that differ only in designer metadata fingerprint the same.
 * ExtractReservedMetadata moves in-document name-mode markers into the editor state's nameModes.
 * NormalizeEditorState validates that editor state and puts it in canonical form.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IntegrationHost.WorkflowDesigner.Core;

public static class WorkflowJsonSemantics
{
    /// <summary>
    /// Designer-only metadata used to distinguish an Automatic default from an Explicit one.
    /// BuildSaveProjection removes it before a workflow file is saved.
    /// </summary>
    public const string DesignerNameModePropertyName = "WorkflowDesignerNameMode";
    /// <summary>
    /// ExtractReservedMetadata and StripReservedMetadata both remove this property.
    /// </summary>
    public const string DesignerCodeWarningsPropertyName = "WorkflowDesignerCodeVariableWarnings";
    /// <summary>
    /// Only StripReservedMetadata removes this note, so ExtractReservedMetadata leaves it in the
    /// document.
    /// </summary>
    public const string DesignerSaveNotePropertyName = "WorkflowDesignerSaveNote";
    public const string ReceiverSharedMessageSnapshotsPropertyName = "receiverSharedMessageSnapshots";

    /// <summary>
    /// NormalizeEditorState requires each of these to be a JSON object, and adds an empty object
    /// for any that is missing.
    /// </summary>
    private static readonly string[] EditorStateObjectNames =
        ["nameModes", "activityTypeSnapshots", "receiverTypeSnapshots", ReceiverSharedMessageSnapshotsPropertyName, "deletedSqlParameterRows"];

    public static JObject ParseObject(string json)
    {
        // A valid JSON value that is not an object, such as an array, is rejected with the same
        // exception type as a parse error.
        return ParseToken(json) as JObject ?? throw new JsonReaderException("The JSON value must be an object.");
    }

    public static JToken ParseToken(string json)
    {
        // Blank input raises ArgumentException rather than JsonReaderException.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException("JSON cannot be blank.", nameof(json));
        }

        using var stringReader = new StringReader(json);
        // DateParseHandling.None keeps date-like strings as plain strings, so they serialize back
        // unchanged and do not alter fingerprints.
        using var reader = new JsonTextReader(stringReader)
        {
            DateParseHandling = DateParseHandling.None
        };
        // Duplicate property names fail instead of letting the last one win, and comments are
        // skipped.
        var token = JToken.ReadFrom(reader, new JsonLoadSettings
        {
            CommentHandling = CommentHandling.Ignore,
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
            LineInfoHandling = LineInfoHandling.Load
        });
        // After the first value only comments may follow, so input like "{} {}" throws.
        while (reader.Read())
        {
            if (reader.TokenType is not (JsonToken.Comment or JsonToken.None))
            {
                throw new JsonReaderException("Additional content was found after the JSON value.");
            }
        }

        return token;
    }

    internal static bool ContainsJavaScriptSteps(JObject document)
    {
        return JavaScriptWorkflowFileCompatibility.JavaScriptSteps(document).Any();
    }

    /// <summary>
    /// Builds the stable workflow-document projection that is saved to disk. Designer-only metadata is removed,
    /// and the stored Name is a deterministic function of the Receiver document. Random GUID values and retained
    /// optional fields are intentionally preserved.
    /// </summary>
    public static JObject BuildSaveProjection(JObject document)
    {
        return BuildSaveProjection(document, editorState: null);
    }

    /// <summary>
    /// Builds the durable projection, using the editor state's nameModes to decide which names are automatic.
    /// </summary>
    public static JObject BuildSaveProjection(JObject document, JObject? editorState)
    {
        ArgumentNullException.ThrowIfNull(document);
        // All later steps mutate this clone, never the caller's document.
        var projection = (JObject)document.DeepClone();
        WorkflowActivityNameSemantics.MaterializeAutomaticNames(
            projection,
            editorState?["nameModes"] as JObject);
        JavaScriptWorkflowFileCompatibility.ProtectForOlderHosts(projection);
        NormalizeWorkflowFileName(projection);
        // Stripping runs last over the whole clone, so designer properties are removed from every
        // nested object and array.
        StripReservedMetadata(projection);
        return projection;
    }

    /// <summary>
    /// Returns a canonical semantic digest of BuildSaveProjection(document). Property order and save-time name
    /// derivation never change the digest, while GUIDs and semantic fields do.
    /// </summary>
    public static string GetSaveFingerprint(JObject document)
    {
        // The fingerprint is taken after projection, so designer metadata and save-time name
        // derivation do not affect it.
        return GetSemanticFingerprint(BuildSaveProjection(document));
    }

    public static string GetSaveFingerprint(JObject document, JObject? editorState)
    {
        return GetSemanticFingerprint(BuildSaveProjection(document, editorState));
    }

    public static string GetSemanticFingerprint(string json) => GetSemanticFingerprint(ParseToken(json));

    public static string GetSemanticFingerprint(JToken token)
    {
        ArgumentNullException.ThrowIfNull(token);
        var canonical = Canonicalize(token);
        // The canonical token is written compactly and hashed as UTF-8 bytes. The result is
        // "sha256:" followed by 64 lowercase hex digits.
        var bytes = Encoding.UTF8.GetBytes(canonical.ToString(Formatting.None));
        var hash = SHA256.HashData(bytes);
        return "sha256:" + Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool AreSemanticallyEquivalent(string leftJson, string rightJson) =>
        AreSemanticallyEquivalent(ParseToken(leftJson), ParseToken(rightJson));

    public static bool AreSemanticallyEquivalent(JToken left, JToken right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        // Property order is ignored because of canonicalization, but array order still counts:
        // [1,2] and [2,1] are not equivalent.
        return string.Equals(
            GetSemanticFingerprint(left),
            GetSemanticFingerprint(right),
            StringComparison.Ordinal);
    }

    public static string Format(JObject document, WorkflowJsonFormatting formatting)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Any formatting value other than Indented produces compact output.
        return document.ToString(formatting == WorkflowJsonFormatting.Indented
            ? Formatting.Indented
            : Formatting.None);
    }

    public static JObject NormalizeEditorState(string? editorStateJson)
    {
        // A null or blank input starts from an empty object, which the loop below fills with empty
        // sections.
        var state = string.IsNullOrWhiteSpace(editorStateJson)
            ? new JObject()
            : ParseObject(editorStateJson);

        foreach (var name in EditorStateObjectNames)
        {
            if (state[name] is null)
            {
                state[name] = new JObject();
            }
            else if (state[name] is not JObject)
            {
                throw new JsonReaderException($"Editor state property '{name}' must be an object.");
            }
        }

        // The cast holds because the loop above guarantees nameModes is an object.
        state["nameModes"] = NormalizeNameModes((JObject)state["nameModes"]!);
        return state;
    }

    private static JObject NormalizeNameModes(JObject source)
    {
        var normalized = new JObject();
        foreach (var property in source.Properties())
        {
            // Guid.TryParse accepts several GUID spellings. Converting to "D" turns braced,
            // uppercase or unhyphenated forms into one lowercase hyphenated key.
            if (!Guid.TryParse(property.Name, out var settingId))
            {
                throw new JsonReaderException($"Editor state nameModes key '{property.Name}' must be a setting GUID.");
            }

            // A non-string value becomes null here and then fails the auto/custom check.
            var value = property.Value.Type == JTokenType.String
                ? property.Value.Value<string>()
                : null;
            if (!string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(value, "custom", StringComparison.OrdinalIgnoreCase))
            {
                throw new JsonReaderException(
                    $"Editor state nameModes value for '{property.Name}' must be 'auto' or 'custom'.");
            }

            var canonicalKey = settingId.ToString("D");
            var canonicalValue = value!.ToLowerInvariant();
            var existing = normalized[canonicalKey];
            // Two spellings of the same GUID collapse to one key. If their values agree, for
            // example "AUTO" and "auto", the first is kept. If they differ, for example "auto" and
            // "custom", the method throws.
            if (existing is not null
                && !string.Equals(existing.Value<string>(), canonicalValue, StringComparison.Ordinal))
            {
                throw new JsonReaderException(
                    $"Editor state nameModes contains conflicting entries for setting '{canonicalKey}'.");
            }

            if (existing is null)
            {
                normalized.Add(canonicalKey, canonicalValue);
            }
        }

        return normalized;
    }

    internal static void ExtractReservedMetadata(JObject document, JObject editorState)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(editorState);
        JObject nameModes;
        // Existing entries are kept, so they win over markers found in the document. A missing or
        // non-object nameModes is replaced with a new empty object.
        if (editorState["nameModes"] is JObject existingNameModes)
        {
            nameModes = existingNameModes;
        }
        else
        {
            nameModes = new JObject();
            editorState["nameModes"] = nameModes;
        }

        // The cast picks the walker below; the JObject overload would call itself.
        ExtractReservedMetadata((JToken)document, nameModes);
    }

    private static void ExtractReservedMetadata(JToken token, JObject nameModes)
    {
        if (token is JObject obj)
        {
            var markerToken = obj[DesignerNameModePropertyName];
            // A marker that is not a string is ignored here, but it is still removed below.
            var marker = markerToken?.Type == JTokenType.String
                ? markerToken.Value<string>()
                : null;
            if (string.Equals(marker, "auto", StringComparison.OrdinalIgnoreCase)
                || string.Equals(marker, "custom", StringComparison.OrdinalIgnoreCase))
            {
                // The marker is recorded only when the object's Id parses as a GUID. Otherwise it
                // is dropped without being recorded.
                if (Guid.TryParse(obj["Id"]?.ToString(), out var settingId))
                {
                    var canonicalKey = settingId.ToString("D");
                    // An existing editor-state entry takes precedence over the in-document marker.
                    if (nameModes.Property(canonicalKey, StringComparison.Ordinal) is null)
                    {
                        nameModes[canonicalKey] = marker!.ToLowerInvariant();
                    }
                }
            }

            obj.Remove(DesignerNameModePropertyName);
            obj.Remove(DesignerCodeWarningsPropertyName);
            // The property list is copied first, so the walk runs over a fixed list while nested
            // objects are modified.
            foreach (var property in obj.Properties().ToList())
            {
                ExtractReservedMetadata(property.Value, nameModes);
            }
        }
        else if (token is JArray array)
        {
            foreach (var child in array)
            {
                ExtractReservedMetadata(child, nameModes);
            }
        }
    }

    private static void StripReservedMetadata(JToken token)
    {
        if (token is JObject obj)
        {
            obj.Remove(DesignerNameModePropertyName);
            obj.Remove(DesignerCodeWarningsPropertyName);
            obj.Remove(DesignerSaveNotePropertyName);
            // The property list is copied before recursing, as in the extraction walker.
            foreach (var property in obj.Properties().ToList())
            {
                StripReservedMetadata(property.Value);
            }
        }
        else if (token is JArray array)
        {
            foreach (var child in array)
            {
                StripReservedMetadata(child);
            }
        }
    }

    private static void NormalizeWorkflowFileName(JObject document)
    {
        // Only the first entry of WorkflowPattern is consulted. If it is missing or is not an
        // object, Name is left unchanged.
        if (document["WorkflowPattern"] is not JArray patterns
            || patterns.FirstOrDefault() is not JObject pattern)
        {
            return;
        }

        // If either field is present but not a string, including an explicit JSON null, the
        // top-level Name is left as it is.
        if (pattern["WorkflowPatternName"] is { Type: not JTokenType.String }
            || pattern["Name"] is { Type: not JTokenType.String })
        {
            return;
        }

        // A non-blank WorkflowPatternName wins. If it is missing or whitespace, for example "  ",
        // the name derived from the pattern is stored instead.
        var authoritativeName = pattern["WorkflowPatternName"]?.Type == JTokenType.String
            ? pattern["WorkflowPatternName"]?.Value<string>() ?? string.Empty
            : string.Empty;
        var derivedName = WorkflowReceiverNameSemantics.DeriveEffectiveName(pattern);
        document["Name"] = string.IsNullOrWhiteSpace(authoritativeName)
            ? derivedName
            : authoritativeName;
    }

    private static JToken Canonicalize(JToken token)
    {
        // Properties are sorted by ordinal name at every depth, arrays keep their order, and
        // scalars are cloned. For example, {"b":1,"a":[2,1]} becomes {"a":[2,1],"b":1}.
        return token switch
        {
            JObject obj =>
                new JObject(
                    from property in obj.Properties().OrderBy(property => property.Name, StringComparer.Ordinal)
                    select new JProperty(property.Name, Canonicalize(property.Value))),
            JArray array =>
                new JArray(array.Select(Canonicalize)),
            _ => token.DeepClone()
        };
    }
}

/// <summary>
/// Groups an owner session id, a base version, a document and an editor state. A null document or
/// editor state is rejected when the object is constructed.
/// </summary>
internal sealed class WorkflowLegacyMutationCandidate(
    Guid ownerSessionId,
    long baseVersion,
    JObject document,
    JObject editorState)
{
    internal Guid OwnerSessionId { get; } = ownerSessionId;

    internal long BaseVersion { get; } = baseVersion;

    internal JObject Document { get; set; } = document
        ?? throw new ArgumentNullException(nameof(document));

    internal JObject EditorState { get; set; } = editorState
        ?? throw new ArgumentNullException(nameof(editorState));
}
