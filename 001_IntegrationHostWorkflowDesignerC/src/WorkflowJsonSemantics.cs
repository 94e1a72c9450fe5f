/*
 * Parses workflow JSON strictly, then builds a save projection and a SHA-256 fingerprint of a
 * key-sorted canonical form, so documents that differ only in property order compare equal. The
 * projection is a deep copy whose Name is recomputed from the first WorkflowPattern item and whose
 * designer-only properties are removed at every depth. Editor state is handled separately:
 * NormalizeEditorState checks its sections and canonicalizes nameModes, and
 * ExtractReservedMetadata moves per-object name modes from a document into that state, editing the
 * document in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public static class WorkflowJsonSemantics
{
	public const string DesignerNameModePropertyName = "WorkflowDesignerNameMode";
	public const string DesignerCodeWarningsPropertyName = "WorkflowDesignerCodeVariableWarnings";
	public const string DesignerSaveNotePropertyName = "WorkflowDesignerSaveNote";
	public const string ReceiverSharedMessageSnapshotsPropertyName = "receiverSharedMessageSnapshots";

	/// <summary>
	/// NormalizeEditorState adds each of these as an empty object when it is absent, and throws
	/// when it holds any other type.
	/// </summary>
	private static readonly string[] EditorStateObjectNames =
	[
		"nameModes",
		"activityTypeSnapshots",
		"receiverTypeSnapshots",
		ReceiverSharedMessageSnapshotsPropertyName,
		"deletedSqlParameterRows"
	];

	/// <summary>
	/// Arrays and primitive top-level values throw instead of returning null.
	/// </summary>
	public static JObject ParseObject(string json)
		=> ParseToken(json) as JObject ?? throw new JsonReaderException("The JSON value must be an object.");

	public static JToken ParseToken(string json)
	{
		if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON cannot be blank.", nameof(json));
		using var text = new StringReader(json);
		using var reader = new JsonTextReader(text) { DateParseHandling = DateParseHandling.None };
		// Duplicate property names throw instead of the last one winning. Dates stay as strings,
		// so hashing sees the original text.
		var token = JToken.ReadFrom(reader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore, DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error, LineInfoHandling = LineInfoHandling.Load });
		while (reader.Read()) if (reader.TokenType is not (JsonToken.Comment or JsonToken.None)) throw new JsonReaderException("Additional content was found after the JSON value.");
		return token;
	}

	public static JObject BuildSaveProjection(JObject document)
	{
		ArgumentNullException.ThrowIfNull(document);
		// Cloning first keeps the caller's document unchanged by the renaming and stripping below.
		var projection = (JObject)document.DeepClone();
		NormalizeWorkflowFileName(projection);
		StripReservedMetadata(projection);
		return projection;
	}

	/// <summary>
	/// Documents that differ only in stripped designer metadata produce the same fingerprint.
	/// </summary>
	public static string GetSaveFingerprint(JObject document) => GetSemanticFingerprint(BuildSaveProjection(document));
	public static string GetSemanticFingerprint(string json) => GetSemanticFingerprint(ParseToken(json));
	public static string GetSemanticFingerprint(JToken token)
	{
		ArgumentNullException.ThrowIfNull(token);
		// Object keys are sorted but array order is kept, so {"b":1,"a":2} and {"a":2,"b":1} hash
		// alike while [1,2] and [2,1] do not.
		var canonical = Canonicalize(token);
		var bytes = Encoding.UTF8.GetBytes(canonical.ToString(Formatting.None));
		// Yields "sha256:" followed by 64 lowercase hex characters.
		return "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
	}

	public static bool AreSemanticallyEquivalent(string leftJson, string rightJson)
		=> AreSemanticallyEquivalent(ParseToken(leftJson), ParseToken(rightJson));

	public static bool AreSemanticallyEquivalent(JToken left, JToken right)
	{
		ArgumentNullException.ThrowIfNull(left);
		ArgumentNullException.ThrowIfNull(right);
		return string.Equals(
			GetSemanticFingerprint(left),
			GetSemanticFingerprint(right),
			StringComparison.Ordinal);
	}

	public static string Format(JObject document, WorkflowJsonFormatting formatting)
	{
		ArgumentNullException.ThrowIfNull(document);
		return document.ToString(formatting == WorkflowJsonFormatting.Indented ? Formatting.Indented : Formatting.None);
	}

	public static JObject NormalizeEditorState(string? editorStateJson)
	{
		var state = string.IsNullOrWhiteSpace(editorStateJson) ? new JObject() : ParseObject(editorStateJson);
		foreach (var name in EditorStateObjectNames)
		{
			if (state[name] is null) state[name] = new JObject();
			else if (state[name] is not JObject) throw new JsonReaderException($"Editor state property '{name}' must be an object.");
		}
		// Only nameModes is rebuilt; the contents of the other sections pass through unchecked.
		state["nameModes"] = NormalizeNameModes((JObject)state["nameModes"]!);
		return state;
	}

	private static JObject NormalizeNameModes(JObject source)
	{
		var normalized = new JObject();
		foreach (var property in source.Properties())
		{
			// Any GUID spelling that TryParse accepts is rewritten in the hyphenated "D" form, so
			// braced and bare forms of one GUID share a key.
			if (!Guid.TryParse(property.Name, out var settingId))
				throw new JsonReaderException($"Editor state nameModes key '{property.Name}' must be a setting GUID.");
			// Non-string values become null, which fails both comparisons below and throws.
			var mode = property.Value.Type == JTokenType.String ? property.Value.Value<string>() : null;
			if (!string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase)
				&& !string.Equals(mode, "custom", StringComparison.OrdinalIgnoreCase))
				throw new JsonReaderException($"Editor state nameModes value for '{property.Name}' must be 'auto' or 'custom'.");
			var key = settingId.ToString("D");
			var value = mode.ToLowerInvariant();
			var existing = normalized[key];
			// Two spellings of one GUID with "Auto" and "auto" merge into one entry; "auto"
			// against "custom" throws.
			if (existing is not null && !string.Equals(existing.Value<string>(), value, StringComparison.Ordinal))
				throw new JsonReaderException($"Editor state nameModes contains conflicting entries for setting '{key}'.");
			if (existing is null) normalized.Add(key, value);
		}
		return normalized;
	}

	internal static void ExtractReservedMetadata(JObject document, JObject editorState)
	{
		ArgumentNullException.ThrowIfNull(document);
		ArgumentNullException.ThrowIfNull(editorState);
		var nameModes = editorState["nameModes"] as JObject;
		// A missing or non-object nameModes section is replaced with an empty object before the
		// walk.
		if (nameModes is null) editorState["nameModes"] = nameModes = [];
		ExtractReservedMetadata(document, nameModes);
	}

	private static void ExtractReservedMetadata(JToken token, JObject nameModes)
	{
		if (token is JObject obj)
		{
			var mode = obj[DesignerNameModePropertyName];
			var value = mode?.Type == JTokenType.String ? mode.Value<string>() : null;
			if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(value, "custom", StringComparison.OrdinalIgnoreCase))
			{
				// Only objects with a GUID Id record a mode. The first one found wins over later
				// ones and over any entry already in the editor state.
				if (Guid.TryParse(obj["Id"]?.ToString(), out var settingId))
				{
					var key = settingId.ToString("D");
					if (nameModes.Property(key, StringComparison.Ordinal) is null) nameModes[key] = value.ToLowerInvariant();
				}
			}
			// The marker is removed even when its value was invalid or no Id matched. Unlike
			// StripReservedMetadata, the save note is kept.
			obj.Remove(DesignerNameModePropertyName);
			obj.Remove(DesignerCodeWarningsPropertyName);
			// ToList snapshots the properties before the recursion changes nested objects.
			foreach (var property in obj.Properties().ToList()) ExtractReservedMetadata(property.Value, nameModes);
		}
		else if (token is JArray array)
		{
			foreach (var item in array) ExtractReservedMetadata(item, nameModes);
		}
	}

	private static void StripReservedMetadata(JToken token)
	{
		if (token is JObject obj)
		{
			obj.Remove(DesignerNameModePropertyName);
			obj.Remove(DesignerCodeWarningsPropertyName);
			obj.Remove(DesignerSaveNotePropertyName);
			foreach (var property in obj.Properties().ToList()) StripReservedMetadata(property.Value);
		}
		else if (token is JArray array)
		{
			foreach (var item in array) StripReservedMetadata(item);
		}
	}

	private static void NormalizeWorkflowFileName(JObject document)
	{
		// Name is left untouched when WorkflowPattern is missing or empty, or when its first item
		// is not an object.
		if (document["WorkflowPattern"] is not JArray { Count: > 0 } patterns
			|| patterns.First() is not JObject pattern)
			return;
		var receiverName = pattern["WorkflowPatternName"];
		var activityName = pattern["Name"];
		// Also gives up when either name property exists but is not a string.
		if (receiverName?.Type is not null and not JTokenType.String
			|| activityName?.Type is not null and not JTokenType.String)
			return;
		var name = receiverName?.Type == JTokenType.String
			? receiverName.Value<string>() ?? string.Empty
			: string.Empty;
		var receiver = WorkflowReceiverNameSemantics.DeriveEffectiveName(pattern);
		// A blank or missing WorkflowPatternName falls back to the name derived from the pattern.
		document["Name"] = string.IsNullOrWhiteSpace(name) ? receiver : name;
	}

	/// <summary>
	/// Primitive values are cloned, so the canonical tree shares no tokens with the input.
	/// </summary>
	private static JToken Canonicalize(JToken token) => token switch
	{
		JObject obj => new JObject(obj.Properties()
			.OrderBy(property => property.Name, StringComparer.Ordinal)
			.Select(property => new JProperty(property.Name, Canonicalize(property.Value)))),
		JArray array => new JArray(array.Select(Canonicalize)),
		_ => token.DeepClone()
	};
}

/// <summary>
/// Owner session and base version are fixed at construction, while the document and editor state
/// may be replaced; a null for either throws.
/// </summary>
internal sealed class WorkflowLegacyMutationCandidate(
	Guid ownerSessionId,
	long baseVersion,
	JObject document,
	JObject editorState)
{
	internal Guid OwnerSessionId { get; } = ownerSessionId;
	internal long BaseVersion { get; } = baseVersion;
	internal JObject Document { get; set; } = document ?? throw new ArgumentNullException(nameof(document));
	internal JObject EditorState { get; set; } = editorState ?? throw new ArgumentNullException(nameof(editorState));
}
