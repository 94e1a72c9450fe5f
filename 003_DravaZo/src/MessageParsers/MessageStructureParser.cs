/*
 * Builds a tree of StructureField objects from an indented text outline. Each line's first word
 * becomes a field, and its leading whitespace decides the nesting. Each slash-separated path is
 * mapped to its line and column so lookups work both ways. Text comes from a constructor or
 * SetMessage, which only clears the loaded flag. GetPathAtLocation and GetLocationByPath call Load
 * first, which reparses under a lock, carries details of earlier fields onto the new tree by
 * position and path, and rebuilds Parts. RenameField rewrites paths below a renamed field and
 * reports the old ones through UpdateChangedPaths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DravaZo.BaseTypes;
using DravaZo.Integrations.Condition;
using DravaZo.Integrations.MessageTypeOptions;

namespace DravaZo.MessageParsers
{
    public class MessageStructureParser : IMessageParser
    {
        /// <summary>
        /// Location of each path in the current text, keyed case-insensitively; Load replaces the
        /// whole dictionary on each reparse, so a reference taken earlier keeps the old locations.
        /// </summary>
        public Dictionary<string, MessageStructurePart> Parts { get; private set; } = new Dictionary<string, MessageStructurePart>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Top-level fields of the last parse with their children nested below; Load swaps in the
        /// newly parsed tree, so field objects held from before a reparse are no longer part of it.
        /// </summary>
        public List<StructureField> Fields { get; private set; } = new List<StructureField>();
        public List<ConditionSet> Conditions { get; set; } = new List<ConditionSet>();
        /// <summary>
        /// Old fields whose paths matched nothing in a later parse; MergeParsedOnPath searches here
        /// when the current tree has no match, so details of a removed line return if its path
        /// reappears.
        /// </summary>
        private List<StructureField> Oldfields = new List<StructureField>();
        private IMessageTypeOptions _messageTypeOptions;

        public MessageStructureParser()
        {

        }
        /// <summary>
        /// Stores the tree and renders it into Text but leaves loaded false, so the first Load
        /// reparses that text and merges these same fields back onto the result.
        /// </summary>
        public MessageStructureParser(List<StructureField> fields)
        {
            this.Fields = fields;
            SetFromFields(fields);
        }
        public MessageStructureParser(IMessageTypeOptions messageTypeOptions)
        {
            _messageTypeOptions = messageTypeOptions;
        }

        public IMessageTypeOptions MessageTypeOptions
        {
            get { return _messageTypeOptions; }
        }

        /// <summary>
        /// Raised by RenameField with each field whose path changed paired with its previous path,
        /// even when that list is empty.
        /// </summary>
        public event EventHandler<List<(StructureField, string)>> UpdateChangedPaths;

        private string[] lines;
        public List<StructureField> FieldsFlattened()
        {
            return FlattenFields(Fields);
        }
        /// <summary>
        /// Preorder walk: each field is followed by all its descendants, and StructureFieldUI
        /// instances get Depth set to their nesting level, 0 at the top. The returned list is new,
        /// so removing items from it leaves the tree intact.
        /// </summary>
        public static List<StructureField> FlattenFields(List<StructureField> fields)
        {
            List<StructureField> flatList = new List<StructureField>();
            FieldsFlattenedGet(fields, flatList, 0);
            return flatList;
        }
        private static void FieldsFlattenedGet(List<StructureField> fields, List<StructureFieldUI> flatList, int depth)
        {
            foreach (StructureField field in fields)
            {
                if (field is StructureFieldUI asContrl)
                {
                    asContrl.Depth = depth;
                }
                flatList.Add((StructureFieldUI)field);

                if (field.HasChildren)
                {
                    FieldsFlattenedGet(field.Children, flatList, depth + 1);
                }
            }
        }
        private static void FieldsFlattenedGet(List<StructureField> fields, List<StructureField> flatList, int depth)
        {
            foreach (StructureField field in fields)
            {
                if (field is StructureFieldUI asContrl)
                {
                    asContrl.Depth = depth;
                }
                flatList.Add(field);

                if (field.HasChildren)
                {
                    FieldsFlattenedGet(field.Children, flatList, depth + 1);
                }
            }
        }
        private static void FieldsFlattenedGet(List<StructureFieldUI> fields, List<StructureFieldUI> flatList, int depth)
        {
            foreach (StructureFieldUI field in fields)
            {
                if (field is StructureFieldUI asContrl)
                {
                    asContrl.Depth = depth;
                }
                flatList.Add(field);

                if (field.HasChildren)
                {
                    FieldsFlattenedGet(field.Children, flatList, depth + 1);
                }
            }
        }

        /// <summary>
        /// Writes one line per field, parent before children, with one tab per level; a with child
        /// b gives "a", newline, tab, "b", newline, which GetStructure reads back as the same
        /// nesting when names hold no whitespace.
        /// </summary>
        public void SetFromFields(List<StructureField> fields)
        {
            StringBuilder sb = new StringBuilder();
            SetFromFields(fields, sb, 0);
            Text = sb.ToString();
        }
        public void SetFromFields(List<StructureField> fields, StringBuilder sb, int depth)
        {
            if (fields.Count > 0)
            {
                foreach (StructureField field in fields)
                {
                    if (depth > 0)
                    {
                        sb.Append('\t', depth);
                    }
                    sb.Append(field.Name);
                    sb.Append(Environment.NewLine);
                    SetFromFields(field.Children, sb, depth + 1);
                }

            }
        }

        public MessageStructureParser(string text)
        {
            Text = text;
        }
        public string Text { get; private set; }

        public bool Invalid { get; private set; }
        private bool loaded;

        #region anyone can use

        /// <summary>
        /// returns the structure path at a line and column in the message. lines start at 1 and columns at 0.
        /// </summary>
        /// <param name="column">the column to look at</param>
        /// <param name="line">the line to look at</param>
        /// <returns></returns>
        public string GetPathAtLocation(int column, int line)
        {
            Load();
            if (Parts.Count == 0)
            {
                return null;
            }
            MessageStructurePart structurePart = null;
            // GetStructure numbers positions from 1, so the 0-based column is shifted to match.
            column += 1;
            List<MessageStructurePart> loopParts = new List<MessageStructurePart>();
            loopParts.AddRange(Parts.Values);
            foreach (MessageStructurePart part in loopParts)
            {
                if (part.Line == line)
                {
                    if (part.Column > column)
                    {
                        //we are past our spot
                        continue;
                    }
                    //we may have found it
                    structurePart = part;
                }
                if (part.Line > line)
                {
                    //break out
                    break;
                }
            }
            if (structurePart == null)
            {
                return null;
            }
            return structurePart.Path;
        }

        public MessageLocation GetLocationByPath(string path)
        {
            Load();
            // For a top-level name repeated on several lines, the returned length is the sum of
            // every occurrence's name length.
            if (Parts.ContainsKey(path))
            {
                return new MessageLocation(Parts[path].Line, Parts[path].Column,Parts[path].Length);
            }
            return null;
        }

        public void SetMessage(string text)
        {
            lock (this)
            {
                // Only a changed text clears loaded, so setting the same text again keeps the
                // parsed tree and Parts.
                if (Text != text)
                {
                    Text = text;
                    //mark the the object is not loaded.
                    loaded = false;
                }
            }
        }

        public void Load()
        {
            lock (this)
            {
                if (!loaded)
                {
                    //mark the the object is loaded.
                    loaded = true;
                    // loaded is already true, so a text that throws is not parsed again until
                    // SetMessage supplies a different one; Invalid stays true and Parts may be
                    // empty or partial.
                    try
                    {
                        Parts = new Dictionary<string, MessageStructurePart>(StringComparer.OrdinalIgnoreCase);
                        // Must run before Fields is replaced, since GetStructure compares new
                        // lines against the old tree by position.
                        List<StructureField> newFields = GetStructure(Text, Fields);
                        // The old tree is flattened so matching by path works at any depth; the
                        // parsed tree becomes Fields.
                        Fields = MergeParsedFieldsIntoExistingFields(FieldsFlattened(), newFields);
                        AddStructuredFieldsToParts(Fields);
                        Invalid = false;
                    }
                    catch (Exception)
                    {
                        Invalid = true;
                        loaded = true;
                    }
                }
                loaded = true;
            }
        }

        /// <summary>
        /// Returns the parsed tree itself. Matching removes old fields from the flattened list, so
        /// what remains, the old fields with no path in the new text, is added to Oldfields.
        /// </summary>
        private List<StructureField> MergeParsedFieldsIntoExistingFields(List<StructureField> fields, List<StructureField> fieldsParsedFromMessage)
        {
            if (fields.Count > 0)
            {
                MergeParsedOnPath(fields, fieldsParsedFromMessage);
                Oldfields.AddRange(fields);
            }
            return fieldsParsedFromMessage;
        }

        private void MergeParsedOnPath(List<StructureField> fields, List<StructureField> fieldsParsedFromMessage)
        {
            foreach (StructureField parsedField in fieldsParsedFromMessage)
            {
                //remove equals
                StructureField oldField = fields.Find(p => p.StructurePath != null && p.StructurePath.Equals(parsedField.StructurePath, StringComparison.InvariantCultureIgnoreCase));
                // Removing the matched old field means each old field merges into at most one
                // parsed field. When the current tree has no match, Oldfields is searched and its
                // hit removed the same way. Children recurse against the same flattened list.
                if (oldField != null)
                {
                    fields.Remove(oldField);
                }
                if (oldField == null)
                {
                    oldField = Oldfields.Find(p => p.StructurePath != null && p.StructurePath.Equals(parsedField.StructurePath, StringComparison.InvariantCultureIgnoreCase));
                    if (oldField != null)
                    {
                        Oldfields.Remove(oldField);
                    }
                }
                if (oldField != null)
                {
                    StructureField.MergeParsedField(parsedField, oldField);
                }

                if (parsedField.HasChildren)
                {
                    MergeParsedOnPath(fields, parsedField.Children);
                }
            }
        }
        private bool MergeParsedOnPathPart2(StructureField oldField, List<StructureField> fieldsParsedFromMessage)
        {
            if (oldField != null && oldField.StructurePath != null)
            {
                foreach (StructureField parsedField in fieldsParsedFromMessage)
                {
                    if (parsedField != null &&
                        string.IsNullOrEmpty(parsedField.SampleValue)
                        && string.IsNullOrEmpty(parsedField.Description)
                        && string.IsNullOrEmpty(parsedField.CommonField)
                        && parsedField.StructurePath != null)
                    {
                        if (parsedField.StructurePath.EndsWith(oldField.StructurePath, StringComparison.InvariantCultureIgnoreCase)
                            || (oldField.StructurePath != null && oldField.StructurePath.EndsWith(parsedField.StructurePath, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            StructureField.MergeParsedField(parsedField, oldField);
                            return true;
                        }
                    }

                    if (parsedField.HasChildren)
                    {
                        bool found = MergeParsedOnPathPart2(oldField, parsedField.Children);
                        if (found)
                        {
                            return found;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Adds one part per field in preorder, with the name's length. Nested repeats already
        /// carry [n] indexes from GetPath, so a key is shared only by top-level names repeated on
        /// several lines. The first part then keeps its start, takes EndLine and EndColumn from the
        /// latest repeat, and adds each repeat's name length to Length.
        /// </summary>
        private void AddStructuredFieldsToParts(List<StructureField> reader)
        {
            foreach (StructureField field in reader)
            {
                MessageStructurePart newPart = new MessageStructurePart(field.StartCharacter, field.LineNumber
                    ,field.Name.Length, field.StructurePath);
                if (Parts.ContainsKey(field.StructurePath))
                {
                    //it already exists. add the length down to the previous instance
                    MessageStructurePart part = Parts[field.StructurePath];
                    part.EndColumn = newPart.Column;
                    part.EndLine = newPart.Line;
                    part.Length += newPart.Length;
                    part.LengthAfterEndPosition = 1;
                }
                else
                {
                    Parts.Add(field.StructurePath, newPart);
                }
                if (field.HasChildren)
                {
                    AddStructuredFieldsToParts(field.Children);
                }
            }
        }
        #endregion
        #region GetStructure

        /// <summary>
        /// Only the first word of a line is read; a blank or whitespace-only line adds no field.
        /// Each leading whitespace character is one empty token from Split, adding 1 to
        /// wordPosition and walking parentField. The first picks the last top-level field, and each
        /// further one steps into that field's last child if the child starts before the new
        /// position. Example: "a", "\tb", "\t\tc" gives a at 1, a/b at 2 and a/b/c at 3.
        /// </summary>
        private List<StructureField> GetStructure(string text, List<StructureField> currentFields)
        {
            List<StructureField> fields = new List<StructureField>();
            HashSet<string> paths = new HashSet<string>();
            List<StructureField> flattenedColumns = FieldsFlattened();
            bool inOrder = false;
            StructureField notInOrderField = null;
            int notInOrderLineNumber = 0;
            int foundFields = 0;

            if (!string.IsNullOrEmpty(text))
            {
                int lineNumber = 0;
                // Both carriage return plus line feed and bare line feed endings start a new line.
                foreach (string line in text.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                {
                    lineNumber += 1;
                    int wordPosition = 1;
                    StructureField parentField = null;
                    StructureField foundField = null;

                    foreach (string word in line.Split())
                    {
                        if (word.Length == 0)
                        {

                            wordPosition += 1;

                            // grab the last added field
                            if (fields.Count > 0)
                            {
                                if (parentField == null)
                                {
                                    parentField = fields[fields.Count - 1];
                                }
                                else if (parentField.Children.Count > 0)
                                {
                                    StructureField lastFound = parentField.Children[parentField.Children.Count - 1];
                                    if (lastFound.StartCharacter < wordPosition)
                                    {
                                        parentField = lastFound;
                                    }
                                }
                            }
                            continue;
                        }


                        string path = GetPath(parentField, word, paths);
                        foundField = new StructureFieldUI(word, lineNumber, wordPosition, path);


                        // Same name at the same preorder index passes both fields to
                        // MergeParsedField. A different name records that old field and its line,
                        // and a second mismatch sets inOrder, which turns off the rename handling
                        // after the loop.
                        if (flattenedColumns != null && flattenedColumns.Count > foundFields)
                        {
                            if (word == flattenedColumns[foundFields].Name)
                            {
                                StructureField.MergeParsedField(foundField, flattenedColumns[foundFields]);
                            }
                            else
                            {
                                if (notInOrderField != null)
                                {
                                    inOrder = true;
                                }
                                notInOrderField = flattenedColumns[foundFields];
                                notInOrderLineNumber = lineNumber;
                            }
                        }

                        if (foundField == null)
                        {
                            break;
                        }

                        foundFields += 1;

                        if (parentField == null)
                        {
                            fields.Add(foundField);
                        }
                        else
                        {
                            parentField.Children.Add(foundField);
                        }

                        break;
                    }
                }
            }

            // if a single field was changed on one line, carry its details over to the renamed field
            if (notInOrderField != null && !inOrder)
            {
                // Takes the first parsed field on the mismatched line and carries nothing over if
                // it already has a SampleValue or CommonField. Otherwise it renames the old field,
                // which rewrites paths and raises UpdateChangedPaths, and then copies its
                // selection and details. Example: old a, b, c and new a, x, c differ only at index
                // 1, so b's details move to x.
                foreach (StructureField field in FlattenFields(fields))
                {
                    if (field.LineNumber == notInOrderLineNumber)
                    {
                        if (field.SampleValue != null || field.CommonField != null)
                        {
                            break;
                        }
                        RenameField(notInOrderField, field.Name);
                        ((StructureFieldUI)notInOrderField).IsSelected = ((StructureFieldUI)field).IsSelected;
                        StructureField.MergeParsedField(field, notInOrderField);
                        break;
                    }
                }
            }
            return fields;
        }

        /// <summary>
        /// Top-level names are returned unchanged, so repeated top-level names share one path.
        /// Under a parent, the first use of a name gets parent/name and later uses take the lowest
        /// free index from 2: order/item, order/item[2], order/item[3]. Reaching 10000 throws,
        /// which Load turns into Invalid.
        /// </summary>
        private static string GetPath(StructureField parent, string word, HashSet<string> paths)
        {
            string path = "";
            if (parent == null)
            {
                path = word;
            }
            else
            {
                path = parent.StructurePath + "/" + word;
                if (paths.Contains(path))
                {
                    //find an array path that works
                    int arrayNumber = 0;
                    for (arrayNumber = 2; arrayNumber < 10000; arrayNumber++)
                    {
                        path = parent.StructurePath + "/" + word + "[" + arrayNumber.ToString() + "]";
                        if (!paths.Contains(path))
                        {
                            break;
                        }
                    }
                    if (arrayNumber == 10000)
                    {
                        throw new Exception("no more than 10,000 items are supported in an array.");
                    }
                }
            }
            paths.Add(path);
            return path;
        }

       
        /// <summary>
        /// The path is rebuilt from the part before the last slash plus the new name, and every
        /// descendant path from its ancestors' names, so [n] indexes in the subtree are dropped.
        /// Renaming order/item[2] to line gives order/line, with order/line/x below it.
        /// </summary>
        public void RenameField(StructureField field, string newFieldName)
        {
            //update the field name and the structure path
            //then run a recursive rename on all the children paths
            field.Name = newFieldName;
            string path = field.StructurePath;
            int lastSlash = path.LastIndexOf('/');
            if (lastSlash == -1)
            {
                path = "";
            }
            else
            {
                path = path.Substring(0, lastSlash);
            }

            List<(StructureField, string)> changes = RefreshMessageStructurePath(path, new List<StructureField> { field });
            if (UpdateChangedPaths != null)
            {
                UpdateChangedPaths(this, changes);
            }
        }

        private static List<(StructureField, string)> RefreshMessageStructurePath(string parentPath, List<StructureField> fields)
        {
            List<(StructureField, string)> changes = new List<(StructureField, string)>();
            RefreshMessageStructurePathPrivate(parentPath, fields, changes);
            return changes;
        }

        private static void RefreshMessageStructurePathPrivate(string parentPath, List<StructureField> fields, List<(StructureField, string)> changes)
        {
            foreach (StructureField field in fields)
            {
                string path = field.Name;
                if (!string.IsNullOrEmpty(parentPath))
                {
                    path = parentPath + "/" + path;
                }

                if (path != field.StructurePath)
                {
                    string oldPath = field.StructurePath;
                    field.StructurePath = path;
                    changes.Add((field, oldPath));
                }

                if (field.HasChildren)
                {
                    RefreshMessageStructurePathPrivate(path, field.Children, changes);
                }
            }
        }
        #endregion

        #region GetFieldByPath

        /// <summary>
        /// Searches the current Fields without calling Load, so it reflects the last loaded text.
        /// Equality is case-insensitive, and children are searched only when the path starts with
        /// the field's path, e.g. a/b/c looks under a and a/b.
        /// </summary>
        public StructureField GetFieldByPath(string path)
        {
            return GetFieldByPath(path, Fields);
        }
        private StructureField GetFieldByPath(string path, List<StructureField> parentField)
        {
            foreach (StructureField field in parentField)
            {
                if (field.StructurePath.Equals(path, StringComparison.OrdinalIgnoreCase))
                {
                    return field;
                }
                else if (field.HasChildren && path.StartsWith(field.StructurePath))
                {
                    StructureField child = GetFieldByPath(path, field.Children);
                    if (child != null)
                    {
                        return child;
                    }
                }

            }
            return null;
        }
        /// <summary>
        /// Searches every subtree depth-first with no prefix pruning and returns the first field
        /// whose MessageTypePath for the type matches case-insensitively, or null.
        /// </summary>
        public StructureField GetFieldByMessageTypePath(string path, MessageTypes messageType)
        {
            return GetFieldByMessageTypePath(path, Fields, messageType);
        }
        private StructureField GetFieldByMessageTypePath(string path, List<StructureField> parentField, MessageTypes messageType)
        {
            foreach (StructureField field in parentField)
            {
                if (field.MessageTypePath(messageType).Equals(path, StringComparison.OrdinalIgnoreCase))
                {
                    return field;
                }
                else if (field.HasChildren)
                {
                    StructureField child = GetFieldByMessageTypePath(path, field.Children, messageType);
                    if (child != null)
                    {
                        return child;
                    }
                }

            }
            return null;
        }
        #endregion
    }
}
