/*
 * Parses HL7 v2 text into segments keyed by header, reads and writes values by path, and tracks
 * which part the editor cursor is on. Reload reads the MSH line for delimiters and version, then
 * picks the line break the text uses, then rebuilds the segments, so delimiters are known before
 * any splitting. GetInterfaceStructure turns a loaded message into a tree of structure fields,
 * folding repeated fields and segments and optionally nesting segments in groups from the
 * description manager. BuildSample goes the other way: it writes each field's sample values by
 * path into a fresh message, where CreatePart pads missing parts with delimiters before
 * SetStructureAtPath writes the text.
 */
using DravaZo.BaseTypes;
using DravaZo.CommonFields;
using DravaZo.Integrations.MessageTypeOptions;
using DravaZo.MessageParsers;
using MessageEditor;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace DravaZo
{
    /// <summary>
    /// Holds the parse state (delimiters, segments, header, version) and the editor's current
    /// selection. Equality and both comparisons use InternalID, not the text.
    /// </summary>
    public class HL7Message : BasePart, IMessageParser, System.IComparable, IComparer, IEquatable<HL7Message>
    {
        /// <summary>
        /// Chains to the two-argument constructor, which already calls Load, so InternalID is
        /// assigned only after the text has been parsed.
        /// </summary>
        public HL7Message(string text, bool isShown, int internalId) : this(text, isShown)
        {
            InternalID = internalId;
        }

        private bool IsShown = false;
        public event EventHandler DescriptionManagerUpdated;
        public event EventHandler Reloaded;
        private string currentSegmentDescriptionProperty = "";
        private string currentSegmentDocumentation = "";
        /// <summary>
        /// Reload splits these alternatives on '|' to find the break in use, and
        /// SplitMessageIntoSegment passes the whole string to Split, so lines may end in CRLF, CR
        /// or LF.
        /// </summary>
        private string segmentSeperator = "\r\n|\r|\n";
        /// <summary>
        /// The break the text actually uses, as chosen by Reload. ToString puts it after each
        /// segment, and GetSegments adds its length per line when computing offsets. It keeps its
        /// earlier value, a carriage return by default, when no candidate appears in the text.
        /// </summary>
        public string ActualSegmentSeperator = "\r";
        /// <summary>
        /// Replaced by GetMessageHeader with the character that follows "MSH" in the header line.
        /// </summary>
        private string fieldSeperator = "|";
        /// <summary>
        /// Defaults for the encoding characters. SetSeperators overwrites them in MSH-2 order
        /// (component, repeat, escape, subcomponent), but only as far as MSH-2 has characters.
        /// </summary>
        private string componentSeperator = "^";
        private string subComponentSeperator = "&";
        private string fieldRepeatSeperator = "~";
        private string escapeCharacterSeperator = "\\";


        /// <summary>
        /// Loads at once, so the header, delimiters and segments are ready when the constructor
        /// returns.
        /// </summary>
        public HL7Message(string text, bool isShown) : base(text, null, "", 0, 0)
        {
         
            IsShown = isShown;
                Load();
            
        }

        /// <summary>
        /// Does nothing when the text is unchanged, which avoids a reload and its events. Otherwise
        /// it stores the text and runs Reload, which is still put off while BeginUpdate is active.
        /// </summary>
        public void SetMessage(string text)
        {
            if (text != this.Text)
            {
                this.SetText(text);
                Reload();
            }
        }

        public override void Reload()
        {
            // While BeginUpdate calls outnumber EndUpdate calls, reloading is skipped. EndUpdate
            // reloads once the count drops back to zero.
            if (this.BeginUpdateCount > 0)
            {
                return;
            }
            // Parsing the header first sets the field delimiter, the encoding characters and
            // HL7Version before base.Reload rebuilds the parts.
            this.Header = GetMessageHeader(this.Text);
            // Tries CRLF, then CR, then LF, and the first match wins. CRLF has to be tested first
            // because any text with CRLF also contains a lone CR. For example,
            // "MSH|...\r\nPID|..." picks CRLF.
            foreach (var segsep in SegmentSeperator.Split("|".ToCharArray()))
            {
                if (Text.Contains(segsep))
                {
                    ActualSegmentSeperator = segsep;
                    break;
                }
            }

            base.Reload();
            // Listeners of AllSegments and Reloaded are notified only after the parts have been
            // rebuilt.
            RaiseAllSegmentsChanged(); 
            Reloaded?.Invoke(this, null);
        }

        protected override void LoadChildParts()
        {
            // ChildParts mirrors the Segments dictionary, so SetCurrentLocation's index lookup and
            // the segment keys refer to the same segments.
            this.Segments = this.GetSegments(this);
            this.ChildParts = this.Segments.Values.Cast<BasePart>().ToList();
        }

        public string Header { get; set; }
        public string MessageType { get; set; }

        /// <summary>
        /// An empty description is stored as "Unknown Segment", while null is stored as given.
        /// Every set raises a change notification, even when the value is unchanged.
        /// </summary>
        public string CurrentSegmentDescription { get { return currentSegmentDescriptionProperty; } set {
                if (value == "")
                {
                    value = "Unknown Segment";
                }
                currentSegmentDescriptionProperty = value; 
                RaisePropertyChanged("CurrentSegmentDescription"); } 
        }

        /// <summary>
        /// Follows the same rule as CurrentSegmentDescription: an empty value becomes "Unknown
        /// Segment", and every set notifies.
        /// </summary>
        public string CurrentSegmentDocumentation
        {
            get { return currentSegmentDocumentation; }
            set
            {
                if (value == "")
                {
                    value = "Unknown Segment";
                }
                currentSegmentDocumentation = value;
                RaisePropertyChanged("CurrentSegmentDocumentation");
            }
        }

        /// <summary>
        /// Keyed by segment id, with later occurrences suffixed. The first OBX is "OBX", the second
        /// "OBX[2]", the third "OBX[3]". GetSegments builds it.
        /// </summary>
        public Dictionary<string, Segment> Segments { get; private set; }

        public Segment CurrentSegment => (Segment)CurrentChildPart;

        /// <summary>
        /// Falls back to the whole MSH line stored in Header when no segment is selected.
        /// </summary>
        public override string GetCurrentPath()
        {
            if (this.CurrentChildPart != null)
            {
                return this.CurrentChildPart.GetCurrentPath();
            }

            return this.Header;
        }

        /// <summary>
        /// Shorthand for the overload below with no cap on sample values per field.
        /// </summary>
        public static InterfaceStructure GetInterfaceStructure(
            HL7Message message,
            HL7MessageTypeOptions options,
            CommonFieldsManager commonFields,
            HL7DescriptionManager HL7Descriptions,
            bool forValidation)
        {
            return GetInterfaceStructure(message, options, commonFields, HL7Descriptions, forValidation, null);
        }

        /// <summary>
        /// Builds one entry per segment that is not a consecutive repeat, each holding its fields,
        /// components and subcomponents. Leaves carry their text as sample and runtime values. With
        /// forValidation, names are the paths themselves and empty parts are kept; otherwise names
        /// come from HL7Descriptions for the message's version and empty parts are dropped.
        /// maxSampleValuesPerField limits the samples added when repeats are merged.
        /// </summary>
        public static InterfaceStructure GetInterfaceStructure(
            HL7Message message,
            HL7MessageTypeOptions options,
            CommonFieldsManager commonFields,
            HL7DescriptionManager HL7Descriptions,
            bool forValidation,
            int? maxSampleValuesPerField)
        {
            // With MshToHeader, the MSH line is written into the passed options object instead of
            // the tree, and the MSH segment is skipped below.
            if (options.MshToHeader)
            {
                options.Header = message.Header;
            }

            List<StructureField> structureFields = new List<StructureField>();
            bool isMshSegment = false;
            string segmentPath = "";
            string segmentDescription;
            StructureFieldUI segmentField;
            foreach (Segment seg in message.Segments.Values)
            {
                // Each segment is loaded before its Fields are read.
                seg.Load();
                if (seg.Header == "MSH")
                {
                    if (options.MshToHeader)
                    {
                        continue;
                    }
                    // Marks MSH so that its fields with an Index below 2 are left out of the tree.
                    isMshSegment = true;
                }
                else
                {
                    isMshSegment = false;
                }


                segmentPath = seg.GetPath();
                // Keeps the first three characters of the segment path, the length of an HL7
                // segment id, so field paths take the form "PID-3" whatever else GetPath returned.
                if (segmentPath.Length > 3)
                {
                    segmentPath = segmentPath.Substring(0, 3);
                }
                // In validation mode the raw segment id is the name, so no description lookup is
                // needed.
                var segmentName = forValidation ? seg.Header : HL7Descriptions.GetNameByPath(seg.Header, message.HL7Version).Name;
                segmentDescription = segmentName;
                // Names are made unique within the current tree level, so a second "Observation"
                // becomes "Observation2".
                segmentField = new StructureFieldUI(EnsureNameIsUnique(CleanName(segmentName), structureFields), segmentDescription, "", MessageTypes.HL7V2, seg.Header);

                if (seg.Fields != null)
                {
                    StructureFieldUI lastRepeatField = null;
                    foreach (Field field in seg.Fields)
                    {
                        // Skips the part flagged as the segment's header.
                        if (field.IsHeader)
                        {
                            continue;
                        }

                        if (isMshSegment && field.Index < 2)
                        {
                            continue;
                        }

                        // Reads as "keep when the text is not empty or forValidation is set", so
                        // in validation mode empty fields are still listed.
                        if (!(field.Text != "" | forValidation))
                        {
                            continue;
                        }

                        // A repeat occurrence is handled only when an earlier field of this
                        // segment has been recorded to fold it into. Otherwise it is dropped.
                        if (!field.IsRepeatField || lastRepeatField != null)
                        {

                            // Example: segment "PID" with location code "3" gives path "PID-3". A
                            // repeat ("3[2]") is built on the same path and merged below.
                            var fieldPath = segmentPath + "-" + field.LocationCode.Split('[')[0];
                            // The looked-up description is cleaned into an identifier: "Patient
                            // Name" becomes "PatientName". In validation mode the path itself goes
                            // through CleanName, and "PID-3" becomes "PID".
                            var fieldRealName = CleanName(forValidation ? fieldPath : HL7Descriptions.GetNameByPath(fieldPath, message.HL7Version).Name);
                            fieldRealName = EnsureNameIsUnique(fieldRealName, segmentField.Children);
                            field.Load();
                            StructureFieldUI childField;
                            // A field with components becomes a branch with no sample of its own,
                            // and its values live in the component leaves. A field without
                            // children becomes a leaf that carries its text.
                            if (field.HasChildren)
                            {
                                childField = new StructureFieldUI(fieldRealName, field.Description, "", fieldPath, MessageTypes.HL7V2, fieldPath);
                                foreach (Component component in field.Components.Values)
                                {
                                    if (!(component.Text != "" | forValidation))
                                    {
                                        continue;
                                    }

                                    // The component's location code is appended to the field path:
                                    // "PID-5" and code "1" give "PID-5.1". Subcomponents add one
                                    // more level, for example "PID-5.1.2".
                                    string componentPath = fieldPath + "." + component.LocationCode;
                                    string componentName = CleanName(forValidation ? componentPath : HL7Descriptions.GetNameByPath(componentPath, message.HL7Version).Name);
                                    componentName = EnsureNameIsUnique(componentName, childField.Children);
                                    component.Load();

                                    if (component.HasChildren)
                                    {
                                        StructureFieldUI childComponent = new StructureFieldUI(componentName, component.Description, "", componentPath, MessageTypes.HL7V2, componentPath);
                                        foreach (SubComponent subComponent in component.SubComponents.Values)
                                        {
                                            if (!(subComponent.Text != "" | forValidation))
                                            {
                                                continue;
                                            }

                                            string subComponentPath = componentPath + "." + subComponent.LocationCode;
                                            // For the leaf entry, the subcomponent text is both
                                            // the sample value and, paired with the part's path, a
                                            // runtime value.
                                            StructureFieldUI childSubComponent = new StructureFieldUI(EnsureNameIsUnique(CleanName(forValidation ? subComponentPath : HL7Descriptions.GetNameByPath(subComponentPath, message.HL7Version).Name), childComponent.Children), subComponent.Description, subComponent.Text, subComponentPath, MessageTypes.HL7V2, subComponentPath);
                                            childSubComponent.RuntimeValueAdd(subComponent.Text, subComponent.GetPath());
                                            // The common-field lookup runs last on each entry and
                                            // may replace the unique name with the common field's
                                            // short name.
                                            DeterminCommonField(childSubComponent, subComponentPath, commonFields);
                                            childComponent.Children.Add(childSubComponent);
                                        }
                                        DeterminCommonField(childComponent, componentPath, commonFields);
                                        childField.Children.Add(childComponent);
                                    }
                                    else
                                    {
                                        StructureFieldUI childComponent = new StructureFieldUI(componentName, component.Description, component.Text, componentPath, MessageTypes.HL7V2, componentPath);
                                        childComponent.RuntimeValueAdd(component.Text, component.GetPath());
                                        DeterminCommonField(childComponent, componentPath, commonFields);
                                        childField.Children.Add(childComponent);
                                    }
                                }
                            }
                            else
                            {
                                childField = new StructureFieldUI(fieldRealName, field.Description, field.Text, fieldPath, MessageTypes.HL7V2, fieldPath);
                                childField.RuntimeValueAdd(field.Text, field.GetPath());
                            }

                            // Common-field names are applied before the fold check, so a folded
                            // repeat's mapping is computed but then discarded.
                            DeterminCommonField(childField, fieldPath, commonFields);
                            // Folds only when the last recorded field has the same path. The check
                            // above lets a repeat through only when a field is recorded, so
                            // lastRepeatField is not null here when IsRepeatField is true.
                            if (field.IsRepeatField && lastRepeatField.MessageTypePath(MessageTypes.HL7V2) == fieldPath)
                            {
                                lastRepeatField.IsRepeatable = true;
                                lastRepeatField.SampleRepeatCount++;
                                // Repeat occurrences add their sample and runtime values, and
                                // those of their components, to the first occurrence and raise its
                                // repeat count. No child entries are made for them.
                                lastRepeatField.SampleValueAdd(childField.SampleValue, maxSampleValuesPerField);
                                lastRepeatField.RuntimeValueAddRange(childField.RuntimeValues);
                                MergeStructureField(lastRepeatField, childField, maxSampleValuesPerField);
                                continue;
                            }
                            segmentField.Children.Add(childField);
                            // Remembers the field so that its following repeat occurrences (the ~
                            // values) are folded into it rather than added as new children. A repeat
                            // whose first occurrence was empty (skipped) gets its own entry here.
                            lastRepeatField = childField;
                        }

                    }
                }
                // Consecutive segments with the same path are folded into the earlier entry: it
                // becomes repeatable, its repeat count rises, and its children take in the later
                // segment's values. Segments that are not adjacent stay separate entries; for
                // example, OBX, NTE, OBX gives three entries.
                if (structureFields.Count() > 0)
                {
                    if (structureFields.Last().MessageTypePath(MessageTypes.HL7V2) == segmentField.MessageTypePath(MessageTypes.HL7V2))
                    {
                        structureFields.Last().IsRepeatable = true;
                        structureFields.Last().SampleRepeatCount++;
                        MergeStructureField(structureFields.Last(), segmentField, maxSampleValuesPerField);
                        continue;
                    }
                }

                // Only new top-level entries get the common-field lookup for their segment id.
                // Folded segments skip it.
                DeterminCommonField(segmentField, seg.Header, commonFields);
                structureFields.Add(segmentField);

            }

            // Regrouping is optional and needs group definitions for the message type and version
            // from the description manager. When none are found, the flat list is returned.
            if (options.UseHL7Groups && HL7Descriptions != null)
            {
                var messageType = GetMessageType(message);
                var segmentGroups = HL7Descriptions.GetSegmentGroups(messageType, message.HL7Version);
                if (!string.IsNullOrEmpty(segmentGroups))
                {
                    // Each line is split at a hyphen into a backslash path of group names and a
                    // '|' list of segment ids. Lines without exactly one hyphen are ignored.
                    var groupLines = segmentGroups.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    var root = new GroupNode() { Name = "Root" };
                    // Lines are walked in reverse because InsertGroup puts each new node at the
                    // front, so the root's children end up in the original line order.
                    foreach (var groupLine in groupLines.Reverse())
                    {
                        var groupLineSplit = groupLine.Split('-');
                        if (groupLineSplit.Length == 2)
                        {
                            var groupName = groupLineSplit[0];
                            var segmentNames = groupLineSplit[1].Split('|').ToList();
                            InsertGroup(root, groupName.Split('\\'), segmentNames);
                        }

                    }

                    // Maps each top-level entry to the full group path it matched. Entries missing
                    // from the map stay ungrouped at the top level.
                    var fieldToGroupNameMap = new Dictionary<StructureField, string>();

                    DetermineSegmentGroup(root, structureFields, 0, fieldToGroupNameMap);

                    // An unnamed holder whose Children become the new top-level list.
                    var newStructureFields = new StructureField();
                    StructureField startRepeatField = null;
                    for (int idx = 0; idx < structureFields.Count; idx++)
                    {
                        var field = structureFields[idx];
                        if (!fieldToGroupNameMap.TryGetValue(field, out string groupName))
                        {
                            //need to add this segment in the end, no grouping
                            newStructureFields.Children.Add(field);
                            continue;
                        }

                        //This will create all the needed group fields to put the segment group in
                        //then if the segment group exists in that group it'll flag the repeat
                        var parent = newStructureFields;
                        var groups = groupName.Split('\\');
                        foreach (var group in groups)
                        {
                            // Groups are looked up by name under the current parent, so a group
                            // path shared by several segments is created once and reused. A new
                            // group entry's fourth argument is the full group path, not only its
                            // own name.
                            var groupField = parent.Children.FirstOrDefault(x => x.Name == group);
                            if (groupField == null)
                            {
                                groupField = new StructureField(group, "", "", groupName);
                                parent.Children.Add(groupField);
                            }
                            parent = groupField;
                        }
                        // A second entry with the same segment path in one group means the group
                        // itself repeated. The later entry is merged into the first instead of
                        // being added again.
                        var existingSegmentGroup = parent.Children.FirstOrDefault(existingfield => existingfield.MessageTypePath(MessageTypes.HL7V2) == field.MessageTypePath(MessageTypes.HL7V2));
                        if (existingSegmentGroup == null)
                        {
                            parent.Children.Add(field);
                            continue;
                        }

                        MergeStructureField(existingSegmentGroup, field, maxSampleValuesPerField);
                        // Only one group per repeat run is flagged. When the parent's
                        // StructurePath starts with the StructurePath of the group flagged last,
                        // it counts as part of that repeat. A flagged group gets a sample repeat
                        // count of 2, however many occurrences were merged.
                        if (startRepeatField == null || !(parent.StructurePath.StartsWith(startRepeatField.StructurePath)))
                        {
                            parent.IsRepeatable = true;
                            parent.SampleRepeatCount = 2;
                            startRepeatField = parent;
                        }
                    }

                    structureFields = newStructureFields.Children;
                }
            }


            return new InterfaceStructure(structureFields, MessageTypes.HL7V2, options);
        }

        private static string GetMessageType(HL7Message message)
        {
            // Uses MSH-9.3 when present, for example "ADT_A01". Otherwise it joins MSH-9.1 and
            // MSH-9.2 with an underscore: "ADT" and "A08" give "ADT_A08". With all three empty the
            // result is "_".
            var messageType = message.GetPartText(new PathSplitter("MSH-9.3"));
            if (string.IsNullOrEmpty(messageType))
            {
                messageType = message.GetPartText(new PathSplitter("MSH-9.1")) + "_" +
                              message.GetPartText(new PathSplitter("MSH-9.2"));
            }

            return messageType;
        }

        /// <summary>
        /// A node of the group tree parsed from the definition lines. Segments is filled only on
        /// the last node of a line's path.
        /// </summary>
        class GroupNode
        {
            public string Name { get; set; }

            /// <summary>
            /// Every node built from one line gets that line's whole backslash path, intermediate
            /// nodes included.
            /// </summary>
            public string FullPath { get; internal set; }

            public List<string> Segments { get; set; } = new List<string>();

            public List<GroupNode> Children { get; set; } = new List<GroupNode>();

            public override string ToString()
            {
                return Name + "  -  " + string.Join(",", Segments);
            }

        }
        /// <summary>
        /// Scans structureFields from structureFieldsIndex and maps each entry whose path appears
        /// in a child group's Segments to that group's FullPath, moving the start past it. When an
        /// entry does not fit, the group's own children are tried from the same point; if they take
        /// nothing, the scan moves on to the next group. Passes repeat until one makes no progress,
        /// and the position reached is returned so callers continue from there.
        /// </summary>
        private static int DetermineSegmentGroup(GroupNode group, List<StructureField> structureFields, int structureFieldsIndex, Dictionary<StructureField, string> fieldToGroupNameMap)
        {
            bool newGroupFound = true;
            while (newGroupFound)
            {
                newGroupFound = false;
                foreach (var groupNode in group.Children)
                {
                    for (int index = structureFieldsIndex; index < structureFields.Count; index++)
                    {
                        var field = structureFields[index];
                        if (groupNode.Segments.Contains(field.MessageTypePath(MessageTypes.HL7V2)))
                        {
                            string jointGroupName = groupNode.FullPath;
                            // An entry matched again later is overwritten, so it ends up in the
                            // last group that claimed it.
                            fieldToGroupNameMap[field] = jointGroupName;
                            newGroupFound = true;
                            structureFieldsIndex = index + 1;
                        }
                        else
                        {
                            //give up when we find a segment that doesn't fit 
                            //in current or child nodes
                            var parent = new StructureField();
                            parent.Name = groupNode.Name.Split('\\').Last();
                            var tempIndex = DetermineSegmentGroup(groupNode, structureFields, structureFieldsIndex, fieldToGroupNameMap);
                            // When the sub-groups took nothing, scanning of this group node stops.
                            if (tempIndex == structureFieldsIndex)
                            {
                                break;
                            }
                            structureFieldsIndex = tempIndex;
                            newGroupFound = true;
                        }

                    }


                }
            }

            return structureFieldsIndex;
        }

        /// <summary>
        /// Builds a fresh chain of nodes for one path. For {"A","B"}, A goes to the front of
        /// parent's children and B goes inside A with the segments. Existing nodes of the same name
        /// are not reused, so each line gets its own chain.
        /// </summary>
        private static void InsertGroup(GroupNode parent, string[] path, List<string> segments, int index = 0)
        {
            if (index >= path.Length)
            {
                return;
            }

            var newGroup = new GroupNode()
            {
                Name = path[index],
                FullPath = string.Join("\\", path)
            };
            if (index == path.Length - 1)
            {
                newGroup.Segments = segments;
            }
            else
            {
                InsertGroup(newGroup, path, segments, ++index);
            }
            parent.Children.Insert(0, newGroup);
        }

        /// <summary>
        /// Tries name, then name2, name3 and so on, returning the first that no entry in fields
        /// uses (case-sensitive). With "OBX" and "OBX2" present it returns "OBX3"; with an empty
        /// list it returns name unchanged.
        /// </summary>
        private static string EnsureNameIsUnique(string name, List<StructureField> fields)
        {
            int counter = 1;
            bool uniqueName = false;
            while (!uniqueName)
            {
                string testName;
                if (counter == 1)
                {
                    testName = name;
                }
                else
                {
                    testName = name + counter;
                }
                uniqueName = true;
                foreach (var field in fields)
                {
                    if (field.Name == testName)
                    {
                        uniqueName = false;
                    }
                }
                counter++;
                if (uniqueName)
                {
                    return testName;
                }
            }

            return name;
        }

        /// <summary>
        /// Removes spaces, cuts at the first '/', then '-', then '(', and spells '&amp;' as "And".
        /// "Date/Time Of Message" becomes "Date", "Patient Name (Alias)" becomes "PatientName", and
        /// "Sender &amp; Receiver" becomes "SenderAndReceiver". A name that starts with a cut
        /// character becomes empty.
        /// </summary>
        private static string CleanName(string segmentName)
        {
            if (segmentName.Contains(" "))
            {
                segmentName = segmentName.Replace(" ", "");
            }
            if (segmentName.Contains("/"))
            {
                segmentName = segmentName.Substring(0, segmentName.IndexOf("/"));
            }
            if (segmentName.Contains("-"))
            {
                segmentName = segmentName.Substring(0, segmentName.IndexOf("-"));
            }
            if (segmentName.Contains("("))
            {
                segmentName = segmentName.Substring(0, segmentName.IndexOf("("));
            }
            if (segmentName.Contains("&"))
            {
                segmentName = segmentName.Replace("&", "And");
            }
            return segmentName.Trim();
        }

        /// <summary>
        /// Does nothing without a manager or when no common field is mapped to the HL7 path. On a
        /// match it records the common field and renames the entry to its short name, which may
        /// undo the numbering from EnsureNameIsUnique.
        /// </summary>
        public static void DeterminCommonField(StructureField structureField, string path, CommonFieldsManager commonFields)
        {
            if (commonFields == null)
            {
                return;
            }
            var commonFieldContainer = commonFields.GetByHL7Path(path);
            if (commonFieldContainer != null)
            {
                structureField.CommonField = commonFieldContainer.ToString();
                structureField.Name = commonFieldContainer.ShortName();
            }
        }

        /// <summary>
        /// Merges only the children. Callers add the entry's own sample and runtime values where
        /// they need them, and a leaf merge field changes nothing.
        /// </summary>
        private static void MergeStructureField(StructureField field, StructureField mergeField, int? maxSampleValuesPerField)
        {
            if (mergeField.HasChildren)
            {
                MergeStructureFields(field.Children, mergeField.Children, maxSampleValuesPerField);
            }
        }

        /// <summary>
        /// Matches merge entries to existing ones by HL7 path. Matched pairs pool their sample and
        /// runtime values and recurse into their children. Unmatched entries are inserted so that
        /// the list stays in path order.
        /// </summary>
        private static void MergeStructureFields(List<StructureField> fields, List<StructureField> mergeFields, int? maxSampleValuesPerField)
        {
            int index = 0;
            foreach (StructureField mergeField in mergeFields)
            {
                StructureField foundField = null;
                var mergeFieldPath = mergeField.MessageTypePath(MessageTypes.HL7V2);
                foreach (var field in fields)
                {
                    // No break, so when several entries share a path the last one receives the
                    // values.
                    if (field.MessageTypePath(MessageTypes.HL7V2) == mergeFieldPath)
                    {
                        foundField = field;
                    }
                }

                if (foundField == null)
                {
                    var mergePath = new PathSplitter(mergeFieldPath);
                    int insertIndex = 0;
                    //find place in list to insert it
                    for (insertIndex = 0; insertIndex < fields.Count; insertIndex++)
                    {
                        var field = fields[insertIndex];

                        if (PathSplitter.Compare(mergePath, new PathSplitter(field.MessageTypePath(MessageTypes.HL7V2))) < 0)
                        {
                            break;
                        }
                    }

                    // Prepends index + 1 empty samples to the inserted entry, where index is its
                    // position in the merge list. The third merge entry gets three.
                    for (int i = index; i >= 0; i--)
                    {
                        mergeField.SampleValues.Insert(0, "");
                    }
                    fields.Insert(insertIndex, mergeField);
                }
                else
                {
                    foundField.SampleValueAdd(mergeField.SampleValue, maxSampleValuesPerField);
                    foundField.RuntimeValueAddRange(mergeField.RuntimeValues);
                    if (mergeField.HasChildren)
                    {
                        MergeStructureFields(foundField.Children, mergeField.Children, maxSampleValuesPerField);
                    }
                }

                index++;
            }
        }

        /// <summary>
        /// Builds sample text from a structure tree: it starts from an MSH line, clears defined MSH
        /// fields, writes each field's samples by path, and returns the text as an HL7 v2 message.
        /// </summary>
        public static IMessage BuildSample(List<StructureField> fields, IMessageTypeOptions messageTypeOptions)
        {
            // The default MSH carries the standard '|' and "^~\&" delimiters with empty remaining
            // fields, enough for GetMessageHeader to read the delimiters.
            string headerSegment = "MSH|^~\\&||||||||||||||||\r\n";
            if (messageTypeOptions is HL7MessageTypeOptions hl7Options && !string.IsNullOrWhiteSpace(hl7Options.Header))
            {
                // A custom header is trimmed, so the appended CRLF gives exactly one break after
                // it.
                headerSegment = hl7Options.Header.Trim();
            }
            var message = new HL7Message(headerSegment + "\r\n", false);
            // Runs before any sample is written, so each defined MSH field from MSH-3 on starts
            // empty and gets a value only if its entry has a sample.
            ClearDefaultHeaderValuesForDefinedFields(fields, message);
            if (fields != null)
            {
                BuildSample(fields, message);
            }

            return new Message(message.Text, MessageTypes.HL7V2);
        }

        private static void ClearDefaultHeaderValuesForDefinedFields(IEnumerable<StructureField> fields, HL7Message message)
        {
            if (fields == null || message == null)
            {
                return;
            }

            // Invalid paths, segments other than MSH, and fields that do not parse as a number are
            // skipped.
            foreach (var field in FlattenFields(fields))
            {
                var messageTypePath = field?.MessageTypePath(MessageTypes.HL7V2);
                if (string.IsNullOrWhiteSpace(messageTypePath))
                {
                    continue;
                }

                var splitter = new PathSplitter(messageTypePath);
                if (!splitter.IsValid ||
                    !string.Equals(splitter.Segment, "MSH", StringComparison.OrdinalIgnoreCase) ||
                    !int.TryParse(splitter.Field, out var fieldIndex))
                {
                    continue;
                }

                // Keep MSH delimiters, clear remaining MSH defaults so sample placeholders
                // are not inserted immediately after the header separators.
                if (fieldIndex >= 3)
                {
                    message.SetValueAtPath(message, splitter, string.Empty);
                }
            }
        }

        /// <summary>
        /// Depth-first and parent before children. Null entries and null child lists are skipped,
        /// and a null input gives an empty sequence.
        /// </summary>
        private static IEnumerable<StructureField> FlattenFields(IEnumerable<StructureField> fields)
        {
            foreach (var field in fields ?? Enumerable.Empty<StructureField>())
            {
                if (field == null)
                {
                    continue;
                }

                yield return field;
                if (field.Children?.Count > 0)
                {
                    foreach (var nested in FlattenFields(field.Children))
                    {
                        yield return nested;
                    }
                }
            }
        }

        private static void BuildSample(List<StructureField> fields, HL7Message message)
        {
            // Starts with empty segment counters shared by the whole walk, field index 0, no
            // field-level entry reached yet, and no set id.
            Dictionary<string, int> segmentIndexes = new Dictionary<string, int>();
            BuildSample(fields, message, segmentIndexes, 0, false, null);
        }

        /// <summary>
        /// Walks one tree level and chooses, for each entry, the segment number and field repeat
        /// index its samples are written to. BuildSampleStep2 writes them and calls back here for
        /// children. segmentIndexes is shared by every call, while groupSegmentIndex is local to
        /// one call.
        /// </summary>
        private static void BuildSample(List<StructureField> fields, HL7Message message, Dictionary<string, int> segmentIndexes, int parentFieldIndex, bool reachedFieldGroup, int? currentSetIdIndex)
        {
            var groupSegmentIndex = new Dictionary<string, int>();
            // Below field level, the local map starts as a copy of the shared counters, so
            // children keep their parent segment's number instead of taking a new one.
            if (reachedFieldGroup)
            {
                foreach (var kvp in segmentIndexes)
                {
                    groupSegmentIndex.Add(kvp.Key, kvp.Value);
                }
            }

            foreach (var field in fields)
            {
                int fieldIndex = parentFieldIndex;
                var path = field.MessageTypePath(MessageTypes.HL7V2);
                PathSplitter pathSplitter = null;
                if (!string.IsNullOrEmpty(path))
                {
                    pathSplitter = new PathSplitter(path);
                    if (!pathSplitter.IsValid)
                    {
                        pathSplitter = null;
                    }
                }

                if (pathSplitter != null)
                {
                    // The first entry that names a field switches the rest of this call and its
                    // nested calls to field mode.
                    if (reachedFieldGroup == false && pathSplitter.Field != null)
                    {
                        reachedFieldGroup = true;
                    }

                    // A segment name not yet numbered in this call takes the next shared number: 1
                    // on its first sighting anywhere, then 2 for the next call that meets it, and
                    // so on. Later entries of the same name in this call reuse that number.
                    if (!groupSegmentIndex.ContainsKey(pathSplitter.Segment))
                    {
                        if (!segmentIndexes.ContainsKey(pathSplitter.Segment))
                        {
                            segmentIndexes[pathSplitter.Segment] = 1;
                            groupSegmentIndex[pathSplitter.Segment] = 1;
                        }
                        else
                        {
                            segmentIndexes[pathSplitter.Segment]++;
                            groupSegmentIndex[pathSplitter.Segment] = segmentIndexes[pathSplitter.Segment];
                        }
                    }
                }

                // A repeatable entry is written SampleRepeatCount times, with the count passed as
                // the set id.
                if (field.IsRepeatable)//fix for repeatable fields like Diagnosis
                {
                    for (int count = 1; count <= field.SampleRepeatCount; count++)
                    {
                        if (reachedFieldGroup)
                        {
                            // In field mode each pass selects the next repetition: with a parent
                            // index of 0 and a count of 3, the repeats are 1, 2 and 3. Outside
                            // field mode the index stays at the parent's.
                            fieldIndex++;
                        }
                        BuildSampleStep2(message, fieldIndex, reachedFieldGroup, field, pathSplitter, segmentIndexes, groupSegmentIndex, count);
                    }
                }
                else
                {
                    // A non-repeatable entry keeps the inherited field index and set id.
                    BuildSampleStep2(message, fieldIndex, reachedFieldGroup, field, pathSplitter, segmentIndexes, groupSegmentIndex, currentSetIdIndex);
                }


            }
        }

        /// <summary>
        /// Writes one entry's sample value at its computed path and then recurses into its children
        /// with the same field index and set id.
        /// </summary>
        private static void BuildSampleStep2(HL7Message message, int fieldIndex, bool reachedFieldGroup, StructureField field, PathSplitter pathSplitter, Dictionary<string, int> segmentIndexes, Dictionary<string, int> groupSegmentIndex,
           int? setIdIndex)
        {
            if (pathSplitter != null)
            {
                // A path without an explicit segment index gets the number chosen for its segment,
                // for example SegmentIndex "[2]" for the second OBX. The splitter is changed in
                // place, so later repeat passes keep the first number set.
                if (string.IsNullOrEmpty(pathSplitter.SegmentIndex) && groupSegmentIndex.ContainsKey(pathSplitter.Segment) && groupSegmentIndex[pathSplitter.Segment] > 0)
                {
                    pathSplitter.SegmentIndex = $"[{groupSegmentIndex[pathSplitter.Segment]}]";
                }

                // A field index of 0 means no repeat index; 1 and above select that field
                // repetition.
                if (fieldIndex > 0)
                {
                    pathSplitter.FieldRepeatIndex = $"[{fieldIndex}]";
                }

                // Written by the path text, because a splitter parsed from "PID-3" keeps ending at
                // the field and would ignore the repeat index set on it.
                var pathToEdit = pathSplitter.ToString();

                // Picks which stored sample to use. Segment 1 with field index 0 gives 0; segment
                // 2 with repeat 3 gives 2 × 3 − 1 = 5.
                var sampleValueIndex = (pathSplitter.SegmentIndexInt * Math.Max(fieldIndex, 1)) - 1;
                var fieldValue = field.SampleValueGet(sampleValueIndex, setIdIndex);

                // Empty samples are not written, so the part is neither created nor cleared.
                if (!string.IsNullOrEmpty(fieldValue))
                {
                    message.SetValueAtPath(message, pathToEdit, fieldValue);
                }
            }

            // Children inherit fieldIndex, so components of the second repetition are written into
            // repetition 2.
            if (field.HasChildren)
            {
                BuildSample(field.Children, message, segmentIndexes, fieldIndex, reachedFieldGroup, setIdIndex);
            }
        }

        /// <summary>
        /// Encodes the value with Helpers.HL7Encode before writing. The SetStructureAtPath
        /// overloads write the text as given, so their value may contain delimiters that are parsed
        /// into parts.
        /// </summary>
        public void SetValueAtPath(HL7Message message, string toPath, string fromValue)
        {
            fromValue = Helpers.HL7Encode(fromValue);
            SetStructureAtPath(message, toPath, fromValue);
        }

        /// <summary>
        /// Same as the string overload, but uses the given splitter directly.
        /// </summary>
        public void SetValueAtPath(HL7Message message, PathSplitter splitter, string fromValue)
        {
            fromValue = Helpers.HL7Encode(fromValue);
            SetStructureAtPath(message, splitter, fromValue);
        }

        public void SetStructureAtPath(HL7Message message, string toPath, string fromValue)
        {
            var splitter = new PathSplitter(toPath, true);
            SetStructureAtPath(message, splitter, fromValue);
        }

        /// <summary>
        /// Writes fromValue as the whole text of the part at the path, creating the part first when
        /// it is missing. A null value is written as an empty string.
        /// </summary>
        public void SetStructureAtPath(HL7Message message, PathSplitter splitter, string fromValue)
        {
            if (fromValue == null)
            {
                fromValue = "";
            }

            var part = message.GetPart(splitter);
            if (part == null)
            {
                part = message.CreatePart(splitter, fromValue);
                // Creating a segment already appended fromValue as its entire text, so writing it
                // again is skipped.
                if (splitter.PathTerminationPoint == PathTypes.SegmentIndex || splitter.PathTerminationPoint == PathTypes.Segment)
                {
                    part = null;
                }
            }
            else if (splitter.PathTerminationPoint == PathTypes.Field && part is Field field && field.IsFieldRepeated)
            {
                foreach (var repeatField in field.GetRelatedRepeatFields(true))
                {
                    ((Segment)field.Parent).Fields.Remove((Field)repeatField);
                }
            }

            if (part != null)
            {
                // Sets the part's text without notifying, reparses its children, then rebuilds the
                // ancestors' text from it.
                part.SetTextQuietly(fromValue);
                part.Reload();
                part.RebuildParentTextQuietly();
            }
        }

        /// <summary>
        /// Makes the part at path exist by appending segments or delimiters to the nearest existing
        /// ancestor, creating that ancestor recursively when it is missing too, then returns the
        /// part found afterwards. Invalid paths throw.
        /// </summary>
        internal BasePart CreatePart(PathSplitter path, string fromValue)
        {
            if (path.IsInvalidBecauseOfError || !path.IsValid)
            {
                throw new Exception("Invalid HL7 Path.  " + path.InvalidReason);
            }

            if (path.PathTerminationPoint == PathTypes.SegmentIndex || path.PathTerminationPoint == PathTypes.Segment)
            {
                // Pads with empty segments when the index is beyond the next free one. Asking for
                // PID[4] with one PID present gives segCount + 1 = 2 < 4, so two "PID||" lines are
                // added before the new one. Existing segments are counted by keys starting with
                // the segment id.
                var segIndex = path.SegmentIndexInt;
                if (segIndex > 1)
                {
                    var segCount = this.Segments.Where(x => x.Key.StartsWith(path.Segment)).Count();
                    if (segCount + 1 < segIndex)
                    {
                        // needs new segments
                        var newText = new StringBuilder(this.Text);
                        for (int i = 0; i < segIndex - (segCount + 1); i++)
                        {
                            newText.Append($"\r{path.Segment}{Message.FieldSeperator}{Message.FieldSeperator}");
                        }

                        this.SetTextQuietly(newText.ToString());

                    }
                }
                // The new segment's whole text is fromValue, so callers pass at least the segment
                // id.
                this.SetTextQuietly($"{this.Text}\r{fromValue}");
                this.Reload();
                // The segment just appended is the last one in Segments.
                return this.Segments.Values.Last();
            }
            else if (path.PathTerminationPoint == PathTypes.FieldRepeatIndex)
            {
                // Makes sure the field exists, moves to its last repetition, and appends repeat
                // delimiters up to the requested index.
                var fieldPath = new PathSplitter(path.ToFieldTerminatingPath());
                var field = GetPart(fieldPath);
                if (field == null)
                {
                    field = CreatePart(fieldPath, fieldPath.Field);
                    field.Load();
                }
                // With a related-repeat count of 0 and a target of [3], repeatCount is 1 and two
                // repeat delimiters are appended, giving three occurrences.
                var repeatCount = ((Field)field).GetRelatedRepeatField().Count;
                repeatCount++;
                if (repeatCount > 1)
                {
                    fieldPath = new PathSplitter(fieldPath + "[" + repeatCount + "]");
                    field = GetPart(fieldPath);
                }

                var repeatedFields = "".PadRight(path.FieldRepeatIndexInt - repeatCount, Convert.ToChar(Message.FieldRepeatSeperator));
                field.SetTextQuietly(field.Text + repeatedFields);
                field.Reload();
                field.RebuildParentTextQuietly();
                // The segment is reloaded so the new repetitions become separate fields before the
                // lookup below.
                field.Parent.Reload();
                return GetPart(path);
            }
            else if (path.PathTerminationPoint == PathTypes.Component)
            {

                BasePart foundPart = null;
                // Without a repeat index the component goes into the plain field; otherwise the
                // repetition is created first when it is missing.
                if (string.IsNullOrEmpty(path.FieldRepeatIndex))
                {
                    var hl7Path = new PathSplitter(path.ToFieldTerminatingPath());
                    foundPart = GetPart(hl7Path);
                    if (foundPart == null)
                    {
                        foundPart = CreatePart(hl7Path, hl7Path.Field);
                        if (foundPart == null)
                        {
                            throw new Exception($"Couldn't add Component to ComponentPath {hl7Path} at Field {hl7Path.Field}");
                        }
                        foundPart.Load();

                    }
                }
                else
                {
                    var fieldRepeatPath = new PathSplitter(path.ToFieldRepeatIndexTerminatingPath());
                    foundPart = GetPart(fieldRepeatPath);
                    if (foundPart == null)
                    {
                        foundPart = CreatePart(fieldRepeatPath, fieldRepeatPath.FieldRepeatIndex);
                        if (foundPart == null)
                        {
                            throw new Exception($"Couldn't add repeat field to fieldPath {fieldRepeatPath} at index {fieldRepeatPath.FieldRepeatIndex}");
                        }
                        foundPart.Load();
                    }
                }

                var childCount = foundPart.ChildParts.Count;
                // An empty part has no children but still holds one empty component, so counting
                // starts at 1.
                if (childCount == 0)
                {
                    childCount = 1;
                }

                // Appends Component − childCount delimiters. For field "A^B" and component 5,
                // three '^' are added, making "A^B^^^".
                var componentSep = "".PadRight(int.Parse(path.Component) - childCount, Convert.ToChar(Message.ComponentSeperator));
                foundPart.SetTextQuietly(foundPart.Text + componentSep);
                foundPart.Reload();

                return GetPart(path);
            }
            else if (path.PathTerminationPoint == PathTypes.SubComponent)
            {
                // Same padding one level down with the subcomponent delimiter: component "X" and
                // subcomponent 3 give "X&&".
                var hl7Path = new PathSplitter(path.ToComponentTerminatingPath());
                var foundPart = GetPart(hl7Path);
                if (foundPart == null)
                {
                    foundPart = CreatePart(hl7Path, hl7Path.Component);
                    foundPart.Load();
                }

                var childCount = foundPart.ChildParts.Count;
                if (childCount == 0)
                {
                    childCount = 1;
                }

                var subComponentSep = "".PadRight(int.Parse(path.SubComponent) - childCount, Convert.ToChar(Message.SubComponentSeperator));
                foundPart.SetTextQuietly(foundPart.Text + subComponentSep);
                foundPart.Reload();

                return GetPart(path);
            }
            else if (path.PathTerminationPoint == PathTypes.Field)
            {
                // Finds or creates the segment, then appends field delimiters after its last
                // child.
                var hl7Path = new PathSplitter(path.ToSegmentIndexTerminatingPath(), true);
                var foundPart = GetPart(hl7Path);
                if (foundPart == null)
                {
                    foundPart = CreatePart(hl7Path, hl7Path.Segment);
                    foundPart.Load();
                }

                // Adds Field − (last child's Index + 1) delimiters. A last child with Index 4 and
                // a target of field 8 give three '|'.
                var fieldSep = "".PadRight(int.Parse(path.Field) - (foundPart.ChildParts[foundPart.ChildParts.Count - 1].Index + 1), Convert.ToChar(Message.FieldSeperator));
                foundPart.SetTextQuietly(foundPart.Text + fieldSep);
                foundPart.Reload();

                return GetPart(path);
            }
            else
            {
                // Other termination points, such as a bare hyphen, create nothing.
                return null;
            }
        }

        /// <summary>
        /// The identity used by equality and by both comparisons.
        /// </summary>
        public int InternalID { get; set; }

        public bool IsValid { get; set; }

        public override string GetDescriptionName()
        {
            return "";
        }

        /// <summary>
        /// Maps a 1-based line number and a column to the segment under the cursor and lets it pick
        /// its field. Blank lines have no segment, so they are counted first to map the line to its
        /// segment.
        /// </summary>
        public void SetCurrentLocation(int location, int lineNumber)
        {
            if (!IsLoaded)
            {
                this.Load();
            }

            var lines = SplitMessageIntoSegment(Text);
            int blankCount = 0;
            for (int i = 0; i < lineNumber; i++)
            {
                // If the target line itself is blank, the cursor is stored, the selection is
                // cleared, and no change event is raised.
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    blankCount++;
                    if (i == lineNumber - 1)
                    {
                        this.CursorLocation = location;
                        this.CurrentChildPart = null;
                        return;
                    }
                }
            }

            lineNumber -= blankCount;

            this.CursorLocation = location;
            if (this.ChildParts != null && this.ChildParts.Count > 0 && lineNumber - 1 < this.ChildParts.Count)
            {
                var tempSegment = (Segment)this.ChildParts[lineNumber - 1];
                // Before the segment resolves its own part, location is reduced by the segment's
                // FirstNonSpaceCharacter.
                location = location - tempSegment.FirstNonSpaceCharacter;
                tempSegment.SetCurrentLocation(location);
                if (this.CurrentChildPart != tempSegment)
                {
                    this.CurrentChildPart = tempSegment;
                }
            }

            // Raised even when the selection did not change.
            this.RaiseCurrentPartChanged();
        }

        public bool PopulatingDataTableForField { get; set; }

        /// <summary>
        /// Rebuilds the text from the segments, with ActualSegmentSeperator after each one,
        /// including the last. Blank lines and leading or trailing spaces that GetSegments trimmed
        /// are not kept.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            if (this.Segments == null)
            {
                return "Empty Message";
            }
            foreach (var item in this.Segments)
            {
                sb.Append(item.Value.ToString());
                sb.Append(this.ActualSegmentSeperator);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds the first line starting with "MSH" (case-insensitive, after trimming) and reads
        /// the delimiters, message type and version from it. It returns that line untrimmed, or an
        /// empty string with all settings unchanged when there is none.
        /// </summary>
        public string GetMessageHeader(string message)
        {
            foreach (var line in message.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmedLine = line.Trim();
                if (trimmedLine.ToUpper().StartsWith("MSH"))
                {
                    if (trimmedLine.Length > 3)
                    {
                        // The field delimiter is the character right after "MSH": '|' in
                        // "MSH|^~\&|".
                        fieldSeperator = trimmedLine.Substring(3, 1);
                    }

                    var seg = new Segment(line, this, "MSH", 0, 0, 0);
                    var splitSegment = seg.SplitSegmentIntoFields(line);
                    if (splitSegment.Length > 1)
                    {
                        this.SetSeperators(splitSegment[1]);
                    }

                    // MSH-1 is the delimiter itself, so element n holds MSH-(n+1): element 1 is
                    // MSH-2, element 8 is MSH-9 and element 11 is MSH-12.
                    if (splitSegment.Length > 8)
                    {
                        this.MessageType = splitSegment[8];
                    }
                    // The description manager is notified only when the version actually changes.
                    if (splitSegment.Length > 11 && HL7Version != splitSegment[11])
                    {
                        HL7Version = splitSegment[11];
                        RaiseDescriptionManagerChanged();
                    }
 
                    return line;
                }
            }
            return "";
        }

        /// <summary>
        /// Splits on the SegmentSeperator alternatives, so CRLF, CR and LF each end a line.
        /// </summary>
        public string[] SplitMessageIntoSegment(string text)
        {
            return Split(text, SegmentSeperator);
        }

        public string[] SplitMessageIntoSegment(HL7Message message)
        {
            return SplitMessageIntoSegment(message.Text);
        }

        public Dictionary<string, Segment> GetSegments(HL7Message message)
        {
            return GetSegments(message.Text);
        }

        /// <summary>
        /// Builds the segment dictionary from the text. Blank lines are skipped, but their length
        /// is still counted so that each segment's start offset matches the raw text.
        /// </summary>
        public Dictionary<string, Segment> GetSegments(string text)
        {
            var segments = SplitMessageIntoSegment(text);
            var segmentList = new Dictionary<string, Segment>();
            var charCount = 0;
            for (int i = 0; i < segments.Length; i++)
            {
                var origLength = segments[i].Length;
                var seg = segments[i].TrimStart();
                // Leading whitespace is skipped but its width is kept: a line "  PID|..." starts
                // two characters after the line start.
                var charoffPosition = (segments[i].Length - seg.Length);
                seg = seg.TrimEnd();
                if (!string.IsNullOrWhiteSpace(seg))
                {
                    int segmentIndex = 1;
                    var header = Segment.GetHeader(seg);
                    // Repeated ids take the first free suffix. For a third OBX, "OBX" and "OBX[2]"
                    // are taken, so it becomes "OBX[3]".
                    while (segmentList.ContainsKey((segmentIndex == 1 ? header : header + "[" + segmentIndex.ToString() + "]")))
                    {
                        segmentIndex++;
                    }

                    if (segmentIndex > 1)
                    {
                        header = header + "[" + segmentIndex + "]";
                    }

                    var newSegment = new Segment(seg, this.Message, header, charCount + charoffPosition, 0, charoffPosition);

                    segmentList.Add(header, newSegment);

                }
                // Adds the line and one break of ActualSegmentSeperator's length. After a
                // 20-character MSH line and a CR, the next line starts at 21.
                charCount += (origLength + ActualSegmentSeperator.Length);
            }

            return segmentList;
        }

        /// <summary>
        /// The encoding characters last passed to SetSeperators.
        /// </summary>
        public char[] Seperators { get; set; }

        public string SegmentSeperator { get { return this.segmentSeperator; } }

        public string FieldSeperator { get { return this.fieldSeperator; } }

        public string ComponentSeperator { get { return this.componentSeperator; } }

        public string SubComponentSeperator { get { return this.subComponentSeperator; } }

        public string FieldRepeatSeperator { get { return this.fieldRepeatSeperator; } }

        public string EscapeCharacterSeperator { get { return this.escapeCharacterSeperator; } }

        /// <summary>
        /// Takes the MSH-2 characters in order component, repeat, escape, subcomponent. From
        /// "^~\&amp;" it sets '^', '~', '\' and '&amp;'. Characters that are missing leave the
        /// current values.
        /// </summary>
        public void SetSeperators(string seperatorText)
        {
            // SeperatorText is static, so every HL7Message sees the value from whichever header
            // was parsed last.
            SeperatorText = seperatorText;
            var seps = seperatorText.ToCharArray();
            this.Seperators = seps;
            if (this.Seperators == null)
            {
                this.fieldSeperator = "|";
                this.segmentSeperator = "\r\n|\r|\n";
                this.componentSeperator = "^";
                this.subComponentSeperator = "&";
                this.fieldRepeatSeperator = "~";
                this.escapeCharacterSeperator = "\\";
            }

            if (seps.Length > 0)
            {
                this.componentSeperator = seps[0].ToString();
            }

            if (seps.Length > 1)
            {
                this.fieldRepeatSeperator = seps[1].ToString();
            }

            if (seps.Length > 2)
            {
                this.escapeCharacterSeperator = seps[2].ToString();
            }

            if (seps.Length > 3)
            {
                this.subComponentSeperator = seps[3].ToString();
            }
        }

        /// <summary>
        /// Returns an empty string when the path matches nothing.
        /// </summary>
        public string GetPartText(PathSplitter path)
        {
            var part = GetPart(path);
            if (part != null)
            {
                return part.Text;
            }

            return "";
        }

        /// <summary>
        /// One text per path in the same order, with an empty string for each path that matches
        /// nothing.
        /// </summary>
        public object[] GetPartsText(List<PathSplitter> paths)
        {
            var parts = new List<string>();
            foreach (var path in paths)
            {
                parts.Add(this.GetPartText(path));
            }

            return parts.ToArray();
        }

        /// <summary>
        /// Trims the text and XML-escapes it with SecurityElement.Escape, so characters such as
        /// '&lt;', '&gt;' and '&amp;' become entities.
        /// </summary>
        public string GetPartNiceText(string segment, int field)
        {
            var path = new PathSplitter(segment, field);
            return System.Security.SecurityElement.Escape(this.GetPartText(path).Trim());
        }

        public string GetPartNiceText(string segment, int field, int component)
        {
            var path = new PathSplitter(segment, field, component);
            return System.Security.SecurityElement.Escape(this.GetPartText(path).Trim());
        }

        public string GetPartNiceText(PathSplitter path)
        {
            return System.Security.SecurityElement.Escape(this.GetPartText(path).Trim());
        }

        /// <summary>
        /// Loads first, so lookups work on a message that has not been loaded yet. Segment-level
        /// paths return the segment, or null when it is missing; deeper paths are resolved by the
        /// segment. A path without a segment gives null.
        /// </summary>
        public override BasePart GetPart(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.Segment))
            {
                var segment = GetSegment(path);
                if (path.PathTerminationPoint == PathTypes.Segment || path.PathTerminationPoint == PathTypes.SegmentIndex || path.PathTerminationPoint == PathTypes.Hyphen)
                {
                    return segment;
                }

                if (segment != null)
                {
                    var part = segment.GetPart(path);
                    if (part != null)
                    {
                        return part;
                    }
                }
            }

            return null;

        }

        /// <summary>
        /// Without a segment index, every segment whose Header matches the id exactly is searched.
        /// For a field path with no repeat index, the field's related repeats are added too. With
        /// an index, the single lookup result is added as is, so the list can hold a null entry.
        /// </summary>
        public List<BasePart> GetParts(PathSplitter path)
        {

            var foundPart = GetPart(path);
            var parts = new List<BasePart>();
            if (path.SegmentIndex == null)
            {
                foreach (var segment in this.Segments.Values.Where(x => x.Header.Equals(path.Segment, StringComparison.Ordinal)))
                {
                    foundPart = segment.GetPart(path);
                    if (foundPart != null)
                    {
                        parts.Add(foundPart);
                        if (foundPart is Field castfield && string.IsNullOrEmpty(path.FieldRepeatIndex) && castfield.HasSiblings())
                        {
                            //need to get all repeat fields
                            parts.AddRange(castfield.GetRelatedRepeatField());

                        }
                    }
                }
            }
            else
            {
                parts.Add(foundPart);
                if (foundPart is Field castfield && string.IsNullOrEmpty(path.FieldRepeatIndex) && castfield.HasSiblings())
                {
                    //need to get all repeat fields
                    parts.AddRange(castfield.GetRelatedRepeatField());

                }

            }

            return parts;

        }

        /// <summary>
        /// "[0]", "[1]" and a missing index all refer to the first occurrence, which is stored
        /// without a suffix. "[2]" looks up "PID[2]".
        /// </summary>
        public BasePart GetSegment(PathSplitter path)
        {
            var segIndex = (path.SegmentIndex == "[0]" || path.SegmentIndex == "[1]") ? path.Segment : path.Segment + path.SegmentIndex;
            if (this.Segments.ContainsKey(segIndex))
            {
                return this.Segments[segIndex];
            }
            return null;

        }

        /// <summary>
        /// Selects the segment named by the path and lets it select the deeper part. The segment's
        /// position is relative to the segment, so the segment's first-character offset is added.
        /// When the segment resolves nothing, its whole range is returned.
        /// </summary>
        public override PositionInTheDocument SetCurrentPath(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.Segment))
            {
                var segment = GetSegment(path);
                if (segment != null)
                {
                    if (!segment.Equals(this.CurrentChildPart))
                    {
                        this.CurrentChildPart = segment;
                    }

                    if (this.CurrentChildPart != null)
                    {
                        var currentLocation = CurrentChildPart.SetCurrentPath(path);
                        if (currentLocation != null)
                        {
                            currentLocation.Start += CurrentSegment.LocationOfFirstCharacter;
                            return currentLocation;
                        }
                        else
                        {
                            return new PositionInTheDocument(CurrentSegment.LocationOfFirstCharacter, CurrentSegment.Text.Length);
                        }
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// Each level is checked for null before the next is read, so every property below is false
        /// or null when a higher level is missing.
        /// </summary>
        public bool HasCurrentSubComponent => this.Message.CurrentSegment != null && this.Message.CurrentSegment.CurrentField != null && this.Message.CurrentSegment.CurrentField.CurrentComponent != null && this.Message.CurrentSegment.CurrentField.CurrentComponent.CurrentSubComponent != null;
        public bool HasCurrentComponent => this.Message.CurrentSegment != null && this.Message.CurrentSegment.CurrentField != null && this.Message.CurrentSegment.CurrentField.CurrentComponent != null;
        public bool HasCurrentField => this.Message.CurrentSegment != null && this.Message.CurrentSegment.CurrentField != null;
        public bool HasCurrentSegment => this.Message.CurrentSegment != null;
        public Field CurrentField => HasCurrentField ? this.CurrentSegment.CurrentField : null;
        public Component CurrentComponent => HasCurrentComponent ? this.CurrentSegment.CurrentField.CurrentComponent : null;
        public SubComponent CurrentSubComponent => HasCurrentSubComponent ? this.CurrentSegment.CurrentField.CurrentComponent.CurrentSubComponent : null;

        /// <summary>
        /// Returns the deepest selected part, checked from subcomponent upward.
        /// </summary>
        public BasePart CurrentPart
        {
            get
            {
                if (HasCurrentSubComponent)
                {
                    return CurrentSubComponent;
                }

                if (HasCurrentComponent)
                {
                    return CurrentComponent;
                }

                if (HasCurrentField)
                {
                    return CurrentField;
                }

                if (HasCurrentSegment)
                {
                    return CurrentSegment;
                }

                return null;
            }
        }

        /// <summary>
        /// Uses the same deepest-first order as CurrentPart.
        /// </summary>
        public PartTypes GetCurrentPartType()
        {
            if (HasCurrentSubComponent)
            {
                return PartTypes.SubComponent;
            }

            if (HasCurrentComponent)
            {
                return PartTypes.Component;
            }

            if (HasCurrentField)
            {
                return PartTypes.Field;
            }

            if (HasCurrentSegment)
            {
                return PartTypes.Segment;
            }

            return PartTypes.unknown;
        }

        public static string SeperatorText { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Set from MSH-12 by GetMessageHeader and used for description and group lookups.
        /// </summary>
        public string HL7Version { get; set; }

        /// <summary>
        /// Builds a new collection on every read and leaves out null children. Changing the
        /// collection does not change the message.
        /// </summary>
        public ObservableCollection<BasePart> AllSegments
        {
            get
            {
                var list = new ObservableCollection<BasePart>();
                if (this.ChildParts != null)
                {
                    foreach (var child in this.ChildParts)
                    {
                        if (child != null)
                        {
                            list.Add(child);
                        }
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Two distinct instances with the same InternalID are equal. Null is never equal.
        /// </summary>
        bool IEquatable<HL7Message>.Equals(HL7Message other)
        {
            if (other == null)
            {
                return false;
            }
            if (this == other)
            {
                return true;
            }

            return this.InternalID == other.InternalID;
        }

        /// <summary>
        /// Compares the other ID with this one, so sorting through IComparable puts higher
        /// InternalIDs first. With IDs 1 and 5, message 5 comes before message 1.
        /// </summary>
        public int CompareTo(object obj)
        {
            return ((HL7Message)obj).InternalID.CompareTo(this.InternalID);
        }

        /// <summary>
        /// Orders by InternalID ascending, so message 1 comes before message 5.
        /// </summary>
        int IComparer.Compare(object a, object b)
        {
            var c1 = (HL7Message)a;
            var c2 = (HL7Message)b;
            if (c1.InternalID > c2.InternalID)
            {
                return 1;
            }

            if (c1.InternalID < c2.InternalID)
            {
                return -1;
            }

            return 0;
        }

        public bool OnlyUpdateChangesMode { get; set; }

        /// <summary>
        /// DateTime.MinValue means not received, and the properties below then fall back to MSH-7.
        /// </summary>
        public DateTime ReceivedDate { get; set; }

        public string ReceivedDateString
        {
            get
            {
                // With no received time the message's own MSH-7 date is shown; otherwise the
                // received time of day, such as "14:05:09".
                if (ReceivedDate == DateTime.MinValue)
                {
                    return Helpers.ParseISO8601StringToString(GetPartNiceText(new PathSplitter(SegmentsEnum.MSH, 7)));
                }
                return string.Format("{0:HH:mm:ss}", ReceivedDate);
            }
        }

        public string ReceivedDateTooltip
        {
            get
            {
                // The tooltip names its source: the message date with a relative age, or the
                // received time together with the MSH-7 date.
                if (ReceivedDate == DateTime.MinValue)
                {
                    return "Message Date (MSH-7), " + Helpers.GetTimeAgo(GetPartNiceText(new PathSplitter(SegmentsEnum.MSH, 7)));
                }
                return "Received time.  The Message date (MSH-7) is " + Helpers.ParseISO8601StringToString(GetPartNiceText(new PathSplitter(SegmentsEnum.MSH, 7)));
            }
        }

        public int BeginUpdateCount { get; private set; } = 0;

        /// <summary>
        /// Calls can be nested; every call needs a matching EndUpdate before Reload runs again.
        /// </summary>
        public void BeginUpdate()
        {
            BeginUpdateCount++;
        }

        public void EndUpdate()
        {
            // An extra EndUpdate is clamped at zero and still triggers a reload.
            BeginUpdateCount--;
            if (BeginUpdateCount < 1)
            {
                BeginUpdateCount = 0;
                Reload();
            }
        }

        public string GetPathAtLocation(int column, int line)
        {
            // Moves the current selection as a side effect, then reports its path.
            this.SetCurrentLocation(column, line);
            return this.GetCurrentPath();
        }

        public MessageLocation GetLocationByPath(string path)
        {
            // Returns null for a path that resolves to nothing; otherwise the part's start and
            // length in the document.
            var part = this.GetPart(new PathSplitter(path));
            if (part == null)
            {
                return null;
            }
            return new MessageLocation(part.PositionInTheDocument.Start, part.PositionInTheDocument.Length);
        }

        private enum IndexToIncrement
        {
            none = 0,
            segment = 1,
            field = 2,
        }
    }
}
