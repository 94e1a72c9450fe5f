/*
 * Keeps a list of named inbound templates for a workflow block inside its JSON setting object,
 * next to a canonical property (ReceivedMessageTemplate or ResponseMessageTemplate) that carries
 * the active template's content in the form each role uses. The list is stored under a metadata
 * property, keyed per role, as id, name and payload entries plus an active id. Until that list
 * exists, reads report a single virtual template built from the canonical property. Every mutator
 * follows the same path: build a mutable set, change it, write the canonical property where the
 * role allows, save the metadata, and return a fresh Read snapshot. Database receiver rows are
 * JSON objects whose property names become a CSV header list. Database Sender response rows are
 * quoted CSV rows checked against headers that the sender configuration owns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>Stable roles for named templates materialized into a block's canonical payload property.</summary>
internal static class WorkflowInboundTemplatePeers
{
    /// <summary>
    /// Top-level property of the setting object that holds the template metadata. When one role is
    /// rewritten, the entries for other roles under its sets object are kept.
    /// </summary>
    public const string MetadataPropertyName = "integrationSoup.webDesigner.namedInboundTemplates";
    /// <summary>
    /// Id of the synthetic peer returned before any metadata exists. It is not a GUID, so
    /// TryReadMaterialized would skip it if it were stored; ResolveTemplate maps it to whichever
    /// template is active.
    /// </summary>
    public const string VirtualTemplateId = "__canonical__";

    /// <summary>
    /// Stamped into the metadata object by WriteMetadata on every save.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Name given to the first template when no name is supplied; later defaults take the form
    /// "Template N".
    /// </summary>
    private const string DefaultTemplateName = "Template";

    /// <summary>
    /// Returns a snapshot without changing the setting. If stored metadata is missing or unusable,
    /// the result is the single virtual peer. Otherwise the active template's payload is first
    /// brought in line with the canonical property, in memory only, so a canonical value edited
    /// elsewhere appears here before any mutation saves it.
    /// </summary>
    public static WorkflowInboundTemplateSet Read(JObject setting, WorkflowInboundTemplateRole role)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var canonicalPropertyName = GetCanonicalPropertyName(role);
        var canonicalPayload = ReadCanonicalPayload(setting, canonicalPropertyName);
        if (!TryReadMaterialized(setting, role, out var materialized))
        {
            return CreateVirtualSet(role, canonicalPropertyName, canonicalPayload);
        }

        SynchronizeActiveFromCanonical(materialized!, role, canonicalPayload);
        return ToSnapshot(materialized!, canonicalPropertyName);
    }

    /// <summary>
    /// Persists the template list so that later calls see real GUID ids instead of the virtual
    /// peer. initialName and initialTemplateId apply only when no valid metadata exists yet. An
    /// existing list is rewritten with its active payload synchronized from the canonical property,
    /// and the canonical property itself is not written.
    /// </summary>
    public static WorkflowInboundTemplateSet Materialize(
        JObject setting,
        WorkflowInboundTemplateRole role,
        string? initialName = null,
        Guid? initialTemplateId = null)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var mutable = GetMutableForMutation(setting, role, initialName, initialTemplateId);
        WriteMetadata(setting, mutable);
        return Read(setting, role);
    }

    /// <summary>
    /// Appends a template, makes it active and writes it through to the canonical property. On any
    /// validation or projection failure it returns Failure with a snapshot of the unchanged
    /// setting, because metadata is saved only after both checks pass.
    /// </summary>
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

        var mutable = GetMutableForMutation(setting, role, null);
        var canonicalPropertyName = GetCanonicalPropertyName(role);
        var canonicalPayload = ReadCanonicalPayload(setting, canonicalPropertyName);
        // Seed used when payload is null. The Database Sender role gets one blank quoted cell per
        // header, so headers id,name give "","". The database receiver gets a JSON object with an
        // empty string per header. Every other role goes through CreateSeedPayload, which returns
        // the current canonical payload when it is not blank, so the new template starts as a copy
        // of the active content.
        var initialPayload = payload ?? (IsDatabaseSenderCsvRole(role)
            ? CreateDatabaseSenderTraceSeed(canonicalPayload)
            : CreateSeedPayload(IsDatabaseRole(role) ? WorkflowInboundTemplateFormat.DatabaseRow : format, canonicalPayload, csvDelimiter));
        if (IsDatabaseRole(role))
        {
            // The receiver row must parse as a JSON object before it can be stored. The projected
            // header list is discarded here and recomputed when the row is written.
            if (!TryProjectDatabaseRow(initialPayload, out _, out _, out var projectionError))
            {
                return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), projectionError ?? "The database row template must be a JSON object.");
            }

            // Re-serializes the validated object with indentation, so all stored rows share one
            // layout.
            initialPayload = NormalizeDatabaseRow(initialPayload);
        }
        else if (IsDatabaseSenderCsvRole(role)
            && !TryNormalizeDatabaseSenderTracePayload(initialPayload, canonicalPayload, out initialPayload, out var csvError))
        {
            // Reached when the payload is neither one CSV row nor a legacy JSON object whose value
            // count equals the configured header count.
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), csvError ?? "The Database Sender simulated response must be one CSV row matching the configured result headers.");
        }

        // Ids are stored in the hyphenated "D" form, which Guid.TryParse in TryReadMaterialized
        // accepts on the next read.
        var id = (newTemplateId ?? Guid.NewGuid()).ToString("D", CultureInfo.InvariantCulture);
        // Passing no excluded id means every existing name counts as a clash.
        var uniqueName = MakeUniqueName(mutable, name, exceptTemplateId: null);
        mutable.Templates.Add(new MutableTemplate(id, uniqueName, initialPayload));
        mutable.ActiveTemplateId = id;

        // The canonical property is written before the metadata. For the Database Sender role this
        // step writes nothing, because its headers belong to the sender configuration.
        if (!TryWriteCanonicalPayload(setting, role, initialPayload, out var materializationError))
        {
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), materializationError ?? "The selected template cannot be materialized.");
        }

        WriteMetadata(setting, mutable);
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
    }

    /// <summary>
    /// Makes an existing template active and copies its payload into the canonical property. The
    /// lookup compares against stored ids only, so the virtual id fails here. On an unmaterialized
    /// setting the fresh set's random GUID matches nothing, so Select reports failure.
    /// </summary>
    public static WorkflowInboundTemplateMutationResult Select(JObject setting, WorkflowInboundTemplateRole role, string templateId)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var mutable = GetMutableForMutation(setting, role, null);
        var selected = mutable.Templates.FirstOrDefault(template => StringComparer.Ordinal.Equals(template.Id, templateId));
        if (selected is null)
        {
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), "The selected template no longer exists.");
        }

        mutable.ActiveTemplateId = selected.Id;
        if (!TryWriteCanonicalPayload(setting, role, selected.Payload, out var materializationError))
        {
            // A database row that is not a valid JSON object cannot be projected to headers. The
            // selection is still saved and reported as a success with a warning, and the canonical
            // header list keeps its previous value until the row is corrected.
            if (IsDatabaseRole(role))
            {
                WriteMetadata(setting, mutable);
                return WorkflowInboundTemplateMutationResult.Success(Read(setting, role), materializationError ?? "The selected row must be valid JSON before its fields can update bindings.");
            }

            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), materializationError ?? "The selected template cannot be materialized.");
        }

        WriteMetadata(setting, mutable);
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
    }

    /// <summary>
    /// Renames a template. The virtual id resolves to the active template, so renaming before
    /// materialization creates and saves the list. The template's own name is excluded from the
    /// clash check, so changing only its case, such as Template to template, adds no suffix.
    /// </summary>
    public static WorkflowInboundTemplateMutationResult Rename(JObject setting, WorkflowInboundTemplateRole role, string templateId, string? name)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var mutable = GetMutableForMutation(setting, role, null);
        var template = ResolveTemplate(mutable, templateId);
        if (template is null)
        {
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), "The template to rename no longer exists.");
        }

        template.Name = MakeUniqueName(mutable, name, template.Id);
        WriteMetadata(setting, mutable);
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
    }

    /// <summary>
    /// Removes one template. When the removed template was active, a neighbour becomes active and
    /// is written to the canonical property; removing an inactive template leaves the canonical
    /// property untouched.
    /// </summary>
    public static WorkflowInboundTemplateMutationResult Delete(JObject setting, WorkflowInboundTemplateRole role, string templateId)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var mutable = GetMutableForMutation(setting, role, null);
        var template = ResolveTemplate(mutable, templateId);
        if (template is null)
        {
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), "The template to delete no longer exists.");
        }

        // The list may never become empty. An unmaterialized setting always fails here, because
        // its mutable set holds exactly one template.
        if (mutable.Templates.Count <= 1)
        {
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), "At least one inbound template is required.");
        }

        var index = mutable.Templates.IndexOf(template);
        var wasActive = StringComparer.Ordinal.Equals(mutable.ActiveTemplateId, template.Id);
        mutable.Templates.RemoveAt(index);
        if (wasActive)
        {
            // The replacement takes the removed slot, or the new last slot when the last template
            // was removed. Deleting active index 1 of [A,B,C] leaves [A,C] and picks C; deleting
            // index 2 picks B.
            var replacement = mutable.Templates[Math.Min(index, mutable.Templates.Count - 1)];
            mutable.ActiveTemplateId = replacement.Id;
            if (!TryWriteCanonicalPayload(setting, role, replacement.Payload, out var materializationError))
            {
                // Same partial success as Select: the deletion and the new active id are saved
                // even though the canonical headers could not be updated.
                if (IsDatabaseRole(role))
                {
                    WriteMetadata(setting, mutable);
                    return WorkflowInboundTemplateMutationResult.Success(Read(setting, role), materializationError ?? "The selected row must be valid JSON before its fields can update bindings.");
                }

                return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), materializationError ?? "The replacement template cannot be materialized.");
            }
        }

        WriteMetadata(setting, mutable);
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
    }

    /// <summary>
    /// Replaces the active template's payload, treating null as empty text. The Database Sender
    /// role normalizes the row and stores it without touching the canonical headers. The database
    /// receiver stores an invalid row as typed, and normalizes and projects a valid one to headers.
    /// Every other role stores the text and copies it unchanged to the canonical property.
    /// </summary>
    public static WorkflowInboundTemplateMutationResult UpdateActivePayload(JObject setting, WorkflowInboundTemplateRole role, string? payload)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var canonicalPayload = payload ?? string.Empty;
        var mutable = GetMutableForMutation(setting, role, null);
        // First cannot throw here. GetMutableForMutation returns either a parsed set whose active
        // id was checked to be present, or a fresh set built around its active template.
        var active = mutable.Templates.First(template => StringComparer.Ordinal.Equals(template.Id, mutable.ActiveTemplateId));
        if (IsDatabaseSenderCsvRole(role))
        {
            // The headers are read from the setting rather than from the template, because the
            // sender configuration owns them.
            var canonicalFields = ReadCanonicalPayload(setting, GetCanonicalPropertyName(role));
            // With headers id,name, the payload 7,Ann is stored as "7","Ann". A payload of 7 alone
            // fails with a count mismatch of 1 against 2.
            if (!TryNormalizeDatabaseSenderTracePayload(canonicalPayload, canonicalFields, out var normalizedTrace, out var traceError))
            {
                return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), traceError ?? "The Database Sender simulated response must be one CSV row matching the configured result headers.");
            }

            active.Payload = normalizedTrace;
            WriteMetadata(setting, mutable);
            return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
        }

        if (IsDatabaseRole(role) && !TryProjectDatabaseRow(canonicalPayload, out _, out _, out var databaseValidationError))
        {
            // Preserve malformed JSON as the user's current draft, but do not
            // write it to the canonical payload until the row can be represented safely.
            active.Payload = canonicalPayload;
            WriteMetadata(setting, mutable);
            return WorkflowInboundTemplateMutationResult.Success(Read(setting, role), databaseValidationError ?? "The database row must be valid JSON before its fields can update bindings.");
        }

        if (IsDatabaseRole(role))
        {
            // Only reached with a row that has just parsed as an object, so JObject.Parse cannot
            // throw.
            canonicalPayload = NormalizeDatabaseRow(canonicalPayload);
        }

        active.Payload = canonicalPayload;
        // For the receiver row role this writes the header list taken from the row's property
        // names, so {"id":1,"name":"x"} becomes id,name.
        var writeSucceeded = TryWriteCanonicalPayload(setting, role, canonicalPayload, out var materializationError);
        if (!writeSucceeded)
        {
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), materializationError ?? "The template cannot be materialized.");
        }

        WriteMetadata(setting, mutable);
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role));
    }

    /// <summary>
    /// Produces the text a trace run uses as the inbound message. Non-database roles get the
    /// canonical property after Read has synchronized it. The Database Sender role gets its active
    /// row normalized against the headers. The database receiver gets a fully quoted CSV row whose
    /// columns follow the canonical header order.
    /// </summary>
    public static bool TryGetActiveTracePayload(JObject setting, WorkflowInboundTemplateRole role, out string payload, out string? error)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var set = Read(setting, role);
        if (!IsDatabaseRole(role))
        {
            if (IsDatabaseSenderCsvRole(role))
            {
                if (!TryNormalizeDatabaseSenderTracePayload(set.ActiveTemplate.Payload, ReadCanonicalPayload(setting, set.CanonicalPropertyName), out payload, out error))
                {
                    return false;
                }

                return true;
            }

            payload = ReadCanonicalPayload(setting, set.CanonicalPropertyName);
            error = null;
            return true;
        }

        // Fails for a malformed draft row, which UpdateActivePayload and Select allow to be saved.
        if (!TryParseDatabaseRow(set.ActiveTemplate.Payload, out var row) || row is null)
        {
            payload = string.Empty;
            error = "The database row template must be a valid JSON object.";
            return false;
        }

        // With headers id,name and the row {"name":"Ann","id":7}, the result is "7","Ann". A
        // header missing from the row yields an empty quoted cell "".
        var fieldOrder = ParseCsvFields(ReadCanonicalPayload(setting, set.CanonicalPropertyName));
        payload = string.Join(",", fieldOrder.Select(field =>
        {
            var value = row.GetValue(field, StringComparison.Ordinal);
            return EncodeCsvField(value is null ? string.Empty : DatabaseValueToText(value), alwaysQuote: true);
        }));
        error = null;
        return true;
    }

    /// <summary>
    /// Overload that lets Add generate a fresh GUID for the new template.
    /// </summary>
    public static WorkflowInboundTemplateMutationResult AddPreservingMain(
        JObject setting,
        WorkflowInboundTemplateRole role,
        string? name,
        WorkflowInboundTemplateFormat format,
        out string? addedTemplateId,
        string? payload = null,
        string? csvDelimiter = null)
        => AddPreservingMain(setting, role, name, format, out addedTemplateId, payload, csvDelimiter, null);

    /// <summary>
    /// Adds a template without changing which template is active and without changing the canonical
    /// property. The add runs against a deep clone, so its canonical write and active switch stay
    /// in the clone. Only the resulting list, with the original active id restored, is saved into
    /// the real setting.
    /// </summary>
    internal static WorkflowInboundTemplateMutationResult AddPreservingMain(
        JObject setting,
        WorkflowInboundTemplateRole role,
        string? name,
        WorkflowInboundTemplateFormat format,
        out string? addedTemplateId,
        string? payload,
        string? csvDelimiter,
        Guid? templateId)
    {
        ArgumentNullException.ThrowIfNull(setting);

        addedTemplateId = null;
        var mainSet = GetMutableForMutation(setting, role, null);
        var draft = (JObject)setting.DeepClone();
        // Writing the main set into the clone first fixes the existing template ids. Without it,
        // an unmaterialized setting would draw a different random id in the clone, and the
        // restored active id would point at no stored template.
        WriteMetadata(draft, mainSet);
        var result = Add(draft, role, name, format, payload, csvDelimiter, templateId);
        if (!result.Succeeded)
        {
            // Failures report the original setting, which this method has not changed at that
            // point.
            return WorkflowInboundTemplateMutationResult.Failure(Read(setting, role), result.Error);
        }

        // Add leaves the new template active in the clone, so its id is read from there.
        addedTemplateId = result.State.ActiveTemplate.Id;
        var committed = GetMutableForMutation(draft, role, null);
        // Restores the previous active id; the new template's payload is kept only in the list.
        committed.ActiveTemplateId = mainSet.ActiveTemplateId;
        WriteMetadata(setting, committed);
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role), result.Error);
    }

    /// <summary>
    /// Edits the payload of any template. The active one goes straight through UpdateActivePayload.
    /// Any other template is first selected inside a clone and edited there, so the same
    /// role-specific validation and normalization apply, and only the normalized payload is copied
    /// back.
    /// </summary>
    public static WorkflowInboundTemplateMutationResult UpdatePayload(
        JObject setting,
        WorkflowInboundTemplateRole role,
        string templateId,
        string? payload)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var set = Read(setting, role);
        var peer = set.Templates.FirstOrDefault(item => item.Id == templateId);
        if (peer is null)
        {
            return WorkflowInboundTemplateMutationResult.Failure(set, "The template to edit no longer exists.");
        }

        if (peer.IsActive)
        {
            return UpdateActivePayload(setting, role, payload);
        }

        // Reaching this point means the template is not active. That can only happen with stored
        // metadata, because an unmaterialized snapshot holds only the active virtual peer, and the
        // metadata lookup below relies on this.
        var draft = (JObject)setting.DeepClone();
        var selectResult = Select(draft, role, templateId);
        if (!selectResult.Succeeded)
        {
            return WorkflowInboundTemplateMutationResult.Failure(set, selectResult.Error);
        }

        var updateResult = UpdateActivePayload(draft, role, payload);
        if (!updateResult.Succeeded)
        {
            return WorkflowInboundTemplateMutationResult.Failure(set, updateResult.Error);
        }

        // Writes directly into the stored JSON entry instead of going through WriteMetadata, so
        // the setting's active id and canonical property stay as they were. For a database
        // receiver row that failed to parse, the raw draft text is what gets copied.
        var storedMetadata = (JArray)setting[MetadataPropertyName]!["sets"]?[GetRoleKey(role)]?["templates"]!;
        var storedTemplate = storedMetadata.OfType<JObject>().First(item => item.Value<string>("id") == templateId);
        storedTemplate["payload"] = updateResult.State.ActiveTemplate.Payload;
        return WorkflowInboundTemplateMutationResult.Success(Read(setting, role), updateResult.Error);
    }

    /// <summary>
    /// Computes the trace payload for any template. For a template that is not active, it selects
    /// that template inside a clone and reuses TryGetActiveTracePayload there, so the active
    /// template in the real setting is never switched.
    /// </summary>
    public static bool TryGetTracePayload(
        JObject setting,
        WorkflowInboundTemplateRole role,
        string templateId,
        out string payload,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(setting);

        var current = Read(setting, role);
        if (current.ActiveTemplate.Id == templateId)
        {
            return TryGetActiveTracePayload(setting, role, out payload, out error);
        }

        var draft = (JObject)setting.DeepClone();
        var select = Select(draft, role, templateId);
        if (!select.Succeeded)
        {
            payload = string.Empty;
            error = select.Error;
            return false;
        }

        return TryGetActiveTracePayload(draft, role, out payload, out error);
    }

    /// <summary>
    /// Maps a message type name to a seed format after removing spaces, underscores and hyphens and
    /// ignoring case. "HL7 v2" becomes HL7v2 and maps to Hl7V2, and "hl7-v3" becomes hl7v3 and maps
    /// to Xml. FHIR and DICOM map to Json, and any unmatched or null name falls back to Text.
    /// </summary>
    public static WorkflowInboundTemplateFormat ResolveFormat(string? messageTypeName)
    {
        var normalized = (messageTypeName ?? string.Empty)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);
        if (normalized.Equals("HL7V2", StringComparison.OrdinalIgnoreCase) || normalized.Equals("HL7", StringComparison.OrdinalIgnoreCase))
        {
            return WorkflowInboundTemplateFormat.Hl7V2;
        }

        if (normalized.Equals("JSON", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("FHIR", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("DICOM", StringComparison.OrdinalIgnoreCase))
        {
            return WorkflowInboundTemplateFormat.Json;
        }

        if (normalized.Equals("XML", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("HL7V3", StringComparison.OrdinalIgnoreCase))
        {
            return WorkflowInboundTemplateFormat.Xml;
        }

        if (normalized.Equals("CSV", StringComparison.OrdinalIgnoreCase))
        {
            return WorkflowInboundTemplateFormat.Csv;
        }

        return WorkflowInboundTemplateFormat.Text;
    }

    /// <summary>
    /// Starting payload for a new template. For every format except DatabaseRow, a non-blank
    /// canonical template is returned whatever format was requested; only a blank one falls through
    /// to the fixed samples below.
    /// </summary>
    public static string CreateSeedPayload(
        WorkflowInboundTemplateFormat format,
        string? canonicalTemplate = null,
        string? csvDelimiter = null)
    {
        if (format != WorkflowInboundTemplateFormat.DatabaseRow && !string.IsNullOrWhiteSpace(canonicalTemplate))
        {
            return canonicalTemplate;
        }

        // The HL7 sample separates its segments with a carriage return. The CSV sample joins two
        // values with the given delimiter, a comma by default, so ";" gives value1;value2.
        return format switch
        {
            WorkflowInboundTemplateFormat.Hl7V2 => "MSH|^~\\&|SENDING|FACILITY|RECEIVING|FACILITY|20260101120000||ADT^A01|SAMPLE-1|P|2.5\rPID|1||123456^^^MRN||Sample^Patient",
            WorkflowInboundTemplateFormat.Json => "{\n  \"message\": \"example\"\n}",
            WorkflowInboundTemplateFormat.Xml => "<message>\n  <value>example</value>\n</message>",
            WorkflowInboundTemplateFormat.Csv => "value1" + NormalizeDelimiter(csvDelimiter) + "value2",
            WorkflowInboundTemplateFormat.DatabaseRow => CreateDatabaseSeed(canonicalTemplate),
            _ => "Example message"
        };
    }

    /// <summary>
    /// Validates a JSON object row and projects it two ways, both in property order: a header list
    /// quoted only where a name needs it, and a value row with every cell quoted.
    /// {"id":1,"note":"a,b"} gives id,note and "1","a,b". Blank input counts as {} and yields two
    /// empty strings, while arrays and scalars fail.
    /// </summary>
    public static bool TryProjectDatabaseRow(string? jsonObjectRow, out string canonicalFields, out string traceCsvRow, out string? error)
    {
        canonicalFields = string.Empty;
        traceCsvRow = string.Empty;
        error = null;

        JObject row;
        try
        {
            if (JToken.Parse(string.IsNullOrWhiteSpace(jsonObjectRow) ? "{}" : jsonObjectRow!) is not JObject @object)
            {
                error = "The database row template must be a JSON object.";
                return false;
            }

            row = @object;
        }
        catch (JsonException exception)
        {
            error = $"The database row template is not valid JSON: {exception.Message}";
            return false;
        }

        var properties = row.Properties().ToList();
        canonicalFields = string.Join(",", properties.Select(property => EncodeCsvField(property.Name, alwaysQuote: false)));
        traceCsvRow = string.Join(",", properties.Select(property => EncodeCsvField(DatabaseValueToText(property.Value), alwaysQuote: true)));
        return true;
    }

    /// <summary>
    /// Covers only the receiver row role. The Database Sender role is detected by
    /// IsDatabaseSenderCsvRole and follows CSV rules instead.
    /// </summary>
    public static bool IsDatabaseRole(WorkflowInboundTemplateRole role)
        => role is WorkflowInboundTemplateRole.DatabaseReceiverInputRow;

    private static bool IsDatabaseSenderCsvRole(WorkflowInboundTemplateRole role)
        => role is WorkflowInboundTemplateRole.DatabaseSenderInboundResponseRow;

    /// <summary>
    /// Picks the response role by matching the type name as a case-insensitive substring, checked
    /// in the order shown. Flags count only when stored as JSON booleans. MLLP needs
    /// WaitForResponse (default true) and UseResponse (default false), and HTTP needs
    /// WaitForResponse. A web service also needs ManualConfiguration or an Operation object. The
    /// database sender needs ResponseNotAvailable explicitly false, so a missing or null flag
    /// returns false.
    /// </summary>
    public static bool TryResolveSenderInboundResponseRole(JObject setting, string? typeName, out WorkflowInboundTemplateRole role)
    {
        ArgumentNullException.ThrowIfNull(setting);

        // This predicate is the enabled-response gate: a sender whose
        // response is disabled yields false.
        role = WorkflowInboundTemplateRole.ReceiverInputMessage;
        var type = typeName ?? string.Empty;
        if (type.Contains("MllpSenderSetting", StringComparison.OrdinalIgnoreCase))
        {
            if (!GetBooleanOrDefault(setting, "WaitForResponse", defaultValue: true)
                || !GetBooleanOrDefault(setting, "UseResponse", defaultValue: false))
            {
                return false;
            }

            role = WorkflowInboundTemplateRole.SenderInboundResponseMessage;
            return true;
        }

        if (type.Contains("HttpSenderSetting", StringComparison.OrdinalIgnoreCase))
        {
            if (!GetBooleanOrDefault(setting, "WaitForResponse", defaultValue: true))
            {
                return false;
            }

            role = WorkflowInboundTemplateRole.SenderInboundResponseMessage;
            return true;
        }

        if (type.Contains("WebServiceSenderSetting", StringComparison.OrdinalIgnoreCase))
        {
            if ((!GetBooleanOrDefault(setting, "ManualConfiguration", defaultValue: false)
                    && setting["Operation"] is not JObject)
                || !GetBooleanOrDefault(setting, "WaitForResponse", defaultValue: true))
            {
                return false;
            }

            role = WorkflowInboundTemplateRole.SenderInboundResponseMessage;
            return true;
        }

        if (type.Contains("DatabaseSenderSetting", StringComparison.OrdinalIgnoreCase)
            && setting["ResponseNotAvailable"]?.Value<bool?>() is false)
        {
            // The Database Sender CSV result contract is itself the inbound
            // response model when the returned rows are available.
            role = WorkflowInboundTemplateRole.DatabaseSenderInboundResponseRow;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Receiver roles share ReceivedMessageTemplate and sender roles share ResponseMessageTemplate,
    /// but their template lists are stored apart under the keys from GetRoleKey.
    /// </summary>
    public static string GetCanonicalPropertyName(WorkflowInboundTemplateRole role)
        => role switch
        {
            WorkflowInboundTemplateRole.ReceiverInputMessage => "ReceivedMessageTemplate",
            WorkflowInboundTemplateRole.DatabaseReceiverInputRow => "ReceivedMessageTemplate",
            WorkflowInboundTemplateRole.SenderInboundResponseMessage => "ResponseMessageTemplate",
            WorkflowInboundTemplateRole.DatabaseSenderInboundResponseRow => "ResponseMessageTemplate",
            _ => throw new ArgumentOutOfRangeException(nameof(role), role, null)
        };

    /// <summary>
    /// Entry point of every mutation. A valid stored list is returned with its active payload
    /// synchronized from the canonical property. Otherwise a one-template set is built in memory
    /// and nothing is saved until the caller runs WriteMetadata. A random id is drawn on each such
    /// call, so two calls on an unmaterialized setting return different ids.
    /// </summary>
    private static MutableTemplateSet GetMutableForMutation(
        JObject setting,
        WorkflowInboundTemplateRole role,
        string? initialName,
        Guid? initialTemplateId = null)
    {
        var canonicalPropertyName = GetCanonicalPropertyName(role);
        var canonicalPayload = ReadCanonicalPayload(setting, canonicalPropertyName);
        if (TryReadMaterialized(setting, role, out var materialized))
        {
            SynchronizeActiveFromCanonical(materialized!, role, canonicalPayload);
            return materialized!;
        }

        // The first named template adopts the current canonical payload. This
        // preserves existing settings without requiring a migration.
        var initialPayload = IsDatabaseRole(role) ? CreateDatabaseSeed(canonicalPayload) : IsDatabaseSenderCsvRole(role) ? CreateDatabaseSenderTraceSeed(canonicalPayload) : canonicalPayload;
        var id = (initialTemplateId ?? Guid.NewGuid()).ToString("D", CultureInfo.InvariantCulture);
        return new MutableTemplateSet(role, id, new List<MutableTemplate>
        {
            new(id, NormalizeName(initialName, DefaultTemplateName), initialPayload)
        });
    }

    /// <summary>
    /// Parses the stored list for one role and tolerates damage. Non-object entries, ids that are
    /// not GUIDs and repeated ids (the first one wins) are skipped. Blank names become "Template N"
    /// by position among the kept entries, and non-string payloads are kept as compact JSON. It
    /// returns false when the structure is missing, the active id is blank, no entry survives, or
    /// the active id is not among the survivors. The next save then replaces the stored entry.
    /// </summary>
    private static bool TryReadMaterialized(JObject setting, WorkflowInboundTemplateRole role, out MutableTemplateSet? result)
    {
        result = null;
        if (setting[MetadataPropertyName] is not JObject metadata
            || metadata["sets"] is not JObject sets
            || sets[GetRoleKey(role)] is not JObject roleMetadata
            || roleMetadata["templates"] is not JArray templates)
        {
            return false;
        }

        var activeId = roleMetadata.Value<string>("activeTemplateId");
        if (string.IsNullOrWhiteSpace(activeId))
        {
            return false;
        }

        var parsed = new List<MutableTemplate>();
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var token in templates)
        {
            if (token is not JObject item)
            {
                continue;
            }

            var id = item.Value<string>("id");
            if (!Guid.TryParse(id, out _) || !seenIds.Add(id!))
            {
                continue;
            }

            var name = NormalizeName(item.Value<string>("name"), $"Template {parsed.Count + 1}");
            var payload = item["payload"]?.Type == JTokenType.String
                ? item.Value<string>("payload") ?? string.Empty
                : item["payload"]?.ToString(Formatting.None) ?? string.Empty;
            parsed.Add(new MutableTemplate(id!, name, payload));
        }

        if (parsed.Count == 0 || parsed.All(template => !StringComparer.Ordinal.Equals(template.Id, activeId)))
        {
            return false;
        }

        result = new MutableTemplateSet(role, activeId!, parsed);
        return true;
    }

    /// <summary>
    /// Reconciles only the active template with the canonical property; every other template keeps
    /// its stored payload. Non-database roles copy the canonical text unchanged.
    /// </summary>
    private static void SynchronizeActiveFromCanonical(MutableTemplateSet set, WorkflowInboundTemplateRole role, string canonicalPayload)
    {
        var active = set.Templates.First(template => StringComparer.Ordinal.Equals(template.Id, set.ActiveTemplateId));
        if (IsDatabaseSenderCsvRole(role))
        {
            // The Database_Sender result contract owns the canonical ordered
            // headers. Preserve the known positional samples by header index,
            // trimming or padding only the sample set.
            active.Payload = ReconcileDatabaseSenderTraceRow(active.Payload, canonicalPayload);
            return;
        }

        if (!IsDatabaseRole(role))
        {
            active.Payload = canonicalPayload;
            return;
        }

        // Database receivers use positional CSV as canonical. Preserve every
        // sample for headers that remain, add missing canonical headers, and
        // drop only headers deleted from the ordered result contract.
        if (TryParseDatabaseRow(active.Payload, out _))
        {
            active.Payload = ReconcileDatabaseRow(active.Payload, canonicalPayload);
        }
    }

    /// <summary>
    /// Rebuilds the row with exactly the canonical headers, in their order, carrying values over by
    /// exact name and filling new headers with empty strings. Stored {"a":"1","b":2} with headers
    /// b,c gives {"b":2,"c":""}. Blank and repeated headers are skipped, and an unparsable or
    /// non-object stored payload starts from an empty row.
    /// </summary>
    private static string ReconcileDatabaseRow(string? storedPayload, string? canonicalFields)
    {
        JObject oldRow;
        try
        {
            oldRow = JToken.Parse(string.IsNullOrWhiteSpace(storedPayload) ? "{}" : storedPayload!) as JObject ?? new JObject();
        }
        catch (JsonException)
        {
            oldRow = new JObject();
        }

        var directives = ParseCsvFields(canonicalFields);
        var reconciled = new JObject();
        foreach (var field in directives)
        {
            if (!string.IsNullOrEmpty(field) && reconciled.Property(field, StringComparison.Ordinal) is null)
            {
                var oldValue = oldRow.GetValue(field, StringComparison.Ordinal);
                // DeepClone keeps the old token type, such as a number, instead of turning it into
                // text.
                reconciled.Add(field, oldValue?.DeepClone() ?? string.Empty);
            }
        }

        return reconciled.ToString(Formatting.Indented);
    }

    /// <summary>
    /// Snapshot used before materialization: one active peer with the virtual id and the default
    /// name. Its payload is derived from the canonical property the same way GetMutableForMutation
    /// seeds a new set.
    /// </summary>
    private static WorkflowInboundTemplateSet CreateVirtualSet(
        WorkflowInboundTemplateRole role,
        string canonicalPropertyName,
        string canonicalPayload)
    {
        var payload = IsDatabaseRole(role) ? CreateDatabaseSeed(canonicalPayload) : IsDatabaseSenderCsvRole(role) ? CreateDatabaseSenderTraceSeed(canonicalPayload) : canonicalPayload;
        return new WorkflowInboundTemplateSet(role, canonicalPropertyName, new[]
        {
            new WorkflowInboundTemplatePeer(VirtualTemplateId, DefaultTemplateName, payload, isActive: true, isVirtual: true)
        });
    }

    /// <summary>
    /// Copies the mutable set into a read-only peer list, marking a peer active by an ordinal
    /// comparison of its id with ActiveTemplateId.
    /// </summary>
    private static WorkflowInboundTemplateSet ToSnapshot(MutableTemplateSet set, string canonicalPropertyName)
    {
        IReadOnlyList<WorkflowInboundTemplatePeer> templates = set.Templates.Select(template =>
            new WorkflowInboundTemplatePeer(
                template.Id,
                template.Name,
                template.Payload,
                StringComparer.Ordinal.Equals(template.Id, set.ActiveTemplateId),
                isVirtual: false)).ToArray();
        return new WorkflowInboundTemplateSet(set.Role, canonicalPropertyName, templates);
    }

    /// <summary>
    /// Saves one role's list by replacing that role's entry as a whole, leaving other roles'
    /// entries and unrelated setting properties in place. An existing metadata object is edited in
    /// place. A missing one, or a property holding something other than an object, is replaced by a
    /// new object assigned at the end.
    /// </summary>
    private static void WriteMetadata(JObject setting, MutableTemplateSet set)
    {
        var shouldAssignMetadata = setting[MetadataPropertyName] is not JObject;
        var metadata = setting[MetadataPropertyName] as JObject ?? new JObject();
        var sets = metadata["sets"] as JObject;
        if (sets is null)
        {
            sets = new JObject();
            metadata["sets"] = sets;
        }

        metadata["schemaVersion"] = SchemaVersion;
        sets[GetRoleKey(set.Role)] = new JObject
        {
            ["activeTemplateId"] = set.ActiveTemplateId,
            ["templates"] = new JArray(set.Templates.Select(template => new JObject
            {
                ["id"] = template.Id,
                ["name"] = template.Name,
                ["payload"] = template.Payload
            }))
        };
        if (shouldAssignMetadata)
        {
            setting[MetadataPropertyName] = metadata;
        }
    }

    /// <summary>
    /// Writes the active payload into the role's canonical property. The Database Sender role
    /// returns success without writing anything. The receiver row role writes the header list
    /// projected from the JSON object, not the JSON itself, and fails without writing when the row
    /// does not parse. Every other role writes the payload unchanged.
    /// </summary>
    private static bool TryWriteCanonicalPayload(JObject setting, WorkflowInboundTemplateRole role, string peerPayload, out string? error)
    {
        if (IsDatabaseSenderCsvRole(role))
        {
            error = null;
            return true;
        }

        var canonicalPayload = peerPayload;
        if (IsDatabaseRole(role))
        {
            if (!TryProjectDatabaseRow(peerPayload, out canonicalPayload, out _, out error))
            {
                return false;
            }
        }

        var propertyName = GetCanonicalPropertyName(role);
        setting[propertyName] = canonicalPayload;
        error = null;
        return true;
    }

    /// <summary>
    /// A string property yields its text, any other token such as an object yields compact JSON,
    /// and a missing property yields an empty string.
    /// </summary>
    private static string ReadCanonicalPayload(JObject setting, string propertyName)
        => setting[propertyName]?.Type == JTokenType.String
            ? setting.Value<string>(propertyName) ?? string.Empty
            : setting[propertyName]?.ToString(Formatting.None) ?? string.Empty;

    /// <summary>
    /// Treats the virtual id as the active template, so Rename and Delete work on the peer returned
    /// before materialization.
    /// </summary>
    private static MutableTemplate? ResolveTemplate(MutableTemplateSet set, string templateId)
    {
        if (StringComparer.Ordinal.Equals(templateId, VirtualTemplateId))
        {
            return set.Templates.FirstOrDefault(template => StringComparer.Ordinal.Equals(template.Id, set.ActiveTemplateId));
        }

        return set.Templates.FirstOrDefault(template => StringComparer.Ordinal.Equals(template.Id, templateId));
    }

    /// <summary>
    /// Appends " (2)", " (3)" and so on until no other template has the same name, ignoring case.
    /// With Template and Template (2) present, a request for template yields template (3). A blank
    /// request becomes "Template N", where N is one more than the template count, and that default
    /// is also checked for clashes.
    /// </summary>
    private static string MakeUniqueName(MutableTemplateSet set, string? requestedName, string? exceptTemplateId)
    {
        var baseName = NormalizeName(requestedName, $"Template {set.Templates.Count + 1}");
        var candidate = baseName;
        var suffix = 2;
        while (set.Templates.Any(template => !StringComparer.Ordinal.Equals(template.Id, exceptTemplateId)
            && StringComparer.OrdinalIgnoreCase.Equals(template.Name, candidate)))
        {
            candidate = $"{baseName} ({suffix++})";
        }

        return candidate;
    }

    private static string NormalizeName(string? name, string fallback)
        => string.IsNullOrWhiteSpace(name) ? fallback : name!.Trim();

    /// <summary>
    /// Only a JSON boolean token is read; a string such as "true" or a null falls back to the
    /// default.
    /// </summary>
    private static bool GetBooleanOrDefault(JObject setting, string propertyName, bool defaultValue)
        => setting[propertyName]?.Type == JTokenType.Boolean ? setting[propertyName]!.Value<bool>() : defaultValue;

    /// <summary>
    /// Key of each role's entry under the metadata sets object.
    /// </summary>
    private static string GetRoleKey(WorkflowInboundTemplateRole role) => role switch
    {
        WorkflowInboundTemplateRole.ReceiverInputMessage => "receiverInputMessage",
        WorkflowInboundTemplateRole.SenderInboundResponseMessage => "senderInboundResponseMessage",
        WorkflowInboundTemplateRole.DatabaseReceiverInputRow => "databaseReceiverInputRow",
        WorkflowInboundTemplateRole.DatabaseSenderInboundResponseRow => "databaseSenderInboundResponseRow",
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, null)
    };

    /// <summary>
    /// Throws on invalid JSON or a non-object, so callers validate with TryProjectDatabaseRow
    /// first.
    /// </summary>
    private static string NormalizeDatabaseRow(string payload)
        => JObject.Parse(string.IsNullOrWhiteSpace(payload) ? "{}" : payload).ToString(Formatting.Indented);

    /// <summary>
    /// True only for a JSON object. Blank text counts as {}, while arrays, scalars and parse errors
    /// give false.
    /// </summary>
    private static bool TryParseDatabaseRow(string? payload, out JObject? row)
    {
        row = null;
        try
        {
            row = JToken.Parse(string.IsNullOrWhiteSpace(payload) ? "{}" : payload!) as JObject;
            return row is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds an indented object with an empty string for each header, skipping blank and repeated
    /// names, so a,b,a, gives {"a":"","b":""}.
    /// </summary>
    private static string CreateDatabaseSeed(string? canonicalFields)
    {
        var row = new JObject();
        foreach (var field in ParseCsvFields(canonicalFields))
        {
            if (!string.IsNullOrEmpty(field) && row.Property(field, StringComparison.Ordinal) is null)
            {
                row.Add(field, string.Empty);
            }
        }

        return row.ToString(Formatting.Indented);
    }

    /// <summary>
    /// One empty quoted cell per non-blank header; no headers give an empty string.
    /// </summary>
    private static string CreateDatabaseSenderTraceSeed(string? canonicalFields)
        => string.Join(",", ParseCsvFields(canonicalFields).Where(field => !string.IsNullOrEmpty(field)).Select(_ => "\"\""));

    /// <summary>
    /// Keeps a stored row that already matches the header count. Otherwise it keeps values by
    /// position, trimming extras or padding with empty cells. Stored "x","y","z" with headers a,b
    /// becomes "x","y", and with four headers it gains a fourth "". Unparsable CSV contributes no
    /// values, and no headers give an empty string.
    /// </summary>
    private static string ReconcileDatabaseSenderTraceRow(string? storedPayload, string? canonicalFields)
    {
        if (TryNormalizeDatabaseSenderTracePayload(storedPayload, canonicalFields, out var normalized, out _))
        {
            return normalized;
        }

        var fields = ParseCsvFields(canonicalFields).Where(field => !string.IsNullOrEmpty(field)).ToArray();
        if (fields.Length == 0)
        {
            return string.Empty;
        }

        IReadOnlyList<string> existing = Array.Empty<string>();
        if (TryParseCsvRow(storedPayload, out var parsedExisting, out _))
        {
            existing = parsedExisting;
        }

        return string.Join(",", fields.Select((_, index) => EncodeCsvField(index < existing.Count ? existing[index] : string.Empty, alwaysQuote: true)));
    }

    /// <summary>
    /// Turns a payload into one fully quoted CSV row with exactly one value per non-blank header;
    /// missing names in a legacy object become empty values. With headers id,name, the payload
    /// 7,"A""B" gives "7","A""B".
    /// </summary>
    private static bool TryNormalizeDatabaseSenderTracePayload(
        string? payload,
        string? canonicalFields,
        out string normalizedCsvRow,
        out string? error)
    {
        normalizedCsvRow = string.Empty;
        error = null;
        var fields = ParseCsvFields(canonicalFields).Where(field => !string.IsNullOrEmpty(field)).ToArray();
        if (fields.Length == 0)
        {
            error = "Configure the Database Sender ordered result headers before supplying a simulated CSV response row.";
            return false;
        }

        IReadOnlyList<string> values;
        var text = payload ?? string.Empty;
        if (text.TrimStart().StartsWith("{", StringComparison.Ordinal))
        {
            // A legacy JSON row keeps its own column order, so select its
            // values by canonical header name.
            if (!TryParseDatabaseRow(text, out var legacyRow) || legacyRow is null)
            {
                error = "The Database Sender simulated response must be CSV, not JSON.";
                return false;
            }

            values = fields.Select(header => legacyRow.GetValue(header, StringComparison.Ordinal) is { } value ? DatabaseValueToText(value) : string.Empty).ToArray();
        }
        else if (!TryParseCsvRow(text, out values, out error))
        {
            return false;
        }

        // Empty text parses as one empty value, so it passes only when exactly one header is
        // configured.
        if (values.Count != fields.Length)
        {
            error = $"The Database Sender simulated CSV response has {values.Count} values but the configured result-row header list has {fields.Length}.";
            return false;
        }

        normalizedCsvRow = string.Join(",", values.Select(value => EncodeCsvField(value, alwaysQuote: true)));
        return true;
    }

    /// <summary>
    /// Strict single-row parser. Any CR or LF fails, and a quoted field must close and be followed
    /// by a comma or the end. Doubled quotes inside a quoted field become one quote, and a quote
    /// inside an unquoted field fails. a,"b""c", gives a, b"c and an empty value. Unquoted fields
    /// are not trimmed, and empty text yields one empty value.
    /// </summary>
    private static bool TryParseCsvRow(string? payload, out IReadOnlyList<string> values, out string? error)
    {
        var text = payload ?? string.Empty;
        var parsed = new List<string>();
        // values refers to the list being filled, so on failure the caller sees the fields parsed
        // so far.
        values = parsed;
        error = null;
        if (text.IndexOfAny(new[] { '\r', '\n' }) >= 0)
        {
            error = "The Database Sender simulated response must contain exactly one CSV row.";
            return false;
        }

        var index = 0;
        while (true)
        {
            var field = new StringBuilder();
            if (index < text.Length && text[index] == '"')
            {
                index++;
                var closed = false;
                while (index < text.Length)
                {
                    var character = text[index++];
                    if (character != '"')
                    {
                        field.Append(character);
                        continue;
                    }

                    if (index < text.Length && text[index] == '"')
                    {
                        field.Append('"');
                        index++;
                        continue;
                    }

                    closed = true;
                    break;
                }

                if (!closed || (index < text.Length && text[index] != ','))
                {
                    error = "The Database Sender simulated response contains malformed CSV quoting.";
                    return false;
                }
            }
            else
            {
                while (index < text.Length && text[index] != ',')
                {
                    if (text[index] == '"')
                    {
                        error = "The Database Sender simulated response contains malformed CSV quoting.";
                        return false;
                    }

                    field.Append(text[index++]);
                }
            }

            parsed.Add(field.ToString());
            if (index >= text.Length)
            {
                return true;
            }

            // A trailing comma is read as a final empty field.
            index++;
            if (index == text.Length)
            {
                parsed.Add(string.Empty);
                return true;
            }
        }
    }

    /// <summary>
    /// Text used for one CSV cell. Null becomes empty, strings lose their JSON quoting, and
    /// booleans are lowercase. Numbers use the invariant culture, so 1.5 never becomes 1,5. Dates
    /// keep their JSON form without the surrounding quotes, and objects or arrays become compact
    /// JSON.
    /// </summary>
    private static string DatabaseValueToText(JToken value) => value.Type switch
    {
        JTokenType.Null or JTokenType.Undefined => string.Empty,
        JTokenType.String => value.Value<string>() ?? string.Empty,
        JTokenType.Boolean => value.Value<bool>() ? "true" : "false",
        JTokenType.Integer => Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture) ?? string.Empty,
        JTokenType.Float => Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture) ?? string.Empty,
        JTokenType.Date => value.ToString(Formatting.None).Trim('"'),
        _ => value.ToString(Formatting.None)
    };

    /// <summary>
    /// With alwaysQuote false, a value is quoted only if it contains a comma, quote, CR or LF.
    /// Quoting doubles inner quotes, so a"b becomes "a""b".
    /// </summary>
    private static string EncodeCsvField(string value, bool alwaysQuote)
    {
        if (!alwaysQuote && value.IndexOfAny([',', '"', '\r', '\n']) < 0)
        {
            return value;
        }

        return $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }

    /// <summary>
    /// Lenient header parser that never fails. A quote toggles quoted mode wherever it appears, a
    /// doubled quote inside quotes is taken literally, and commas split only outside quotes. Fields
    /// are not trimmed, so "a, b" yields a and a field with a leading space. A trailing comma
    /// yields a final empty field, and blank input yields no fields.
    /// </summary>
    private static IReadOnlyList<string> ParseCsvFields(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return Array.Empty<string>();
        }

        var fields = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < csv.Length; index++)
        {
            var character = csv[index];
            if (character == '"')
            {
                if (quoted && index + 1 < csv.Length && csv[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                    continue;
                }

                quoted = !quoted;
                continue;
            }

            if (character == ',' && !quoted)
            {
                fields.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(character);
        }

        fields.Add(current.ToString());
        return fields;
    }

    /// <summary>
    /// A null or empty delimiter falls back to a comma; any other string, even whitespace, is used
    /// as given.
    /// </summary>
    private static string NormalizeDelimiter(string? delimiter)
        => string.IsNullOrEmpty(delimiter) ? "," : delimiter;

    /// <summary>
    /// Working copy of one role's list, built by GetMutableForMutation and saved by WriteMetadata.
    /// Mutators change ActiveTemplateId and Templates in place before saving.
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

    /// <summary>
    /// One template entry. Id never changes after construction, while Name and Payload are
    /// reassigned by renames and payload updates.
    /// </summary>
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
}
