/*
 * Keeps several named sample payloads ("peers") for one inbound template role on a setting
 * JObject, while the role's canonical property always holds what the selected peer contributes.
 * Every public operation first rebuilds a mutable working set from the metadata block. If that
 * block is missing or unusable, it builds a fresh one-template set from the canonical property.
 * The operation then changes the set, writes the canonical property before the metadata, and
 * returns a new snapshot from Read. For database receiver rows the canonical property holds the
 * CSV list of column names projected from a JSON object peer. For database sender rows the
 * canonical property holds the result headers, and the peer holds a fully quoted CSV value row
 * that is never copied to the canonical property.
 */
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Maintains the editor-only peer set that stores an inactive receiver message
/// or sender response template in the node-level <c>webDesigner</c> namespace.
/// The ordinary canonical setting property always contains the selected peer.
/// Returned objects are snapshots; callers persist the setting only after a
/// successful mutation.
/// </summary>
internal static class WorkflowInboundTemplatePeers
{
    /// <summary>
    /// Top-level key on the setting object. It holds "schemaVersion" and a "sets" object keyed by
    /// GetRoleKey, and each role entry has "activeTemplateId" and a "templates" array of
    /// id/name/payload objects.
    /// </summary>
    public const string MetadataPropertyName = "integrationSoup.webDesigner.namedInboundTemplates";
    /// <summary>
    /// Id given to the single peer of an unmaterialized set. ResolveTemplate maps it to the active
    /// peer, so Rename and Delete still work after the set has been materialized.
    /// </summary>
    public const string VirtualTemplateId = "__canonical__";

    /// <summary>
    /// Stamped on every write by WriteMetadata; TryReadMaterialized does not check it.
    /// </summary>
    private const int SchemaVersion = 1;
    private const string DefaultTemplateName = "Template";

    /// <summary>
    /// Working copy rebuilt from JSON on every call and thrown away afterwards. Changes reach the
    /// setting only through WriteMetadata and TryWriteCanonicalPayload.
    /// </summary>
    private sealed class MutableTemplateSet
    {
        public MutableTemplateSet(WorkflowInboundTemplateRole role, string activeTemplateId, List<MutableTemplate> templates)
        {
            Role = role;
            ActiveTemplateId = activeTemplateId;
            Templates = templates;
        }

        public WorkflowInboundTemplateRole Role { get; }
        public string ActiveTemplateId { get; set; }
        public List<MutableTemplate> Templates { get; }
    }

    private sealed class MutableTemplate
    {
        public MutableTemplate(string id, string name, string payload)
        {
            Id = id;
            Name = name;
            Payload = payload;
        }

        public string Id { get; }
        public string Name { get; set; }
        public string Payload { get; set; }
    }

    /// <summary>
    /// Reads the role's editor peers without changing the setting. A missing or
    /// incomplete peer metadata block is presented as one transient Canonical
    /// template sourced from the existing payload property.
    /// </summary>
    public static WorkflowInboundTemplateSet Read(JObject setting, WorkflowInboundTemplateRole role)
    {
        // Read only inspects the setting. Synchronization changes the working copy, but nothing is
        // written back.
        ArgumentNullException.ThrowIfNull(setting);

        var propertyName = GetCanonicalPropertyName(role);
        var canonicalPayload = ReadCanonicalPayload(setting, propertyName);

        // A stored set counts only if it has at least one GUID-id template and its active id names
        // one of them. Otherwise the virtual single-peer view is shown.
        if (TryReadMaterialized(setting, role, out var mutable))
        {
            // Aligns the active peer with the canonical property before it is exposed, so edits
            // made directly to that property appear in the snapshot.
            SynchronizeActiveFromCanonical(mutable, role, canonicalPayload);
            return ToSnapshot(mutable, propertyName);
        }

        return CreateVirtualSet(role, propertyName, canonicalPayload);
    }

    /// <summary>
    /// Converts the read-only Canonical display model into a persisted set on
    /// the first UI mutation. Existing template identifiers are preserved.
    /// </summary>
    public static WorkflowInboundTemplateSet Materialize(
        JObject setting,
        WorkflowInboundTemplateRole role,
        string? initialName = null,
        Guid? initialTemplateId = null)
    {
        ArgumentNullException.ThrowIfNull(setting);

        // On an already materialized set, initialName and initialTemplateId are ignored and the
        // stored set is rewritten as read, which drops entries that TryReadMaterialized skipped.
        var mutable = GetMutableForMutation(setting, role, initialName, initialTemplateId);
        WriteMetadata(setting, mutable);
        return Read(setting, role);
    }

