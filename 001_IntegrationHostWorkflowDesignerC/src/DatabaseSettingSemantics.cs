/*
 * Validates one edit request against a Database receiver or sender setting and turns it into an
 * undoable change set for the workflow document. TryReadPublicPayload pulls the setting id and
 * requested changes out of a request; Build then resolves the setting and checks every property
 * against per-kind type tables. It also rebuilds SQL parameter rows from the query's parameter
 * tokens and writes only real differences into deep clones of the document and editor state.
 * FinalizeChange derives a change set from those clones and replays it on the original state to
 * prove it reproduces them. Parameter rows dropped by a query edit are cached in the editor state
 * under "deletedSqlParameterRows", so they come back if their token reappears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Stateless helper; every method works on its arguments or on deep clones of them, and the
/// caller's document and editor state objects are only read.
/// </summary>
internal static class DatabaseSettingSemantics
{
    /// <summary>
    /// Pseudo-property accepted in a change request but never written into the setting; Build
    /// stores its value ("auto" or "custom") in the editor state's "nameModes" map, keyed by
    /// setting id.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";

    /// <summary>
    /// Receiver and sender names are compared only up to the first comma and ignoring case, so
    /// assembly-qualified type names still match.
    /// </summary>
    private const string ReceiverType = "DravaZo.Functions.Settings.Receivers.DatabaseReceiverSetting";
    private const string SenderType = "DravaZo.Functions.Settings.Senders.DatabaseSenderSetting";
    /// <summary>
    /// Unlike the two setting types, this full type string is compared exactly by
    /// ValidateParameterProperty and is written as the "$type" of newly created rows.
    /// </summary>
    private const string ParameterType =
        "DravaZo.Functions.Settings.Senders.DatabaseSettingParameter, DravaZoWorkflow";

    /// <summary>
    /// Properties editable on both setting kinds, each with the JSON token types it may carry; a
    /// change naming a property absent from this table and from the kind table is rejected. A null
    /// "Parameters" passes the check but has no effect by itself, because Build skips that key when
    /// copying and rebuilds rows only from an array or a query change.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SharedPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Name"] = new[] { JTokenType.String },
            ["Enabled"] = new[] { JTokenType.Boolean },
            ["ConnectionString"] = new[] { JTokenType.String },
            ["DataProvider"] = new[] { JTokenType.Integer },
            ["CommandTimeout"] = new[] { JTokenType.Integer },
            ["SqlQuery"] = new[] { JTokenType.String },
            ["Parameters"] = new[] { JTokenType.Array, JTokenType.Null },
            ["MessageQueueId"] = new[] { JTokenType.Integer },
            [NameModeChangeProperty] = new[] { JTokenType.String }
        };

    /// <summary>
    /// Sender-only properties; MessageTemplate is also the text that parameter tokens are extracted
    /// from for senders.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SenderPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["MessageTemplate"] = new[] { JTokenType.String }
        };

    /// <summary>
    /// Receiver-only properties; PollingInterval accepts text or numbers because Build normalizes
    /// it to constant TimeSpan text, and ExecutePostProcessQuery additionally drives
    /// TransformersNotAvailable.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ReceiverPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["PostExecutionSqlQuery"] = new[] { JTokenType.String },
            ["PostExecutionParameters"] = new[] { JTokenType.Array, JTokenType.Null },
            ["PollingInterval"] = new[] { JTokenType.String, JTokenType.Float, JTokenType.Integer },
            ["ExecutePostProcessQuery"] = new[] { JTokenType.Boolean }
        };

    /// <summary>
    /// Allowed types for the properties of one parameter row; TryMergeParameterRow checks only
    /// values that differ from the row being merged into, and Name is always overwritten by the
    /// matched query token.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ParameterPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["$type"] = new[] { JTokenType.String },
            ["Name"] = new[] { JTokenType.String },
            ["Value"] = new[] { JTokenType.String },
            ["FromType"] = new[] { JTokenType.Integer },
            ["FromDirection"] = new[] { JTokenType.Integer },
            ["FromSetting"] = new[] { JTokenType.String },
            ["FromNamespaces"] = new[] { JTokenType.Object },
            ["IsValid"] = new[] { JTokenType.Boolean },
            ["Start"] = new[] { JTokenType.Integer },
            ["PaddingChar"] = new[] { JTokenType.String },
            ["PaddingLength"] = new[] { JTokenType.Integer },
            ["End"] = new[] { JTokenType.Integer },
            ["Encoding"] = new[] { JTokenType.Integer },
            ["TextFormat"] = new[] { JTokenType.Integer },
            ["Truncation"] = new[] { JTokenType.Integer },
            ["TruncationLength"] = new[] { JTokenType.Integer },
            ["TruncationEllipsis"] = new[] { JTokenType.Boolean }
        };

    /// <summary>
    /// Accepts only an object with exactly the properties settingId and changes; settingId must be
    /// a string parsing to a non-empty GUID and changes a non-empty object. For example, a payload
    /// whose changes is {} fails. On success the changes are a deep clone, so later edits never
    /// touch the request token.
    /// </summary>
    internal static bool TryReadPublicPayload(JToken? payloadToken, out Guid settingId, out JObject changes)
    {
        settingId = Guid.Empty;
        changes = new JObject();

        if (payloadToken is JObject payload &&
            payload.Properties().Count() == 2 &&
            !payload.Properties().Any(property => property.Name is not ("settingId" or "changes")) &&
            payload["settingId"] is { Type: JTokenType.String } settingToken &&
            Guid.TryParse(settingToken.Value<string>(), out settingId) &&
            settingId != Guid.Empty &&
            payload["changes"] is JObject requestedChanges &&
            requestedChanges.Properties().Any())
        {
            changes = (JObject)requestedChanges.DeepClone();
            return true;
        }

        // Guid.TryParse may already have filled settingId before a later condition failed, so it
        // is reset to keep the failure output uniform.
        settingId = Guid.Empty;
        return false;
    }

    /// <summary>
    /// Runs every check in order (history group, setting resolution, setting kind, property types,
    /// name mode, provider, parameter rows, post-execution rows, polling interval) before touching
    /// any clone. It returns a rejection with a diagnostic, a NoChange result, or whatever
    /// FinalizeChange yields.
    /// </summary>
    internal static DatabaseSettingBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        Guid? historyGroupId,
        Guid settingId,
        JObject changes)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(changes);

        // Any history group id, even an empty GUID, is rejected, so each edit stays a single undo
        // step.
        if (historyGroupId is not null)
        {
            return Rejected(
                "command.database.group.invalid",
                "A Database setting edit is one discrete history item and cannot join a history group.",
                settingId);
        }

        // When resolution fails or gives no entry, the projection's own diagnostic is passed
        // through unchanged.
        if (!state.Projection.TryResolveLogicalActivity(
                settingId,
                requireRuntimeShape: false,
                out WorkflowSettingEntry? entry,
                out WorkflowDiagnostic? selectionDiagnostic) ||
            entry is null)
        {
            return new DatabaseSettingBuildResult(
                DatabaseSettingBuildStatus.Rejected,
                null,
                null,
                selectionDiagnostic);
        }

        bool isReceiver = IsExactSettingType(entry.TypeName, ReceiverType);
        bool isSender = IsExactSettingType(entry.TypeName, SenderType);
        if (!isReceiver && !isSender)
        {
            return Rejected(
                "command.database.target.unsupported",
                $"Setting '{settingId:D}' is not a Database receiver or sender.",
                settingId,
                entry.JsonPointer);
        }

        // Each requested key must appear in the shared table or the table for this kind, with a
        // matching token type; for example, MessageTemplate sent to a receiver, or PollingInterval
        // sent to a sender, is rejected here.
        foreach (JProperty change in changes.Properties())
        {
            if (!TryGetAllowedTypes(change.Name, isReceiver, out JTokenType[] allowedTypes) ||
                !allowedTypes.Contains(change.Value.Type))
            {
                return Rejected(
                    "command.database.change.invalid",
                    $"Database {(isReceiver ? "receiver" : "sender")} property '{change.Name}' is not editable by this command or has an invalid JSON type.",
                    settingId,
                    entry.JsonPointer + "/" + change.Name);
            }
        }

        // The type loop above already guaranteed a string, so reading it as text cannot fail; an
        // absent key gives null and skips the check.
        string? requestedNameMode = changes[NameModeChangeProperty]?.Value<string>();
        if (requestedNameMode is not null and not ("auto" or "custom"))
        {
            return Rejected(
                "command.database.nameMode.invalid",
                $"{NameModeChangeProperty} must be 'auto' or 'custom'.",
                settingId,
                entry.JsonPointer);
        }

        // TryReadInt requires an integer token that fits in an int, so 8, -1 or a value beyond int
        // range are all rejected.
        if (changes["DataProvider"] is { } providerToken &&
            (!TryReadInt(providerToken, out int requestedProvider) || requestedProvider is < 0 or > 7))
        {
            return Rejected(
                "command.database.provider.invalid",
                "DataProvider must be one of the eight WPF Database providers.",
                settingId,
                entry.JsonPointer + "/DataProvider");
        }

        // Read from the unmodified document, so prefix and existing rows describe the setting as
        // it is before this edit.
        JObject currentDatabaseSetting = WorkflowTemplateTextSemantics.GetPatternSetting(
            state.Document,
            entry.PatternIndex);
        // The provider decides the parameter prefix: a requested value wins, then the stored
        // value, then 0. Provider 1 gives ":" and every other value gives "@". Changing only
        // DataProvider does not rebuild parameter rows, because rebuilding is triggered solely by
        // query or parameter changes.
        JToken? providerForPrefix = changes["DataProvider"];
        int effectiveProvider = providerForPrefix is not null && TryReadInt(providerForPrefix, out int providerValue)
            ? providerValue
            : currentDatabaseSetting["DataProvider"] is { } currentProviderToken && TryReadInt(currentProviderToken, out int currentProvider)
                ? currentProvider
                : 0;
        string prefix = effectiveProvider == 1 ? ":" : "@";

        // The editor state is cloned so the deleted-row cache can be edited freely; a missing or
        // non-object cache is replaced by an empty object, and that replacement alone already
        // makes the state differ from the original.
        JObject editorState = (JObject)state.EditorState.DeepClone();
        JObject deletedRows = editorState["deletedSqlParameterRows"] as JObject ?? new JObject();
        if (editorState["deletedSqlParameterRows"] is not JObject)
        {
            editorState["deletedSqlParameterRows"] = deletedRows;
        }

        // Receivers take tokens from SqlQuery and senders from MessageTemplate; the requested text
        // wins over the stored text, and an absent query becomes empty, which yields no tokens and
        // therefore no rows.
        string queryPropertyName = isReceiver ? "SqlQuery" : "MessageTemplate";
        string workingQuery = changes[queryPropertyName]?.Value<string>() ??
            currentDatabaseSetting[queryPropertyName]?.Value<string>() ??
            string.Empty;

        JArray? parameterInput = changes["Parameters"] as JArray;
        JArray? mergedParameters = null;
        // Rows are rebuilt when the query property is present in the request, even with its old
        // value, or when an array of rows is supplied. queryChanged depends only on the query key
        // and controls caching of orphaned rows.
        bool rewriteParameters = changes.Property(queryPropertyName, StringComparison.Ordinal) is not null ||
                                 parameterInput is not null;
        if (rewriteParameters &&
            !TryBuildParameterRows(
                currentDatabaseSetting["Parameters"] as JArray,
                parameterInput,
                workingQuery,
                prefix,
                settingId,
                queryPropertyName,
                "Parameters",
                queryChanged: changes.Property(queryPropertyName, StringComparison.Ordinal) is not null,
                deletedRows,
                out mergedParameters,
                out string parameterError))
        {
            return Rejected(
                "command.database.parameters.invalid",
                parameterError,
                settingId,
                entry.JsonPointer + "/Parameters");
        }

        // Post-execution rows are handled the same way but only for receivers; they share the
        // prefix and the deleted-row cache, and the cache key includes the query and collection
        // names, so they never collide with main parameter rows.
        JArray? mergedPostParameters = null;
        if (isReceiver &&
            (changes.Property("PostExecutionSqlQuery", StringComparison.Ordinal) is not null ||
             changes["PostExecutionParameters"] is JArray))
        {
            bool querySemanticallyChanged = changes.Property("PostExecutionSqlQuery", StringComparison.Ordinal) is not null;
            string workingPostQuery = changes["PostExecutionSqlQuery"]?.Value<string>() ??
                currentDatabaseSetting["PostExecutionSqlQuery"]?.Value<string>() ??
                string.Empty;
            if (!TryBuildParameterRows(
                    currentDatabaseSetting["PostExecutionParameters"] as JArray,
                    changes["PostExecutionParameters"] as JArray,
                    workingPostQuery,
                    prefix,
                    settingId,
                    "PostExecutionSqlQuery",
                    "PostExecutionParameters",
                    queryChanged: querySemanticallyChanged,
                    deletedRows,
                    out mergedPostParameters,
                    out string postParameterError))
            {
                return Rejected(
                    "command.database.postParameters.invalid",
                    postParameterError,
                    settingId,
                    entry.JsonPointer + "/PostExecutionParameters");
            }
        }

        // A supplied interval must parse as a non-negative span; the canonical text is what gets
        // stored, not the raw token.
        string? normalizedInterval = null;
        if (isReceiver && changes["PollingInterval"] is JToken intervalToken &&
            !TryParseNonNegativeTimeSpan(intervalToken, out normalizedInterval))
        {
            return Rejected(
                "command.database.pollingInterval.invalid",
                "PollingInterval must be a non-negative time span or seconds value.",
                settingId,
                entry.JsonPointer + "/PollingInterval");
        }

        // All writes from here on go into a clone of the document, and database is the setting
        // object inside that clone.
        JObject document = (JObject)state.Document.DeepClone();
        JObject database = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        // Changes already made to the deleted-row cache (a new cache object, cached orphans,
        // removed entries) count as a change even if the document ends up identical.
        bool changed = !JToken.DeepEquals(state.EditorState, editorState);

        // Copies the raw requested values, skipping keys handled separately: name mode goes to the
        // editor state, row collections are replaced by merged rows, and the interval by its
        // canonical text.
        foreach (JProperty requested in changes.Properties())
        {
            if (requested.Name is NameModeChangeProperty or "Parameters" or "PostExecutionParameters" or "PollingInterval")
            {
                continue;
            }

            changed |= SetIfDifferent(database, requested.Name, requested.Value);
        }

        // The name mode map is created on demand and keyed by the setting id in "D" form; setting
        // the same mode again does not count as a change.
        if (changes[NameModeChangeProperty] is { } nameMode)
        {
            JObject nameModes = editorState["nameModes"] as JObject ?? new JObject();
            if (editorState["nameModes"] is not JObject)
            {
                editorState["nameModes"] = nameModes;
            }

            changed |= SetIfDifferent(nameModes, settingId.ToString("D"), nameMode);
        }

        if (mergedParameters is not null)
        {
            changed |= SetIfDifferent(database, "Parameters", mergedParameters);
        }

        if (mergedPostParameters is not null)
        {
            changed |= SetIfDifferent(database, "PostExecutionParameters", mergedPostParameters);
        }

        if (normalizedInterval is not null)
        {
            changed |= SetIfDifferent(database, "PollingInterval", new JValue(normalizedInterval));
        }

        // The type check guaranteed a Boolean, so true stores TransformersNotAvailable = false and
        // vice versa.
        if (isReceiver && changes["ExecutePostProcessQuery"] is JToken supportToken)
        {
            changed |= SetIfDifferent(
                database,
                "TransformersNotAvailable",
                new JValue(!supportToken.Value<bool>()));
        }

        if (isSender && changes["ResponseNotAvailable"] is { } responseToken && !responseToken.Value<bool>())
        {
            changed |= SetIfDifferent(database, "ResponseMessageType", new JValue(5));
        }

        // Runs after all other writes so the name synchronization sees the updated receiver; it
        // gets the original entry setting plus the edited setting and document.
        if (isReceiver)
        {
            changed |= WorkflowReceiverNameSemantics.SynchronizeGeneratedNamesAfterReceiverChange(
                entry.Setting,
                database,
                document);
        }

        // Nothing differed, so no change set is built; the result still carries a diagnostic with
        // an empty message.
        if (!changed)
        {
            return new DatabaseSettingBuildResult(
                DatabaseSettingBuildStatus.NoChange,
                null,
                null,
                Diagnostic(
                    "command.database.noChange",
                    string.Empty,
                    settingId,
                    entry.JsonPointer));
        }

        return FinalizeChange(
            state,
            commandId,
            commandKind,
            commandPayloadJson,
            historyGroupId,
            settingId,
            entry,
            document,
            editorState);
    }

    /// <summary>
    /// Works in two modes. Without requested rows it rebuilds rows from the query tokens, reusing
    /// existing rows by name, then cached deleted rows, then defaults. With requested rows it
    /// requires exactly one row per token in order, pairs each with an existing row by name or
    /// provable rename, and merges requested values into it. mergedRows is always non-null, so an
    /// empty query yields an empty array.
    /// </summary>
    private static bool TryBuildParameterRows(
        JArray? currentRows,
        JArray? requestedRows,
        string sql,
        string prefix,
        Guid settingId,
        string queryPropertyName,
        string collectionName,
        bool queryChanged,
        JObject deletedSqlParameterRows,
        [NotNullWhen(true)] out JArray? mergedRows,
        out string error)
    {
        mergedRows = [];
        error = string.Empty;

        IReadOnlyList<string> queryTokens = ExtractSqlParameterTokens(sql, prefix);
        List<JObject> current = currentRows?.OfType<JObject>().ToList() ?? [];

        if (requestedRows is null)
        {
            // Existing rows indexed by normalized name, ignoring case; for duplicate names the
            // first row wins, and rows without a string Name are left out and so vanish from the
            // rebuilt list.
            Dictionary<string, JObject> byName = current
                .Where(row => row["Name"] is JToken { Type: JTokenType.String })
                .GroupBy(row => NormalizeSqlParameterToken(row["Name"]!.Value<string>()!, prefix), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> normalizedTokens = queryTokens.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Output follows query order. Example: query "WHERE a=@Id AND b=@Code" with one stored
            // row "@Code" gives [cached or new "@Id" row, copy of "@Code" row].
            foreach (string token in queryTokens)
            {
                string cacheKey = BuildDeletedSqlParameterCacheKey(settingId, queryPropertyName, collectionName, token);
                JObject row;
                if (byName.TryGetValue(token, out JObject? existingRow))
                {
                    // An existing row wins over the cache, and any stale cached copy for the token
                    // is dropped so a later removal caches the current row instead.
                    row = (JObject)existingRow.DeepClone();
                    RemoveDeletedSqlParameterRows(deletedSqlParameterRows, cacheKey);
                }
                else if (TryTakeDeletedSqlParameterRow(deletedSqlParameterRows, cacheKey, out JObject? restoredRow) &&
                         restoredRow is not null)
                {
                    // TryTakeDeletedSqlParameterRow also removes the cache entry, so a row is
                    // restored at most once.
                    row = restoredRow;
                }
                else
                {
                    row = CreateParameterRow(token);
                }

                // The name is reset to the token text so its spelling and case follow the query.
                row["Name"] = token;
                mergedRows.Add(row);
            }

            // Only a query change orphans rows; each stored row whose normalized name is no longer
            // a token is cached under its token, and a later duplicate overwrites an earlier one.
            if (queryChanged)
            {
                foreach (JObject orphan in current)
                {
                    string orphanToken = NormalizeSqlParameterToken(orphan["Name"]?.Value<string>(), prefix);
                    if (normalizedTokens.Contains(orphanToken))
                    {
                        continue;
                    }

                    string cacheKey = BuildDeletedSqlParameterCacheKey(settingId, queryPropertyName, collectionName, orphanToken);
                    SetDeletedSqlParameterRow(deletedSqlParameterRows, cacheKey, orphan);
                }
            }

            return true;
        }

        // Supplied rows must line up one-to-one with the extracted tokens; for example, two tokens
        // with three rows, or a row that is a plain string, are rejected.
        if (requestedRows.Count != queryTokens.Count ||
            requestedRows.Any(token => token is not JObject))
        {
            error = "SQL parameter rows must be objects in the same number and order as the query tokens.";
            return false;
        }

        var requested = requestedRows.OfType<JObject>().ToList();
        var assigned = Enumerable.Repeat(-1, queryTokens.Count).ToArray();
        for (int index = 0; index < queryTokens.Count; index++)
        {
            JObject row = requested[index];
            // Each supplied row's normalized Name must equal the token at the same position,
            // ignoring case; a token equal to the prefix plus "NameNeeded", the placeholder for
            // empty names, is always refused.
            if (row["Name"] is not { Type: JTokenType.String })
            {
                error = $"SQL parameter row {index + 1} must contain a string Name.";
                return false;
            }

            string requestedName = queryTokens[index];
            string materializedName = NormalizeSqlParameterToken(row["Name"]!.Value<string>()!, prefix);
            if (!string.Equals(requestedName, materializedName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(requestedName, prefix + "NameNeeded", StringComparison.OrdinalIgnoreCase))
            {
                error = $"SQL parameter row {index + 1} does not match query token '{requestedName}'.";
                return false;
            }
        }

        // First pass: each token takes the first unused stored row with the same normalized name,
        // so every stored row serves at most one token.
        var usedCurrent = new HashSet<int>();
        for (int queryIndex = 0; queryIndex < queryTokens.Count; queryIndex++)
        {
            for (int currentIndex = 0; currentIndex < current.Count; currentIndex++)
            {
                if (!usedCurrent.Contains(currentIndex) &&
                    current[currentIndex]["Name"] is { Type: JTokenType.String } name &&
                    string.Equals(
                        NormalizeSqlParameterToken(name.Value<string>()!, prefix),
                        queryTokens[queryIndex],
                        StringComparison.OrdinalIgnoreCase))
                {
                    assigned[queryIndex] = currentIndex;
                    usedCurrent.Add(currentIndex);
                    break;
                }
            }
        }

        // Second pass, only when stored and supplied counts are equal: a token still unmatched at
        // position i may take stored row i if that row is unused and differs only by name.
        // Example: stored [@a], query now uses @b, supplied [@b with identical values] keeps row
        // 0's data under the new name.
        if (current.Count == requested.Count)
        {
            for (int index = 0; index < requested.Count; index++)
            {
                if (assigned[index] < 0 &&
                    !usedCurrent.Contains(index) &&
                    IsProvablePositionalRename(
                        current[index],
                        requested[index],
                        queryTokens[index],
                        queryTokens,
                        prefix))
                {
                    assigned[index] = index;
                    usedCurrent.Add(index);
                }
            }
        }

        // Each token merges its requested row into its matched stored row, or into a default row
        // when unmatched; errors are prefixed with the one-based row number.
        for (int index = 0; index < queryTokens.Count; index++)
        {
            int currentIndex = assigned[index];
            if (!TryMergeParameterRow(
                    currentIndex >= 0 ? current[currentIndex] : null,
                    requested[index],
                    queryTokens[index],
                    out JObject merged,
                    out error))
            {
                error = $"SQL parameter row {index + 1}: {error}";
                return false;
            }

            mergedRows.Add(merged);
        }

        // In this mode the tokens now present clear their cache entries, while stored rows that
        // were not matched are not cached.
        if (queryChanged)
        {
            foreach (string queryToken in queryTokens)
            {
                string cacheKey = BuildDeletedSqlParameterCacheKey(settingId, queryPropertyName, collectionName, queryToken);
                RemoveDeletedSqlParameterRows(deletedSqlParameterRows, cacheKey);
            }
        }

        return true;
    }

    /// <summary>
    /// The key joins setting id, query property, collection and token with "|"; lookups and
    /// removals match it ignoring case.
    /// </summary>
    private static string BuildDeletedSqlParameterCacheKey(
        Guid settingId,
        string queryPropertyName,
        string collectionName,
        string token)
    {
        return $"{settingId:D}|{queryPropertyName}|{collectionName}|{token}";
    }

    /// <summary>
    /// Removes every case variant of the key and returns a clone of the first one holding an
    /// object; it can remove entries yet return false when none is an object.
    /// </summary>
    private static bool TryTakeDeletedSqlParameterRow(
        JObject deletedSqlParameterRows,
        string cacheKey,
        out JObject? restored)
    {
        var restoredProperties = deletedSqlParameterRows.Properties()
            .Where(property => string.Equals(property.Name, cacheKey, StringComparison.OrdinalIgnoreCase))
            .ToList();

        restored = restoredProperties
            .Select(property => property.Value)
            .OfType<JObject>()
            .Select(row => (JObject)row.DeepClone())
            .FirstOrDefault();

        foreach (JProperty property in restoredProperties)
        {
            property.Remove();
        }

        return restored is not null;
    }

    /// <summary>
    /// Removes case variants first, so the cache holds one entry per key, then stores a clone
    /// independent of the live row.
    /// </summary>
    private static void SetDeletedSqlParameterRow(JObject deletedSqlParameterRows, string cacheKey, JObject row)
    {
        RemoveDeletedSqlParameterRows(deletedSqlParameterRows, cacheKey);
        deletedSqlParameterRows[cacheKey] = row.DeepClone();
    }

    private static void RemoveDeletedSqlParameterRows(JObject deletedSqlParameterRows, string cacheKey)
    {
        foreach (JProperty property in deletedSqlParameterRows.Properties()
                     .Where(property => string.Equals(property.Name, cacheKey, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            property.Remove();
        }
    }

    /// <summary>
    /// A stored row counts as renamed only if it has a string Name whose normalized token differs
    /// from the expected one and appears nowhere in the requested tokens, and if every other
    /// property is deep-equal to the requested row.
    /// </summary>
    private static bool IsProvablePositionalRename(
        JObject current,
        JObject requested,
        string expectedToken,
        IReadOnlyList<string> requestedTokens,
        string prefix)
    {
        if (current["Name"] is not { Type: JTokenType.String })
        {
            return false;
        }

        string currentToken = NormalizeSqlParameterToken(current["Name"]!.Value<string>()!, prefix);
        if (string.Equals(currentToken, expectedToken, StringComparison.OrdinalIgnoreCase) ||
            requestedTokens.Contains(currentToken, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        var currentWithoutName = (JObject)current.DeepClone();
        var requestedWithoutName = (JObject)requested.DeepClone();
        currentWithoutName.Remove("Name");
        requestedWithoutName.Remove("Name");
        return JToken.DeepEquals(currentWithoutName, requestedWithoutName);
    }

    /// <summary>
    /// Starts from a clone of the stored row, or a default row when there is none. Requested
    /// properties equal to the stored values are accepted unchecked; any other property must be in
    /// the row type table, have an allowed type and pass range validation. Name is always forced to
    /// the token.
    /// </summary>
    private static bool TryMergeParameterRow(
        JObject? current,
        JObject requested,
        string name,
        out JObject merged,
        out string error)
    {
        merged = current is null ? CreateParameterRow(name) : (JObject)current.DeepClone();
        error = string.Empty;

        foreach (JProperty property in requested.Properties())
        {
            JToken? currentValue = current?[property.Name];
            if (currentValue is not null && JToken.DeepEquals(currentValue, property.Value))
            {
                continue;
            }

            if (!ParameterPropertyTypes.TryGetValue(property.Name, out JTokenType[]? allowedTypes))
            {
                error = $"property '{property.Name}' is not editable by this command.";
                return false;
            }

            if (!allowedTypes.Contains(property.Value.Type))
            {
                error = $"property '{property.Name}' has an invalid JSON type.";
                return false;
            }

            if (!ValidateParameterProperty(property, out error))
            {
                return false;
            }

            merged[property.Name] = property.Value.DeepClone();
        }

        merged["Name"] = name;
        return true;
    }

    /// <summary>
    /// Range rules for row properties; an integer check also requires the token to be an integer
    /// that fits in an int, and properties not listed accept any value of their allowed type.
    /// </summary>
    private static bool ValidateParameterProperty(JProperty property, out string error)
    {
        error = string.Empty;
        bool valid;
        const int DatabaseType = 12;
        bool integerInRange(int minimum, int maximum) =>
            property.Value.Type == JTokenType.Integer &&
            TryReadInt(property.Value, out int value) &&
            value >= minimum &&
            value <= maximum;

        // FromType must lie in 8..12, FromSetting need only parse as some GUID, and FromNamespaces
        // must map every key to a string.
        valid = property.Name switch
        {
            "$type" => string.Equals(property.Value.Value<string>(), ParameterType, StringComparison.Ordinal),
            "FromType" => integerInRange(8, DatabaseType),
            "FromDirection" => integerInRange(0, 2),
            "FromSetting" => Guid.TryParse(property.Value.Value<string>(), out _),
            "FromNamespaces" => ((JObject)property.Value).Properties().All(item => item.Value.Type == JTokenType.String),
            "Encoding" => integerInRange(0, 12),
            "TextFormat" => integerInRange(0, 4),
            "Truncation" => integerInRange(0, 3),
            "Start" or "PaddingLength" or "End" or "TruncationLength" => integerInRange(0, int.MaxValue),
            _ => true
        };

        if (!valid)
        {
            error = $"property '{property.Name}' is outside its supported value range.";
        }

        return valid;
    }

    /// <summary>
    /// Default row for a token with no stored or cached data; its values lie within the ranges
    /// ValidateParameterProperty accepts.
    /// </summary>
    private static JObject CreateParameterRow(string name) => new()
    {
        ["$type"] = ParameterType,
        ["Name"] = name,
        ["Value"] = string.Empty,
        ["FromType"] = 8,
        ["FromDirection"] = 2,
        ["FromSetting"] = Guid.Empty.ToString(),
        ["FromNamespaces"] = new JObject(),
        ["IsValid"] = true
    };

    private static IReadOnlyList<string> ExtractSqlParameterTokens(string? sql, string prefix)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return [];
        }

        HashSet<string> locallyDeclared = FindLocallyDeclaredSqlVariables(sql, prefix);
        var rx = new Regex(
            Regex.Escape(prefix) + @"\w+",
            RegexOptions.Compiled);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>();
        foreach (Match match in rx.Matches(sql))
        {
            if (!locallyDeclared.Contains(match.Value) && seen.Add(match.Value))
            {
                ordered.Add(match.Value);
            }
        }

        return ordered;
    }

    private static HashSet<string> FindLocallyDeclaredSqlVariables(string sql, string prefix)
    {
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var declarationRegex = new Regex(
            @"\bDECLARE\b(?<Declarations>[\s\S]*?)(?=(\bDECLARE\b|\bSELECT\b|\bINSERT\b|\bUPDATE\b|\bDELETE\b|\bMERGE\b|\bWITH\b|\bEXEC\b|\bIF\b|\bWHILE\b|;|$))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        var variableRegex = new Regex(Regex.Escape(prefix) + @"\w+", RegexOptions.Compiled);

        foreach (Match declaration in declarationRegex.Matches(sql))
        {
            foreach (Match variable in variableRegex.Matches(declaration.Groups["Declarations"].Value))
            {
                declared.Add(variable.Value);
            }
        }

        return declared;
    }

    private static string NormalizeSqlParameterToken(string? value, string prefix)
    {
        string parameter = (value ?? string.Empty).Trim();
        if (parameter.StartsWith(prefix, StringComparison.Ordinal))
        {
            parameter = parameter[prefix.Length..];
        }
        else
        {
            parameter = parameter.TrimStart('@', ':');
        }

        parameter = Regex.Replace(parameter, @"[^\w]", string.Empty);
        return prefix + (string.IsNullOrWhiteSpace(parameter) ? "NameNeeded" : parameter);
    }

    /// <summary>
    /// Text is first tried as a TimeSpan, so "00:05:00" is 300 seconds while "90" parses as 90
    /// days; only text that is not a TimeSpan is read as seconds. Numeric tokens are always
    /// seconds, so 90 gives "00:01:30" and 1.5 gives "00:00:01.5000000".
    /// </summary>
    private static bool TryParseNonNegativeTimeSpan(JToken token, out string canonical)
    {
        canonical = string.Empty;
        double totalSeconds;
        if (token.Type == JTokenType.String)
        {
            string raw = token.Value<string>()?.Trim() ?? string.Empty;
            if (TimeSpan.TryParse(raw, CultureInfo.InvariantCulture, out TimeSpan parsed))
            {
                totalSeconds = parsed.TotalSeconds;
            }
            else if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out totalSeconds))
            {
                return false;
            }
        }
        else if (!double.TryParse(token.ToString(Formatting.None), NumberStyles.Float, CultureInfo.InvariantCulture, out totalSeconds))
        {
            return false;
        }

        // NaN, infinities, negatives such as "-00:01:00", and values above the TimeSpan maximum
        // are rejected; the catch below covers conversions that still overflow near that maximum.
        if (!double.IsFinite(totalSeconds) || totalSeconds < 0 || totalSeconds > TimeSpan.MaxValue.TotalSeconds)
        {
            return false;
        }

        try
        {
            canonical = TimeSpan.FromSeconds(totalSeconds).ToString("c", CultureInfo.InvariantCulture);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the resulting state, derives forward and inverse operations from old and new state,
    /// and rejects an empty operation list. It then replays the forward operations on the original
    /// state and rejects any mismatch with the built result. Only then does it build the final
    /// change set carrying the real command kind and payload, and return the replayed state.
    /// </summary>
    private static DatabaseSettingBuildResult FinalizeChange(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        Guid? historyGroupId,
        Guid settingId,
        WorkflowSettingEntry entry,
        JObject document,
        JObject editorState)
    {
        try
        {
            WorkflowDocumentState result = WorkflowDocumentState.Create(document, editorState);
            // The candidate set only supplies operations and pointers; its own kind and payload
            // are not used in the returned change set.
            WorkflowChangeSet candidate = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                "Update Database setting",
                historyGroupId,
                state.Document,
                state.EditorState,
                document,
                editorState);
            if (candidate.ForwardOperations.Count == 0)
            {
                return Rejected(
                    "command.database.changeSet.invalid",
                    "The Database setting command did not produce an exact change set.",
                    settingId,
                    entry.JsonPointer);
            }

            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    candidate.ForwardOperations,
                    out JObject replayedDocument,
                    out JObject replayedEditorState,
                    out string replayError))
            {
                return Rejected(
                    "command.database.changeSet.invalid",
                    string.IsNullOrWhiteSpace(replayError) ? "The Database setting command did not produce an exact change set." : replayError,
                    settingId,
                    entry.JsonPointer);
            }

            var replayed = WorkflowDocumentState.Create(replayedDocument, replayedEditorState);
            // Both sides went through WorkflowDocumentState.Create, so the comparison is made on
            // the same form of state.
            if (!JToken.DeepEquals(replayed.Document, result.Document) ||
                !JToken.DeepEquals(replayed.EditorState, result.EditorState))
            {
                return Rejected(
                    "command.database.replay.mismatch",
                    "The Database setting command could not reproduce its requested state exactly.",
                    settingId,
                    entry.JsonPointer);
            }

            var changeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                commandPayloadJson,
                "Update Database setting",
                historyGroupId,
                candidate.ForwardOperations,
                candidate.InverseOperations,
                new[] { settingId },
                candidate.AffectedJsonPointers,
                null);

            return new DatabaseSettingBuildResult(
                DatabaseSettingBuildStatus.Ready,
                changeSet,
                replayed,
                Diagnostic(
                    "command.database.ready",
                    string.Empty,
                    settingId,
                    entry.JsonPointer));
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException or InvalidOperationException)
        {
            return Rejected(
                "command.database.change.invalid",
                exception.Message,
                settingId,
                entry.JsonPointer);
        }
    }

    /// <summary>
    /// Writes a clone only when the property is missing or not deep-equal, and reports whether it
    /// wrote, so callers can OR results into one changed flag.
    /// </summary>
    private static bool SetIfDifferent(JObject target, string propertyName, JToken value)
    {
        JToken? current = target[propertyName];
        if (current is not null && JToken.DeepEquals(current, value))
        {
            return false;
        }

        target[propertyName] = value.DeepClone();
        return true;
    }

    /// <summary>
    /// Accepts only integer tokens whose text fits in an int; for example, 10000000000 fails and
    /// leaves value at 0.
    /// </summary>
    private static bool TryReadInt(JToken token, out int value)
    {
        value = 0;
        return token.Type == JTokenType.Integer &&
               int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Shared properties are looked up first, so a name in both tables would use the shared types.
    /// </summary>
    private static bool TryGetAllowedTypes(
        string propertyName,
        bool isReceiver,
        out JTokenType[] allowedTypes)
    {
        if (SharedPropertyTypes.TryGetValue(propertyName, out allowedTypes!))
        {
            return true;
        }

        return (isReceiver ? ReceiverPropertyTypes : SenderPropertyTypes).TryGetValue(
            propertyName,
            out allowedTypes!);
    }

    /// <summary>
    /// Example: "Ns.Type, Assembly" is cut to "Ns.Type", trimmed and compared ignoring case.
    /// </summary>
    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        int separator = typeName.IndexOf(',');
        string fullName = separator < 0
            ? typeName
            : typeName[..separator];
        return string.Equals(fullName.Trim(), expectedFullName, StringComparison.OrdinalIgnoreCase);
    }

    private static DatabaseSettingBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
    {
        return new DatabaseSettingBuildResult(
            DatabaseSettingBuildStatus.Rejected,
            null,
            null,
            Diagnostic(code, message, settingId, jsonPointer));
    }

    /// <summary>
    /// Every diagnostic built here has Error severity and source "Core", including those attached
    /// to NoChange and Ready results.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
    {
        return new WorkflowDiagnostic(
            code,
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId,
            jsonPointer,
            null,
            "Core");
    }
}
