/*
 * Converts a workflow document and its editor state into and out of a single-document editing
 * form, and records the edit as a reversible JSON-pointer diff. CreateCandidate copies the editor
 * state's nameModes entries onto the matching document objects as inline WorkflowDesignerNameMode
 * values. TryNormalizeCandidate moves those values back into nameModes and strips them from the
 * document. BuildChangeSet then diffs the normalized before and after states into forward and
 * inverse operations plus a serialized replay payload. TryBuildReplayChangeSet reads such a
 * payload against a current state and accepts it only when it reproduces the canonical diff
 * exactly. All members are static and keep no shared state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class WorkflowLegacyMutation
{
    /// <summary>
    /// Command kind stamped on every change set built here, so replays of it are routed back to
    /// TryBuildReplayChangeSet.
    /// </summary>
    internal const string CommandKind = "workflow.internal.legacyTransaction.v1";
    /// <summary>
    /// Written as descriptorVersion in each replay payload; TryReadReplayPayload rejects any
    /// payload whose version differs from this value.
    /// </summary>
    internal const int DescriptorVersion = 1;

    /// <summary>
    /// Works on deep clones, so the caller's document and editor state are never modified. The
    /// returned candidate carries each setting's name mode inline in the document, ready to be
    /// edited and later passed to TryNormalizeCandidate.
    /// </summary>
    internal static WorkflowLegacyMutationCandidate CreateCandidate(
        Guid ownerSessionId,
        long baseVersion,
        JObject document,
        JObject editorState)
    {
        JObject candidateDocument = (JObject)document.DeepClone();
        JObject candidateEditorState = (JObject)editorState.DeepClone();
        // The clone of the editor state gains an empty nameModes object if it lacks one, and the
        // document clone receives the copied modes.
        InjectCandidateNameModes(candidateDocument, candidateEditorState);

        return new WorkflowLegacyMutationCandidate(
            ownerSessionId,
            baseVersion,
            candidateDocument,
            candidateEditorState);
    }

    /// <summary>
    /// Turns an edited candidate back into canonical form through four steps: reparse both parts
    /// from compact text, extract name modes from the document into editorState.nameModes, drop
    /// stale mode entries, and normalize the editor state once more. On any failure both outputs
    /// are reset to empty objects, so callers never see a partly normalized pair.
    /// </summary>
    internal static bool TryNormalizeCandidate(
        WorkflowLegacyMutationCandidate candidate,
        out JObject document,
        out JObject editorState,
        out string error)
    {
        document = new JObject();
        editorState = new JObject();
        error = string.Empty;
        // A candidate built through the record constructor can carry nulls, so the check comes
        // before any serialization.
        if (candidate.Document is null || candidate.EditorState is null)
        {
            error = "The legacy mutation candidate document and editor state are required.";
            return false;
        }

        try
        {
            // Reparsing from text yields fresh objects, so the later removal of metadata never
            // touches candidate.Document.
            document = WorkflowJsonSemantics.ParseObject(candidate.Document.ToString(Formatting.None));
            editorState = WorkflowJsonSemantics.NormalizeEditorState(candidate.EditorState.ToString(Formatting.None));
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            error = ex.Message;
            return false;
        }

        // This step mutates both the reparsed document and the editor state, which is why the
        // editor state is normalized again below.
        if (!TryExtractAuthoritativeNameModes(document, editorState, out error))
        {
            document = new JObject();
            editorState = new JObject();
            return false;
        }

        try
        {
            // The extraction may have created or changed nameModes, so the editor state goes
            // through NormalizeEditorState a second time to reach its canonical form.
            editorState = WorkflowJsonSemantics.NormalizeEditorState(editorState.ToString(Formatting.None));
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            document = new JObject();
            editorState = new JObject();
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Runs the candidate normalization on deep clones of the given pair, using an empty owner id
    /// and base version 0 as filler, because only the document and editor state matter here.
    /// </summary>
    internal static bool TryNormalizeCanonicalState(
        JObject candidateDocument,
        JObject candidateEditorState,
        out JObject document,
        out JObject editorState,
        out string error)
        => TryNormalizeCandidate(
            new WorkflowLegacyMutationCandidate(
                Guid.Empty,
                0,
                (JObject)candidateDocument.DeepClone(),
                (JObject)candidateEditorState.DeepClone()),
            out document,
            out editorState,
            out error);

    /// <summary>
    /// Both parts must match under WorkflowJsonSemantics; a difference in either the document or
    /// the editor state is enough to make the result false.
    /// </summary>
    internal static bool AreStatesSemanticallyEquivalent(
        JObject leftDocument,
        JObject leftEditorState,
        JObject rightDocument,
        JObject rightEditorState)
        => WorkflowJsonSemantics.AreSemanticallyEquivalent(leftDocument, rightDocument)
            && WorkflowJsonSemantics.AreSemanticallyEquivalent(leftEditorState, rightEditorState);

    /// <summary>
    /// Compares the top-level WorkflowId tokens. Both missing counts as the same identity. Both
    /// present requires the same token type and text that matches ignoring case, so "ABC" matches
    /// "abc", while the integer 5 does not match the string "5".
    /// </summary>
    internal static bool HasSameWorkflowIdentity(JObject leftDocument, JObject rightDocument)
    {
        JToken? left = leftDocument["WorkflowId"];
        JToken? right = rightDocument["WorkflowId"];
        return left is null && right is null
            || (left is not null && right is not null
                && left.Type == right.Type
                && string.Equals(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Diffs the document first and then the editor state, so forward operations hold document
    /// changes ahead of editor-state changes. The inverse list is built alongside in the same order
    /// and then reversed, so undo replays the forward steps backwards.
    /// </summary>
    internal static WorkflowChangeSet BuildChangeSet(
        Guid commandId,
        string description,
        Guid? historyGroupId,
        JObject beforeDocument,
        JObject beforeEditorState,
        JObject afterDocument,
        JObject afterEditorState)
    {
        List<WorkflowChangeOperation> forward = new();
        List<WorkflowChangeOperation> inverse = new();
        // Both roots are objects, so the diff starts in AppendObjectDiff and every emitted pointer
        // has at least one segment.
        AppendTokenDiff(WorkflowChangeScope.Document, string.Empty, beforeDocument, afterDocument, forward, inverse);
        AppendTokenDiff(WorkflowChangeScope.EditorState, string.Empty, beforeEditorState, afterEditorState, forward, inverse);
        // Reversal matters for arrays: forward removals run from high to low index, so their
        // inverse inserts must run from low to high to restore the original positions.
        inverse.Reverse();

        IReadOnlyList<Guid> affectedSettingIds = CollectAffectedSettingIds(
            beforeDocument,
            beforeEditorState,
            afterDocument,
            afterEditorState);
        // The payload holds only the description and the forward operations; the inverse is
        // rebuilt from the base state when the payload is replayed.
        string payload = CreateReplayPayload(description, forward).ToString(Formatting.None);
        return new WorkflowChangeSet(
            commandId,
            CommandKind,
            payload,
            description,
            historyGroupId,
            forward,
            inverse,
            affectedSettingIds,
            forward.Select(static operation => operation.JsonPointer),
            null);
    }

    /// <summary>
    /// Accepts a stored replay payload only if applying its operations to currentState, normalizing
    /// the result and diffing again produces exactly the same non-empty operation list. The
    /// resulting state also keeps the same WorkflowId. On success, candidateState comes from a
    /// second, independent application of the canonical operations.
    /// </summary>
    internal static bool TryBuildReplayChangeSet(
        WorkflowDocumentState currentState,
        Guid commandId,
        Guid? historyGroupId,
        string payloadJson,
        out WorkflowChangeSet? changeSet,
        out WorkflowDocumentState? candidateState,
        out string error)
    {
        changeSet = null;
        candidateState = null;
        error = string.Empty;
        // The payload text is validated for shape, version, description and operation fields
        // before anything is applied.
        if (!TryReadReplayPayload(payloadJson, out string description, out IReadOnlyList<WorkflowChangeOperation> storedOperations, out error))
        {
            return false;
        }

        // This first application only produces a state to normalize; its result is never returned
        // directly.
        if (!WorkflowChangeSetApplier.TryApplyAtomically(
                currentState.Document,
                currentState.EditorState,
                storedOperations,
                out JObject storedDocument,
                out JObject storedEditorState,
                out error))
        {
            return false;
        }

        // Normalization strips inline name-mode metadata and code-variable warnings, so stored
        // operations that add such data change the canonical state and then fail the exact-diff
        // check below.
        if (!TryNormalizeCanonicalState(
                storedDocument,
                storedEditorState,
                out JObject canonicalDocument,
                out JObject canonicalEditorState,
                out error))
        {
            return false;
        }

        if (!HasSameWorkflowIdentity(currentState.Document, canonicalDocument))
        {
            error = "The private legacy replay descriptor changes the workflow identity.";
            return false;
        }

        // The diff is rebuilt from the current state instead of trusting the stored one, so the
        // forward and inverse operations and the affected ids come from the live base.
        WorkflowChangeSet canonicalChange = BuildChangeSet(
            commandId,
            description,
            historyGroupId,
            currentState.Document,
            currentState.EditorState,
            canonicalDocument,
            canonicalEditorState);
        // An empty canonical diff means the payload changes nothing, which is rejected just as a
        // mismatched operation sequence is.
        if (canonicalChange.ForwardOperations.Count == 0
            || !storedOperations.SequenceEqual(canonicalChange.ForwardOperations))
        {
            error = "The private legacy replay descriptor is not the canonical exact diff for its base state.";
            return false;
        }

        // Apply through an independent atomic operation stream as well. Even
        // the normal equal-base path must not accept an arbitrary final state
        // merely because it carries this internal descriptor.
        try
        {
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    currentState.Document,
                    currentState.EditorState,
                    canonicalChange.ForwardOperations,
                    out JObject applyDocument,
                    out JObject applyEditorState,
                    out error))
            {
                return false;
            }

            // The candidate state comes from the canonical operation stream, not from the
            // normalized objects computed above.
            candidateState = WorkflowDocumentState.Create(applyDocument, applyEditorState);
            changeSet = canonicalChange;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            changeSet = null;
            candidateState = null;
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Uses the editor state's nameModes object as the lookup, creating an empty one when the entry
    /// is missing or not an object, and then walks the whole token tree.
    /// </summary>
    private static void InjectCandidateNameModes(JToken token, JObject editorState)
    {
        JObject nameModes;
        if (editorState["nameModes"] is JObject existingNameModes)
        {
            nameModes = existingNameModes;
        }
        else
        {
            nameModes = new JObject();
            editorState["nameModes"] = nameModes;
        }

        InjectNameModeMetadata(token, nameModes);
    }

    /// <summary>
    /// Depth-first walk over objects and arrays. Each object whose own WorkflowDesignerNameMode is
    /// missing, not a string, or not a valid mode gets one copied from nameModes under its GUID Id
    /// in "D" form. If no valid stored mode exists, an invalid inline value stays as it is, and
    /// TryNormalizeCandidate later rejects it.
    /// </summary>
    private static void InjectNameModeMetadata(JToken token, JObject nameModes)
    {
        switch (token)
        {
            case JObject obj:
                JToken? metadata = obj["WorkflowDesignerNameMode"];
                if (metadata is null
                    || metadata.Type != JTokenType.String
                    || !IsValidNameMode(metadata.Value<string>() ?? string.Empty))
                {
                    // Lookup uses the lowercase hyphenated "D" form, the same form
                    // TryExtractAuthoritativeNameModes writes, so keys stored in another GUID
                    // format are not found.
                    if (Guid.TryParse(obj["Id"]?.ToString(), out Guid settingId)
                        && nameModes[settingId.ToString("D")] is not null
                        && nameModes[settingId.ToString("D")]!.Type == JTokenType.String)
                    {
                        string copiedModeName = nameModes[settingId.ToString("D")]!.Value<string>() ?? string.Empty;
                        if (IsValidNameMode(copiedModeName))
                        {
                            // Stored lowercase so that, for example, "Custom" in nameModes becomes
                            // "custom" in the document.
                            obj["WorkflowDesignerNameMode"] = copiedModeName.ToLowerInvariant();
                        }
                    }
                }
                // The metadata property itself is skipped; every other property value is searched
                // for nested settings.
                foreach (JProperty property in obj.Properties().ToList())
                {
                    if (!string.Equals(property.Name, "WorkflowDesignerNameMode", StringComparison.Ordinal))
                    {
                        InjectNameModeMetadata(property.Value, nameModes);
                    }
                }

                break;
            case JArray array:
                foreach (JToken child in array)
                {
                    InjectNameModeMetadata(child, nameModes);
                }

                break;
        }
    }

    /// <summary>
    /// Makes the document's inline name modes authoritative. Each valid inline mode overwrites the
    /// nameModes entry for its object's Id, and the walk strips the inline properties. Afterwards
    /// nameModes keeps only entries whose key parses as a GUID that appears as an Id somewhere in
    /// the document. For example, an entry left behind by a deleted setting is removed.
    /// </summary>
    private static bool TryExtractAuthoritativeNameModes(
        JObject document,
        JObject editorState,
        out string error)
    {
        error = string.Empty;
        JObject nameModes;
        if (editorState["nameModes"] is JObject existingNameModes)
        {
            nameModes = existingNameModes;
        }
        else
        {
            nameModes = new JObject();
            editorState["nameModes"] = nameModes;
        }

        // Collects the Id of every object in the tree, at any depth, whether or not it carries a
        // name mode.
        var presentSettingIds = new HashSet<Guid>();
        if (!TryExtractAuthoritativeNameModes(document, nameModes, presentSettingIds, out error))
        {
            return false;
        }

        // The walk runs over a copied property list because entries are removed while it runs.
        foreach (JProperty property in nameModes.Properties().ToList())
        {
            if (!Guid.TryParse(property.Name, out Guid settingId) || !presentSettingIds.Contains(settingId))
            {
                property.Remove();
            }
        }

        return true;
    }

    /// <summary>
    /// Recursive worker. Stops at the first object whose inline name mode is invalid, or whose mode
    /// is present without a GUID Id, and returns that error.
    /// </summary>
    private static bool TryExtractAuthoritativeNameModes(
        JToken token,
        JObject nameModes,
        ISet<Guid> presentSettingIds,
        out string error)
    {
        error = string.Empty;
        switch (token)
        {
        case JObject obj:
            // A non-GUID or missing Id leaves settingId null; the object is still walked, but it
            // cannot carry a name mode.
            Guid? settingId = Guid.TryParse(obj["Id"]?.ToString(), out Guid id) ? id : null;
            if (settingId.HasValue)
            {
                presentSettingIds.Add(settingId.Value);
            }

            JToken? metadata = obj["WorkflowDesignerNameMode"];
            if (metadata is not null)
            {
                string? modeName = metadata.Type == JTokenType.String ? metadata.Value<string>() : null;
                // A JSON null or a non-string metadata value gives a null modeName, which
                // IsValidNameMode rejects.
                if (settingId is null || !IsValidNameMode(modeName))
                {
                    error = "WorkflowDesignerNameMode must be 'auto' or 'custom' on an object with a GUID Id.";
                    return false;
                }

                // Later objects with the same Id overwrite earlier ones, so the last one in walk
                // order wins.
                nameModes[settingId.Value.ToString("D")] = modeName!.ToLowerInvariant();
            }

            // Both designer-only properties are removed from every object, even when no mode was
            // present, so they never reach the canonical document.
            obj.Remove("WorkflowDesignerNameMode");
            obj.Remove("WorkflowDesignerCodeVariableWarnings");
            foreach (JProperty property in obj.Properties().ToList())
            {
                if (!TryExtractAuthoritativeNameModes(property.Value, nameModes, presentSettingIds, out error))
                {
                    return false;
                }
            }

            break;
        case JArray array:
            foreach (JToken child in array)
            {
                if (!TryExtractAuthoritativeNameModes(child, nameModes, presentSettingIds, out error))
                {
                    return false;
                }
            }

            break;
        }

        return true;
    }

    /// <summary>
    /// Accepts only "auto" or "custom" in any letter case; null gives false.
    /// </summary>
    private static bool IsValidNameMode(string? mode)
        => string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mode, "custom", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Emits nothing when the two tokens are semantically equivalent. Two objects or two arrays are
    /// diffed member by member. Any other pair, such as a string replaced by an object, becomes one
    /// Replace at the current path.
    /// </summary>
    private static void AppendTokenDiff(
        WorkflowChangeScope scope,
        string path,
        JToken before,
        JToken after,
        ICollection<WorkflowChangeOperation> forward,
        ICollection<WorkflowChangeOperation> inverse)
    {
        if (WorkflowJsonSemantics.AreSemanticallyEquivalent(before, after))
        {
            return;
        }

        if (before is JObject beforeObject && after is JObject afterObject)
        {
            AppendObjectDiff(scope, path, beforeObject, afterObject, forward, inverse);
            return;
        }

        if (before is JArray beforeArray && after is JArray afterArray)
        {
            AppendArrayDiff(scope, path, beforeArray, afterArray, forward, inverse);
            return;
        }

        // The forward Replace writes after and expects before, and its inverse swaps them. For
        // example, {"a":1} to {"a":2} yields forward Replace /a with value 2, expected 1.
        AddPair(
            scope,
            WorkflowChangeKind.Replace,
            path,
            after.ToString(Formatting.None),
            before.ToString(Formatting.None),
            WorkflowChangeKind.Replace,
            before.ToString(Formatting.None),
            after.ToString(Formatting.None),
            forward,
            inverse);
    }

    /// <summary>
    /// Property names are matched ordinally. Removals and recursive changes follow the before
    /// object's property order, then additions follow the after object's order, so the same pair of
    /// objects always yields the same operation sequence.
    /// </summary>
    private static void AppendObjectDiff(
        WorkflowChangeScope scope,
        string path,
        JObject before,
        JObject after,
        ICollection<WorkflowChangeOperation> forward,
        ICollection<WorkflowChangeOperation> inverse)
    {
        var beforeProperties = before.Properties().ToDictionary(static property => property.Name, StringComparer.Ordinal);
        var afterProperties = after.Properties().ToDictionary(static property => property.Name, StringComparer.Ordinal);
        // A property missing from after becomes a forward Remove that expects its old value; its
        // inverse is an Add that restores that value.
        foreach (var source in before.Properties())
        {
            string childPath = AppendPointer(path, source.Name);
            if (!afterProperties.TryGetValue(source.Name, out var target))
            {
                string existing = source.Value.ToString(Formatting.None);
                AddPair(
                    scope,
                    WorkflowChangeKind.Remove,
                    childPath,
                    null,
                    existing,
                    WorkflowChangeKind.Add,
                    existing,
                    null,
                    forward,
                    inverse);
                continue;
            }

            AppendTokenDiff(scope, childPath, source.Value, target.Value, forward, inverse);
        }

        // Properties present only in after become forward Adds with no expected value; their
        // inverse Remove expects the added value.
        foreach (var target in after.Properties())
        {
            if (beforeProperties.ContainsKey(target.Name))
            {
                continue;
            }

            string replacement = target.Value.ToString(Formatting.None);
            AddPair(
                scope,
                WorkflowChangeKind.Add,
                AppendPointer(path, target.Name),
                replacement,
                null,
                WorkflowChangeKind.Remove,
                null,
                replacement,
                forward,
                inverse);
        }
    }

    /// <summary>
    /// Trims the equal leading and trailing elements, diffs the overlapping middle position by
    /// position, and then removes or inserts the surplus. For example, [A,B,C,D] to [A,D] gives
    /// prefix 1, suffix 1, beforeChanged 2, afterChanged 0, and forward Remove /2 then Remove /1.
    /// </summary>
    private static void AppendArrayDiff(
        WorkflowChangeScope scope,
        string path,
        JArray before,
        JArray after,
        ICollection<WorkflowChangeOperation> forward,
        ICollection<WorkflowChangeOperation> inverse)
    {
        int prefix = 0;
        while (prefix < before.Count
            && prefix < after.Count
            && WorkflowJsonSemantics.AreSemanticallyEquivalent(before[prefix], after[prefix]))
        {
            prefix++;
        }

        // The bound on suffix keeps it from overlapping the prefix; for [A,A] to [A] the prefix is
        // 1 and the suffix stays 0.
        int suffix = 0;
        while (suffix < before.Count - prefix
            && suffix < after.Count - prefix
            && WorkflowJsonSemantics.AreSemanticallyEquivalent(
                before[before.Count - 1 - suffix],
                after[after.Count - 1 - suffix]))
        {
            suffix++;
        }

        int beforeChanged = before.Count - prefix - suffix;
        int afterChanged = after.Count - prefix - suffix;
        int shared = Math.Min(beforeChanged, afterChanged);
        // Positions present on both sides are diffed in place, possibly deeper than the array
        // itself.
        for (int index = 0; index < shared; index++)
        {
            int position = prefix + index;
            AppendTokenDiff(
                scope,
                AppendPointer(path, position.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                before[position],
                after[position],
                forward,
                inverse);
        }

        // Surplus before elements are removed from the highest index down, so each forward Remove
        // still points at the intended element after the earlier removals.
        for (int index = prefix + beforeChanged - 1; index >= prefix + afterChanged; index--)
        {
            string value = before[index].ToString(Formatting.None);
            // When a suffix exists, the element that slides into the freed index is the first
            // suffix element, after[prefix + afterChanged]. The inverse Add expects to find it
            // there; with no suffix the Add appends, so nothing is expected.
            string? replacement = suffix > 0
                ? after[prefix + afterChanged].ToString(Formatting.None)
                : null;
            AddPair(
                scope,
                WorkflowChangeKind.Remove,
                AppendPointer(path, index.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                null,
                value,
                WorkflowChangeKind.Add,
                value,
                replacement,
                forward,
                inverse);
        }

        // New elements are inserted in ascending position, so each later insert lands after the
        // one before it.
        for (int index = beforeChanged; index < afterChanged; index++)
        {
            int position = prefix + index;
            string value = after[position].ToString(Formatting.None);
            // With a suffix, the first suffix element, before[prefix + beforeChanged], sits at
            // each insert position before the insert. In [A,D] to [A,B,C,D], both Add /1 and Add
            // /2 expect D.
            string? replacedValue = suffix > 0
                ? before[prefix + beforeChanged].ToString(Formatting.None)
                : null;
            AddPair(
                scope,
                WorkflowChangeKind.Add,
                AppendPointer(path, position.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                value,
                replacedValue,
                WorkflowChangeKind.Remove,
                null,
                value,
                forward,
                inverse);
        }
    }

    /// <summary>
    /// Appends one forward operation and its matching inverse at the same pointer, so both lists
    /// always grow together and stay the same length.
    /// </summary>
    private static void AddPair(
        WorkflowChangeScope scope,
        WorkflowChangeKind forwardKind,
        string path,
        string? forwardValue,
        string? forwardExpected,
        WorkflowChangeKind inverseKind,
        string? inverseValue,
        string? inverseExpected,
        ICollection<WorkflowChangeOperation> forward,
        ICollection<WorkflowChangeOperation> inverse)
    {
        // An empty path would address the whole root token.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("A legacy diff cannot replace an entire JSON root token.");
        }

        forward.Add(new WorkflowChangeOperation(scope, forwardKind, path, forwardValue, forwardExpected, null));
        inverse.Add(new WorkflowChangeOperation(scope, inverseKind, path, inverseValue, inverseExpected, null));
    }

    /// <summary>
    /// Builds an RFC 6901 JSON pointer by appending one escaped segment; an empty path plus "a"
    /// gives "/a".
    /// </summary>
    private static string AppendPointer(string path, string segment)
        => path + "/" + EscapePointerSegment(segment);

    /// <summary>
    /// The "~" escape runs first, so the "~1" produced for "/" is not escaped again: "a/b" gives
    /// "a~1b", and "~1" gives "~01".
    /// </summary>
    private static string EscapePointerSegment(string segment)
        => segment.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);

    /// <summary>
    /// The property names and version written here are exactly the set TryReadReplayPayload
    /// accepts.
    /// </summary>
    private static JObject CreateReplayPayload(
        string description,
        IEnumerable<WorkflowChangeOperation> forwardOperations)
        => new()
        {
            ["descriptorVersion"] = DescriptorVersion,
            ["description"] = description,
            ["forwardOperations"] = new JArray(forwardOperations.Select(SerializeOperation)),
        };

    /// <summary>
    /// Enum values are written by name and the JSON values are kept as strings or JSON null. This
    /// matches the case-sensitive parse and the string-or-null checks in TryReadReplayPayload.
    /// </summary>
    private static JObject SerializeOperation(WorkflowChangeOperation operation)
        => new()
        {
            ["scope"] = operation.Scope.ToString(),
            ["kind"] = operation.Kind.ToString(),
            ["jsonPointer"] = operation.JsonPointer,
            ["valueJson"] = operation.ValueJson is null ? JValue.CreateNull() : new JValue(operation.ValueJson),
            ["expectedJson"] = operation.ExpectedJson is null ? JValue.CreateNull() : new JValue(operation.ExpectedJson),
        };

    /// <summary>
    /// Parses and validates a replay payload without applying it. Extra properties, wrong JSON
    /// types, another version, a blank description, an empty operation list, an unknown enum name
    /// or a pointer not starting with "/" all give false with an error message.
    /// </summary>
    private static bool TryReadReplayPayload(
        string payloadJson,
        out string description,
        out IReadOnlyList<WorkflowChangeOperation> operations,
        out string error)
    {
        description = string.Empty;
        operations = Array.Empty<WorkflowChangeOperation>();
        error = string.Empty;
        JObject payload;
        try
        {
            payload = WorkflowJsonSemantics.ParseObject(payloadJson);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            error = "The private legacy replay descriptor is not valid JSON.";
            return false;
        }

        // The payload must hold exactly the three expected properties; any other key makes the
        // whole payload invalid.
        if (payload.Properties().Any(property => property.Name is not ("descriptorVersion" or "description" or "forwardOperations"))
            || payload["descriptorVersion"] is not JValue { Type: JTokenType.Integer }
            || payload["description"] is not JValue { Type: JTokenType.String }
            || payload["forwardOperations"] is not JArray payloadOperations)
        {
            error = "The private legacy replay descriptor has an invalid shape.";
            return false;
        }
        int version;
        try
        {
            // An integer token too large for int is reported as an invalid version, not thrown.
            version = payload["descriptorVersion"]!.Value<int>();
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            error = "The private legacy replay descriptor version is invalid.";
            return false;
        }

        if (version != DescriptorVersion)
        {
            error = $"Private legacy replay descriptor version {version} is not supported.";
            return false;
        }

        description = payload["description"]!.Value<string>() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(description) || payloadOperations.Count == 0)
        {
            error = "The private legacy replay descriptor requires a description and at least one operation.";
            return false;
        }

        var parsed = new List<WorkflowChangeOperation>(payloadOperations.Count);
        foreach (JToken token in payloadOperations)
        {
            // Each operation must have exactly the five serialized keys. valueJson and
            // expectedJson must be present even when null. Enum names are case-sensitive, and
            // IsDefined rejects numeric values outside the declared members.
            if (token is not JObject item
                || item.Properties().Any(property => property.Name is not ("scope" or "kind" or "jsonPointer" or "valueJson" or "expectedJson"))
                || item["scope"] is not JValue { Type: JTokenType.String }
                || item["kind"] is not JValue { Type: JTokenType.String }
                || item["jsonPointer"] is not JValue { Type: JTokenType.String }
                || item["valueJson"] is null
                || item["expectedJson"] is null
                || item["valueJson"]!.Type is not (JTokenType.String or JTokenType.Null)
                || item["expectedJson"]!.Type is not (JTokenType.String or JTokenType.Null)
                || !Enum.TryParse(item["scope"]!.Value<string>(), ignoreCase: false, out WorkflowChangeScope scope)
                || !Enum.IsDefined(scope)
                || !Enum.TryParse(item["kind"]!.Value<string>(), ignoreCase: false, out WorkflowChangeKind kind)
                || !Enum.IsDefined(kind))
            {
                error = "The private legacy replay descriptor contains an invalid operation.";
                return false;
            }

            // Only the leading "/" is checked; whether the pointer resolves is left to
            // WorkflowChangeSetApplier.
            string? path = item["jsonPointer"]!.Value<string>();
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("/", StringComparison.Ordinal))
            {
                error = "The private legacy replay descriptor contains an invalid JSON pointer.";
                return false;
            }

            parsed.Add(new WorkflowChangeOperation(
                scope,
                kind,
                path,
                item["valueJson"]!.Type == JTokenType.Null ? null : item["valueJson"]!.Value<string>(),
                item["expectedJson"]!.Type == JTokenType.Null ? null : item["expectedJson"]!.Value<string>(),
                null));
        }

        // Wrapped as read-only, so the replay path cannot change the operation list it compares
        // and applies.
        operations = new System.Collections.ObjectModel.ReadOnlyCollection<WorkflowChangeOperation>(parsed);
        return true;
    }

    /// <summary>
    /// Marks a setting Id as affected when its WorkflowPattern entries differ between before and
    /// after, or when any tracked editor-state section changes a key tied to that Id. The result is
    /// sorted, so the same change always lists Ids in the same order.
    /// </summary>
    private static IReadOnlyList<Guid> CollectAffectedSettingIds(
        JObject beforeDocument,
        JObject beforeEditorState,
        JObject afterDocument,
        JObject afterEditorState)
    {
        var affected = new HashSet<Guid>();
        Dictionary<Guid, List<JObject>> before = CollectSettings(beforeDocument);
        Dictionary<Guid, List<JObject>> after = CollectSettings(afterDocument);
        // An Id counts as affected when it is missing on either side, has a different number of
        // entries, or differs at any position. Duplicate Ids are compared entry by entry in array
        // order.
        foreach (Guid settingId in before.Keys.Concat(after.Keys).Distinct())
        {
            if (!before.TryGetValue(settingId, out List<JObject>? beforeValues)
                || !after.TryGetValue(settingId, out List<JObject>? afterValues)
                || beforeValues.Count != afterValues.Count
                || beforeValues.Where((value, index) => !WorkflowJsonSemantics.AreSemanticallyEquivalent(value, afterValues[index])).Any())
            {
                affected.Add(settingId);
            }
        }

        CollectChangedEditorStateIds(beforeEditorState, afterEditorState, affected);
        return affected.OrderBy(static value => value).ToArray();
    }

    /// <summary>
    /// Groups the direct object children of the top-level WorkflowPattern array by their GUID Id,
    /// in array order. A missing or non-array WorkflowPattern gives an empty map, and items without
    /// a parseable Id are skipped.
    /// </summary>
    private static Dictionary<Guid, List<JObject>> CollectSettings(JObject document)
    {
        var values = new Dictionary<Guid, List<JObject>>();
        if (document["WorkflowPattern"] is not JArray pattern)
        {
            return values;
        }

        foreach (JObject item in pattern.OfType<JObject>())
        {
            if (!Guid.TryParse(item["Id"]?.ToString(), out Guid id))
            {
                continue;
            }

            if (!values.TryGetValue(id, out List<JObject>? list))
            {
                list = new List<JObject>();
                values.Add(id, list);
            }

            list.Add(item);
        }

        return values;
    }

    /// <summary>
    /// Scans the five editor-state sections whose keys begin with a setting Id and adds the Id for
    /// every key that was added, removed or changed.
    /// </summary>
    private static void CollectChangedEditorStateIds(
        JObject beforeEditorState,
        JObject afterEditorState,
        ISet<Guid> affected)
    {
        string[] sectionNames =
        {
            "nameModes",
            "activityTypeSnapshots",
            "receiverTypeSnapshots",
            "receiverSharedMessageSnapshots",
            "deletedSqlParameterRows",
        };
        foreach (string sectionName in sectionNames)
        {
            // A missing or non-object section is treated as empty, so every key of the other side
            // counts as changed.
            JObject beforeSection = beforeEditorState[sectionName] as JObject ?? new JObject();
            JObject afterSection = afterEditorState[sectionName] as JObject ?? new JObject();
            foreach (string key in beforeSection.Properties().Select(static property => property.Name)
                .Concat(afterSection.Properties().Select(static property => property.Name))
                .Distinct(StringComparer.Ordinal))
            {
                JToken? before = beforeSection[key];
                JToken? after = afterSection[key];
                // Only keys present on both sides with equivalent values are skipped.
                if (before is not null && after is not null
                    && WorkflowJsonSemantics.AreSemanticallyEquivalent(before, after))
                {
                    continue;
                }

                // Keys may carry a suffix after "|", so "<guid>|Param" yields the GUID part; keys
                // whose first part is not a GUID are ignored.
                string possibleId = key.Split('|', 2, StringSplitOptions.None)[0];
                if (Guid.TryParse(possibleId, out Guid settingId))
                {
                    affected.Add(settingId);
                }
            }
        }
    }
}
