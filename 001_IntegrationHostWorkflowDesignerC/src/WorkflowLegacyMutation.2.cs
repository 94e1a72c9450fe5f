/*
 * Builds, checks and replays "legacy transaction" edits of a workflow document plus its editor
 * state, all in static methods with no shared state. CreateCandidate copies the inputs and writes
 * each known name mode from editorState.nameModes onto the matching document object as
 * WorkflowDesignerNameMode. TryNormalizeCandidate undoes that: it takes the inline modes back into
 * nameModes, strips the markers and prunes stale entries. BuildChangeSet diffs a before and after
 * state into paired forward and inverse JSON Pointer operations and stores the forward ones as a
 * replay payload. TryBuildReplayChangeSet reads such a payload and accepts it only when it equals
 * the diff recomputed from the current state.
 */
#nullable enable

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class WorkflowLegacyMutation
{
    /// <summary>
    /// Every change set built here is stamped with this kind. The payload carries
    /// DescriptorVersion, and replay rejects any other number.
    /// </summary>
    internal const string CommandKind = "workflow.internal.legacyTransaction.v1";
    internal const int DescriptorVersion = 1;

    /// <summary>
    /// Produces an editable copy in which name modes sit inline on the document objects;
    /// TryNormalizeCandidate turns such a copy back into canonical form. The session id and base
    /// version are passed through unchanged.
    /// </summary>
    internal static WorkflowLegacyMutationCandidate CreateCandidate(Guid ownerSessionId, long baseVersion, JObject document, JObject editorState)
    {
        // Both objects are cloned because the injection below writes into them: it may add a
        // nameModes object to the editor state and WorkflowDesignerNameMode properties to the
        // document.
        JObject candidateDocument = (JObject)document.DeepClone();
        JObject candidateEditorState = (JObject)editorState.DeepClone();
        InjectCandidateNameModes(candidateDocument, candidateEditorState);
        return new WorkflowLegacyMutationCandidate(ownerSessionId, baseVersion, candidateDocument, candidateEditorState);
    }

    /// <summary>
    /// On every failure both outputs are reset to empty objects and error holds a message. On
    /// success error is empty and nameModes in the editor state is the single source of name modes.
    /// </summary>
    internal static bool TryNormalizeCandidate(
        WorkflowLegacyMutationCandidate candidate,
        out JObject document,
        out JObject editorState,
        out string error)
    {
        document = [];
        editorState = [];
        error = string.Empty;
        if (candidate.Document is null || candidate.EditorState is null)
        {
            error = "The legacy mutation candidate document and editor state are required.";
            return false;
        }

        try
        {
            // Parsing from text yields objects apart from the candidate's, so the in-place
            // extraction below leaves candidate.Document and candidate.EditorState as they were.
            document = WorkflowJsonSemantics.ParseObject(candidate.Document.ToString(Formatting.None));
            editorState = WorkflowJsonSemantics.NormalizeEditorState(candidate.EditorState.ToString(Formatting.None));
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException)
        {
            error = exception.Message;
            return false;
        }

        // Extraction works in place: it removes the marker properties from the document and
        // rewrites editorState.nameModes. A partial result is thrown away on error.
        if (!TryExtractAuthoritativeNameModes(document, editorState, out error))
        {
            document = [];
            editorState = [];
            return false;
        }

        try
        {
            // The editor state is normalized a second time because extraction has just changed its
            // nameModes section.
            editorState = WorkflowJsonSemantics.NormalizeEditorState(editorState.ToString(Formatting.None));
            return true;
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException)
        {
            document = [];
            editorState = [];
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Wraps already-canonical inputs in a candidate with an empty session id and version 0, which
    /// normalization ignores. The inputs are cloned first, so the caller's objects stay unchanged.
    /// </summary>
    internal static bool TryNormalizeCanonicalState(
        JObject candidateDocument,
        JObject candidateEditorState,
        out JObject document,
        out JObject editorState,
        out string error)
    {
        return TryNormalizeCandidate(
            new WorkflowLegacyMutationCandidate(
                Guid.Empty,
                0,
                (JObject)candidateDocument.DeepClone(),
                (JObject)candidateEditorState.DeepClone()),
            out document,
            out editorState,
            out error);
    }

    /// <summary>
    /// Both halves must match; an equal document with a different editor state counts as a
    /// different state.
    /// </summary>
    internal static bool AreStatesSemanticallyEquivalent(
        JObject leftDocument,
        JObject leftEditorState,
        JObject rightDocument,
        JObject rightEditorState)
    {
        return WorkflowJsonSemantics.AreSemanticallyEquivalent(leftDocument, rightDocument)
            && WorkflowJsonSemantics.AreSemanticallyEquivalent(leftEditorState, rightEditorState);
    }

    /// <summary>
    /// A WorkflowId missing from both documents counts as the same identity, and a WorkflowId
    /// missing from only one counts as different. Otherwise the token types must match and the text
    /// is compared without case: string "ABC" equals string "abc", but string "1" differs from
    /// integer 1.
    /// </summary>
    internal static bool HasSameWorkflowIdentity(JObject leftDocument, JObject rightDocument)
    {
        JToken? left = leftDocument["WorkflowId"];
        JToken? right = rightDocument["WorkflowId"];
        return left is null && right is null
            || left is not null
            && right is not null
            && left.Type == right.Type
            && string.Equals(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Forward holds the document operations first, then the editor-state operations. Each forward
    /// step adds its undo step to inverse in the same order, and the list is then reversed so undo
    /// runs last-to-first: forward [A, B] gives inverse [B', A'].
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
        List<WorkflowChangeOperation> forward = [];
        List<WorkflowChangeOperation> inverse = [];
        AppendTokenDiff(WorkflowChangeScope.Document, string.Empty, beforeDocument, afterDocument, forward, inverse);
        AppendTokenDiff(
            WorkflowChangeScope.EditorState,
            string.Empty,
            beforeEditorState,
            afterEditorState,
            forward,
            inverse);
        inverse.Reverse();

        IReadOnlyList<Guid> affectedSettingIds = CollectAffectedSettingIds(
            beforeDocument,
            beforeEditorState,
            afterDocument,
            afterEditorState);
        // Only the description and the forward operations are stored. On replay the inverse and
        // the affected ids are derived again by calling this method.
        string payloadJson = CreateReplayPayload(description, forward).ToString(Formatting.None);
        // The final argument lists the JSON Pointer of each forward operation, in forward order.
        return new WorkflowChangeSet(
            commandId,
            CommandKind,
            payloadJson,
            description,
            historyGroupId,
            forward,
            inverse,
            affectedSettingIds,
            forward.Select(static operation => operation.JsonPointer));
    }

    /// <summary>
    /// Replay runs in steps: parse the payload, apply it to the current state, normalize the
    /// result, check the workflow identity, rebuild the exact diff and compare it with the payload.
    /// Outputs are set only when every step passes.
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
        if (!TryReadReplayPayload(payloadJson, out string description, out IReadOnlyList<WorkflowChangeOperation> operations, out error))
        {
            return false;
        }

        if (!WorkflowChangeSetApplier.TryApplyAtomically(
            currentState.Document,
            currentState.EditorState,
            operations,
            out JObject nextDocument,
            out JObject nextEditorState,
            out error))
        {
            return false;
        }

        // The applied result must itself survive normalization. For example, a name-mode marker on
        // an object that has no GUID Id makes this step fail.
        if (!TryNormalizeCanonicalState(nextDocument, nextEditorState, out JObject canonicalDocument, out JObject canonicalEditorState, out error))
        {
            return false;
        }

        // A payload whose operations alter or remove WorkflowId is refused here, even though it
        // applied without error.
        if (!HasSameWorkflowIdentity(currentState.Document, canonicalDocument))
        {
            error = "The private legacy replay descriptor changes the workflow identity.";
            return false;
        }

        WorkflowChangeSet candidateChangeSet = BuildChangeSet(
            commandId,
            description,
            historyGroupId,
            currentState.Document,
            currentState.EditorState,
            canonicalDocument,
            canonicalEditorState);
        // An empty diff is refused. A payload is also refused if its operations differ in any way
        // from the diff this code would build itself, such as another order, an extra redundant
        // step or a changed expected value. The lists are compared element by element with the
        // operation type's Equals.
        if (candidateChangeSet.ForwardOperations.Count == 0
            || !operations.SequenceEqual(candidateChangeSet.ForwardOperations))
        {
            error = "The private legacy replay descriptor is not the canonical exact diff for its base state.";
            return false;
        }

        try
        {
            // The new state is built from the recomputed operations, not from the decoded ones.
            // Exceptions thrown here or by WorkflowDocumentState.Create become an error result.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                currentState.Document,
                currentState.EditorState,
                candidateChangeSet.ForwardOperations,
                out JObject candidateDocument,
                out JObject candidateEditorState,
                out error))
            {
                return false;
            }

            candidateState = WorkflowDocumentState.Create(candidateDocument, candidateEditorState);
            changeSet = candidateChangeSet;
            return true;
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException)
        {
            changeSet = null;
            candidateState = null;
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Ensures editorState has a nameModes object. If the value is missing or is not an object, an
    /// empty one is stored in its place before the document walk begins.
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
            nameModes = [];
            editorState["nameModes"] = nameModes;
        }

        InjectNameModeMetadata(token, nameModes);
    }

    /// <summary>
    /// Walks the whole token tree. Only objects may gain a mode, arrays are walked item by item,
    /// and scalar values are ignored.
    /// </summary>
    private static void InjectNameModeMetadata(JToken token, JObject nameModes)
    {
        if (token is JObject document)
        {
            // A mode is inferred only when the object lacks a valid string mode, has an Id that
            // parses as a GUID, and nameModes holds a string under that GUID in lowercase
            // hyphenated "D" form. A key written in another form, such as with braces, does not
            // match.
            if (!(document["WorkflowDesignerNameMode"] is JValue explicitMode
                    && explicitMode.Type == JTokenType.String
                    && IsValidNameMode(explicitMode.Value<string>() ?? string.Empty))
                && Guid.TryParse(document["Id"]?.ToString(), out Guid settingId)
                && nameModes[settingId.ToString("D")] is JValue legacyMode
                && legacyMode.Type == JTokenType.String)
            {
                string inferredMode = legacyMode.Value<string>() ?? string.Empty;
                if (IsValidNameMode(inferredMode))
                {
                    // Stored in lowercase, so "Custom" becomes "custom". A string that is not a
                    // valid mode, such as "manual", leaves the object without a marker.
                    document["WorkflowDesignerNameMode"] = inferredMode.ToLowerInvariant();
                }
            }

            foreach (JProperty property in document.Properties().ToList())
            {
                // The marker property is never walked into, but every other property value is, so
                // nested objects get modes too.
                if (!string.Equals(property.Name, "WorkflowDesignerNameMode", StringComparison.Ordinal))
                {
                    InjectNameModeMetadata(property.Value, nameModes);
                }
            }
            return;
        }

        if (token is JArray array)
        {
            foreach (JToken item in array)
            {
                InjectNameModeMetadata(item, nameModes);
            }
        }
    }

    /// <summary>
    /// Modes written inline in the document override entries already in nameModes. After the walk,
    /// an entry is kept only if its key parses as a GUID that occurs as an object Id somewhere in
    /// the document. For example, with only id1 present, {"id1":"auto","x":"custom"} loses "x".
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
            nameModes = [];
            editorState["nameModes"] = nameModes;
        }

        var presentSettingIds = new HashSet<Guid>();
        if (!TryExtractAuthoritativeNameModes(document, nameModes, presentSettingIds, out error))
        {
            return false;
        }

        // The matches are copied to a list before removal because the loop removes properties from
        // the same object it reads.
        foreach (JProperty property in nameModes.Properties().Where(property =>
            !Guid.TryParse(property.Name, out Guid id) || !presentSettingIds.Contains(id)).ToList())
        {
            property.Remove();
        }
        return true;
    }

    /// <summary>
    /// Recursive worker. The first invalid marker stops the walk and returns false, which can leave
    /// the document partly stripped; the caller then discards both objects.
    /// </summary>
    private static bool TryExtractAuthoritativeNameModes(
        JToken token,
        JObject nameModes,
        ISet<Guid> presentSettingIds,
        out string error)
    {
        error = string.Empty;
        if (token is JObject document)
        {
            // The Id is read from the token's text whatever its JSON type, so both a string GUID
            // and a GUID-typed value parse.
            Guid? settingId = Guid.TryParse(document["Id"]?.ToString(), out Guid parsedId)
                ? parsedId
                : null;
            if (settingId is not null)
            {
                presentSettingIds.Add(settingId.Value);
            }
            // Any token present counts, including an explicit JSON null, which then fails the
            // check as a non-string. For example,
            // {"Id":"<guid>","WorkflowDesignerNameMode":"AUTO"} stores "auto" under the GUID's
            // lowercase "D" key.
            if (document["WorkflowDesignerNameMode"] is { } nameMode)
            {
                string? explicitMode = nameMode.Type == JTokenType.String
                    ? nameMode.Value<string>()
                    : null;
                if (settingId is null || !IsValidNameMode(explicitMode))
                {
                    error = "WorkflowDesignerNameMode must be 'auto' or 'custom' on an object with a GUID Id.";
                    return false;
                }

                nameModes[settingId.Value.ToString("D")] = explicitMode!.ToLowerInvariant();
            }

            // Both markers are removed from every object, with or without an Id. Code-variable
            // warnings are dropped and never kept anywhere.
            document.Remove("WorkflowDesignerNameMode");
            document.Remove("WorkflowDesignerCodeVariableWarnings");

            // The recursion starts only after this object's own markers are handled, so nested
            // objects are processed with the same rules.
            foreach (JProperty property in document.Properties().ToList())
            {
                if (!TryExtractAuthoritativeNameModes(property.Value, nameModes, presentSettingIds, out error))
                {
                    return false;
                }
            }
            return true;
        }

        if (token is JArray array)
        {
            foreach (JToken item in array)
            {
                if (!TryExtractAuthoritativeNameModes(item, nameModes, presentSettingIds, out error))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Only "auto" or "custom" in any letter case is valid; null is not.
    /// </summary>
    private static bool IsValidNameMode(string? mode)
    {
        return string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mode, "custom", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces no operations for semantically equal subtrees. Two objects or two arrays are diffed
    /// member by member. Any other difference, such as an object turning into an array or a number
    /// changing, becomes a single Replace whose expected value is the old token, paired with a
    /// Replace back.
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
    /// Handles properties in before's order, emitting removals and nested diffs, then appends
    /// additions in after's order. Property names are escaped into pointer segments.
    /// </summary>
    private static void AppendObjectDiff(
        WorkflowChangeScope scope,
        string path,
        JObject before,
        JObject after,
        ICollection<WorkflowChangeOperation> forward,
        ICollection<WorkflowChangeOperation> inverse)
    {
        var beforeByName = before.Properties().ToDictionary(property => property.Name, StringComparer.Ordinal);
        var afterByName = after.Properties().ToDictionary(property => property.Name, StringComparer.Ordinal);

        foreach (JProperty beforeProperty in before.Properties())
        {
            string nextPath = AppendPointer(path, beforeProperty.Name);
            if (!afterByName.TryGetValue(beforeProperty.Name, out JProperty? afterProperty))
            {
                string removedValue = beforeProperty.Value.ToString(Formatting.None);
                // The forward Remove expects the old value at the path; its inverse Add puts that
                // same value back.
                AddPair(
                    scope,
                    WorkflowChangeKind.Remove,
                    nextPath,
                    null,
                    removedValue,
                    WorkflowChangeKind.Add,
                    removedValue,
                    null,
                    forward,
                    inverse);
                continue;
            }

            AppendTokenDiff(scope, nextPath, beforeProperty.Value, afterProperty.Value, forward, inverse);
        }

        foreach (JProperty afterProperty in after.Properties())
        {
            if (beforeByName.ContainsKey(afterProperty.Name))
            {
                continue;
            }

            string addedValue = afterProperty.Value.ToString(Formatting.None);
            // The forward Add carries the new value; the inverse Remove expects to find that value
            // before removing it.
            AddPair(
                scope,
                WorkflowChangeKind.Add,
                AppendPointer(path, afterProperty.Name),
                addedValue,
                null,
                WorkflowChangeKind.Remove,
                null,
                addedValue,
                forward,
                inverse);
        }
    }

    /// <summary>
    /// Trims the common prefix and suffix, diffs the overlapping middle index by index, and then
    /// removes or inserts the leftover middle items. Example: before [a,b,c,d] and after [a,x,d]
    /// give prefix 1 and suffix 1, so index 1 is diffed b→x and index 2 (c) is removed.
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
        while (prefix < before.Count && prefix < after.Count
            && WorkflowJsonSemantics.AreSemanticallyEquivalent(before[prefix], after[prefix]))
        {
            prefix++;
        }

        int suffix = 0;
        // The bounds keep the suffix from overlapping the prefix. For [a,a] against [a] the prefix
        // is 1 and the suffix stays 0, so only index 1 is removed.
        while (suffix < before.Count - prefix && suffix < after.Count - prefix
            && WorkflowJsonSemantics.AreSemanticallyEquivalent(
                before[before.Count - 1 - suffix],
                after[after.Count - 1 - suffix]))
        {
            suffix++;
        }

        int beforeEnd = before.Count - prefix - suffix;
        int afterEnd = after.Count - prefix - suffix;
        int common = Math.Min(beforeEnd, afterEnd);
        for (int offset = 0; offset < common; offset++)
        {
            int index = prefix + offset;
            AppendTokenDiff(
                scope,
                AppendPointer(path, index.ToString(CultureInfo.InvariantCulture)),
                before[index],
                after[index],
                forward,
                inverse);
        }

        // Removals run from the highest index down, so each removal leaves the indices of the ones
        // still pending unchanged.
        for (int index = prefix + beforeEnd - 1; index >= prefix + afterEnd; index--)
        {
            string removedValue = before[index].ToString(Formatting.None);
            // When a suffix follows, the inverse Add expects to find the first suffix element at
            // the index it inserts into. In the example above, re-adding c at index 2 of [a,x,d]
            // expects d there. With no suffix the Add appends, so no element is expected.
            string? fallbackRemovedValue = suffix > 0
                ? after[prefix + afterEnd].ToString(Formatting.None)
                : null;
            AddPair(
                scope,
                WorkflowChangeKind.Remove,
                AppendPointer(path, index.ToString(CultureInfo.InvariantCulture)),
                null,
                removedValue,
                WorkflowChangeKind.Add,
                removedValue,
                fallbackRemovedValue,
                forward,
                inverse);
        }

        // Insertions run in ascending order. Example: before [a,d] and after [a,x,y,d] add x at 1
        // and then y at 2, each expecting d, the first suffix element, at that index before
        // inserting.
        for (int offset = beforeEnd; offset < afterEnd; offset++)
        {
            int index = prefix + offset;
            string addedValue = after[index].ToString(Formatting.None);
            string? fallbackAddedValue = suffix > 0
                ? before[prefix + beforeEnd].ToString(Formatting.None)
                : null;
            AddPair(
                scope,
                WorkflowChangeKind.Add,
                AppendPointer(path, index.ToString(CultureInfo.InvariantCulture)),
                addedValue,
                fallbackAddedValue,
                WorkflowChangeKind.Remove,
                null,
                addedValue,
                forward,
                inverse);
        }
    }

    /// <summary>
    /// Appends one forward operation and its inverse at the same path. Every path built by
    /// AppendPointer starts with "/", so only an empty root path reaches the throw.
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
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("A legacy diff cannot replace an entire JSON root token.");
        }

        forward.Add(new WorkflowChangeOperation(
            scope,
            forwardKind,
            path,
            forwardValue,
            forwardExpected));
        inverse.Add(new WorkflowChangeOperation(
            scope,
            inverseKind,
            path,
            inverseValue,
            inverseExpected));
    }

    /// <summary>
    /// Paths follow JSON Pointer syntax. "~" is escaped before "/", so that the "~" in a "~1"
    /// produced here is not escaped again. Example: "a/b~c" becomes "a~1b~0c".
    /// </summary>
    private static string AppendPointer(string path, string segment)
    {
        return path + "/" + EscapePointerSegment(segment);
    }

    private static string EscapePointerSegment(string segment)
    {
        return segment.Replace("~", "~0", StringComparison.Ordinal)
            .Replace("/", "~1", StringComparison.Ordinal);
    }

    /// <summary>
    /// TryReadReplayPayload accepts exactly these three property names and no others.
    /// </summary>
    private static JObject CreateReplayPayload(
        string description,
        IEnumerable<WorkflowChangeOperation> forwardOperations)
    {
        return new JObject
        {
            ["descriptorVersion"] = DescriptorVersion,
            ["description"] = description,
            ["forwardOperations"] = new JArray(forwardOperations.Select(SerializeOperation))
        };
    }

    /// <summary>
    /// Enum members are written by name, and values stay JSON text held in strings. A missing value
    /// is written as JSON null so that the reader can tell it apart from a string.
    /// </summary>
    private static JObject SerializeOperation(WorkflowChangeOperation operation)
    {
        return new JObject
        {
            ["scope"] = operation.Scope.ToString(),
            ["kind"] = operation.Kind.ToString(),
            ["jsonPointer"] = operation.JsonPointer,
            ["valueJson"] = operation.ValueJson is null ? JValue.CreateNull() : new JValue(operation.ValueJson),
            ["expectedJson"] = operation.ExpectedJson is null
                ? JValue.CreateNull()
                : new JValue(operation.ExpectedJson)
        };
    }

    /// <summary>
    /// A strict reader. It rejects unknown properties, wrong token types, any version but
    /// DescriptorVersion, a blank description, an empty operation list and enum names in the wrong
    /// case. Enum.IsDefined also rejects a numeric string that TryParse accepts but that names no
    /// member.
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
            // Only JSON and argument errors from parsing are mapped to this message; other
            // exception types are not caught here.
            payload = WorkflowJsonSemantics.ParseObject(payloadJson);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            error = "The private legacy replay descriptor is not valid JSON.";
            return false;
        }

        if (payload.Properties().Any(property =>
                !string.Equals(property.Name, "descriptorVersion", StringComparison.Ordinal)
                && !string.Equals(property.Name, "description", StringComparison.Ordinal)
                && !string.Equals(property.Name, "forwardOperations", StringComparison.Ordinal))
            || payload["descriptorVersion"] is not JValue { Type: JTokenType.Integer }
            || payload["description"] is not JValue { Type: JTokenType.String }
            || payload["forwardOperations"] is not JArray encodedOperations)
        {
            error = "The private legacy replay descriptor has an invalid shape.";
            return false;
        }

        int descriptorVersion;
        try
        {
            // The integer token may be too large for int; for example, 3000000000 raises
            // OverflowException and is reported as an invalid version.
            descriptorVersion = payload["descriptorVersion"]!.Value<int>();
        }
        catch (Exception exception) when (
            exception is FormatException or OverflowException or InvalidCastException)
        {
            error = "The private legacy replay descriptor version is invalid.";
            return false;
        }
        if (descriptorVersion != DescriptorVersion)
        {
            error = $"Private legacy replay descriptor version {descriptorVersion} is not supported.";
            return false;
        }
        description = payload["description"]!.Value<string>() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(description) || encodedOperations.Count == 0)
        {
            error = "The private legacy replay descriptor requires a description and at least one operation.";
            return false;
        }

        var decoded = new List<WorkflowChangeOperation>(encodedOperations.Count);
        foreach (JToken encodedToken in encodedOperations)
        {
            if (encodedToken is not JObject encoded
                || encoded.Properties().Any(property =>
                    !string.Equals(property.Name, "scope", StringComparison.Ordinal)
                    && !string.Equals(property.Name, "kind", StringComparison.Ordinal)
                    && !string.Equals(property.Name, "jsonPointer", StringComparison.Ordinal)
                    && !string.Equals(property.Name, "valueJson", StringComparison.Ordinal)
                    && !string.Equals(property.Name, "expectedJson", StringComparison.Ordinal))
                || encoded["scope"] is not JValue { Type: JTokenType.String }
                || encoded["kind"] is not JValue { Type: JTokenType.String }
                || encoded["jsonPointer"] is not JValue { Type: JTokenType.String }
                || encoded["valueJson"] is not JValue valueToken
                || encoded["expectedJson"] is not JValue expectedToken
                || valueToken.Type is not (JTokenType.Null or JTokenType.String)
                || expectedToken.Type is not (JTokenType.Null or JTokenType.String)
                || !Enum.TryParse(encoded["scope"]!.Value<string>(), ignoreCase: false, out WorkflowChangeScope scope)
                || !Enum.IsDefined(scope)
                || !Enum.TryParse(encoded["kind"]!.Value<string>(), ignoreCase: false, out WorkflowChangeKind kind)
                || !Enum.IsDefined(kind))
            {
                error = "The private legacy replay descriptor contains an invalid operation.";
                return false;
            }

            // Only a leading "/" is checked here. Whether the pointer resolves is left to the
            // applier.
            string path = encoded["jsonPointer"]!.Value<string>() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("/", StringComparison.Ordinal))
            {
                error = "The private legacy replay descriptor contains an invalid JSON pointer.";
                return false;
            }

            decoded.Add(new WorkflowChangeOperation(
                scope,
                kind,
                path,
                valueToken.Type == JTokenType.Null ? null : valueToken.Value<string>(),
                expectedToken.Type == JTokenType.Null ? null : expectedToken.Value<string>()));
        }

        operations = new ReadOnlyCollection<WorkflowChangeOperation>(decoded);
        return true;
    }

    /// <summary>
    /// A top-level WorkflowPattern Id is affected if it occurs on only one side, occurs a different
    /// number of times, or has any positional pair that is not equivalent. Changed editor-state
    /// keys add more Ids. The result is sorted so the same change always gives the same order.
    /// </summary>
    private static IReadOnlyList<Guid> CollectAffectedSettingIds(
        JObject beforeDocument,
        JObject beforeEditorState,
        JObject afterDocument,
        JObject afterEditorState)
    {
        var affected = new HashSet<Guid>();
        Dictionary<Guid, List<JObject>> beforeSettings = CollectSettings(beforeDocument);
        Dictionary<Guid, List<JObject>> afterSettings = CollectSettings(afterDocument);
        foreach (Guid id in beforeSettings.Keys.Concat(afterSettings.Keys).Distinct())
        {
            beforeSettings.TryGetValue(id, out List<JObject>? beforeValues);
            afterSettings.TryGetValue(id, out List<JObject>? afterValues);
            if (beforeValues is null || afterValues is null || beforeValues.Count != afterValues.Count
                || beforeValues.Where((value, index) =>
                    !WorkflowJsonSemantics.AreSemanticallyEquivalent(value, afterValues[index])).Any())
            {
                affected.Add(id);
            }
        }

        CollectChangedEditorStateIds(beforeEditorState, afterEditorState, affected);
        return affected.OrderBy(static value => value).ToArray();
    }

    /// <summary>
    /// Looks only at direct object items of the WorkflowPattern array that have a parseable Id.
    /// Nested objects are ignored, and items that share an Id are grouped in document order.
    /// </summary>
    private static Dictionary<Guid, List<JObject>> CollectSettings(JObject document)
    {
        var settings = new Dictionary<Guid, List<JObject>>();
        if (document["WorkflowPattern"] is not JArray workflowPattern)
        {
            return settings;
        }

        foreach (JObject activity in workflowPattern.OfType<JObject>())
        {
            if (!Guid.TryParse(activity["Id"]?.ToString(), out Guid id))
            {
                continue;
            }

            if (!settings.TryGetValue(id, out List<JObject>? values))
            {
                values = [];
                settings.Add(id, values);
            }
            values.Add(activity);
        }
        return settings;
    }

    /// <summary>
    /// A section that is missing or not an object counts as empty, so a key present on only one
    /// side counts as changed. Keys whose leading part is not a GUID are skipped.
    /// </summary>
    private static void CollectChangedEditorStateIds(JObject beforeEditorState, JObject afterEditorState, ISet<Guid> affected)
    {
        foreach (string section in new[] { "nameModes", "activityTypeSnapshots", "receiverTypeSnapshots", "receiverSharedMessageSnapshots", "deletedSqlParameterRows" })
        {
            JObject beforeSection = beforeEditorState[section] as JObject ?? [];
            JObject afterSection = afterEditorState[section] as JObject ?? [];
            foreach (string key in beforeSection.Properties().Select(static property => property.Name)
                .Concat(afterSection.Properties().Select(static property => property.Name)).Distinct(StringComparer.Ordinal))
            {
                JToken? beforeValue = beforeSection[key];
                JToken? afterValue = afterSection[key];
                if (beforeValue is not null && afterValue is not null && WorkflowJsonSemantics.AreSemanticallyEquivalent(beforeValue, afterValue))
                {
                    continue;
                }

                // Only the text before the first '|' is parsed. "<guid>|3" yields the GUID, and a
                // key without '|' is parsed whole.
                string idText = key.Split('|', 2, StringSplitOptions.None)[0];
                if (Guid.TryParse(idText, out Guid id))
                {
                    affected.Add(id);
                }
            }
        }
    }
}
