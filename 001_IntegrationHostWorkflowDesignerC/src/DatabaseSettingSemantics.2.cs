/*
 * Validates and applies one edit to a Database receiver or sender setting in a workflow document
 * and produces a replayable change set for it. Build checks the edit against per-role property
 * tables, rebuilds the SQL parameter rows so they follow the parameter tokens found in the query
 * text, and writes the result into deep copies of the document and editor state. Rows whose token
 * leaves the query are kept in a cache inside the editor state, so putting the token back restores
 * the row. FinalizeChange then diffs the original and edited states, replays the forward
 * operations and accepts the edit only if the replay reproduces the edited state exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Stateless: every call works on deep copies of the inputs, so a rejected edit leaves the caller's
/// state untouched.
/// </summary>
internal static class DatabaseSettingSemantics
{
    /// <summary>
    /// A change key that is never written into the setting itself; its value ("auto" or "custom")
    /// is stored in the editor state under nameModes, keyed by the setting id.
    /// </summary>
    internal const string NameModeChangeProperty = "__workflowDesignerNameMode";
    private const string ReceiverType = "DravaZo.Functions.Settings.Receivers.DatabaseReceiverSetting";
    private const string SenderType = "DravaZo.Functions.Settings.Senders.DatabaseSenderSetting";
    /// <summary>
    /// Assembly-qualified type name that new parameter rows receive and that an edited "$type" must
    /// match exactly (ordinal comparison).
    /// </summary>
    private const string ParameterType = "DravaZo.Functions.Settings.Senders.DatabaseSettingParameter, DravaZoWorkflow";

    /// <summary>
    /// Maps each editable property to the JSON token types accepted for it; Build looks here first
    /// and then in the receiver or sender table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SharedPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Name"] = [JTokenType.String],
            ["ConnectionString"] = [JTokenType.String],
            ["DataProvider"] = [JTokenType.Integer],
            ["Parameters"] = [JTokenType.Array],
            [NameModeChangeProperty] = [JTokenType.String]
        };

    /// <summary>
    /// Properties that only a sender may change, checked after the shared table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> SenderPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["QueryTimeout"] = [JTokenType.Integer],
            ["MessageTemplate"] = [JTokenType.String],
            ["ResponseMessageType"] = [JTokenType.Integer],
            ["ResponseNotAvailable"] = [JTokenType.Boolean]
        };

    /// <summary>
    /// Receiver-only properties. PollingInterval accepts text or numbers because it is parsed and
    /// rewritten in canonical "c" form before it is stored.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ReceiverPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["PollingInterval"] = [JTokenType.String, JTokenType.Integer, JTokenType.Float],
            ["SqlQuery"] = [JTokenType.String],
            ["ParametersSetting"] = [JTokenType.Guid, JTokenType.String, JTokenType.Null],
            ["PostExecutionSqlQuery"] = [JTokenType.String],
            ["PostExecutionParameters"] = [JTokenType.Array],
            ["PostExecutionParametersSetting"] = [JTokenType.Guid, JTokenType.String, JTokenType.Null],
            ["ExecutePostProcessQuery"] = [JTokenType.Boolean],
            ["HL7v2MessageIdRowNum"] = [JTokenType.Integer],
            ["FilePathsToDeleteRowNum"] = [JTokenType.Integer],
            ["HL7v3MessageIdRowNum"] = [JTokenType.Integer]
        };

    /// <summary>
    /// Types accepted for properties inside one parameter row. TryMergeParameterRow checks only
    /// properties whose value differs from the current row, and ValidateParameterProperty then
    /// range-checks some of them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JTokenType[]> ParameterPropertyTypes =
        new Dictionary<string, JTokenType[]>(StringComparer.Ordinal)
        {
            ["Name"] = [JTokenType.String],
            ["FromSetting"] = [JTokenType.Guid, JTokenType.String, JTokenType.Null],
            ["Value"] = [JTokenType.String],
            ["FromType"] = [JTokenType.Integer],
            ["FromDirection"] = [JTokenType.Integer],
            ["FromNamespaces"] = [JTokenType.Object],
            ["IsValid"] = [JTokenType.Boolean],
            ["XnatPath"] = [JTokenType.String],
            ["Format"] = [JTokenType.String],
            ["Start"] = [JTokenType.Integer],
            ["PaddingLength"] = [JTokenType.Integer],
            ["PaddingChar"] = [JTokenType.String],
            ["End"] = [JTokenType.Integer],
            ["TruncationLength"] = [JTokenType.Integer],
            ["Encoding"] = [JTokenType.Integer],
            ["TextFormat"] = [JTokenType.Integer],
            ["HL7v3TransformationSetting"] = [JTokenType.Guid, JTokenType.String],
            ["LineSeparation"] = [JTokenType.String],
            ["Truncation"] = [JTokenType.Integer],
            ["$type"] = [JTokenType.String]
        };

    /// <summary>
    /// Accepts only an object with exactly the two keys settingId and changes, where settingId is a
    /// string that parses to a non-empty GUID and changes is a non-empty object. Any other shape
    /// returns false with an empty id and empty changes.
    /// </summary>
    internal static bool TryReadPublicPayload(JToken payloadToken, out Guid settingId, out JObject changes)
    {
        settingId = Guid.Empty;
        changes = [];
        if (payloadToken is not JObject payload || payload.Count != 2 ||
            payload.Properties().Any(property => property.Name is not ("settingId" or "changes")) ||
            payload["settingId"] is not { Type: JTokenType.String } settingToken ||
            !Guid.TryParse(settingToken.Value<string>(), out settingId) ||
            settingId == Guid.Empty ||
            payload["changes"] is not JObject requestedChanges ||
            !requestedChanges.Properties().Any())
        {
            settingId = Guid.Empty;
            return false;
        }

        // Clones the changes, so later edits to the returned object cannot reach back into the
        // payload token.
        changes = (JObject)requestedChanges.DeepClone();
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns Rejected: history group, target
    /// resolution, setting type, per-property name and type, name mode, provider range, parameter
    /// rows, post-execution rows, polling interval. Only after all of them pass is anything written
    /// to the copies.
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

        // Database edits are single undo items, so any group id is refused; as a result
        // FinalizeChange always receives null here.
        if (historyGroupId is not null)
        {
            return Rejected(
                "command.database.group.invalid",
                "A Database setting edit is one discrete history item and cannot join a history group.",
                settingId);
        }

        // When resolution fails, the resolver's own diagnostic is passed on as it is.
        if (!state.Projection.TryResolveLogicalActivity(settingId, false, out var entry, out var diagnostic) || entry is null)
        {
            return new DatabaseSettingBuildResult(DatabaseSettingBuildStatus.Rejected, null, null, diagnostic);
        }

        var isReceiver = IsExactSettingType(entry.TypeName, ReceiverType);
        var isSender = IsExactSettingType(entry.TypeName, SenderType);
        if (!isReceiver && !isSender)
        {
            return Rejected(
                "command.database.target.unsupported",
                $"Setting '{settingId:D}' is not a Database receiver or sender.",
                settingId,
                entry.JsonPointer);
        }

        // Every requested key must appear in the shared table or the table for this role, and its
        // JSON type must be one of the listed ones. For example, DataProvider given as the string
        // "1" is rejected because only Integer is allowed.
        foreach (var property in changes.Properties())
        {
            if (!TryGetAllowedTypes(property.Name, isReceiver, out var allowedTypes) ||
                !allowedTypes.Contains(property.Value.Type))
            {
                return Rejected(
                    "command.database.change.invalid",
                    $"Database {(isReceiver ? "receiver" : "sender")} property '{property.Name}' is not editable by this command or has an invalid JSON type.",
                    settingId,
                    entry.JsonPointer + "/" + property.Name);
            }
        }

        // The type check above already ensures this token is a string when it is present.
        var nameModeToken = changes[NameModeChangeProperty];
        var nameMode = nameModeToken?.Value<string>();
        if (nameMode is not null and not ("auto" or "custom"))
        {
            return Rejected(
                "command.database.nameMode.invalid",
                $"{NameModeChangeProperty} must be 'auto' or 'custom'.",
                settingId,
                entry.JsonPointer);
        }

        // Rejects providers outside 0..7 as well as integers too large for an int, which
        // TryReadInt does not read.
        if (changes["DataProvider"] is { } requestedProviderToken &&
            (!TryReadInt(requestedProviderToken, out var requestedProvider) || requestedProvider is < 0 or > 7))
        {
            return Rejected(
                "command.database.provider.invalid",
                "DataProvider must be one of the eight WPF Database providers.",
                settingId,
                entry.JsonPointer + "/DataProvider");
        }

        // Reads the setting from the unmodified document; this is used only as a fallback for
        // values the change does not supply.
        var currentDocument = WorkflowTemplateTextSemantics.GetPatternSetting(state.Document, entry.PatternIndex);
        // Uses the requested provider first, then the stored provider, then 0. The provider
        // chooses the token prefix: 1 gives ":" and any other value gives "@".
        var provider = changes["DataProvider"] is { } providerToken && TryReadInt(providerToken, out var requested)
            ? requested
            : currentDocument["DataProvider"] is { } currentProviderToken && TryReadInt(currentProviderToken, out var current)
                ? current
                : 0;
        var prefix = provider == 1 ? ":" : "@";
        // The editor state is cloned because the deleted-row cache is edited inside it;
        // FinalizeChange later diffs the clone, so cache changes become part of the change set.
        var editorClone = (JObject)state.EditorState.DeepClone();
        // Creates the cache object when it is missing or not an object. Adding it makes the clone
        // differ from the original, which is why changed is seeded from that comparison further
        // down.
        var deletedSqlParameterRows = editorClone["deletedSqlParameterRows"] as JObject ?? [];
        if (editorClone["deletedSqlParameterRows"] is not JObject)
        {
            editorClone["deletedSqlParameterRows"] = deletedSqlParameterRows;
        }

        // Receivers keep their parameter tokens in SqlQuery and senders keep them in
        // MessageTemplate; both feed the same Parameters collection.
        var queryPropertyName = isReceiver ? "SqlQuery" : "MessageTemplate";
        var requestedQuery = changes[queryPropertyName]?.Value<string>()
            ?? currentDocument[queryPropertyName]?.Value<string>()
            ?? string.Empty;
        var requestedParameters = changes["Parameters"] as JArray;
        JArray? mergedParameters = null;
        // Counts as changed whenever the key is present, even with the same text. Only then are
        // rows for vanished tokens moved into the cache.
        var parameterQueryChanged = changes.Property(queryPropertyName, StringComparison.Ordinal) is not null;
        // Rows are rebuilt only when the query or the rows were sent, so an edit to an unrelated
        // property leaves Parameters exactly as stored.
        if (parameterQueryChanged || requestedParameters is not null)
        {
            if (!TryBuildParameterRows(
                    currentDocument["Parameters"] as JArray,
                    requestedParameters,
                    requestedQuery,
                    prefix,
                    settingId,
                    queryPropertyName,
                    "Parameters",
                    parameterQueryChanged,
                    deletedSqlParameterRows,
                    out mergedParameters,
                    out var error))
            {
                return Rejected("command.database.parameters.invalid", error, settingId, entry.JsonPointer + "/Parameters");
            }
        }

        JArray? mergedPostParameters = null;
        // The post-execution query and its rows go through the same rebuild with their own
        // property names, so their cache keys never clash with the main query's.
        if (isReceiver &&
            (changes.Property("PostExecutionSqlQuery", StringComparison.Ordinal) is not null || changes["PostExecutionParameters"] is JArray))
        {
            var postQueryChanged = changes.Property("PostExecutionSqlQuery", StringComparison.Ordinal) is not null;
            var postQuery = changes["PostExecutionSqlQuery"]?.Value<string>()
                ?? currentDocument["PostExecutionSqlQuery"]?.Value<string>()
                ?? string.Empty;
            if (!TryBuildParameterRows(
                    currentDocument["PostExecutionParameters"] as JArray,
                    changes["PostExecutionParameters"] as JArray,
                    postQuery,
                    prefix,
                    settingId,
                    "PostExecutionSqlQuery",
                    "PostExecutionParameters",
                    postQueryChanged,
                    deletedSqlParameterRows,
                    out mergedPostParameters,
                    out var error))
            {
                return Rejected(
                    "command.database.postParameters.invalid",
                    error,
                    settingId,
                    entry.JsonPointer + "/PostExecutionParameters");
            }
        }

        string? canonicalPollingInterval = null;
        // For receivers a PollingInterval change is replaced by its canonical form; for example
        // the integer 90 becomes "00:01:30".
        if (isReceiver && changes["PollingInterval"] is { } pollingIntervalToken &&
            !TryParseNonNegativeTimeSpan(pollingIntervalToken, out canonicalPollingInterval))
        {
            return Rejected(
                "command.database.pollingInterval.invalid",
                "PollingInterval must be a non-negative time span or seconds value.",
                settingId,
                entry.JsonPointer + "/PollingInterval");
        }

        // All writes go to this copy; state.Document is kept unchanged for the diff and the
        // replay.
        var document = (JObject)state.Document.DeepClone();
        var documentSetting = WorkflowTemplateTextSemantics.GetPatternSetting(document, entry.PatternIndex);
        // Starts as true when the editor clone already differs, for example when a cache entry was
        // added or taken.
        var changed = !JToken.DeepEquals(state.EditorState, editorClone);

        // Copies each remaining change only when it differs from the stored value. The four
        // skipped keys are written below in their normalized or derived form.
        foreach (var property in changes.Properties())
        {
            if (property.Name is NameModeChangeProperty or "Parameters" or "PostExecutionParameters" or "PollingInterval")
            {
                continue;
            }

            changed |= SetIfDifferent(documentSetting, property.Name, property.Value);
        }

        // The name mode lives in the editor state, not in the document, and it is keyed by the
        // setting id in "D" format.
        if (changes[NameModeChangeProperty] is { } nameModeOverride)
        {
            var nameModes = editorClone["nameModes"] as JObject ?? new JObject();
            if (editorClone["nameModes"] is not JObject)
            {
                editorClone["nameModes"] = nameModes;
            }
            changed |= SetIfDifferent(nameModes, settingId.ToString("D"), nameModeOverride);
        }

        if (mergedParameters is not null)
        {
            changed |= SetIfDifferent(documentSetting, "Parameters", mergedParameters);
        }

        if (mergedPostParameters is not null)
        {
            changed |= SetIfDifferent(documentSetting, "PostExecutionParameters", mergedPostParameters);
        }

        if (canonicalPollingInterval is not null)
        {
            changed |= SetIfDifferent(documentSetting, "PollingInterval", new JValue(canonicalPollingInterval));
        }

        // Besides storing ExecutePostProcessQuery itself, it writes the opposite boolean to
        // TransformersNotAvailable: true gives false.
        if (isReceiver && changes["ExecutePostProcessQuery"] is { } executePostProcessToken)
        {
            changed |= SetIfDifferent(
                documentSetting,
                "TransformersNotAvailable",
                new JValue(!executePostProcessToken.Value<bool>()));
        }

        // When a sender change sets ResponseNotAvailable to false, ResponseMessageType is set to
        // 5. The check runs after the copy loop, so it overrides any ResponseMessageType sent in
        // the same change.
        if (isSender && changes["ResponseNotAvailable"] is { } responseNotAvailableToken && !responseNotAvailableToken.Value<bool>())
        {
            changed |= SetIfDifferent(documentSetting, "ResponseMessageType", new JValue(5));
        }

        // Compares the stored receiver setting with the edited one and may rewrite generated names
        // elsewhere in the copied document; any such rewrite counts as a change.
        if (isReceiver)
        {
            changed |= WorkflowReceiverNameSemantics.SynchronizeGeneratedNamesAfterReceiverChange(
                entry.Setting,
                documentSetting,
                document);
        }

        // Covers the case where every requested value equals the stored one and no cache or
        // name-mode entry moved. This returns NoChange with an empty message rather than an empty
        // change set.
        if (!changed)
        {
            return new DatabaseSettingBuildResult(
                DatabaseSettingBuildStatus.NoChange,
                null,
                null,
                Diagnostic("command.database.noChange", string.Empty, settingId, entry.JsonPointer));
        }

        return FinalizeChange(state, commandId, commandKind, commandPayloadJson, historyGroupId, settingId, entry, document, editorClone);
    }

    /// <summary>
    /// Builds the new row list for one query/collection pair, one row per distinct token in query
    /// order. With no requested rows, each row is reused, restored or created by token. With
    /// requested rows, they must line up one-to-one with the tokens, and they are merged onto the
    /// matching stored rows.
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
        out JArray mergedRows,
        out string error)
    {
        mergedRows = [];
        error = string.Empty;
        // Tokens are distinct ignoring case and leave out variables that the query declares
        // itself.
        var tokens = ExtractSqlParameterTokens(sql, prefix);
        var current = currentRows?.OfType<JObject>().ToList() ?? [];
        if (requestedRows is null)
        {
            // Indexes the stored rows by normalized name, ignoring case. When two rows normalize
            // to the same token, the first one is used.
            var currentByToken = current
                .Where(row => row["Name"] is { Type: JTokenType.String })
                .GroupBy(row => NormalizeSqlParameterToken(row["Name"]!.Value<string>()!, prefix), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var currentTokens = tokens.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A row is found in order: stored row, then cached row, then a new default row.
            // Example: query "SELECT @a, @b" with a stored row for @a only, no cache entry → [copy
            // of @a, new @b].
            foreach (var token in tokens)
            {
                var cacheKey = BuildDeletedSqlParameterCacheKey(settingId, queryPropertyName, collectionName, token);
                JObject resolvedRow;
                if (currentByToken.TryGetValue(token, out var existing))
                {
                    resolvedRow = (JObject)existing.DeepClone();
                    // A stored row now in use must not also come back from the cache later, so its
                    // cache entry is removed.
                    RemoveDeletedSqlParameterRows(deletedSqlParameterRows, cacheKey);
                }
                else if (TryTakeDeletedSqlParameterRow(deletedSqlParameterRows, cacheKey, out var restored) && restored is not null)
                {
                    resolvedRow = restored;
                }
                else
                {
                    resolvedRow = CreateParameterRow(token);
                }

                // Rewrites Name to the exact spelling of the token, so a stored row named "a"
                // under prefix "@" becomes "@a".
                resolvedRow["Name"] = token;
                mergedRows.Add(resolvedRow);
            }

            // Example: changing "SELECT @a, @b" to "SELECT @a" stores the @b row under key
            // "<id>|SqlQuery|Parameters|@b". Changing the query back to include @b then restores
            // that row with its settings.
            if (queryChanged)
            {
                foreach (var removed in current)
                {
                    // A row with no name normalizes to the placeholder token and can be cached
                    // under that token.
                    var token = NormalizeSqlParameterToken(removed["Name"]?.Value<string>(), prefix);
                    if (!currentTokens.Contains(token))
                    {
                        var cacheKey = BuildDeletedSqlParameterCacheKey(settingId, queryPropertyName, collectionName, token);
                        SetDeletedSqlParameterRow(deletedSqlParameterRows, cacheKey, removed);
                    }
                }
            }

            return true;
        }

        // Explicit rows must match the tokens in count and position; for example two tokens with
        // three rows is rejected.
        if (requestedRows.Count != tokens.Count ||
            requestedRows.Any(token => token is not JObject))
        {
            error = "SQL parameter rows must be objects in the same number and order as the query tokens.";
            return false;
        }

        var requested = requestedRows.OfType<JObject>().ToList();
        var mapping = Enumerable.Repeat(-1, tokens.Count).ToArray();
        for (var index = 0; index < requested.Count; index++)
        {
            var row = requested[index];
            if (row["Name"] is not { Type: JTokenType.String })
            {
                error = $"SQL parameter row {index + 1} must contain a string Name.";
                return false;
            }

            var expected = tokens[index];
            var value = NormalizeSqlParameterToken(row["Name"]!.Value<string>()!, prefix);
            // A token that normalizes to the placeholder NameNeeded can never be confirmed by an
            // explicit row, so rows cannot be submitted for such a query.
            if (!string.Equals(expected, value, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(expected, prefix + "NameNeeded", StringComparison.OrdinalIgnoreCase))
            {
                error = $"SQL parameter row {index + 1} does not match query token '{expected}'.";
                return false;
            }
        }

        // Pairs each token with the first stored row, not yet used, whose normalized name matches
        // it, ignoring case. Tokens left at -1 have no stored row yet.
        var matched = new HashSet<int>();
        for (var tokenIndex = 0; tokenIndex < tokens.Count; tokenIndex++)
        {
            for (var rowIndex = 0; rowIndex < current.Count; rowIndex++)
            {
                if (matched.Contains(rowIndex) || current[rowIndex]["Name"] is not { Type: JTokenType.String })
                {
                    continue;
                }

                if (string.Equals(
                        NormalizeSqlParameterToken(current[rowIndex]["Name"]!.Value<string>()!, prefix),
                        tokens[tokenIndex],
                        StringComparison.OrdinalIgnoreCase))
                {
                    mapping[tokenIndex] = rowIndex;
                    matched.Add(rowIndex);
                    break;
                }
            }
        }

        // Positional renames are tried only when the stored and requested counts are equal, so
        // index i refers to the same slot in both lists.
        if (current.Count == requested.Count)
        {
            for (var requestedIndex = 0; requestedIndex < requested.Count; requestedIndex++)
            {
                // Skips slots already matched by name. A rename is accepted only if the stored
                // name is not any current token and everything other than Name is unchanged, so
                // the renamed row keeps its stored settings.
                if (mapping[requestedIndex] >= 0 ||
                    matched.Contains(requestedIndex) ||
                    !IsProvablePositionalRename(current[requestedIndex], requested[requestedIndex], tokens[requestedIndex], tokens, prefix))
                {
                    continue;
                }

                mapping[requestedIndex] = requestedIndex;
                matched.Add(requestedIndex);
            }
        }

        for (var tokenIndex = 0; tokenIndex < tokens.Count; tokenIndex++)
        {
            var currentIndex = mapping[tokenIndex];
            // Merges each requested row onto its mapped stored row, or onto a new default row when
            // there is none. The first failing row stops the build, and its 1-based position is
            // added to the message.
            if (!TryMergeParameterRow(
                    currentIndex >= 0 ? current[currentIndex] : null,
                    requested[tokenIndex],
                    tokens[tokenIndex],
                    out var merged,
                    out error))
            {
                error = $"SQL parameter row {tokenIndex + 1}: {error}";
                return false;
            }

            mergedRows.Add(merged);
        }

        // After explicit rows are accepted for a changed query, cache entries for the current
        // tokens are dropped because those rows are now live. Rows for vanished tokens are not
        // cached on this path.
        if (queryChanged)
        {
            foreach (var token in tokens)
            {
                var cacheKey = BuildDeletedSqlParameterCacheKey(settingId, queryPropertyName, collectionName, token);
                RemoveDeletedSqlParameterRows(deletedSqlParameterRows, cacheKey);
            }
        }

        return true;
    }

    /// <summary>
    /// Key format is id|query property|collection|token. Lookups compare keys ignoring case,
    /// matching how tokens are compared.
    /// </summary>
    private static string BuildDeletedSqlParameterCacheKey(
        Guid settingId,
        string queryPropertyName,
        string collectionName,
        string token)
    {
        return $"{settingId:D}|{queryPropertyName}|{collectionName}|{token}";
    }

    private static bool TryTakeDeletedSqlParameterRow(
        JObject deletedSqlParameterRows,
        string cacheKey,
        out JObject? restored)
    {
        // JObject property names are case-sensitive, so every property is scanned with an
        // ignore-case comparison. All matching entries are removed, and the first one whose value
        // is an object is returned as a copy.
        var entries = deletedSqlParameterRows.Properties()
            .Where(property => string.Equals(property.Name, cacheKey, StringComparison.OrdinalIgnoreCase))
            .ToList();
        restored = entries
            .Select(property => property.Value)
            .OfType<JObject>()
            .Select(row => (JObject)row.DeepClone())
            .FirstOrDefault();
        foreach (var property in entries)
        {
            property.Remove();
        }

        return restored is not null;
    }

    private static void SetDeletedSqlParameterRow(
        JObject deletedSqlParameterRows,
        string cacheKey,
        JObject row)
    {
        // Removing first means an entry spelled with different case cannot sit next to the new
        // one.
        RemoveDeletedSqlParameterRows(deletedSqlParameterRows, cacheKey);
        deletedSqlParameterRows[cacheKey] = row.DeepClone();
    }

    private static void RemoveDeletedSqlParameterRows(JObject deletedSqlParameterRows, string cacheKey)
    {
        foreach (var property in deletedSqlParameterRows.Properties()
                     .Where(property => string.Equals(property.Name, cacheKey, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            property.Remove();
        }
    }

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

        var currentToken = NormalizeSqlParameterToken(current["Name"]!.Value<string>(), prefix);
        if (string.Equals(currentToken, expectedToken, StringComparison.OrdinalIgnoreCase) ||
            requestedTokens.Contains(currentToken, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        var currentShape = (JObject)current.DeepClone();
        var requestedShape = (JObject)requested.DeepClone();
        currentShape.Remove("Name");
        requestedShape.Remove("Name");
        return JToken.DeepEquals(currentShape, requestedShape);
    }

    private static bool TryMergeParameterRow(
        JObject? current,
        JObject requested,
        string name,
        out JObject merged,
        out string error)
    {
        // Starts from a copy of the stored row, so stored properties missing from the request are
        // kept. A row with no stored match starts from the defaults.
        merged = current is null ? CreateParameterRow(name) : (JObject)current.DeepClone();
        error = string.Empty;
        foreach (var property in requested.Properties())
        {
            // Properties equal to the stored value pass without checks, even names not in the
            // table. With no stored row the stored value is null, so every property is checked.
            if (!JToken.DeepEquals(current?[property.Name], property.Value))
            {
                if (!ParameterPropertyTypes.TryGetValue(property.Name, out var allowedTypes))
                {
                    error = "property '" + property.Name + "' is not editable by this command.";
                    return false;
                }

                if (!allowedTypes.Contains(property.Value.Type))
                {
                    error = "property '" + property.Name + "' has an invalid JSON type.";
                    return false;
                }

                if (!ValidateParameterProperty(property, out error))
                {
                    return false;
                }

                merged[property.Name] = property.Value.DeepClone();
            }
        }

        merged["Name"] = name;
        return true;
    }

    private static bool ValidateParameterProperty(JProperty property, out string error)
    {
        error = string.Empty;
        var value = 0;
        // value is only meaningful when the token is an Integer that fits in an int; integerValue
        // guards every range check.
        var integerValue = property.Value.Type == JTokenType.Integer && TryReadInt(property.Value, out value);
        var valid = property.Name switch
        {
            "$type" => string.Equals(property.Value.Value<string>(), ParameterType, StringComparison.Ordinal),
            "FromType" => integerValue && value is >= 8 and <= 12,
            "FromDirection" => integerValue && value is >= 0 and <= 2,
            "FromSetting" => Guid.TryParse(property.Value.Value<string>(), out _),
            "FromNamespaces" => ((JObject)property.Value).Properties().All(
                item => item.Value.Type == JTokenType.String),
            "Encoding" => integerValue && value is >= 0 and <= 12,
            "TextFormat" => integerValue && value is >= 0 and <= 4,
            "Truncation" => integerValue && value is >= 0 and <= 3,
            "Start" or "PaddingLength" or "End" or "TruncationLength" => integerValue && value >= 0,
            _ => true
        };
        if (!valid)
        {
            error = "property '" + property.Name + "' is outside its supported value range.";
        }

        return valid;
    }

    /// <summary>
    /// Default row for a new token. A row created here is then overwritten only by requested
    /// properties that differ from null.
    /// </summary>
    private static JObject CreateParameterRow(string name)
    {
        return new JObject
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
    }

    private static IReadOnlyList<string> ExtractSqlParameterTokens(string sql, string prefix)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return Array.Empty<string>();
        }

        var localDeclarations = FindLocallyDeclaredSqlVariables(sql, prefix);
        var pattern = new Regex(Regex.Escape(prefix) + @"\w+", RegexOptions.Compiled);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tokens = new List<string>();
        foreach (Match match in pattern.Matches(sql))
        {
            if (localDeclarations.Contains(match.Value) || !seen.Add(match.Value))
            {
                continue;
            }

            tokens.Add(match.Value);
        }

        return tokens;
    }

    private static HashSet<string> FindLocallyDeclaredSqlVariables(string sql, string prefix)
    {
        var declarations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each DECLARE block reaches up to the next statement keyword, semicolon or end of text,
        // and every prefixed name inside it counts as a local variable, ignoring case.
        var declarationPattern = new Regex(
            @"\bDECLARE\b(?<Declarations>[\s\S]*?)(?=(\bDECLARE\b|\bSELECT\b|\bINSERT\b|\bUPDATE\b|\bDELETE\b|\bMERGE\b|\bWITH\b|\bEXEC\b|\bIF\b|\bWHILE\b|;|$))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        var variablePattern = new Regex(Regex.Escape(prefix) + @"\w+", RegexOptions.Compiled);
        foreach (Match declaration in declarationPattern.Matches(sql))
        {
            foreach (Match variable in variablePattern.Matches(declaration.Groups["Declarations"].Value))
            {
                declarations.Add(variable.Value);
            }
        }

        return declarations;
    }

    private static string NormalizeSqlParameterToken(string? value, string prefix)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.StartsWith(prefix, StringComparison.Ordinal))
        {
            text = text[prefix.Length..];
        }
        else
        {
            text = text.TrimStart('@', ':');
        }

        text = Regex.Replace(text, @"[^\w]", string.Empty);
        return prefix + (string.IsNullOrWhiteSpace(text) ? "NameNeeded" : text);
    }

    /// <summary>
    /// Non-string tokens are read as numbers of seconds: integer 90 → "00:01:30" and float 1.5 →
    /// "00:00:01.5000000". A string such as "00:01:30" is parsed as a time span first, and number
    /// parsing is the fallback.
    /// </summary>
    private static bool TryParseNonNegativeTimeSpan(JToken token, out string canonical)
    {
        canonical = string.Empty;
        double seconds;
        if (token.Type == JTokenType.String)
        {
            var text = token.Value<string>()?.Trim() ?? string.Empty;
            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var parsed))
            {
                seconds = parsed.TotalSeconds;
            }
            else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                return false;
            }
        }
        else if (!double.TryParse(token.ToString(Formatting.None), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
        {
            return false;
        }

        // Rejects NaN, infinities, negative values and values above the largest TimeSpan before
        // conversion; the catch handles rounding at that edge.
        if (!double.IsFinite(seconds) || seconds < 0 || seconds > TimeSpan.MaxValue.TotalSeconds)
        {
            return false;
        }

        try
        {
            canonical = TimeSpan.FromSeconds(seconds).ToString("c", CultureInfo.InvariantCulture);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the edit as operations: it diffs the original state against the edited copies,
    /// applies the forward operations to the original atomically, and accepts only when the result
    /// deep-equals the edited state. This keeps undo and redo able to reproduce the edit.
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
            var expected = WorkflowDocumentState.Create(document, editorState);
            var changeSet = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                "Update Database setting",
                historyGroupId,
                state.Document,
                state.EditorState,
                document,
                editorState);
            // An empty diff after Build found changes means the edit cannot be expressed as
            // operations, so it is rejected rather than returned as ready.
            if (changeSet.ForwardOperations.Count == 0)
            {
                return Rejected("command.database.changeSet.invalid", "The Database setting command did not produce an exact change set.", settingId, entry.JsonPointer);
            }

            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    changeSet.ForwardOperations,
                    out var computedDocument,
                    out var computedEditorState,
                    out var operationFailure))
            {
                return Rejected(
                    "command.database.changeSet.invalid",
                    string.IsNullOrWhiteSpace(operationFailure) ? "The Database setting command did not produce an exact change set." : operationFailure,
                    settingId,
                    entry.JsonPointer);
            }

            var computed = WorkflowDocumentState.Create(computedDocument, computedEditorState);
            if (!JToken.DeepEquals(computed.Document, expected.Document) ||
                !JToken.DeepEquals(computed.EditorState, expected.EditorState))
            {
                return Rejected(
                    "command.database.replay.mismatch",
                    "The Database setting command could not reproduce its requested state exactly.",
                    settingId,
                    entry.JsonPointer);
            }

            // Adds the command id, kind, payload and the single affected setting id to the diffed
            // operations; the computed state is returned with it for the caller to adopt.
            var exactChangeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                commandPayloadJson,
                "Update Database setting",
                historyGroupId,
                changeSet.ForwardOperations,
                changeSet.InverseOperations,
                [settingId],
                changeSet.AffectedJsonPointers,
                null);
            return new DatabaseSettingBuildResult(
                DatabaseSettingBuildStatus.Ready,
                exactChangeSet,
                computed,
                Diagnostic("command.database.ready", string.Empty, settingId, entry.JsonPointer));
        }
        catch (Exception error) when (error is JsonException or ArgumentException or InvalidOperationException)
        {
            return Rejected("command.database.change.invalid", error.Message, settingId, entry.JsonPointer);
        }
    }

    /// <summary>
    /// Returns whether a write happened. A missing property is always written, including when value
    /// is a JSON null, and the stored value is a copy so later edits to value cannot reach it.
    /// </summary>
    private static bool SetIfDifferent(JObject target, string propertyName, JToken value)
    {
        if (target[propertyName] is { } existing && JToken.DeepEquals(existing, value))
        {
            return false;
        }

        target[propertyName] = value.DeepClone();
        return true;
    }

    /// <summary>
    /// Accepts only Integer tokens that fit in an int; a very large integer or a float such as 1.0
    /// gives false.
    /// </summary>
    private static bool TryReadInt(JToken token, out int value)
    {
        value = 0;
        return token.Type == JTokenType.Integer &&
               int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryGetAllowedTypes(string propertyName, bool isReceiver, out JTokenType[] allowedTypes)
    {
        if (SharedPropertyTypes.TryGetValue(propertyName, out allowedTypes!))
        {
            return true;
        }

        return (isReceiver ? ReceiverPropertyTypes : SenderPropertyTypes)
            .TryGetValue(propertyName, out allowedTypes!);
    }

    /// <summary>
    /// Drops any assembly part after the first comma and compares the rest, ignoring case.
    /// "Ns.DatabaseReceiverSetting, Asm" matches "ns.databasereceiversetting".
    /// </summary>
    private static bool IsExactSettingType(string typeName, string expectedFullName)
    {
        var commaIndex = typeName.IndexOf(',');
        var fullName = commaIndex < 0 ? typeName : typeName[..commaIndex];
        return string.Equals(fullName.Trim(), expectedFullName, StringComparison.OrdinalIgnoreCase);
    }

    private static DatabaseSettingBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) =>
        new(DatabaseSettingBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic made here has Error severity and source "Core", including the ready and
    /// no-change results, which carry an empty message.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Core");
}