    public static WorkflowInboundTemplateMutationResult Add(
        JObject setting,
        WorkflowInboundTemplateRole role,
        string? name,
        WorkflowInboundTemplateFormat format,
        string? payload = null,
        string? csvDelimiter = null,
        Guid? newTemplateId = null)
    {
        ArgumentNullException.ThrowIfNull(setting);

        // When no set is stored yet, this creates the first peer from the canonical property. The
        // new template below is then appended as a second peer rather than replacing it.
        var mutable = GetMutableForMutation(setting, role, null);
        var propertyName = GetCanonicalPropertyName(role);
        var canonical = ReadCanonicalPayload(setting, propertyName);
        // Explicit payloads win. Otherwise a database sender gets one empty quoted cell per
        // header, a database receiver gets a JSON object with one empty value per column whatever
        // format was passed, and other roles reuse the canonical text when it is non-blank.
        var resolvedPayload = payload ?? (IsDatabaseSenderCsvRole(role)
            ? CreateDatabaseSenderTraceSeed(canonical)
            : CreateSeedPayload(IsDatabaseRole(role) ? WorkflowInboundTemplateFormat.DatabaseRow : format, canonical, csvDelimiter));
        // Checks the receiver row before anything is changed, so NormalizeDatabaseRow below never
        // sees invalid JSON.
        if (IsDatabaseRole(role) && !TryProjectDatabaseRow(resolvedPayload, out _, out _, out var databaseError))
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), databaseError ?? "The database row template must be a JSON object.");
        // For a database sender, a JSON object payload is turned into CSV by header name, and a
        // CSV payload must have exactly one value per configured header.
        if (IsDatabaseRole(role)) resolvedPayload = NormalizeDatabaseRow(resolvedPayload);
        else if (IsDatabaseSenderCsvRole(role) && !TryNormalizeDatabaseSenderTracePayload(resolvedPayload, canonical, out resolvedPayload, out var traceError))
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), traceError ?? "The Database Sender simulated response must be one CSV row matching the configured result headers.");
        // Passing newTemplateId makes the id predictable, for example for callers that need to
        // know it in advance. Without it, a random GUID in "D" format is used.
        var id = (newTemplateId ?? Guid.NewGuid()).ToString("D", CultureInfo.InvariantCulture);
        // A null exceptTemplateId means the name must differ from every existing peer.
        var uniqueName = MakeUniqueName(mutable, name, null);
        mutable.Templates.Add(new MutableTemplate(id, uniqueName, resolvedPayload));
        mutable.ActiveTemplateId = id;

        // The canonical property is written before the metadata. If it fails, nothing is persisted
        // and the mutated working copy is simply dropped.
        if (!TryWriteCanonicalPayload(setting, role, resolvedPayload, out var error))
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), error ?? "The selected template cannot be materialized.");

        WriteMetadata(setting, mutable);
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
    }

    public static WorkflowInboundTemplateMutationResult Select(JObject setting, WorkflowInboundTemplateRole role, string templateId)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var mutable = GetMutableForMutation(setting, role, null);
        // Matches the id literally; unlike Rename and Delete, it does not map VirtualTemplateId
        // through ResolveTemplate.
        var selected = mutable.Templates.FirstOrDefault(template => StringComparer.Ordinal.Equals(template.Id, templateId));
        if (selected == null)
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), "The selected template no longer exists.");

        // Set before the canonical write, so the database branch below stores the new selection
        // even when the row cannot be projected.
        mutable.ActiveTemplateId = selected.Id;

        if (!TryWriteCanonicalPayload(setting, role, selected.Payload, out var error))
        {
            // An invalid Database Receiver row keeps the selection so that it
            // can be repaired rather than rejecting the selection.
            if (IsDatabaseRole(role))
            {
                // The selection is persisted while the canonical column list keeps its previous
                // value; the returned success carries the projection error as a warning.
                WriteMetadata(setting, mutable);
                return WorkflowInboundTemplateMutationResult.Success(Read(setting, role), error ?? "The selected row must be valid JSON before its fields can update bindings.");
            }

            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), error ?? "The selected template cannot be materialized.");
        }

        WriteMetadata(setting, mutable);
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
    }

    public static WorkflowInboundTemplateMutationResult Rename(JObject setting, WorkflowInboundTemplateRole role, string templateId, string name)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var mutable = GetMutableForMutation(setting, role, null);
        // VirtualTemplateId resolves to the active peer, so a rename issued against the virtual
        // snapshot targets the peer that materialization created.
        var template = ResolveTemplate(mutable, templateId);
        if (template == null)
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), "The template to rename no longer exists.");

        // Excludes the template's own id, so renaming "Orders" to "orders" keeps the new casing
        // instead of becoming "orders (2)".
        template.Name = MakeUniqueName(mutable, name, template.Id);
        WriteMetadata(setting, mutable);
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
    }

    public static WorkflowInboundTemplateMutationResult Delete(JObject setting, WorkflowInboundTemplateRole role, string templateId)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var mutable = GetMutableForMutation(setting, role, null);
        var template = ResolveTemplate(mutable, templateId);
        if (template == null)
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), "The template to delete no longer exists.");

        // Refused before any change; a role always keeps at least one peer.
        if (mutable.Templates.Count <= 1)
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), "At least one inbound template is required.");

        // The index is taken before removal, because the replacement choice depends on the slot
        // the deleted peer occupied.
        var deletionIndex = mutable.Templates.IndexOf(template);
        var deletedWasActive = StringComparer.Ordinal.Equals(mutable.ActiveTemplateId, template.Id);
        mutable.Templates.RemoveAt(deletionIndex);

        if (deletedWasActive)
        {
            // Prefers the peer that moves into the vacated slot and falls back to the new last
            // one. With three peers, deleting index 0 selects the former index 1, while deleting
            // index 2 gives Min(2, 1) = 1, the preceding peer.
            var replacement = mutable.Templates[Math.Min(deletionIndex, mutable.Templates.Count - 1)];
            mutable.ActiveTemplateId = replacement.Id;
            // Deleting an inactive peer leaves the canonical property alone; only a change of the
            // active peer rewrites it.
            if (!TryWriteCanonicalPayload(setting, role, replacement.Payload, out var error))
            {
                if (IsDatabaseRole(role))
                {
                    WriteMetadata(setting, mutable);
                    return WorkflowInboundTemplateMutationResult.Success(Read(setting, role), error ?? "The selected row must be valid JSON before its fields can update bindings.");
                }

                return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), error ?? "The replacement template cannot be materialized.");
            }
        }

        WriteMetadata(setting, mutable);
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
    }

    /// <summary>
    /// Records an edit of the selected peer's payload and, where the role
    /// allows it, writes the payload to the canonical setting property.
    /// </summary>
    public static WorkflowInboundTemplateMutationResult UpdateActivePayload(JObject setting, WorkflowInboundTemplateRole role, string payload)
    {
        ArgumentNullException.ThrowIfNull(setting);

        // A null payload is stored as an empty string. For a database receiver, blank text later
        // parses as an empty object "{}".
        var normalizedPayload = payload ?? string.Empty;
        var mutable = GetMutableForMutation(setting, role, null);
        // First is safe here because both materialized and freshly created sets guarantee that the
        // active id matches a template.
        var active = mutable.Templates.First(template => StringComparer.Ordinal.Equals(template.Id, mutable.ActiveTemplateId));
        if (IsDatabaseSenderCsvRole(role))
        {
            // For this role, the canonical property holds the ordered result headers that the row
            // must match.
            var canonicalFields = ReadCanonicalPayload(setting, GetCanonicalPropertyName(role));
            if (!TryNormalizeDatabaseSenderTracePayload(normalizedPayload, canonicalFields, out var normalized, out var error))
                return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), error ?? "The Database Sender simulated response must be one CSV row matching the configured result headers.");

            // Only the metadata changes; the canonical headers are not touched by a value-row
            // edit.
            active.Payload = normalized;
            WriteMetadata(setting, mutable);
            return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
        }
        // An unparseable or non-object receiver row is still kept as the active peer. The
        // canonical column list keeps the names from the last valid row, and the call reports
        // success with a warning.
        if (IsDatabaseRole(role) && !TryProjectDatabaseRow(normalizedPayload, out _, out _, out var traceError))
        {
            // JSON remains the sole authored representation, so an invalid edit
            // can be retained as the active trace while Bindings stay unchanged.
            active.Payload = normalizedPayload;
            WriteMetadata(setting, mutable);
            return WorkflowInboundTemplateMutationResult.Success(Read(setting, role), traceError ?? "The database row must be valid JSON before its fields can update bindings.");
        }
        // Reformats valid JSON with indentation, so stored receiver rows share one layout.
        if (IsDatabaseRole(role)) normalizedPayload = NormalizeDatabaseRow(normalizedPayload);
        active.Payload = normalizedPayload;

        // For a database receiver this replaces the canonical column list with the edited row's
        // property names, in their written order.
        if (!TryWriteCanonicalPayload(setting, role, normalizedPayload, out var canonicalError))
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), canonicalError ?? "The template cannot be materialized.");

        WriteMetadata(setting, mutable);
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
    }

    /// <summary>
    /// Returns the active peer's replay payload: the CSV row projected from the
    /// JSON row for database receivers, the normalized CSV row for database
    /// senders, and otherwise the canonical payload.
    /// </summary>
    public static bool TryGetActiveTracePayload(JObject setting, WorkflowInboundTemplateRole role, out string payload, out string? error)
    {
        ArgumentNullException.ThrowIfNull(setting);

        // Read synchronizes first, so the active payload used below already reflects the current
        // canonical headers or text.
        var snapshot = Read(setting, role);
        if (!IsDatabaseRole(role))
        {
            // The header list is read again from the setting rather than from the snapshot, so the
            // row is checked against the same value used for synchronization.
            if (IsDatabaseSenderCsvRole(role))
                return TryNormalizeDatabaseSenderTracePayload(snapshot.ActiveTemplate.Payload, ReadCanonicalPayload(setting, snapshot.CanonicalPropertyName), out payload, out error);

            // For plain message roles the synchronized active peer equals the canonical property,
            // so the property is returned as it is.
            payload = ReadCanonicalPayload(setting, snapshot.CanonicalPropertyName);
            error = null;
            return true;
        }

        // Returns the fully quoted value row; the column-name output is discarded. An invalid
        // stored row gives false with the JSON error message.
        return TryProjectDatabaseRow(snapshot.ActiveTemplate.Payload, out _, out payload, out error);
    }

    public static WorkflowInboundTemplateFormat ResolveFormat(string? messageTypeName)
    {
        // Removes spaces, underscores and hyphens before the case-insensitive comparison. For
        // example, "Hl7 v2" becomes "Hl7v2" and maps to Hl7V2, and "hl7-v3" becomes "hl7v3" and
        // maps to Xml.
        var normalized = (messageTypeName ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal).Replace("-", string.Empty, StringComparison.Ordinal);
        if (normalized.Equals("HL7V2", StringComparison.OrdinalIgnoreCase) || normalized.Equals("HL7", StringComparison.OrdinalIgnoreCase))
            return WorkflowInboundTemplateFormat.Hl7V2;
        if (normalized.Equals("JSON", StringComparison.OrdinalIgnoreCase) || normalized.Equals("FHIR", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("DICOM", StringComparison.OrdinalIgnoreCase))
            return WorkflowInboundTemplateFormat.Json;
        if (normalized.Equals("XML", StringComparison.OrdinalIgnoreCase) || normalized.Equals("HL7V3", StringComparison.OrdinalIgnoreCase))
            return WorkflowInboundTemplateFormat.Xml;
        // Any other or empty name, including null, falls back to Text.
        return normalized.Equals("CSV", StringComparison.OrdinalIgnoreCase) ? WorkflowInboundTemplateFormat.Csv : WorkflowInboundTemplateFormat.Text;
    }

    public static string CreateSeedPayload(
        WorkflowInboundTemplateFormat format,
        string? canonicalTemplate = null,
        string? csvDelimiter = null)
    {
        // For every format except DatabaseRow, non-blank canonical text is returned unchanged and
        // the built-in samples are only used when nothing exists yet.
        if (format != WorkflowInboundTemplateFormat.DatabaseRow && !string.IsNullOrWhiteSpace(canonicalTemplate)) return canonicalTemplate;

        // DatabaseRow always builds an object from the canonical column names. For CSV the
        // delimiter joins two sample cells, so ";" gives "value1;value2".
        return format switch
        {
            WorkflowInboundTemplateFormat.Hl7V2 => "MSH|^~\\&|SENDING|FACILITY|RECEIVING|FACILITY|20260101120000||ADT^A01|SAMPLE-1|P|2.5\r" +
                                                   "PID|1||123456^^^MRN||Sample^Patient",
            WorkflowInboundTemplateFormat.Json => "{\n  \"message\": \"example\"\n}",
            WorkflowInboundTemplateFormat.Xml => "<message>\n  <value>example</value>\n</message>",
            WorkflowInboundTemplateFormat.Csv => "value1" + NormalizeDelimiter(csvDelimiter) + "value2",
            WorkflowInboundTemplateFormat.DatabaseRow => CreateDatabaseSeed(canonicalTemplate ?? string.Empty),
            _ => "Example message"
        };
    }

    /// <summary>
    /// Interprets a database row template as an ordered column-to-value object.
    /// Canonical columns are obtained without re-splitting a CSV value.
    /// The trace row is ordered but each value is quoted, including empty
    /// values.
    /// </summary>
    public static bool TryProjectDatabaseRow(string jsonObjectRow, out string canonicalFields, out string traceCsvRow, out string? error)
    {
        // Outputs are reset first so that callers never see stale text on the false paths.
        canonicalFields = string.Empty;
        traceCsvRow = string.Empty;
        error = null;

        JObject row;
        try
        {
            // Blank input is treated as an empty object, which gives empty column and value
            // strings and a true result.
            if (JToken.Parse(string.IsNullOrWhiteSpace(jsonObjectRow) ? "{}" : jsonObjectRow) is not JObject parsed)
            {
                error = "The database row template must be a JSON object.";
                return false;
            }

            row = parsed;
        }
        catch (JsonException exc)
        {
            // Only JsonException is caught, and its message is appended to the returned error.
            error = "The database row template is not valid JSON: " + exc.Message;
            return false;
        }

        // Both outputs iterate one materialized list, so column names and values keep the same
        // order and count. For {"Id": 5, "Name": "a,b"}, the columns are Id,Name and the trace row
        // is "5","a,b".
        var properties = row.Properties().ToList();
        // Names are quoted only when needed, so ParseCsvFields can split the column list back into
        // the same names.
        canonicalFields = string.Join(",", properties.Select(property => EncodeCsvField(property.Name, false)));
        traceCsvRow = string.Join(",", properties.Select(property => EncodeCsvField(DatabaseValueToText(property.Value), true)));
        return true;
    }

    public static bool IsDatabaseRole(WorkflowInboundTemplateRole role)
        => role == WorkflowInboundTemplateRole.DatabaseReceiverInputRow;

    private static bool IsDatabaseSenderCsvRole(WorkflowInboundTemplateRole role)
        => role == WorkflowInboundTemplateRole.DatabaseSenderInboundResponseRow;

    /// <summary>
    /// Resolves the sender peer role that may be edited at a designer Template
    /// step. Senders that do not provide a usable response produce no role.
    /// </summary>
    public static bool TryResolveSenderInboundResponseRole(
        JObject setting,
        string? typeName,
        out WorkflowInboundTemplateRole role)
    {
        ArgumentNullException.ThrowIfNull(setting);

        // The out value is set to a placeholder even on the false paths; callers must check the
        // return value before using it.
        role = WorkflowInboundTemplateRole.ReceiverInputMessage;
        // Type matching is by case-insensitive substring, and the checks run in order, so the
        // first matching family decides the result.
        var type = typeName ?? string.Empty;

        if (type.Contains("MllpSenderSetting", StringComparison.OrdinalIgnoreCase))
        {
            // An MLLP sender needs WaitForResponse (true when absent) and UseResponse (false when
            // absent). A non-boolean token counts as absent.
            if (!GetBooleanOrDefault(setting, "WaitForResponse", true) ||
                !GetBooleanOrDefault(setting, "UseResponse", false))
                return false;
            role = WorkflowInboundTemplateRole.SenderInboundResponseMessage;
            return true;
        }

        if (type.Contains("HttpSenderSetting", StringComparison.OrdinalIgnoreCase))
        {
            if (!GetBooleanOrDefault(setting, "WaitForResponse", true))
                return false;
            role = WorkflowInboundTemplateRole.SenderInboundResponseMessage;
            return true;
        }

        if (type.Contains("WebServiceSenderSetting", StringComparison.OrdinalIgnoreCase))
        {
            // A web service sender needs either manual configuration or an Operation object, and
            // it must also wait for a response.
            var manualConfiguration = GetBooleanOrDefault(setting, "ManualConfiguration", false);
            var hasOperation = setting["Operation"] is JObject;
            if ((!manualConfiguration && !hasOperation) || !GetBooleanOrDefault(setting, "WaitForResponse", true))
                return false;
            role = WorkflowInboundTemplateRole.SenderInboundResponseMessage;
            return true;
        }

        // A database sender qualifies only when ResponseNotAvailable is present and explicitly
        // false; a missing value gives no role.
        if (type.Contains("DatabaseSenderSetting", StringComparison.OrdinalIgnoreCase) &&
            setting["ResponseNotAvailable"]?.Value<bool?>() == false)
        {
            role = WorkflowInboundTemplateRole.DatabaseSenderInboundResponseRow;
            return true;
        }

        return false;
    }

    public static string GetCanonicalPropertyName(WorkflowInboundTemplateRole role)
    {
        // Two roles share each property, while GetRoleKey keeps their peer sets apart. Switching a
        // receiver between the message and database-row roles therefore keeps both sets but
        // rewrites the same canonical property.
        return role switch
        {
            WorkflowInboundTemplateRole.ReceiverInputMessage => "ReceivedMessageTemplate",
            WorkflowInboundTemplateRole.DatabaseReceiverInputRow => "ReceivedMessageTemplate",
            WorkflowInboundTemplateRole.SenderInboundResponseMessage => "ResponseMessageTemplate",
            WorkflowInboundTemplateRole.DatabaseSenderInboundResponseRow => "ResponseMessageTemplate",
            _ => throw new ArgumentOutOfRangeException(nameof(role), role, null)
        };
    }

    private static MutableTemplateSet GetMutableForMutation(JObject setting, WorkflowInboundTemplateRole role, string? initialName, Guid? initialTemplateId = null)
    {
        var propertyName = GetCanonicalPropertyName(role);
        // This value is read before the metadata, so that a stored set can be synchronized and a
        // fresh set can be seeded from it.
        var canonicalPayload = ReadCanonicalPayload(setting, propertyName);

        if (TryReadMaterialized(setting, role, out var mutable))
        {
            // A stored but invalid set is not reported here. It falls through to a fresh set, and
            // the next WriteMetadata then overwrites that role's entry.
            SynchronizeActiveFromCanonical(mutable!, role, canonicalPayload);
            return mutable!;
        }

        // Seeds the first peer the same way CreateVirtualSet builds the read-only view, so the
        // payload the UI showed stays the same across materialization.
        var payload = IsDatabaseRole(role) ? CreateDatabaseSeed(canonicalPayload) : IsDatabaseSenderCsvRole(role) ? CreateDatabaseSenderTraceSeed(canonicalPayload) : canonicalPayload;
        // With no id supplied, the new single template gets a fresh GUID as both its own id and
        // the active id.
        var id = (initialTemplateId ?? Guid.NewGuid()).ToString("D", CultureInfo.InvariantCulture);
        return new MutableTemplateSet(role, id, [
            new MutableTemplate(id, NormalizeName(initialName, DefaultTemplateName), payload)
        ]);
    }

    private static bool TryReadMaterialized(JObject setting, WorkflowInboundTemplateRole role, out MutableTemplateSet? result)
    {
        result = null;
        // Each level must have the expected JSON type; any other shape is treated as not
        // materialized instead of throwing.
        if (setting[MetadataPropertyName] is not JObject metadata ||
            metadata["sets"] is not JObject sets ||
            sets[GetRoleKey(role)] is not JObject roleSet ||
            roleSet["templates"] is not JArray templatesArray)
            return false;

        var activeId = roleSet.Value<string>("activeTemplateId");
        if (string.IsNullOrWhiteSpace(activeId)) return false;

        var templates = new List<MutableTemplate>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var token in templatesArray)
        {
            if (token is not JObject item) continue;
            var id = item.Value<string>("id");
            // Entries without a GUID id are skipped, and for duplicate ids only the first entry is
            // kept.
            if (!Guid.TryParse(id, out _) || !ids.Add(id!)) continue;
            // Missing or blank names fall back to "Template N", where N is the entry's position
            // among the templates accepted so far.
            var name = NormalizeName(item.Value<string>("name"), $"Template {templates.Count + 1}");
            // Non-string payload tokens, such as an object stored directly, are kept as compact
            // JSON text.
            var rawPayload = item["payload"]?.Type == JTokenType.String
                ? item.Value<string>("payload") ?? string.Empty
                : item["payload"]?.ToString(Formatting.None) ?? string.Empty;
            templates.Add(new MutableTemplate(id!, name, rawPayload));
        }

        // Rejects the set when the active id points at an entry that was skipped, which keeps
        // First calls elsewhere from throwing.
        if (templates.Count == 0 || templates.All(template => !StringComparer.Ordinal.Equals(template.Id, activeId)))
            return false;

        result = new MutableTemplateSet(role, activeId!, templates);
        return true;
    }

    private static void SynchronizeActiveFromCanonical(MutableTemplateSet set, WorkflowInboundTemplateRole role, string canonicalPayload)
    {
        // Only the active peer is synchronized; inactive peers keep their stored payloads as they
        // are.
        var active = set.Templates.First(template => StringComparer.Ordinal.Equals(template.Id, set.ActiveTemplateId));
        if (IsDatabaseSenderCsvRole(role))
        {
            // Keep the stored CSV row aligned to the canonical result columns.
            active.Payload = ReconcileDatabaseSenderTraceRow(active.Payload, canonicalPayload);
            return;
        }

        if (!IsDatabaseRole(role))
        {
            // For message roles the canonical property is the source of truth for the active peer
            // and overwrites whatever the metadata held.
            active.Payload = canonicalPayload;
            return;
        }

        // Reorder a parseable active row to the current columns without
        // discarding its template identity or name.
        if (TryParseDatabaseRow(active.Payload, out _))
            active.Payload = ReconcileDatabaseRow(active.Payload, canonicalPayload);
    }

    /// <summary>
    /// Builds a new object in canonical column order and drops columns that are no longer listed.
    /// For example, stored {"B":1,"A":2} with columns "A,C" becomes {"A":2,"C":""}.
    /// </summary>
    private static string ReconcileDatabaseRow(string storedPayload, string canonicalFields)
    {
        JObject stored;
        // Unparseable or non-object text gives an empty object, so every column then starts as an
        // empty string.
        try { stored = JToken.Parse(string.IsNullOrWhiteSpace(storedPayload) ? "{}" : storedPayload) as JObject ?? new JObject(); }
        catch (JsonException) { stored = new JObject(); }

        var reordered = new JObject();
        foreach (var field in ParseCsvFields(canonicalFields).Where(field => !string.IsNullOrEmpty(field)))
        {
            var existing = stored.GetValue(field, StringComparison.Ordinal);
            // Values are deep-cloned because a JToken can have only one parent. If a column name
            // is repeated, its first occurrence wins.
            if (reordered.Property(field, StringComparison.Ordinal) == null) reordered.Add(field, existing?.DeepClone() ?? string.Empty);
        }

        return reordered.ToString(Formatting.Indented);
    }

    private static WorkflowInboundTemplateSet CreateVirtualSet(WorkflowInboundTemplateRole role, string canonicalPropertyName, string canonicalPayload)
    {
        // A database receiver shows a JSON object with empty values for the canonical columns; a
        // database sender shows one empty quoted cell per header.
        var payload = IsDatabaseRole(role) ? CreateDatabaseSeed(canonicalPayload) : IsDatabaseSenderCsvRole(role) ? CreateDatabaseSenderTraceSeed(canonicalPayload) : canonicalPayload;
        // The virtual peer is flagged both as active and as virtual, so callers can tell it has
        // not been persisted yet.
        return new WorkflowInboundTemplateSet(role, canonicalPropertyName,
        [
            new WorkflowInboundTemplatePeer(VirtualTemplateId, DefaultTemplateName, payload, true, true)
        ]);
    }

    private static WorkflowInboundTemplateSet ToSnapshot(MutableTemplateSet mutable, string canonicalPropertyName)
    {
        // Each peer becomes a read-only record. The fifth argument is false here, because a stored
        // set has no virtual peer.
        var templates = mutable.Templates
            .Select(template => new WorkflowInboundTemplatePeer(
                template.Id,
                template.Name,
                template.Payload,
                StringComparer.Ordinal.Equals(template.Id, mutable.ActiveTemplateId),
                false))
            .ToArray();

        return new WorkflowInboundTemplateSet(mutable.Role, canonicalPropertyName, templates);
    }

    private static void WriteMetadata(JObject setting, MutableTemplateSet mutable)
    {
        // Remembered before the lookup below, so that a new metadata object is attached only once
        // it has been filled.
        var createdMetadata = setting[MetadataPropertyName] is not JObject;
        var metadata = setting[MetadataPropertyName] as JObject ?? new JObject();
        // A missing or non-object "sets" value is replaced, which discards the unexpected content.
        var sets = metadata["sets"] as JObject;
        if (sets == null)
        {
            sets = new JObject();
            metadata["sets"] = sets;
        }
        metadata["schemaVersion"] = SchemaVersion;
        // Replaces only this role's entry, so the sets of other roles sharing the metadata block
        // are kept.
        sets[GetRoleKey(mutable.Role)] = new JObject
        {
            ["activeTemplateId"] = mutable.ActiveTemplateId,
            ["templates"] = new JArray(mutable.Templates.Select(template => new JObject
            {
                ["id"] = template.Id,
                ["name"] = template.Name,
                ["payload"] = template.Payload
            }))
        };

        if (createdMetadata)
            setting[MetadataPropertyName] = metadata;
    }

    private static bool TryWriteCanonicalPayload(
        JObject setting,
        WorkflowInboundTemplateRole role,
        string peerPayload,
        out string? error)
    {
        // In ordered-row mode the author-visible peer is a JSON sample row; the
        // editor projects only the exact value material that replay records.
        if (IsDatabaseSenderCsvRole(role))
        {
            // The sender's canonical property holds result headers that the value row must follow,
            // so a peer payload is never written there.
            error = null;
            return true;
        }

        var canonicalPayload = peerPayload;
        // For a database receiver the canonical value is the column-name list, not the JSON text.
        // If the row cannot be projected, the property is left unchanged.
        if (IsDatabaseRole(role) && !TryProjectDatabaseRow(peerPayload, out canonicalPayload, out _, out error))
            return false;

        setting[GetCanonicalPropertyName(role)] = canonicalPayload;
        error = null;
        return true;
    }

    private static string ReadCanonicalPayload(JObject setting, string propertyName)
    {
        // A string property gives its text. A non-string token is compacted to JSON, and a missing
        // property gives an empty string, so callers never see null.
        return setting[propertyName]?.Type == JTokenType.String
            ? setting.Value<string>(propertyName) ?? string.Empty
            : setting[propertyName]?.ToString(Formatting.None) ?? string.Empty;
    }

    private static MutableTemplate? ResolveTemplate(MutableTemplateSet set, string templateId)
    {
        // Lets an id taken from a virtual snapshot keep addressing the peer that replaced it.
        if (StringComparer.Ordinal.Equals(templateId, VirtualTemplateId))
            return set.Templates.FirstOrDefault(template => StringComparer.Ordinal.Equals(template.Id, set.ActiveTemplateId));

        return set.Templates.FirstOrDefault(template => StringComparer.Ordinal.Equals(template.Id, templateId));
    }

    private static string MakeUniqueName(MutableTemplateSet set, string? requestedName, string? exceptTemplateId)
    {
        // The fallback counts existing peers, so adding to a two-peer set with no name proposes
        // "Template 3".
        var baseName = NormalizeName(requestedName, $"Template {set.Templates.Count + 1}");
        var candidate = baseName;
        var suffix = 2;

        // The comparison ignores case. With "Template" and "Template (2)" present, a request for
        // "template" tries "template (2)" and settles on "template (3)".
        while (set.Templates.Any(template => !StringComparer.Ordinal.Equals(template.Id, exceptTemplateId) &&
                                             StringComparer.OrdinalIgnoreCase.Equals(template.Name, candidate)))
            candidate = $"{baseName} ({suffix++})";

        return candidate;
    }

    /// <summary>
    /// Trims surrounding whitespace, so a name of "  A  " is stored as "A" and its uniqueness is
    /// checked on the trimmed text.
    /// </summary>
    private static string NormalizeName(string? name, string fallback)
        => string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();

    /// <summary>
    /// Only a real JSON boolean counts; strings such as "true" fall back to the default.
    /// </summary>
    private static bool GetBooleanOrDefault(JObject setting, string propertyName, bool defaultValue)
        => setting[propertyName]?.Type == JTokenType.Boolean
            ? setting[propertyName]!.Value<bool>()
            : defaultValue;

    private static string GetRoleKey(WorkflowInboundTemplateRole role)
    {
        // These keys name the entries under "sets"; changing one would orphan sets that are
        // already stored.
        return role switch
        {
            WorkflowInboundTemplateRole.ReceiverInputMessage => "receiverInputMessage",
            WorkflowInboundTemplateRole.SenderInboundResponseMessage => "senderInboundResponseMessage",
            WorkflowInboundTemplateRole.DatabaseReceiverInputRow => "databaseReceiverInputRow",
            WorkflowInboundTemplateRole.DatabaseSenderInboundResponseRow => "databaseSenderInboundResponseRow",
            _ => throw new ArgumentOutOfRangeException(nameof(role), role, null)
        };
    }

    /// <summary>
    /// Throws on invalid or non-object JSON. Callers use it only after TryProjectDatabaseRow has
    /// accepted the same text.
    /// </summary>
    private static string NormalizeDatabaseRow(string payload) => JObject.Parse(string.IsNullOrWhiteSpace(payload) ? "{}" : payload).ToString(Formatting.Indented);
    private static bool TryParseDatabaseRow(string payload, out JObject row)
    {
        row = null!;
        // Blank text counts as an empty object. Valid JSON that is not an object returns false
        // with row left null.
        try { row = (JToken.Parse(string.IsNullOrWhiteSpace(payload) ? "{}" : payload) as JObject)!; return row is not null; }
        catch (JsonException) { return false; }
    }
    private static string CreateDatabaseSeed(string canonicalFields)
    {
        var row = new JObject();
        // Empty names are skipped and duplicates keep their first position, so "Id,,Name,Id" gives
        // {"Id":"","Name":""}.
        foreach (var field in ParseCsvFields(canonicalFields).Where(field => !string.IsNullOrEmpty(field)))
            if (row.Property(field, StringComparison.Ordinal) == null) row.Add(field, string.Empty);
        return row.ToString(Formatting.Indented);
    }

    /// <summary>
    /// Only empty names are skipped here, so a repeated header still gets its own cell. For
    /// example, "Id,Name" gives "","".
    /// </summary>
    private static string CreateDatabaseSenderTraceSeed(string canonicalFields)
        => string.Join(",", ParseCsvFields(canonicalFields).Where(field => !string.IsNullOrEmpty(field)).Select(_ => "\"\""));

    /// <summary>
    /// Preserves the existing ordered row when the Binding Builder changes
    /// canonical result-column names, adding missing cells and trimming any
    /// now-unmapped trailing cells without rebuilding the array from names.
    /// </summary>
    private static string ReconcileDatabaseSenderTraceRow(string storedPayload, string canonicalFields)
    {
        // A row whose value count already matches, or a JSON object keyed by header, is normalized
        // as it stands.
        if (TryNormalizeDatabaseSenderTracePayload(storedPayload, canonicalFields, out var normalized, out _))
            return normalized;

        // Without headers the row collapses to an empty string.
        var fields = ParseCsvFields(canonicalFields).Where(field => !string.IsNullOrEmpty(field)).ToArray();
        if (fields.Length == 0) return string.Empty;

        var values = Array.Empty<string>();
        // Positional repair: stored "1","2","3" with headers A,B becomes "1","2", and stored "1"
        // becomes "1","". Unparseable text leaves every cell empty.
        if (TryParseCsvRow(storedPayload, out var parsed, out _))
            values = parsed.ToArray();
        return string.Join(",", fields.Select((_, index) => EncodeCsvField(index < values.Length ? values[index] : string.Empty, true)));
    }

    /// <summary>
    /// Accepts a legacy JSON sample row by converting it into CSV values in
    /// canonical header order; a CSV row must match the header count.
    /// </summary>
    private static bool TryNormalizeDatabaseSenderTracePayload(
        string? payload,
        string? canonicalFields,
        out string normalizedCsvRow,
        out string? error)
    {
        normalizedCsvRow = string.Empty;
        error = null;

        // Empty header names are dropped before counting, so "A,,B" expects two values.
        var fields = ParseCsvFields(canonicalFields ?? string.Empty)
            .Where(field => !string.IsNullOrEmpty(field))
            .ToArray();
        if (fields.Length == 0)
        {
            error = "Configure the Database Sender ordered result headers before supplying a simulated CSV response row.";
            return false;
        }

        IReadOnlyList<string> values;
        var body = payload ?? string.Empty;
        // Any payload whose first non-space character is a brace is treated as JSON, never as CSV.
        if (body.TrimStart().StartsWith("{", StringComparison.Ordinal))
        {
            if (!TryParseDatabaseRow(body, out var legacyRow) || legacyRow == null)
            {
                error = "The Database Sender simulated response must be CSV, not JSON.";
                return false;
            }

            // Values are picked by exact header name in header order. Properties that match no
            // header are ignored, and missing headers give empty cells, so the counts always agree
            // on this path.
            values = fields.Select(header =>
            {
                var value = legacyRow.GetValue(header, StringComparison.Ordinal);
                return value is null ? string.Empty : DatabaseValueToText(value);
            }).ToArray();
        }
        else if (!TryParseCsvRow(body, out values, out error))
        {
            return false;
        }

        // Only the CSV path can fail here. For example, "1","2" against three headers reports 2
        // values against 3.
        if (values.Count != fields.Length)
        {
            error = $"The Database Sender simulated CSV response has {values.Count} values but the configured result-row header list has {fields.Length}.";
            return false;
        }

        // Every cell is quoted, empty ones included, which gives one fixed form for equal rows.
        normalizedCsvRow = string.Join(",", values.Select(value => EncodeCsvField(value, true)));
        return true;
    }

    /// <summary>
    /// Parses a single sample-response row without silently discarding control
    /// characters, stray literal newlines, or malformed RFC-4180 quoting.
    /// </summary>
    private static bool TryParseCsvRow(string payload, out IReadOnlyList<string> values, out string? error)
    {
        var csv = payload ?? string.Empty;
        var result = new List<string>();
        values = result;
        error = null;

        // Any line break fails the whole row, including one inside a quoted field.
        if (csv.IndexOfAny(['\r', '\n']) >= 0)
        {
            error = "The Database Sender simulated response must contain exactly one CSV row.";
            return false;
        }

        var index = 0;
        while (true)
        {
            // Each pass of the outer loop reads one field, starting at index.
            var value = new StringBuilder();
            // A field is treated as quoted only when its first character is a quote; spaces before
            // it make the field unquoted.
            if (index < csv.Length && csv[index] == '"')
            {
                index++;
                var closed = false;
                while (index < csv.Length)
                {
                    var current = csv[index++];
                    if (current != '"') { value.Append(current); continue; }
                    // A doubled quote inside quotes is one literal quote. Any other quote closes
                    // the field.
                    if (index < csv.Length && csv[index] == '"') { value.Append('"'); index++; continue; }
                    closed = true;
                    break;
                }

                // After the closing quote there must be a comma or the end of the text. For
                // example, "x"y is rejected, and an unterminated "x is rejected as well.
                if (!closed || (index < csv.Length && csv[index] != ','))
                {
                    error = "The Database Sender simulated response contains malformed CSV quoting.";
                    return false;
                }
            }
            else
            {
                while (index < csv.Length && csv[index] != ',')
                {
                    // A quote inside an unquoted field is rejected, for example a"b.
                    if (csv[index] == '"') { error = "The Database Sender simulated response contains malformed CSV quoting."; return false; }
                    value.Append(csv[index++]);
                }
            }

            result.Add(value.ToString());
            // Stops once the last field has consumed the input. An empty payload therefore yields
            // one empty value, not zero values.
            if (index >= csv.Length) break;
            // Skips the comma that ended the field.
            index++;
            // A trailing comma means one more empty field. For example, a, gives ["a", ""].
            if (index == csv.Length) { result.Add(string.Empty); break; }
        }

        return true;
    }

    private static string DatabaseValueToText(JToken value)
    {
        // Null becomes an empty cell, and booleans become lower-case words. Numbers use invariant
        // culture, so 1.5 stays "1.5" in every locale, and objects or arrays become compact JSON.
        return value.Type switch
        {
            JTokenType.Null or JTokenType.Undefined => string.Empty,
            JTokenType.String => value.Value<string>() ?? string.Empty,
            JTokenType.Boolean => value.Value<bool>() ? "true" : "false",
            JTokenType.Integer or JTokenType.Float => Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture) ?? string.Empty,
            _ => value.ToString(Formatting.None)
        };
    }

    /// <summary>
    /// Doubles quotes inside quoted output. With alwaysQuote false, a"b becomes "a""b", while Name
    /// is left bare.
    /// </summary>
    private static string EncodeCsvField(string value, bool alwaysQuote)
        => alwaysQuote || value.IndexOfAny(['"', ',', '\r', '\n']) >= 0
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
    /// <summary>
    /// A lenient splitter for column lists: quotes toggle quoting anywhere, unbalanced quotes raise
    /// no error, and empty fields are kept for callers to filter.
    /// </summary>
    private static IReadOnlyList<string> ParseCsvFields(string csv)
    {
        // Whitespace-only input gives no fields, so a blank canonical property means no columns.
        if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<string>();
        var fields = new List<string>(); var current = new StringBuilder(); var quoted = false;
        for (var i = 0; i < csv.Length; i++)
        {
            var ch = csv[i];
            // Inside quotes, a doubled quote adds one literal quote. Any other quote toggles
            // quoting and is not copied into the field.
            if (ch == '"') { if (quoted && i + 1 < csv.Length && csv[i + 1] == '"') { current.Append('"'); i++; } else quoted = !quoted; }
            else if (ch == ',' && !quoted) { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(ch);
        }
        // The last field is always added, so "a,b," yields "a", "b" and "".
        fields.Add(current.ToString()); return fields;
    }

    /// <summary>
    /// Only null or empty falls back to a comma; a whitespace delimiter is used as given.
    /// </summary>
    private static string NormalizeDelimiter(string? delimiter)
        => string.IsNullOrEmpty(delimiter) ? "," : delimiter;
}
