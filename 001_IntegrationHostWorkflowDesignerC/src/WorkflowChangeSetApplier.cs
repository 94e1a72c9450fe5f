/*
 * Applies a list of JSON edits (add, remove or replace at a JSON pointer) to a workflow document
 * and its editor state as one all-or-nothing step. TryApplyAtomically works on deep clones and
 * hands each operation to TryApply on the document or the editor state by its scope. TryApply
 * finds the target's parent with TryResolveParent, checks the operation's expected value with
 * ExpectedMatches, then parses the new value with TryReadValue. The first failing operation stops
 * the batch, and the caller gets fresh copies of the unchanged inputs plus that operation's error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core
{
    internal static class WorkflowChangeSetApplier
    {
        internal static bool TryApplyAtomically(
            JObject document,
            JObject editorState,
            IReadOnlyList<WorkflowChangeOperation> operations,
            out JObject updatedDocument,
            out JObject updatedEditorState,
            out string error)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(editorState);
            ArgumentNullException.ThrowIfNull(operations);

            // Edits go to private drafts, so a failure part-way through never leaves the caller's
            // objects half-changed.
            var draftDocument = (JObject)document.DeepClone();
            var draftEditorState = (JObject)editorState.DeepClone();
            foreach (var operation in operations)
            {
                // Any scope other than Document goes to the editor state.
                var target = operation.Scope == WorkflowChangeScope.Document ? draftDocument : draftEditorState;
                if (!TryApply(target, operation, out error))
                {
                    // On failure the outputs are new clones of the inputs, not the partly edited
                    // drafts, and error keeps the failing operation's message.
                    updatedDocument = (JObject)document.DeepClone();
                    updatedEditorState = (JObject)editorState.DeepClone();
                    return false;
                }
            }

            updatedDocument = draftDocument;
            updatedEditorState = draftEditorState;
            error = string.Empty;
            return true;
        }

        private static bool TryApply(
            JObject root,
            WorkflowChangeOperation operation,
            out string error)
        {
            error = string.Empty;
            // The last pointer segment is kept undecided here, because it is read as a property
            // name or as an array index depending on the parent's type.
            if (!TryResolveParent(root, operation.JsonPointer, out var parent, out var finalSegment, out error))
            {
                return false;
            }

            if (parent is JObject obj)
            {
                var property = obj.Property(finalSegment, StringComparison.Ordinal);
                // An Add on an object needs ExpectedJson to be null, since a matching non-null
                // value means the property exists and Add then fails. Remove and Replace need a
                // non-null ExpectedJson equal to the current value, since a null expectation
                // passes only when the property is missing.
                if (!ExpectedMatches(property?.Value, operation.ExpectedJson, out error))
                {
                    return false;
                }

                // A kind not handled here leaves the switch, skips the array branch because the
                // parent is an object, and ends in the general error below.
                switch (operation.Kind)
                {
                    case WorkflowChangeKind.Add:
                        if (property is not null)
                        {
                            error = $"Change path '{operation.JsonPointer}' already exists.";
                            return false;
                        }

                        if (!TryReadValue(operation, out var addValue, out error))
                        {
                            return false;
                        }

                        obj.Add(finalSegment, addValue);
                        return true;
                    case WorkflowChangeKind.Remove:
                        if (property is null)
                        {
                            error = $"Change path '{operation.JsonPointer}' does not exist.";
                            return false;
                        }

                        property.Remove();
                        return true;
                    case WorkflowChangeKind.Replace:
                        if (property is null)
                        {
                            error = $"Change path '{operation.JsonPointer}' does not exist.";
                            return false;
                        }

                        if (!TryReadValue(operation, out var replaceValue, out error))
                        {
                            return false;
                        }

                        property.Value = replaceValue;
                        return true;
                }
            }

            // A final segment that does not parse as an int, such as "-", skips this branch and
            // ends in the general error.
            if (parent is JArray array && int.TryParse(finalSegment, out var index))
            {
                // Inserting at index Count has no existing element, so ExpectedJson must be null.
                // Inserting at index 1 of [a, b] must expect b, the element that gets shifted.
                var existing = index >= 0 && index < array.Count ? array[index] : null;
                if (!ExpectedMatches(existing, operation.ExpectedJson, out error))
                {
                    return false;
                }

                switch (operation.Kind)
                {
                    case WorkflowChangeKind.Add:
                        // When the index is out of range, TryReadValue is not called because of
                        // short-circuiting, so error is still empty from ExpectedMatches and the
                        // index message below is used.
                        if (index < 0 || index > array.Count || !TryReadValue(operation, out var insertValue, out error))
                        {
                            error = string.IsNullOrWhiteSpace(error) ? $"Array add index '{finalSegment}' is invalid." : error;
                            return false;
                        }

                        array.Insert(index, insertValue);
                        return true;
                    case WorkflowChangeKind.Remove:
                        if (index < 0 || index >= array.Count)
                        {
                            error = $"Array path '{operation.JsonPointer}' does not exist.";
                            return false;
                        }

                        array.RemoveAt(index);
                        return true;
                    case WorkflowChangeKind.Replace:
                        if (index < 0 || index >= array.Count || !TryReadValue(operation, out var replaceValue, out error))
                        {
                            error = string.IsNullOrWhiteSpace(error) ? $"Array path '{operation.JsonPointer}' does not exist." : error;
                            return false;
                        }

                        array[index] = replaceValue;
                        return true;
                }
            }

            error = $"Change path '{operation.JsonPointer}' does not address an object property or array index.";
            return false;
        }

        private static bool TryResolveParent(
            JObject root,
            string pointer,
            out JToken? parent,
            out string finalSegment,
            out string error)
        {
            parent = null;
            finalSegment = string.Empty;
            error = string.Empty;
            // A null, blank or relative pointer is rejected, so the whole document root can never
            // be removed or replaced.
            if (string.IsNullOrWhiteSpace(pointer) || !pointer.StartsWith("/", StringComparison.Ordinal))
            {
                error = "A change JSON pointer must start with '/'.";
                return false;
            }

            // Splitting "/a/b" gives "", "a", "b", and the leading empty piece is skipped. The
            // pointer "/" yields one empty segment, which addresses the root property named "".
            var segments = pointer.Split('/')
                .Skip(1)
                .Select(DecodePointerSegment)
                .ToArray();
            if (segments.Length == 0 || segments.Any(segment => segment is null))
            {
                error = $"Change pointer '{pointer}' is invalid.";
                return false;
            }

            JToken? current = root;
            // Only the segments before the last one are walked. Each must name an existing object
            // property or an in-range array index.
            for (var index = 0; index < segments.Length - 1; index++)
            {
                var segment = segments[index];
                if (current is JObject objectToken)
                {
                    // Property lookup during traversal goes through the JObject indexer, which
                    // matches names exactly.
                    var next = objectToken[segment];
                    if (next is null)
                    {
                        error = $"Change pointer '{pointer}' does not exist.";
                        return false;
                    }
                    current = next;
                }
                else if (current is JArray arrayToken && int.TryParse(segment, out var arrayIndex) &&
                         arrayIndex >= 0 && arrayIndex < arrayToken.Count)
                {
                    current = arrayToken[arrayIndex];
                }
                else
                {
                    error = $"Change pointer '{pointer}' cannot be traversed.";
                    return false;
                }
            }

            parent = current;
            finalSegment = segments[^1];
            return true;
        }

        /// <summary>
        /// "~1" is decoded before "~0" so that "~01" becomes "~1". In the other order it would
        /// become "~1" and then "/".
        /// </summary>
        private static string DecodePointerSegment(string segment)
            => segment.Replace("~1", "/", StringComparison.Ordinal)
                .Replace("~0", "~", StringComparison.Ordinal);

        /// <summary>
        /// A null expectedJson means "the target must be missing". Otherwise the target must exist
        /// and be structurally equal to the parsed expectation. This gives optimistic concurrency
        /// against edits made in between.
        /// </summary>
        private static bool ExpectedMatches(JToken? existing, string? expectedJson, out string error)
        {
            if (expectedJson is null)
            {
                if (existing is null)
                {
                    error = string.Empty;
                    return true;
                }

                error = "The change expected the target to be missing.";
                return false;
            }

            JToken expected;
            try
            {
                expected = WorkflowJsonSemantics.ParseToken(expectedJson);
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException)
            {
                error = "The change expected value is invalid JSON.";
                return false;
            }

            // DeepEquals compares structure and values, not object identity, so a freshly parsed
            // token can match the stored one.
            if (existing is not null && JToken.DeepEquals(existing, expected))
            {
                error = string.Empty;
                return true;
            }

            error = "The change target no longer matches its expected value.";
            return false;
        }

        private static bool TryReadValue(
            WorkflowChangeOperation operation,
            out JToken value,
            out string error)
        {
            // The out value needs a placeholder before the early return, and callers use value
            // only when the method returns true.
            value = JValue.CreateNull();
            // A JSON text of "null" is still a value and parses to a JSON null. Only a missing
            // ValueJson is rejected.
            if (operation.ValueJson is null)
            {
                error = $"Change path '{operation.JsonPointer}' requires a value.";
                return false;
            }

            try
            {
                value = WorkflowJsonSemantics.ParseToken(operation.ValueJson);
                error = string.Empty;
                return true;
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException)
            {
                error = $"Change path '{operation.JsonPointer}' contains invalid value JSON.";
                return false;
            }
        }
    }
}
