/*
 * Keeps an editable message structure (a tree of StructureField) in step with the editor controls
 * attached to it, and produces sample messages, highlight state and generated validation rules
 * from that tree. Load builds a MessageStructureParser from an InterfaceStructure. Controls report
 * edits through MessageChanged, which debounces, reparses, pushes the text to the other main
 * controls and pushes a freshly generated sample to slave controls. For sample generation each
 * field gets a resolver delegate that expands ${...} variables, data-table lookups and bindings.
 * Each build runs inside a resolution scope that fixes one timestamp and guards binding recursion,
 * and it rotates then restores sample-value lists. A separate group of static helpers derives an
 * InterfaceStructure from a raw HL7, XML, CSV or JSON message and attaches required, date and
 * set-id validators to its leaf fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using DravaZo;
using DravaZo.BaseTypes;
using DravaZo.CommonFields;
using DravaZo.Integrations;
using DravaZo.Integrations.Condition;
using DravaZo.Integrations.MessageTypeOptions;
using DravaZo.Integrations.Validation;
using DravaZo.MessageParsers;

namespace MessageEditor
{
    /// <summary>
    /// Serves three roles at once: the container that editor controls register with, the target
    /// that the highlighter reports path events to, and the value source that binding value parts
    /// query for runtime or sample values.
    /// </summary>
    public class InterfaceController:IMessageContainer, IMessageHighlighterControl, IValueSourceProvider
    {
        /// <summary>
        /// Selects the options set, the sample builder, the path mapping used for highlighting and
        /// the default date format; SetSampleMessageType changes it and then refreshes the
        /// controls.
        /// </summary>
        public MessageTypes MessageType { get; set; } = MessageTypes.Unknown;
        /// <summary>
        /// Load replaces this with the structure's own dictionary, so options created or set
        /// through MessageTypeOptions land in that same dictionary object and GetInterfaceStructure
        /// hands it back.
        /// </summary>
        private Dictionary <MessageTypes, IMessageTypeOptions> messageTypeOptions = new Dictionary <MessageTypes, IMessageTypeOptions>();
        /// <summary>
        /// Main controls receive the raw structure text; AddControl keeps at most one entry per
        /// ControlId.
        /// </summary>
        private List<IMessageContainerControl> controls = new List <IMessageContainerControl>();
        /// <summary>
        /// Slave controls receive a generated sample message instead of the structure text.
        /// </summary>
        private List<IMessageContainerControl> slaveControls = new List <IMessageContainerControl>();
        public List<Comment> Comments { get; set; } = new List<Comment>();
        /// <summary>
        /// A binding whose Source equals this name (case-insensitive) is read from
        /// sampleDataTableValues instead of from a field.
        /// </summary>
        private const string DataTableBindingSource = "DataTable";
        /// <summary>
        /// Prefixes recognised at the start of a ${...} body, compared case-insensitively, each
        /// selecting a different lookup in ResolveSampleVariable.
        /// </summary>
        private const string DataTableSampleVariablePrefix = "DataTable:";
        private const string BindingSampleVariablePrefix = "Binding:";
        private const string Hl7SampleVariablePrefix = "HL7:";
        /// <summary>
        /// Counters start here when Counter has no numeric argument; MessageID starts at the next
        /// constant and both restart from these values on Load.
        /// </summary>
        private const long DefaultCounterStartValue = 1;
        private const long DefaultMessageIdStartValue = 1000;
        /// <summary>
        /// Exists only while sampleResolutionContextDepth is above zero; the depth lets nested
        /// GetSampleMessage calls share the outer call's timestamp instead of opening a new one.
        /// </summary>
        private SampleResolutionContext activeSampleResolutionContext;
        private int sampleResolutionContextDepth;
        public MessageStructureParser messageStructureParser;
        /// <summary>
        /// UpdateControlsNow skips the control with this id so the control that typed the text is
        /// not overwritten with its own edit; Guid.Empty skips no control.
        /// </summary>
        private Guid lastUpdatedControlId;
        /// <summary>
        /// updatingControls marks a running UpdateControls loop; pendingControlsUpdate asks that
        /// loop for one more pass instead of starting a second loop.
        /// </summary>
        private bool updatingControls;
        private bool pendingControlsUpdate;
        /// <summary>
        /// Keyed by GetDataTableFieldKey(path, field); filled only through SetDataTableFieldValues
        /// and not cleared by Load.
        /// </summary>
        private readonly Dictionary<string, List<string>> sampleDataTableValues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One entry per counter key from GetSampleCounterKey, so every distinct Counter variable
        /// keeps its own running value.
        /// </summary>
        private readonly Dictionary<string, SampleCounterState> sampleCounterStates = new Dictionary<string, SampleCounterState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rotation offset per field key from GetSampleValueOffsetKey; a missing key means offset
        /// zero, and zero offsets are removed rather than stored.
        /// </summary>
        private readonly Dictionary<string, int> sampleValueOffsets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Structure paths of fields whose sample value is being read through a binding; a binding
        /// that leads back to a field already in this set resolves to nothing instead of recursing.
        /// </summary>
        private readonly HashSet<string> sampleBindingResolutionStack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One Random instance for all sample randomness; sampleRandomSync serialises access to it.
        /// </summary>
        private readonly Random sampleRandom = new Random();
        private readonly object sampleRandomSync = new object();
        private long nextSampleMessageId = DefaultMessageIdStartValue;
        /// <summary>
        /// The fields currently selected in the tree; CurrentField mirrors it only when exactly one
        /// field is selected.
        /// </summary>
        public List<StructureField> CurrentFields = new List<StructureField>();
        /// <summary>
        /// Replaces the whole editing state: message type, options, selection, parser, conditions
        /// and comments, then resets counters and offsets so a newly loaded structure starts its
        /// samples from the defaults.
        /// </summary>
        public void Load(InterfaceStructure interfaceStructure)
        {
            MessageType = interfaceStructure.MessageType;
            messageTypeOptions = interfaceStructure.MessageTypeOptionDictionary;

            // Selection is cleared first so a structure with no fields leaves nothing selected
            // from the previous load.
            CurrentField = null;
            CurrentFields = new List<StructureField>();
            IsMultipleSelected = false;

            if (interfaceStructure.Fields != null && interfaceStructure.Fields.Count > 0)
            {
                CurrentField = interfaceStructure.Fields[0];
                CurrentFields = new List<StructureField>() { CurrentField };
            }

            // The old parser is unsubscribed before it is replaced so its path-change events no
            // longer reach this controller.
            if (messageStructureParser != null)
            {
                messageStructureParser.UpdateChangedPaths -= MessageStructureParser_UpdateChangedPaths;
            }

            messageStructureParser = new MessageStructureParser(interfaceStructure.Fields);
            messageStructureParser.UpdateChangedPaths += MessageStructureParser_UpdateChangedPaths;

            // The parser's own text becomes currentMessage and is fed back with SetMessage before
            // Load, the same order UpdateControlsNow uses.
            currentMessage = new Message(messageStructureParser.Text, MessageTypes.MessageStructure);
            messageStructureParser.SetMessage(currentMessage.Text);
            messageStructureParser.Load();

            Comments = interfaceStructure.Comments;
            // Conditions is forwarded to the parser, so this assignment has to follow the creation
            // of the new parser above.
            Conditions = interfaceStructure.Conditions;
            // Counters and offsets are reset before resolvers are installed, so the first sample
            // after a load starts numbering from the defaults.
            ResetSampleVariableState();
            ApplySampleValueResolvers(messageStructureParser.Fields);

        }
        /// <summary>
        /// The int argument is a pixel offset produced by CalculateScrollHeight.
        /// </summary>
        public event EventHandler <int> NavigateTo;
        public event EventHandler DataChanged;
        public event EventHandler ContentChanged;
        public void CallDataChanged()
        {
            DataChanged?.Invoke(this, EventArgs.Empty);
        }
        private void CallContentChanged()
        {
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Builds a new InterfaceStructure from the parser's current fields plus the type, options
        /// dictionary, comments and conditions held here.
        /// </summary>
        public InterfaceStructure GetInterfaceStructure()
        {
            return new InterfaceStructure(messageStructureParser.Fields, MessageType, messageTypeOptions, Comments, Conditions);
        }
        public StructureField CurrentField { get; set; }
        /// <summary>
        /// Null entries are dropped and duplicates removed; an empty result leaves the previous
        /// selection untouched and raises nothing. All selected paths get the Selected highlight,
        /// and a Navigational highlight is added only when exactly one path remains, so
        /// multi-selection does not scroll.
        /// </summary>
        public async void SetCurrentFields(IEnumerable<StructureField> fields)
        {
            var selectedFields = (fields ?? Enumerable.Empty<StructureField>())
                .Where(field => field != null)
                .Distinct()
                .ToList();

            // Returning here keeps CurrentFields non-empty whenever a selection has been made.
            if (selectedFields.Count == 0)
            {
                return;
            }

            CurrentFields = selectedFields;
            IsMultipleSelected = CurrentFields.Count > 1;

            // With several fields selected CurrentField keeps whatever it pointed to before.
            if (CurrentFields.Count == 1)
            {
                CurrentField = CurrentFields[0];
            }

            CallDataChanged();

            // Paths are de-duplicated case-insensitively, so two fields sharing a path produce one
            // highlight request.
            var pathsToHighlight = selectedFields
                .Select(field => field.StructurePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (Hightlighter != null && pathsToHighlight.Count > 0)
            {
                await Hightlighter.PathChanged(this, pathsToHighlight, MessageTypes.MessageStructure, HighlighterType.Selected);

                if (pathsToHighlight.Count == 1)
                {
                    await Hightlighter.PathChanged(this, pathsToHighlight, MessageTypes.MessageStructure, HighlighterType.Navigational);
                }
            }
        }
        /// <summary>
        /// An option set is created lazily for each message type and cached, so switching back to a
        /// type keeps its edited options. Unknown shares the JSON options.
        /// </summary>
        public IMessageTypeOptions MessageTypeOptions
        {
            // Returns the cached option set for the current type, creating one on first use; for
            // MessageStructure no case matches, so null is stored and returned.
            get
            {
                IMessageTypeOptions output = null;
                if (messageTypeOptions.ContainsKey(MessageType))
                {
                    output = messageTypeOptions[MessageType];
                }
                else
                {
                    switch (MessageType)
                    {
                        case MessageTypes.HL7V2:
                            output = new HL7MessageTypeOptions();
                            break;
                        case MessageTypes.XML:
                            output = new XMLMessageTypeOptions();
                            break;
                        case MessageTypes.CSV:
                            output = new CsvMessageTypeOptions();
                            break;
                        case MessageTypes.JSON:
                        case MessageTypes.Unknown:
                            output = new JsonMessageTypeOptions();
                            break;

                    }

                    // The new instance is cached under the current type, so later reads return the
                    // same object with any edits made to it.
                    messageTypeOptions[MessageType] = output;
                }
                return output;
            }
            // The assignment applies only to the current MessageType; other types keep their own
            // option sets.
            set
            {
                messageTypeOptions[MessageType] = value;
            }
        }
        /// <summary>
        /// Matching is by ControlId, not by reference, so a second object with the same id is
        /// ignored.
        /// </summary>
        public void AddControl(IMessageContainerControl control)
        {
            //this ensures we only add a guid as a control once.
            if (!controls.Exists(con => con.ControlId == control.ControlId))
            {
                controls.Add(control);
            }
        }

        /// <summary>
        /// Removes every entry with this ControlId from both lists, so a control registered in
        /// either role is fully detached.
        /// </summary>
        public void RemoveControl(IMessageContainerControl control)
        {
            if (control == null)
            {
                return;
            }

            this.controls.RemoveAll(con => con.ControlId == control.ControlId);
            this.slaveControls.RemoveAll(con => con.ControlId == control.ControlId);
        }

        /// <summary>
        /// A control already in the main list is not added as a slave, so it keeps receiving the
        /// raw text rather than samples.
        /// </summary>
        public void AddSlaveControl(IMessageContainerControl control)
        {
            if (!controls.Exists(con => con.ControlId == control.ControlId))
            {
                slaveControls.Add(control);
            }
        }
        /// <summary>
        /// The last structure text, set by Load, MessageChanged or UpdateMessageFromTheFields;
        /// UpdateControlsNow reparses from it.
        /// </summary>
        public IMessage currentMessage { get; private set; }
        /// <summary>
        /// The most recently built sample; GetSampleMessage returns this unchanged when MessageType
        /// has no builder.
        /// </summary>
        public IMessage currentSampleMessage { get; private set; }
        /// <summary>
        /// A fixed identity for this container, returned the same on every read.
        /// </summary>
        public Guid ControlId { get { return new Guid("25ddd07b-75b4-4221-86bc-f123a16533f9");} }
        /// <summary>
        /// Reads and writes go straight to the parser, so they require a parser to exist.
        /// </summary>
        public List<ConditionSet> Conditions { get { return messageStructureParser.Conditions; } set { messageStructureParser.Conditions = value; } }
        /// <summary>
        /// Used with a null check in SetCurrentFields and HighlightPath, but called directly by
        /// UpdateMessageFromTheFields and UpdateFieldPaths.
        /// </summary>
        public MessageHighlighter Hightlighter { get; set; }

        /// <summary>
        /// Only registered main controls can change the message; the sender is remembered so the
        /// refresh does not echo the text back to it.
        /// </summary>
        public async Task MessageChanged(IMessageContainerControl control)
        {
            if (controls.Exists(con => con.ControlId == control.ControlId))
            {
                lastUpdatedControlId = control.ControlId;
                currentMessage = control.GetMessageFromMessageContainer();
                await UpdateControls();
            }
        }

        /// <summary>
        /// Debounces refreshes: the first caller runs a loop, waiting 200 ms per pass unless
        /// immediate, and any call arriving meanwhile only sets pendingControlsUpdate. For example,
        /// three edits made while one pass runs cause exactly one more pass, which uses the latest
        /// currentMessage and lastUpdatedControlId.
        /// </summary>
        private async Task UpdateControls(bool immediate = false)
        {
            if (updatingControls)
            {
                // The running loop will see this flag after its current pass and run again, so no
                // edit is lost.
                pendingControlsUpdate = true;
                return;
            }

            updatingControls = true;

            try
            {
                do
                {
                    // Cleared before the delay so requests arriving during the delay or the update
                    // trigger one further pass.
                    pendingControlsUpdate = false;

                    if (!immediate)
                    {
                        await Task.Delay(200);
                    }

                    await UpdateControlsNow(lastUpdatedControlId);
                    // Only the first pass may skip the delay; any follow-up pass is debounced
                    // again.
                    immediate = false;
                }
                while (pendingControlsUpdate);
            }
            finally
            {
                // Cleared in finally so an exception in a pass does not block all later refreshes.
                updatingControls = false;
            }
        }

        /// <summary>
        /// Reparses currentMessage, pushes the same message to every other main control, then
        /// pushes a sample to every other slave control. GetSampleMessage is called once per slave,
        /// so each slave gets its own build and counters, message IDs and random values advance per
        /// slave.
        /// </summary>
        private async Task UpdateControlsNow(Guid triggerByControlId)
        {
            messageStructureParser.SetMessage(currentMessage.Text);
            messageStructureParser.Load();

            foreach (var con in controls)
            {
                if (con.ControlId != triggerByControlId)
                {
                    await con.SetMessageFromMessageContainer(currentMessage);
                }
            }

            foreach (var con in slaveControls)
            {
                if (con.ControlId != triggerByControlId)
                {
                    await con.SetMessageFromMessageContainer(GetSampleMessage());
                }
            }

            // Raised after both lists are updated, once per pass.
            CallContentChanged();
        }

        /// <summary>
        /// Builds a sample message in this order: open a resolution scope, reinstall resolvers,
        /// rotate sample values by their offsets, build for the current type, then restore the
        /// original lists and close the scope. Restoring in finally keeps the field lists intact
        /// even if a builder throws.
        /// </summary>
        public IMessage GetSampleMessage()
        {
            BeginSampleResolution();
            List<SampleValueOffsetSnapshot> sampleRotationSnapshots = null;

            try
            {
                // Resolvers are reinstalled each time so fields added since Load also resolve
                // variables in this build.
                ApplySampleValueResolvers(messageStructureParser?.Fields);
                // Assigned inside the try so the finally block can undo the rotation; if an
                // earlier step throws, the value stays null and the restore does nothing.
                sampleRotationSnapshots = ApplySampleValueOffsets();
                switch (MessageType)
                {
                    // Types with no case here leave currentSampleMessage as it was, so the
                    // previous sample is returned.
                    default:
                        break;
                    case MessageTypes.HL7V2:
                        currentSampleMessage = HL7Message.BuildSample(messageStructureParser.Fields, MessageTypeOptions);
                        break;

                    case MessageTypes.XML:
                        currentSampleMessage = XMLParser.BuildSample(messageStructureParser.Fields, MessageTypeOptions);
                        break;

                    case MessageTypes.CSV:
                        // The CSV builder is given the flattened field list rather than the tree
                        // roots.
                        currentSampleMessage = CSVParser.BuildSample(messageStructureParser.FieldsFlattened(), MessageTypeOptions);
                        break;
                    case MessageTypes.JSON:
                    case MessageTypes.Unknown:
                        currentSampleMessage = JSONParser.BuildSample(messageStructureParser.Fields, MessageTypeOptions);
                        break;
                    case MessageTypes.MessageStructure:
                        currentSampleMessage = new Message("not converting message structure yet", MessageType);
                        break;

                }
            }
            finally
            {
                RestoreSampleValueOffsets(sampleRotationSnapshots);
                EndSampleResolution();
            }

            return currentSampleMessage;
        }

        /// <summary>
        /// Changes only the sample type; the structure text is unchanged, but slave controls get a
        /// sample in the new type after the debounced refresh.
        /// </summary>
        public async Task SetSampleMessageType(MessageTypes messageType)
        {
            MessageType = messageType;
            await UpdateControls();
        }

        /// <summary>
        /// Translates a path between the structure and a message type by scanning flattened fields
        /// in order and returning the first exact, case-sensitive match. With no parser or no match
        /// the input path is returned unchanged.
        /// </summary>
        public string GetPathForMessageType(string fromPath, MessageTypes fromPathMessageType, MessageTypes toMessagetype)
        {
            if (messageStructureParser != null)
            {
                if (fromPathMessageType == MessageTypes.MessageStructure)
                {
                    foreach (var field in messageStructureParser.FieldsFlattened())
                    {
                        if (field.StructurePath == fromPath)
                        {
                            return field.MessageTypePath(toMessagetype);
                        }
                    }
                }
                else
                {
                    foreach (var field in messageStructureParser.FieldsFlattened())
                    {
                        if (field.MessageTypePath(fromPathMessageType) == fromPath)
                        {
                            return field.StructurePath;
                        }

                    }
                }
            }

            return fromPath;
        }

        /// <summary>
        /// Regenerates the structure text from field edits made in the tree; since no control
        /// raised it, every main and slave control is refreshed.
        /// </summary>
        public async Task UpdateMessageFromTheFields()
        {
            List<StructureField> fields = messageStructureParser.Fields;
            messageStructureParser.SetFromFields(fields);
            currentMessage = new Message(messageStructureParser.Text, MessageTypes.MessageStructure);
            // No control raised this text, so none is skipped, not even the one that typed last.
            lastUpdatedControlId = Guid.Empty;

            // immediate skips the 200 ms wait on the first pass so tree edits show at once.
            await UpdateControls(immediate: true);
            // Re-applies the selection highlights after the controls have new content.
            await Hightlighter.UpdateSelectionPathControlsMultiSelect();

            CallDataChanged();
            CallContentChanged();

        }
        public bool IsMultipleSelected { get; private set; }

        /// <summary>
        /// Normalises incoming paths, then acts by highlighter type: Selected changes selection,
        /// MouseMove sets hover highlights, Navigational scrolls, Validation refreshes validation
        /// classes.
        /// </summary>
        public async Task HighlightPath(List<string> paths, MessageTypes pathMessageType, HighlighterType highlighterType)
        {
            List<string> newPaths = new List<string>();
            // Non-CSV paths lose every bracketed part, for example "PID-3[2].1" becomes "PID-3.1",
            // so occurrence indexes do not prevent matching a field.
            if (pathMessageType != MessageTypes.CSV)
            {
                foreach (string p in paths)
                {
                    string newPath = Regex.Replace(p, @"\[[^\]]*\]", "");
                    newPaths.Add(newPath);
                }
            }
            else
            {
                foreach (var p in paths)
                {
                    // CSV paths keep only the text before the first space and are closed with a
                    // bracket if needed, for example "Name[1] sample" becomes "Name[1]".
                    string newPath = p.Split(" ")[0];
                    if (newPath[^1] != ']')
                    {
                        newPath += "]";
                    }

                    newPaths.Add(newPath);
                }
            }

            if (messageStructureParser != null)
            {
                if (highlighterType == HighlighterType.Selected)
                {
                    // The multi-selection flag follows the number of requested paths, even if
                    // fewer fields match.
                    if (newPaths.Count != 1)
                    {
                        IsMultipleSelected = true;
                    }
                    else
                    {
                        IsMultipleSelected = false;
                    }

                    List<StructureField> current = new List<StructureField>();

                    // Every StructureFieldUI gets its IsSelected set or cleared, so fields outside
                    // the new selection are deselected.
                    foreach (StructureField item in MessageStructureParser.FlattenFields(messageStructureParser.Fields))
                    {
                        if (item is StructureFieldUI field)
                        {
                            // A field matches on its structure path or its path for the current
                            // MessageType, both compared case-insensitively.
                            if (newPaths.Any(p => item.StructurePath.Equals(p, StringComparison.OrdinalIgnoreCase) || item.MessageTypePath(MessageType).Equals(p, StringComparison.OrdinalIgnoreCase)))
                            {
                                if (highlighterType == HighlighterType.Selected)
                                {
                                    current.Add(item);
                                    field.IsSelected = true;
                                }
                            }
                            else
                            {
                                if (highlighterType == HighlighterType.Selected)
                                {
                                    field.IsSelected = false;
                                }
                                else
                                {
                                    if (pathMessageType != MessageTypes.MessageStructure)
                                    {
                                        field.IsHighlighted = false;
                                    }
                                    else
                                    {
                                        if (field.IsHighlighted)
                                        {
                                            field.IsHighlighted = false;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // When nothing matched, the IsSelected flags are already updated but
                    // CurrentFields keeps the previous selection.
                    if (current.Count == 0)
                    {
                        return;
                    }

                    CurrentFields = current;
                    if (CurrentFields.Count == 1)
                    {
                        CurrentField = CurrentFields[0];
                    }

                    CallDataChanged();

                }
                else if (highlighterType == HighlighterType.MouseMove)
                {
                    // Only the first path is used for hover.
                    var path = newPaths[0];
                    if (messageStructureParser != null)
                    {
                        // Hover from a message view highlights matching tree fields; hover inside
                        // the structure view itself only clears highlights.
                        if (pathMessageType != MessageTypes.MessageStructure)
                        {
                            foreach (StructureField item in MessageStructureParser.FlattenFields(messageStructureParser.Fields))
                            {
                                if (item is StructureFieldUI field)
                                {
                                    if (item.StructurePath.Equals(path, StringComparison.OrdinalIgnoreCase) || item.MessageTypePath(MessageType).Equals(path, StringComparison.OrdinalIgnoreCase))
                                    {
                                        field.IsHighlighted = true;
                                    }
                                    else
                                    {
                                        field.IsHighlighted = false;
                                    }
                                }
                            }
                        }
                        else
                        {

                            foreach (StructureField item in MessageStructureParser.FlattenFields(messageStructureParser.Fields))
                            {
                                if (item is StructureFieldUI field)
                                {
                                    if (field.IsHighlighted)
                                    {
                                        field.IsHighlighted = false;
                                    }
                                }
                            }
                        }

                    }
                }
                else if (highlighterType == HighlighterType.Navigational)
                {
                    if (NavigateTo != null)
                    {
                        // A result of 0, from the first field or from no match, raises nothing.
                        int scroll = CalculateScrollHeight(newPaths[0]);
                        if (scroll == 0)
                        {
                            return;
                        }

                        NavigateTo(this, scroll);
                    }
                }
                else if (highlighterType == HighlighterType.Validation)
                {
                    // The highlighter's current map from path to CSS class; when it is null every
                    // field's class becomes empty.
                    var validationPathClasses = Hightlighter?.CurrentValidationPathClasses;
                    var changed = false;

                    foreach (StructureField item in MessageStructureParser.FlattenFields(messageStructureParser.Fields))
                    {
                        if (item is not StructureFieldUI field)
                        {
                            continue;
                        }

                        var updatedValidationClass = GetValidationCssClass(validationPathClasses, item.StructurePath, item.MessageTypePath(MessageType));
                        // IsInvalid is true only for this exact class name; any other class leaves
                        // the field valid.
                        var updatedIsInvalid = string.Equals(updatedValidationClass, "decorationPathValidationClass", StringComparison.Ordinal);

                        if (!string.Equals(field.ValidationCssClass, updatedValidationClass, StringComparison.Ordinal) ||
                            field.IsInvalid != updatedIsInvalid)
                        {
                            field.ValidationCssClass = updatedValidationClass;
                            field.IsInvalid = updatedIsInvalid;
                            changed = true;
                        }
                    }

                    // DataChanged fires only when at least one field's class or flag actually
                    // changed.
                    if (changed)
                    {
                        CallDataChanged();
                    }
                }
            }

        }

        /// <summary>
        /// Looks up the structure path first and then the message-type path, skipping keys that are
        /// blank and classes that are blank; no entry for either gives an empty class.
        /// </summary>
        private static string GetValidationCssClass(IReadOnlyDictionary<string, string> validationPathClasses, string structurePath, string messageTypePath)
        {
            if (validationPathClasses is null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(structurePath) && validationPathClasses.TryGetValue(structurePath, out var validationCssClass) && !string.IsNullOrWhiteSpace(validationCssClass))
            {
                return validationCssClass;
            }

            if (!string.IsNullOrWhiteSpace(messageTypePath) && validationPathClasses.TryGetValue(messageTypePath, out validationCssClass) && !string.IsNullOrWhiteSpace(validationCssClass))
            {
                return validationCssClass;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the pixel offset of the first field whose path for the current MessageType
        /// equals the given path, adding 30 for each field before it in flattened order. For
        /// example, the fourth field gives 90; no match gives 0.
        /// </summary>
        public int CalculateScrollHeight(string path)
        {
            int ScrollCount = 0;

            foreach (StructureField item in MessageStructureParser.FlattenFields(messageStructureParser.Fields))
            {
                if ((item as StructureFieldUI).MessageTypePath(MessageType).Equals(path, StringComparison.OrdinalIgnoreCase))
                {
                    return ScrollCount;
                }
                else
                {
                    ScrollCount += 30; //every field has a height of 30px
                }
            }

            return 0;
        }

        /// <summary>
        /// Example expressions offered to the user; each name here is handled by
        /// ResolveSampleVariable when written inside ${...}.
        /// </summary>
        public List<string> GetVaraibles()
        {
            return new List<string>()
            {
                "CurrentDateTime",
                "Counter(1)",
                "Rand(100,200)",
                "RecentDate(1Year)",
                "UpcomingDate(1Month)",
                "UUID",
                "MessageID",
                "SetID"
            };
        }

        /// <summary>
        /// The returned task is not awaited, so the event handler returns before the highlighter
        /// refresh completes.
        /// </summary>
        private void MessageStructureParser_UpdateChangedPaths(object sender, List<(StructureField field, string path)> e)
        {
            UpdateFieldPaths(e);
        }

        /// <summary>
        /// For each renamed field the tuple's path is the old path and the field's StructurePath is
        /// the new one. Every condition and every field's bindings are rewritten from old to new,
        /// then highlights are refreshed.
        /// </summary>
        private async Task UpdateFieldPaths(List<(StructureField field, string path)> fieldsNeedingNewPaths)
        {
            var oldNewPathDict = new List<(string oldPath, string newPath)>();
            //save the old path and new path into a list.
            foreach (var field in fieldsNeedingNewPaths)
            {
                oldNewPathDict.Add((field.path, field.field.StructurePath));
                // The binding carries the field's name and new path; the old path is passed
                // alongside so references to it can be found.
                var bindingTocheck = new Binding(field.field.Name, field.field.StructurePath);
                foreach (var con in Conditions)
                {
                    con.UpdateFieldPaths(bindingTocheck, field.path);
                }

                foreach (var f in messageStructureParser.FieldsFlattened())
                {
                    f.UpdateBindingPaths(bindingTocheck, field.path);
                }

            }
            //update the highlighted paths
            await Hightlighter.Refresh();
        }

        /// <summary>
        /// Resolves a single value: a DataTable source gives the first data-table value; otherwise
        /// the field at the path gives its first parsed runtime value if it has any, else its first
        /// sample value resolved through the field's resolver. An unknown path, or a field already
        /// being resolved further up the same chain, gives null.
        /// </summary>
        public string GetBindingValue(IBindingValuePart valuePart)
        {
            if (valuePart == null)
            {
                return null;
            }

            if (string.Equals(valuePart.Source, DataTableBindingSource, StringComparison.OrdinalIgnoreCase))
            {
                return GetDataTableFieldValue(valuePart.Path, valuePart.Name, 0);
            }

            var field = messageStructureParser.GetFieldByPath(valuePart.Path);

            if (field == null)
            {
                return null;
            }

            if (field.RuntimeValues != null && field.RuntimeValues.Count > 0)
            {
                // A null runtime value is reported as empty text, so a present field never yields
                // null here.
                return field.RuntimeValues[0].Item1 ?? string.Empty;
            }

            if (field.SampleValues != null && field.SampleValues.Count > 0)
            {
                // Entering the field's path into the recursion guard; if it is already there, this
                // binding is part of a cycle and resolves to null.
                if (!TryBeginBindingResolution(field))
                {
                    return null;
                }

                try
                {
                    return field.SampleValueGet(0) ?? string.Empty;
                }
                finally
                {
                    // The path is released in finally, so an exception does not leave the field
                    // blocked for later lookups.
                    EndBindingResolution(field);
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup order as GetBindingValue but returns every value; data-table values are
        /// returned as a new list, and unresolvable or cyclic bindings give an empty array instead
        /// of null.
        /// </summary>
        public IReadOnlyList<string> GetBindingValues(IBindingValuePart valuePart)
        {
            if (valuePart == null)
            {
                return Array.Empty<string>();
            }

            if (string.Equals(valuePart.Source, DataTableBindingSource, StringComparison.OrdinalIgnoreCase))
            {
                if (!sampleDataTableValues.TryGetValue(GetDataTableFieldKey(valuePart.Path, valuePart.Name), out var dataTableValues) || dataTableValues == null || dataTableValues.Count == 0)
                {
                    return Array.Empty<string>();
                }

                return dataTableValues.ToList();
            }

            var field = messageStructureParser.GetFieldByPath(valuePart.Path);

            if (field == null)
            {
                return Array.Empty<string>();
            }

            if (field.RuntimeValues != null && field.RuntimeValues.Count > 0)
            {
                return field.RuntimeValues.Select(runtimeValue => runtimeValue.Item1 ?? string.Empty).ToList();
            }

            if (field.SampleValues != null && field.SampleValues.Count > 0)
            {
                if (!TryBeginBindingResolution(field))
                {
                    return Array.Empty<string>();
                }

                try
                {
                    List<string> values = new();
                    // Each sample index is resolved separately, so variables such as counters and
                    // data-table rows advance per index.
                    for (int sampleIndex = 0; sampleIndex < field.SampleValues.Count; sampleIndex++)
                    {
                        values.Add(field.SampleValueGet(sampleIndex) ?? string.Empty);
                    }

                    return values;
                }
                finally
                {
                    EndBindingResolution(field);
                }
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Replaces any earlier values for this path and field; a null sequence stores an empty
        /// list, and a blank path or field name is ignored.
        /// </summary>
        public void SetDataTableFieldValues(string dataTablePath, string dataTableField, IEnumerable<string> values)
        {
            if (string.IsNullOrWhiteSpace(dataTablePath) || string.IsNullOrWhiteSpace(dataTableField))
            {
                return;
            }

            sampleDataTableValues[GetDataTableFieldKey(dataTablePath, dataTableField)] = values?.ToList() ?? new List<string>();
        }

        /// <summary>
        /// Moves every field with two or more sample values to its next alternative, wrapping
        /// around. For example, with three values the offset goes 0, 1, 2, then back to 0, at which
        /// point the key is removed. Returns whether any field was advanced.
        /// </summary>
        public bool AdvanceSampleValueAlternatives()
        {
            if (messageStructureParser?.Fields == null)
            {
                return false;
            }

            var advanced = false;

            foreach (var field in MessageStructureParser.FlattenFields(messageStructureParser.Fields))
            {
                // A field with one or no sample value has nothing to rotate.
                if (field?.SampleValues == null || field.SampleValues.Count <= 1)
                {
                    continue;
                }

                var offsetKey = GetSampleValueOffsetKey(field);
                if (string.IsNullOrWhiteSpace(offsetKey))
                {
                    continue;
                }

                sampleValueOffsets.TryGetValue(offsetKey, out var currentOffset);
                var nextOffset = (currentOffset + 1) % field.SampleValues.Count;

                if (nextOffset == 0)
                {
                    sampleValueOffsets.Remove(offsetKey);
                }
                else
                {
                    sampleValueOffsets[offsetKey] = nextOffset;
                }

                advanced = true;
            }

            return advanced;
        }

        /// <summary>
        /// Rotates each multi-value list in place by its stored offset and records the original
        /// order. For example, [A, B, C] with offset 1 becomes [B, C, A], so a builder reading
        /// index 0 gets B. RestoreSampleValueOffsets must run afterwards to put the lists back.
        /// </summary>
        private List<SampleValueOffsetSnapshot> ApplySampleValueOffsets()
        {
            List<SampleValueOffsetSnapshot> snapshots = new();

            if (messageStructureParser?.Fields == null)
            {
                return snapshots;
            }

            foreach (var field in MessageStructureParser.FlattenFields(messageStructureParser.Fields))
            {
                if (field?.SampleValues == null || field.SampleValues.Count <= 1)
                {
                    continue;
                }

                var sampleOffset = GetSampleValueOffset(field);
                if (sampleOffset <= 0)
                {
                    continue;
                }

                // The copy is taken before Clear, so the snapshot keeps the original order.
                var originalValues = field.SampleValues.ToList();
                field.SampleValues.Clear();
                field.SampleValues.AddRange(originalValues.Skip(sampleOffset).Concat(originalValues.Take(sampleOffset)));
                snapshots.Add(new SampleValueOffsetSnapshot(field, originalValues));
            }

            return snapshots;
        }

        /// <summary>
        /// Puts each rotated list back to its recorded order; fields whose list has since become
        /// null are skipped.
        /// </summary>
        private void RestoreSampleValueOffsets(List<SampleValueOffsetSnapshot> snapshots)
        {
            if (snapshots == null || snapshots.Count == 0)
            {
                return;
            }

            foreach (var snapshot in snapshots)
            {
                if (snapshot.Field?.SampleValues == null)
                {
                    continue;
                }

                snapshot.Field.SampleValues.Clear();
                snapshot.Field.SampleValues.AddRange(snapshot.Values);
            }
        }

        /// <summary>
        /// Reads the stored offset and reduces it modulo the current list size, because the list
        /// may have changed size since the offset was advanced. For example, offset 2 with two
        /// values becomes 0 and the key is dropped; offset 5 with three values is stored back as 2.
        /// </summary>
        private int GetSampleValueOffset(StructureField field)
        {
            var offsetKey = GetSampleValueOffsetKey(field);
            if (string.IsNullOrWhiteSpace(offsetKey) ||
                field?.SampleValues == null ||
                field.SampleValues.Count <= 1 ||
                !sampleValueOffsets.TryGetValue(offsetKey, out var offset))
            {
                return 0;
            }

            var normalizedOffset = offset % field.SampleValues.Count;
            if (normalizedOffset < 0)
            {
                normalizedOffset += field.SampleValues.Count;
            }

            if (normalizedOffset == 0)
            {
                sampleValueOffsets.Remove(offsetKey);
            }
            else if (normalizedOffset != offset)
            {
                sampleValueOffsets[offsetKey] = normalizedOffset;
            }

            return normalizedOffset;
        }

        /// <summary>
        /// Fields share a rotation offset when they share a structure path, or a name if they have
        /// no path.
        /// </summary>
        private static string GetSampleValueOffsetKey(StructureField field)
        {
            if (!string.IsNullOrWhiteSpace(field?.StructurePath))
            {
                return field.StructurePath;
            }

            return field?.Name;
        }

        /// <summary>
        /// Picks a data-table row by index, wrapping around the list and treating negative indexes
        /// as 0. For example, with three values index 4 returns the second value. A blank path or
        /// field, or no stored values, gives null.
        /// </summary>
        public string GetDataTableFieldValue(string dataTablePath, string dataTableField, int sampleIndex)
        {
            if (string.IsNullOrWhiteSpace(dataTablePath) || string.IsNullOrWhiteSpace(dataTableField))
            {
                return null;
            }

            if (!sampleDataTableValues.TryGetValue(GetDataTableFieldKey(dataTablePath, dataTableField), out var dataTableValues) || dataTableValues == null || dataTableValues.Count == 0)
            {
                return null;
            }

            var index = sampleIndex;
            if (index < 0)
            {
                index = 0;
            }

            return dataTableValues[index % dataTableValues.Count];
        }

        /// <summary>
        /// Splits the runtime values of a repeated HL7 field into groups, one per occurrence of an
        /// outer repeating ancestor, using line positions in the message text. Steps: find the
        /// target's segment, its chain of ancestors, the nearest repeatable ancestor on the same
        /// segment, the next repeatable ancestor above that, and an anchor field with runtime
        /// values under it. Each value then joins the last anchor occurrence at or before its line.
        /// Any step that fails returns false with an empty group list.
        /// </summary>
        public bool TryGetHl7SequentialRuntimeGroups(StructureField field, string messageText, out List<List<(string name, string path)>> groups)
        {
            groups = new List<List<(string name, string path)>>();

            if (MessageType != MessageTypes.HL7V2 || field?.RuntimeValues == null || field.RuntimeValues.Count == 0 || messageStructureParser?.Fields == null)
            {
                return false;
            }

            var targetSegment = GetHl7SegmentName(field.MessageTypePath(MessageTypes.HL7V2));
            if (String.IsNullOrWhiteSpace(targetSegment))
            {
                return false;
            }

            if (!TryGetFieldChain(messageStructureParser.Fields, field, out var chain))
            {
                return false;
            }

            var rowDependentAncestor = GetNearestRepeatableSameSegmentAncestor(chain, targetSegment);
            if (rowDependentAncestor == null)
            {
                return false;
            }

            var sequenceAncestor = GetNextRepeatableAncestor(chain, rowDependentAncestor);
            if (sequenceAncestor == null)
            {
                return false;
            }

            // The anchor is searched outside the row-dependent subtree first, so it marks the
            // outer repetition; only if none is found there is the whole sequence ancestor
            // searched.
            var anchorField = FindFirstRuntimeField(sequenceAncestor, rowDependentAncestor) ?? FindFirstRuntimeField(sequenceAncestor, null);
            // At least two anchor occurrences are needed, since one occurrence cannot split values
            // into groups.
            if (anchorField?.RuntimeValues == null || anchorField.RuntimeValues.Count < 2)
            {
                return false;
            }

            var globalSegmentPositions = BuildGlobalSegmentPositions(messageText);
            var anchorGlobalPositions = GetGlobalSegmentPositions(anchorField.RuntimeValues, globalSegmentPositions);
            var targetGlobalPositions = GetGlobalSegmentPositions(field.RuntimeValues, globalSegmentPositions);
            // Every target value must map to a message line; a shorter list means some path could
            // not be placed.
            if (anchorGlobalPositions.Count < 2 || targetGlobalPositions.Count != field.RuntimeValues.Count)
            {
                return false;
            }

            groups = PartitionRuntimeValues(field.RuntimeValues, targetGlobalPositions, anchorGlobalPositions);
            return groups.Count > 1 && groups.All(group => group.Count > 0);
        }

        /// <summary>
        /// Walks the chain from the target's parent upward; the last chain entry is the target
        /// itself and is skipped. Returns the first repeatable ancestor on the same segment.
        /// </summary>
        private static StructureField GetNearestRepeatableSameSegmentAncestor(IReadOnlyList<StructureField> chain, string targetSegment)
        {
            for (var index = chain.Count - 2; index >= 0; index--)
            {
                var candidate = chain[index];
                if (!candidate.IsRepeatable)
                {
                    continue;
                }

                if (String.Equals(GetHl7SegmentName(candidate.MessageTypePath(MessageTypes.HL7V2)), targetSegment, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks upward from the target's parent, ignores entries until the given ancestor has been
        /// passed, and returns the first repeatable entry above it.
        /// </summary>
        private static StructureField GetNextRepeatableAncestor(IReadOnlyList<StructureField> chain, StructureField descendantAncestor)
        {
            var foundDescendant = false;

            for (var index = chain.Count - 2; index >= 0; index--)
            {
                var candidate = chain[index];
                if (!foundDescendant)
                {
                    if (ReferenceEquals(candidate, descendantAncestor))
                    {
                        foundDescendant = true;
                    }

                    continue;
                }

                if (candidate.IsRepeatable)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the segment part of an HL7 path, or null when the path is blank, invalid or has
        /// no segment.
        /// </summary>
        private static string GetHl7SegmentName(string hl7Path)
        {
            if (string.IsNullOrWhiteSpace(hl7Path))
            {
                return null;
            }

            var splitter = new PathSplitter(hl7Path, true);
            if (!splitter.IsValid || String.IsNullOrWhiteSpace(splitter.Segment))
            {
                return null;
            }

            return splitter.Segment;
        }

        /// <summary>
        /// On success the chain lists the fields from a root down to the target, both included;
        /// matching is by reference.
        /// </summary>
        private static bool TryGetFieldChain(IEnumerable<StructureField> roots, StructureField target, out List<StructureField> chain)
        {
            chain = new List<StructureField>();
            return TryGetFieldChainInternal(roots, target, chain);
        }

        /// <summary>
        /// Depth-first search that pushes each visited field and pops it again when its subtree
        /// does not contain the target, so the chain holds only the current route.
        /// </summary>
        private static bool TryGetFieldChainInternal(IEnumerable<StructureField> roots, StructureField target, List<StructureField> chain)
        {
            foreach (var root in roots ?? Enumerable.Empty<StructureField>())
            {
                chain.Add(root);
                if (ReferenceEquals(root, target))
                {
                    return true;
                }

                if (root.Children != null && root.Children.Count > 0 && TryGetFieldChainInternal(root.Children, target, chain))
                {
                    return true;
                }

                chain.RemoveAt(chain.Count - 1);
            }

            return false;
        }

        /// <summary>
        /// Pre-order search for the first field with runtime values and an HL7 segment name, never
        /// entering the excluded subtree.
        /// </summary>
        private static StructureField FindFirstRuntimeField(StructureField root, StructureField excludedSubtree)
        {
            if (root == null || ReferenceEquals(root, excludedSubtree))
            {
                return null;
            }

            if (root.RuntimeValues != null && root.RuntimeValues.Count > 0 && !String.IsNullOrWhiteSpace(GetHl7SegmentName(root.MessageTypePath(MessageTypes.HL7V2))))
            {
                return root;
            }

            foreach (var child in root.Children ?? Enumerable.Empty<StructureField>())
            {
                var nested = FindFirstRuntimeField(child, excludedSubtree);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>
        /// Gives every non-blank line of at least three characters an ordinal and files it under
        /// its first three characters. For example, lines MSH, PID, OBR, OBX, OBX, OBR, OBX give
        /// OBR [2, 5] and OBX [3, 4, 6]. Skipped lines do not consume an ordinal.
        /// </summary>
        private static Dictionary<string, List<int>> BuildGlobalSegmentPositions(string messageText)
        {
            var positions = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            var lines = Regex.Split(messageText ?? String.Empty, @"\r\n|\n|\r");
            var segmentOrdinal = 0;

            foreach (var line in lines)
            {
                var normalized = line?.Trim();
                if (String.IsNullOrWhiteSpace(normalized) || normalized.Length < 3)
                {
                    continue;
                }

                var segment = normalized[..3];
                if (!positions.TryGetValue(segment, out var ordinals))
                {
                    ordinals = new List<int>();
                    positions[segment] = ordinals;
                }

                ordinals.Add(segmentOrdinal);
                segmentOrdinal++;
            }

            return positions;
        }

        /// <summary>
        /// Maps each runtime path to the ordinal of its segment occurrence: segment index n,
        /// treated as at least 1, selects the nth entry, so an OBX path with index 3 maps to the
        /// third OBX line. Any path that cannot be placed makes the whole result empty.
        /// </summary>
        private static List<int> GetGlobalSegmentPositions(IEnumerable<(string name, string path)> runtimeValues, IReadOnlyDictionary<string, List<int>> segmentPositions)
        {
            var positions = new List<int>();

            foreach (var runtimeValue in runtimeValues ?? Enumerable.Empty<(string name, string path)>())
            {
                var splitter = new PathSplitter(runtimeValue.path);
                if (!splitter.IsValid || String.IsNullOrWhiteSpace(splitter.Segment))
                {
                    return new List<int>();
                }

                var segmentIndex = Math.Max(splitter.SegmentIndexInt, 1);
                if (!segmentPositions.TryGetValue(splitter.Segment, out var ordinals) || ordinals.Count < segmentIndex)
                {
                    return new List<int>();
                }

                positions.Add(ordinals[segmentIndex - 1]);
            }

            return positions;
        }

        /// <summary>
        /// Assigns each value to the last anchor whose position is at or before the value's
        /// position; values before the first anchor fall into group 0. For example, anchors [2, 5]
        /// and targets [3, 4, 6] give groups [[3, 4], [6]]. Empty groups are removed from the
        /// result.
        /// </summary>
        private static List<List<(string name, string path)>> PartitionRuntimeValues(
            IReadOnlyList<(string name, string path)> runtimeValues,
            IReadOnlyList<int> targetGlobalPositions,
            IReadOnlyList<int> anchorGlobalPositions)
        {
            var groups = anchorGlobalPositions
                .Select(_ => new List<(string name, string path)>())
                .ToList();

            for (var valueIndex = 0; valueIndex < runtimeValues.Count; valueIndex++)
            {
                var groupIndex = 0;
                var targetGlobalPosition = targetGlobalPositions[valueIndex];

                for (var anchorIndex = 0; anchorIndex < anchorGlobalPositions.Count; anchorIndex++)
                {
                    if (anchorGlobalPositions[anchorIndex] > targetGlobalPosition)
                    {
                        break;
                    }

                    groupIndex = anchorIndex;
                }

                groups[groupIndex].Add(runtimeValues[valueIndex]);
            }

            return groups.Where(group => group.Count > 0).ToList();
        }

        /// <summary>
        /// The resolver installed on every field. Values starting with "Binding[", "Text:" or
        /// "Number:" are deserialised: DataTable bindings read the row for sampleIndex, text parts
        /// expand their variables, and other parts are evaluated with this controller as value
        /// source. Anything else, or any exception while doing so, falls back to expanding
        /// variables in the raw string.
        /// </summary>
        private string ResolveSampleValueExpression(string serializedValue, int sampleIndex, int? setIdIndex)
        {
            if (string.IsNullOrWhiteSpace(serializedValue))
            {
                return serializedValue;
            }

            try
            {
                if (serializedValue.StartsWith("Binding[", StringComparison.Ordinal) ||
                    serializedValue.StartsWith("Text:", StringComparison.Ordinal) ||
                    serializedValue.StartsWith("Number:", StringComparison.Ordinal))
                {
                    var valuePart = DeserializeValuePart(serializedValue);
                    if (valuePart is BindingValuePart bindingValuePart && string.Equals(bindingValuePart.Source, DataTableBindingSource, StringComparison.OrdinalIgnoreCase))
                    {
                        return GetDataTableFieldValue(bindingValuePart.Path, bindingValuePart.Name, sampleIndex);
                    }

                    if (valuePart is StringValuePart stringValuePart)
                    {
                        return ResolveSampleTextVariables(stringValuePart.Value, sampleIndex, setIdIndex);
                    }

                    return valuePart.GetRuntimeValue(this);
                }
            }
            catch
            {
            }

            return ResolveSampleTextVariables(serializedValue, sampleIndex, setIdIndex);
        }

        /// <summary>
        /// Installs the resolver on every field in the tree recursively; the delegate is bound to
        /// this instance, so resolution uses this controller's counters, data tables and parser.
        /// </summary>
        private void ApplySampleValueResolvers(IEnumerable<StructureField> fields)
        {
            foreach (var field in fields ?? Enumerable.Empty<StructureField>())
            {
                field.SampleValueResolver = ResolveSampleValueExpression;

                if (field.Children?.Count > 0)
                {
                    ApplySampleValueResolvers(field.Children);
                }
            }
        }

        /// <summary>
        /// Path and field are joined with the U+001F control character; the path is normalised and
        /// the field trimmed, and the dictionary ignores case.
        /// </summary>
        private static string GetDataTableFieldKey(string dataTablePath, string dataTableField)
        {
            return NormalizeDataTablePathKey(dataTablePath) + "\u001F" + (dataTableField ?? string.Empty).Trim();
        }

        /// <summary>
        /// Splits on either slash, trims the parts and drops empty ones, then joins with
        /// backslashes. For example, " Tables/ Patients \" becomes "Tables\Patients", so both slash
        /// styles and stray spaces map to the same key.
        /// </summary>
        private static string NormalizeDataTablePathKey(string dataTablePath)
        {
            if (string.IsNullOrWhiteSpace(dataTablePath))
            {
                return string.Empty;
            }

            var pathParts = dataTablePath
                .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .ToArray();

            return pathParts.Length == 0 ? string.Empty : string.Join("\\", pathParts);
        }

        /// <summary>
        /// Fields without a structure path are not tracked and always allowed; otherwise
        /// HashSet.Add returns false when the path is already being resolved.
        /// </summary>
        private bool TryBeginBindingResolution(StructureField field)
        {
            var path = field?.StructurePath;
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }

            return sampleBindingResolutionStack.Add(path);
        }

        private void EndBindingResolution(StructureField field)
        {
            var path = field?.StructurePath;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            sampleBindingResolutionStack.Remove(path);
        }

        /// <summary>
        /// Only the outermost call takes a new timestamp and clears the recursion guard; nested
        /// calls just deepen the count.
        /// </summary>
        private void BeginSampleResolution()
        {
            if (sampleResolutionContextDepth == 0)
            {
                activeSampleResolutionContext = new SampleResolutionContext(DateTime.Now);
                sampleBindingResolutionStack.Clear();
            }

            sampleResolutionContextDepth++;
        }

        /// <summary>
        /// An unmatched call at depth zero is ignored; the last matching call drops the context and
        /// clears the guard.
        /// </summary>
        private void EndSampleResolution()
        {
            if (sampleResolutionContextDepth <= 0)
            {
                return;
            }

            sampleResolutionContextDepth--;
            if (sampleResolutionContextDepth == 0)
            {
                activeSampleResolutionContext = null;
                sampleBindingResolutionStack.Clear();
            }
        }

        /// <summary>
        /// Outside a sample build each call gets a fresh timestamp, so CurrentDateTime can differ
        /// between variables resolved separately.
        /// </summary>
        private SampleResolutionContext GetSampleResolutionContext()
        {
            return activeSampleResolutionContext ?? new SampleResolutionContext(DateTime.Now);
        }

        /// <summary>
        /// Data-table values are left as they are; only counters, rotation offsets and the
        /// message-ID sequence restart.
        /// </summary>
        private void ResetSampleVariableState()
        {
            sampleCounterStates.Clear();
            sampleValueOffsets.Clear();
            nextSampleMessageId = DefaultMessageIdStartValue;
        }

        /// <summary>
        /// Text without "${" is returned untouched. Otherwise each ${body}, with no braces inside
        /// the body, is replaced by its resolved value, and a body that resolves to null keeps its
        /// original text.
        /// </summary>
        private string ResolveSampleTextVariables(string text, int sampleIndex, int? setIdIndex)
        {
            if (string.IsNullOrEmpty(text) || !text.Contains("${", StringComparison.Ordinal))
            {
                return text;
            }

            var context = GetSampleResolutionContext();

            return SampleVariableRegex.Replace(text, match =>
                ResolveSampleVariable(match.Groups["body"].Value, sampleIndex, setIdIndex, context) ?? match.Value);
        }

        /// <summary>
        /// Tries, in order, DataTable:, HL7: and Binding: prefixes, then a plain variable of the
        /// form Name or Name(argument), optionally followed by :format. An empty body returns
        /// "${}", and an unknown name or bad argument returns "${" plus the untrimmed body, so
        /// unresolved variables stay visible in the sample.
        /// </summary>
        private string ResolveSampleVariable(string body, int sampleIndex, int? setIdIndex, SampleResolutionContext context)
        {
            var variable = (body ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(variable))
            {
                return "${}";
            }

            if (TryParseSampleDataTableVariable(variable, out var dataTablePath, out var dataTableField, out var dataTableFormat))
            {
                var dataTableValue = GetDataTableFieldValue(dataTablePath, dataTableField, sampleIndex);
                return dataTableValue == null
                    ? null
                    : ApplySampleValueFormat(dataTableValue, dataTableFormat);
            }

            if (TryParseSampleHl7DataTableVariable(variable, out var hl7DataTablePath, out var hl7DataTableField, out var hl7Format))
            {
                var hl7DataTableValue = GetDataTableFieldValue(hl7DataTablePath, hl7DataTableField, sampleIndex);
                return hl7DataTableValue == null
                    ? null
                    : ApplySampleValueFormat(hl7DataTableValue, hl7Format);
            }

            if (TryParseSampleBindingVariable(variable, out var bindingExpression))
            {
                // The binding is first tried with the whole expression; only if that gives null
                // and a trailing :format can be split off is it retried without the format, which
                // is then applied.
                var bindingValue = GetBindingValue(new BindingValuePart(string.Empty, bindingExpression));
                if (bindingValue == null && TrySplitSampleFormat(bindingExpression, out var unformattedBindingExpression, out var bindingFormat))
                {
                    bindingValue = GetBindingValue(new BindingValuePart(string.Empty, unformattedBindingExpression));
                    return bindingValue == null
                        ? null
                        : ApplySampleValueFormat(bindingValue, bindingFormat);
                }

                return bindingValue;
            }

            var variableExpression = variable;
            string format = null;
            // The first colon separates the format, so "Rand(1,5):000" gives expression
            // "Rand(1,5)" and format "000".
            var formatSplitIndex = variable.IndexOf(':');
            if (formatSplitIndex >= 0)
            {
                variableExpression = variable.Substring(0, formatSplitIndex).Trim();
                format = variable.Substring(formatSplitIndex + 1).Trim();
            }

            ParseSampleVariableExpression(variableExpression, out var variableName, out var argument);

            if (IsSampleCounterVariable(variableName))
            {
                // The argument is the counter's start value; a missing or non-integer argument
                // starts at 1.
                var counterStartValue = TryParseCounterStartValue(argument, out var parsedCounterStartValue)
                    ? parsedCounterStartValue
                    : DefaultCounterStartValue;
                // The key includes the argument, so Counter(1) and Counter(5) count independently,
                // while two occurrences of Counter(5) share one sequence.
                var counterValue = GetNextSampleCounterValue(GetSampleCounterKey(variableName, argument), counterStartValue);
                return FormatNumericSampleVariableValue(counterValue, format);
            }

            // Names are matched case-insensitively.
            switch (variableName.ToUpperInvariant())
            {
                case "CURRENTDATETIME":
                    return FormatSampleDateTimeValue(context.CurrentDateTime, format);

                // RECENTDATE and UPCOMINGDATE pick a random moment between the build's timestamp
                // and the offset in the argument; an unparsable argument falls through and leaves
                // the variable text unchanged.
                case "RECENTDATE":
                    if (TryGetSampleDateRange(context.CurrentDateTime, argument, false, out var recentStart, out var recentEnd))
                    {
                        return FormatSampleDateTimeValue(GetSampleRandomDateTime(recentStart, recentEnd), format);
                    }

                    break;

                case "UPCOMINGDATE":
                    if (TryGetSampleDateRange(context.CurrentDateTime, argument, true, out var upcomingStart, out var upcomingEnd))
                    {
                        return FormatSampleDateTimeValue(GetSampleRandomDateTime(upcomingStart, upcomingEnd), format);
                    }

                    break;

                case "RAND":
                    if (TryParseRandomRange(argument, out var minimumValue, out var maximumValue))
                    {
                        return FormatNumericSampleVariableValue(GetSampleRandomValue(minimumValue, maximumValue), format);
                    }

                    break;

                case "UUID":
                    // UUID ignores any format.
                    return Guid.NewGuid().ToString();

                case "MESSAGEID":
                    return FormatNumericSampleVariableValue(GetNextSampleMessageId(), format);

                case "SETID":
                    // The explicit set-id index wins; otherwise sample index 2 gives set ID 3.
                    return FormatNumericSampleVariableValue((setIdIndex ?? (Math.Max(sampleIndex, 0) + 1)), format);

            }

            return "${" + body + "}";
        }

        /// <summary>
        /// Succeeds only when the trimmed body starts with "Binding:" (any case) and something
        /// follows it.
        /// </summary>
        private static bool TryParseSampleBindingVariable(string body, out string bindingExpression)
        {
            bindingExpression = string.Empty;
            var trimmed = (body ?? string.Empty).Trim();
            if (!trimmed.StartsWith(BindingSampleVariablePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bindingExpression = trimmed.Substring(BindingSampleVariablePrefix.Length).Trim();
            return bindingExpression.Length > 0;
        }

        /// <summary>
        /// Parses "DataTable:path.field:format", where the first colon after the prefix starts the
        /// format and the last dot separates the field. For example,
        /// "DataTable:Tables\Patients.Name:UpperCase" gives path "Tables\Patients", field "Name",
        /// format "UpperCase". Without a usable dot the field defaults to "Value".
        /// </summary>
        private static bool TryParseSampleDataTableVariable(string body, out string dataTablePath, out string dataTableField, out string format)
        {
            dataTablePath = string.Empty;
            dataTableField = string.Empty;
            format = string.Empty;

            var expression = (body ?? string.Empty).Trim();
            if (!expression.StartsWith(DataTableSampleVariablePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            expression = expression.Substring(DataTableSampleVariablePrefix.Length).Trim();
            if (expression.Length == 0)
            {
                return false;
            }

            var formatSplitIndex = expression.IndexOf(':', StringComparison.Ordinal);
            if (formatSplitIndex >= 0)
            {
                format = expression.Substring(formatSplitIndex + 1).Trim();
                expression = expression.Substring(0, formatSplitIndex).Trim();
            }

            expression = TrimSampleLookupValueMarker(expression);

            var lastDotIndex = expression.LastIndexOf('.');
            if (lastDotIndex > 0 && lastDotIndex < expression.Length - 1)
            {
                dataTablePath = NormalizeSampleDataTablePath(expression.Substring(0, lastDotIndex));
                dataTableField = expression.Substring(lastDotIndex + 1).Trim();
                return dataTablePath.Length > 0 && dataTableField.Length > 0;
            }

            dataTablePath = NormalizeSampleDataTablePath(expression);
            dataTableField = "Value";
            return dataTablePath.Length > 0;
        }

        /// <summary>
        /// Like the DataTable parser but splits the format at the last colon and turns the path
        /// into an "HL7/..." path. For example, "HL7:PID/231.Value" gives path "HL7/PID/0231" and
        /// field "Value".
        /// </summary>
        private static bool TryParseSampleHl7DataTableVariable(string body, out string dataTablePath, out string dataTableField, out string format)
        {
            dataTablePath = string.Empty;
            dataTableField = string.Empty;
            format = string.Empty;

            var expression = (body ?? string.Empty).Trim();
            if (!expression.StartsWith(Hl7SampleVariablePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            expression = expression.Substring(Hl7SampleVariablePrefix.Length).Trim();
            if (expression.Length == 0)
            {
                return false;
            }

            if (TrySplitSampleFormat(expression, out var unformattedExpression, out var parsedFormat))
            {
                expression = unformattedExpression;
                format = parsedFormat;
            }

            expression = TrimSampleLookupValueMarker(expression);

            var lastDotIndex = expression.LastIndexOf('.');
            if (lastDotIndex > 0 && lastDotIndex < expression.Length - 1)
            {
                dataTablePath = NormalizeSampleHl7DataTablePath(expression.Substring(0, lastDotIndex));
                dataTableField = expression.Substring(lastDotIndex + 1).Trim();
                return dataTablePath.Length > 0 && dataTableField.Length > 0;
            }

            dataTablePath = NormalizeSampleHl7DataTablePath(expression);
            dataTableField = "Value";
            return dataTablePath.Length > 0;
        }

        /// <summary>
        /// Drops one trailing '&gt;' or '?' marker and trims.
        /// </summary>
        private static string NormalizeSampleDataTablePath(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.EndsWith(">", StringComparison.Ordinal) || normalized.EndsWith("?", StringComparison.Ordinal))
            {
                normalized = normalized.Substring(0, normalized.Length - 1).Trim();
            }

            return normalized;
        }

        /// <summary>
        /// Removes a '&gt;' or '?' marker either at the very end or just before the last dot. For
        /// example, "Patients&gt;.Name" becomes "Patients.Name" and "Patients?" becomes "Patients".
        /// </summary>
        private static string TrimSampleLookupValueMarker(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.EndsWith(">", StringComparison.Ordinal) || normalized.EndsWith("?", StringComparison.Ordinal))
            {
                return normalized.Substring(0, normalized.Length - 1).Trim();
            }

            var lastDotIndex = normalized.LastIndexOf('.');
            if (lastDotIndex <= 0)
            {
                return normalized;
            }

            var prefix = normalized.Substring(0, lastDotIndex).TrimEnd();
            if (!prefix.EndsWith(">", StringComparison.Ordinal) && !prefix.EndsWith("?", StringComparison.Ordinal))
            {
                return normalized;
            }

            return prefix.Substring(0, prefix.Length - 1).TrimEnd() + normalized.Substring(lastDotIndex);
        }

        /// <summary>
        /// Unifies slashes to '/'; a path already starting with "HL7/" is returned as is. Otherwise
        /// "HL7/" is prefixed, and an all-digit last part shorter than four characters is
        /// left-padded with zeros, so "231" becomes "0231".
        /// </summary>
        private static string NormalizeSampleHl7DataTablePath(string value)
        {
            var normalized = NormalizeSampleDataTablePath(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            normalized = normalized.Replace('\\', '/').Trim('/');
            if (normalized.StartsWith("HL7/", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            var pathParts = normalized
                .Split('/')
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .ToArray();

            if (pathParts.Length == 0)
            {
                return string.Empty;
            }

            var versionPart = pathParts[pathParts.Length - 1];
            if (versionPart.All(char.IsDigit) && versionPart.Length < 4)
            {
                pathParts[pathParts.Length - 1] = versionPart.PadLeft(4, '0');
            }

            return "HL7/" + string.Join("/", pathParts);
        }

        /// <summary>
        /// Splits at the last colon; a colon at position 0 or at the end, or an empty part after
        /// trimming, gives false. For example, "PID-5:UpperCase" gives "PID-5" and "UpperCase".
        /// </summary>
        private static bool TrySplitSampleFormat(string expression, out string unformattedExpression, out string format)
        {
            unformattedExpression = (expression ?? string.Empty).Trim();
            format = string.Empty;

            var formatSplitIndex = unformattedExpression.LastIndexOf(':');
            if (formatSplitIndex <= 0 || formatSplitIndex >= unformattedExpression.Length - 1)
            {
                return false;
            }

            format = unformattedExpression.Substring(formatSplitIndex + 1).Trim();
            unformattedExpression = unformattedExpression.Substring(0, formatSplitIndex).Trim();
            return unformattedExpression.Length > 0 && format.Length > 0;
        }

        /// <summary>
        /// The named case styles must be written exactly as shown; any other non-blank format is
        /// treated as a .NET format string.
        /// </summary>
        private static string ApplySampleValueFormat(string value, string format)
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                return value;
            }

            switch (format.Trim())
            {
                case "LowerCase":
                    return value.ToLowerInvariant();

                case "UpperCase":
                    return value.ToUpperInvariant();

                case "TitleCase":
                    return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant());

                case "McNameCase":
                    return ApplySampleMcNameCase(value);

                default:
                    return ApplySampleValueDotNetFormat(value, format.Trim());
            }
        }

        /// <summary>
        /// Tries date formatting first, but only when the format contains date letters and the
        /// value parses as a date; then decimal formatting; then any parsable date. An invalid
        /// format returns the value unchanged. For example, value "12.5" with format "F2" does not
        /// parse as a date, so it is formatted as a decimal to "12.50".
        /// </summary>
        private static string ApplySampleValueDotNetFormat(string value, string format)
        {
            if (LooksLikeSampleDateTimeFormat(format) && TryParseSampleDateTimeValue(value, out var dateTimeValue))
            {
                try
                {
                    return dateTimeValue.ToString(format, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    return value;
                }
            }

            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var numericValue))
            {
                try
                {
                    return numericValue.ToString(format, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    return value;
                }
            }

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateTimeValue))
            {
                try
                {
                    return dateTimeValue.ToString(format, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    return value;
                }
            }

            return value;
        }

        /// <summary>
        /// Returns true on the first unquoted, unescaped date or time letter; characters after a
        /// backslash or inside single or double quotes are ignored. For example, "yyyy" is true and
        /// "'Day' 0" is false.
        /// </summary>
        private static bool LooksLikeSampleDateTimeFormat(string format)
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                return false;
            }

            var escaped = false;
            var inLiteral = false;
            var literalDelimiter = '\0';

            foreach (var character in format)
            {
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (character == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (inLiteral)
                {
                    if (character == literalDelimiter)
                    {
                        inLiteral = false;
                    }

                    continue;
                }

                if (character == '\'' || character == '"')
                {
                    inLiteral = true;
                    literalDelimiter = character;
                    continue;
                }

                switch (character)
                {
                    case 'y':
                    case 'M':
                    case 'd':
                    case 'h':
                    case 'H':
                    case 'm':
                    case 's':
                    case 'F':
                    case 'f':
                    case 'K':
                    case 'z':
                    case 't':
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries the explicit layouts first; the general parser is used only when the value
        /// contains a letter or one of - / : T. This keeps a plain digit string such as "12345"
        /// from being read as a date.
        /// </summary>
        private static bool TryParseSampleDateTimeValue(string value, out DateTime dateTimeValue)
        {
            dateTimeValue = default;

            var trimmed = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return false;
            }

            var explicitFormats = new[]
            {
                "yyyyMMddHHmmss",
                "yyyyMMddHHmm",
                "yyyyMMdd",
                "yyyyMM",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTHH:mm",
                "yyyy-MM-dd",
                "yyyy/MM/dd",
                "dd/MM/yyyy",
                "MM/dd/yyyy",
                "dd-MM-yyyy",
                "MM-dd-yyyy"
            };

            if (DateTime.TryParseExact(
                    trimmed,
                    explicitFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out dateTimeValue))
            {
                return true;
            }

            return (trimmed.Any(char.IsLetter) || trimmed.Any(character => character == '-' || character == '/' || character == ':' || character == 'T')) &&
                   DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateTimeValue);
        }

        /// <summary>
        /// Title-cases the value and then upper-cases the letter after a leading "Mc", so
        /// "MCDONALD" becomes "Mcdonald" and then "McDonald". The regex has a one-second timeout.
        /// </summary>
        private static string ApplySampleMcNameCase(string value)
        {
            var titleCased = CultureInfo.InvariantCulture.TextInfo.ToTitleCase((value ?? string.Empty).ToLowerInvariant());
            return Regex.Replace(
                titleCased,
                @"\bMc([a-z])",
                match => "Mc" + match.Groups[1].Value.ToUpperInvariant(),
                RegexOptions.IgnoreCase,
                TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Returns the current value and then increments it, so a counter started at 5 yields 5, 6,
        /// 7 on successive calls.
        /// </summary>
        private long GetNextSampleCounterValue(string counterKey, long startValue)
        {
            if (!sampleCounterStates.TryGetValue(counterKey, out var counterState))
            {
                counterState = new SampleCounterState { NextValue = startValue };
                sampleCounterStates[counterKey] = counterState;
            }

            var nextValue = counterState.NextValue;
            counterState.NextValue++;
            return nextValue;
        }

        private long GetNextSampleMessageId()
        {
            var messageId = nextSampleMessageId;
            nextSampleMessageId++;
            return messageId;
        }

        /// <summary>
        /// Accepts "Counter" optionally followed by a single digit 1 to 9, in any case.
        /// </summary>
        private static bool IsSampleCounterVariable(string variableName)
        {
            return !string.IsNullOrWhiteSpace(variableName) && CounterVariableRegex.IsMatch(variableName);
        }

        /// <summary>
        /// For example, "counter2" with argument " 10 " gives the key "Counter2(10)".
        /// </summary>
        private static string GetSampleCounterKey(string variableName, string argument)
        {
            var normalizedName = NormalizeSampleCounterName(variableName);
            if (string.IsNullOrWhiteSpace(argument))
            {
                return normalizedName;
            }

            return normalizedName + "(" + argument.Trim() + ")";
        }

        /// <summary>
        /// Only the "Counter" prefix is normalised; the digit suffix is kept.
        /// </summary>
        private static string NormalizeSampleCounterName(string variableName)
        {
            if (string.Equals(variableName, "Counter", StringComparison.OrdinalIgnoreCase))
            {
                return "Counter";
            }

            return "Counter" + variableName.Substring("Counter".Length);
        }

        /// <summary>
        /// Splits "Name(argument)" into name and argument, for example "Rand(100,200)" gives "Rand"
        /// and "100,200". Without a closing parenthesis at the end, or with '(' at position 0, the
        /// whole text is the name and the argument is null.
        /// </summary>
        private static void ParseSampleVariableExpression(string variableExpression, out string variableName, out string argument)
        {
            variableName = (variableExpression ?? string.Empty).Trim();
            argument = null;

            var argumentStartIndex = variableName.IndexOf('(');
            if (argumentStartIndex <= 0 || !variableName.EndsWith(")", StringComparison.Ordinal))
            {
                return;
            }

            argument = variableName.Substring(argumentStartIndex + 1, variableName.Length - argumentStartIndex - 2).Trim();
            variableName = variableName.Substring(0, argumentStartIndex).Trim();
        }

        private static bool TryParseCounterStartValue(string argument, out long startValue)
        {
            return long.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out startValue);
        }

        /// <summary>
        /// Needs exactly two comma-separated integers; reversed bounds are swapped, so "200,100"
        /// gives 100 to 200.
        /// </summary>
        private static bool TryParseRandomRange(string argument, out int minimumValue, out int maximumValue)
        {
            minimumValue = 0;
            maximumValue = 0;

            if (string.IsNullOrWhiteSpace(argument))
            {
                return false;
            }

            var argumentParts = argument.Split(',');
            if (argumentParts.Length != 2 ||
                !int.TryParse(argumentParts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out minimumValue) ||
                !int.TryParse(argumentParts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out maximumValue))
            {
                return false;
            }

            if (minimumValue > maximumValue)
            {
                var swap = minimumValue;
                minimumValue = maximumValue;
                maximumValue = swap;
            }

            return true;
        }

        /// <summary>
        /// Both bounds are inclusive. The range is computed as long so extreme int bounds cannot
        /// overflow. For example, 100 and 200 give a range of 101, and the floor of NextDouble
        /// times 101 adds 0 to 100.
        /// </summary>
        private long GetSampleRandomValue(int minimumValue, int maximumValue)
        {
            var range = (long)maximumValue - minimumValue + 1;
            if (range <= 1)
            {
                return minimumValue;
            }

            lock (sampleRandomSync)
            {
                return minimumValue + (long)Math.Floor(sampleRandom.NextDouble() * range);
            }
        }

        /// <summary>
        /// Builds a window ending at the current time for recent dates and starting at it for
        /// upcoming ones. For example, RecentDate(1Year) covers one year back to now and
        /// UpcomingDate(1Month) covers now to one month ahead. A result outside the DateTime range
        /// gives false.
        /// </summary>
        private bool TryGetSampleDateRange(DateTime currentDateTime, string argument, bool isUpcoming, out DateTime start, out DateTime end)
        {
            start = currentDateTime;
            end = currentDateTime;

            if (!TryParseSampleDateOffset(argument, out var length, out var unit))
            {
                return false;
            }

            DateTime offsetDateTime;
            try
            {
                var direction = isUpcoming ? 1 : -1;
                switch (unit)
                {
                    case SampleDateOffsetUnit.Year:
                        offsetDateTime = currentDateTime.AddYears(length * direction);
                        break;

                    case SampleDateOffsetUnit.Month:
                        offsetDateTime = currentDateTime.AddMonths(length * direction);
                        break;

                    case SampleDateOffsetUnit.Day:
                        offsetDateTime = currentDateTime.AddDays(length * direction);
                        break;

                    default:
                        return false;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }

            if (isUpcoming)
            {
                start = currentDateTime;
                end = offsetDateTime;
            }
            else
            {
                start = offsetDateTime;
                end = currentDateTime;
            }

            if (start > end)
            {
                var swap = start;
                start = end;
                end = swap;
            }

            return true;
        }

        /// <summary>
        /// Reads leading digits and then a unit of Year, Month or Day, optionally plural and in any
        /// case, so "2Months" gives 2 and Month. Text without leading digits or without a unit
        /// fails.
        /// </summary>
        private static bool TryParseSampleDateOffset(string argument, out int length, out SampleDateOffsetUnit unit)
        {
            length = 0;
            unit = SampleDateOffsetUnit.Day;

            if (string.IsNullOrWhiteSpace(argument))
            {
                return false;
            }

            var trimmed = argument.Trim();
            var digitCount = 0;
            while (digitCount < trimmed.Length && char.IsDigit(trimmed[digitCount]))
            {
                digitCount++;
            }

            if (digitCount == 0 || digitCount >= trimmed.Length ||
                !int.TryParse(trimmed.Substring(0, digitCount), NumberStyles.Integer, CultureInfo.InvariantCulture, out length) ||
                length < 0)
            {
                return false;
            }

            var durationUnit = trimmed.Substring(digitCount).Trim();
            if (durationUnit.EndsWith("s", StringComparison.OrdinalIgnoreCase))
            {
                durationUnit = durationUnit.Substring(0, durationUnit.Length - 1);
            }

            switch (durationUnit.ToUpperInvariant())
            {
                case "YEAR":
                    unit = SampleDateOffsetUnit.Year;
                    return true;

                case "MONTH":
                    unit = SampleDateOffsetUnit.Month;
                    return true;

                case "DAY":
                    unit = SampleDateOffsetUnit.Day;
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Picks a tick count uniformly in [start, end) and keeps start's Kind; an empty window,
        /// such as "0Day", returns start.
        /// </summary>
        private DateTime GetSampleRandomDateTime(DateTime start, DateTime end)
        {
            if (start >= end)
            {
                return start;
            }

            var range = end.Ticks - start.Ticks;

            lock (sampleRandomSync)
            {
                return new DateTime(start.Ticks + (long)Math.Floor(sampleRandom.NextDouble() * range), start.Kind);
            }
        }

        /// <summary>
        /// Formats through decimal so numeric .NET formats apply, for example format "000" turns 7
        /// into "007"; an invalid format falls back to the plain number.
        /// </summary>
        private static string FormatNumericSampleVariableValue(long value, string format)
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }

            try
            {
                return ((decimal)value).ToString(format, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// An invalid format falls back to the default for the current message type instead of
        /// failing.
        /// </summary>
        private string FormatSampleDateTimeValue(DateTime currentDateTime, string format)
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                return currentDateTime.ToString(GetDefaultSampleDateTimeFormat(), CultureInfo.InvariantCulture);
            }

            try
            {
                return currentDateTime.ToString(format, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return currentDateTime.ToString(GetDefaultSampleDateTimeFormat(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// HL7 gets a compact timestamp, XML, JSON and Unknown get an ISO-style one, and the other
        /// types a space-separated one.
        /// </summary>
        private string GetDefaultSampleDateTimeFormat()
        {
            switch (MessageType)
            {
                case MessageTypes.HL7V2:
                    return "yyyyMMddHHmmss";

                case MessageTypes.XML:
                case MessageTypes.JSON:
                case MessageTypes.Unknown:
                    return "yyyy-MM-ddTHH:mm:ss";

                default:
                    return "yyyy-MM-dd HH:mm:ss";
            }
        }

        private enum SampleDateOffsetUnit
        {
            Year,
            Month,
            Day
        }

        /// <summary>
        /// Holds the one timestamp shared by every variable resolved within a single sample build.
        /// </summary>
        private sealed class SampleResolutionContext
        {
            public SampleResolutionContext(DateTime currentDateTime)
            {
                CurrentDateTime = currentDateTime;
            }

            public DateTime CurrentDateTime { get; }
        }

        /// <summary>
        /// A mutable holder so the counter can be advanced in place after being fetched from the
        /// dictionary.
        /// </summary>
        private sealed class SampleCounterState
        {
            public long NextValue { get; set; }
        }

        /// <summary>
        /// The original order of a field's sample values, used to undo a rotation.
        /// </summary>
        private sealed class SampleValueOffsetSnapshot
        {
            public SampleValueOffsetSnapshot(StructureField field, List<string> values)
            {
                Field = field;
                Values = values;
            }

            public StructureField Field { get; }
            public List<string> Values { get; }
        }

        /// <summary>
        /// Strips the prefix by length: 8 characters for "Binding[", 5 for "Text:", 7 for
        /// "Number:". These lengths match the prefixes ResolveSampleValueExpression checks for
        /// before calling. A number that does not parse becomes 0.
        /// </summary>
        private static IValuePart DeserializeValuePart(string serializedString)
        {
            if (serializedString.StartsWith("Binding", StringComparison.Ordinal))
            {
                var bindingValue = new BindingValuePart(serializedString.Substring(8));

                return bindingValue;
            }
            else if (serializedString.StartsWith("Text", StringComparison.Ordinal))
            {
                var stringValue = new StringValuePart(serializedString.Substring(5));

                return stringValue;
            }
            else if (serializedString.StartsWith("Number", StringComparison.Ordinal))
            {
                var numValue = new NumericValuePart(decimal.TryParse(serializedString.Substring(7), out var x) ? x : 0);

                return numValue;
            }
            else
            {
                throw new ArgumentException("Unknown value part format.", nameof(serializedString));
            }
        }

        #region GetMessageTypeForValidation

        public async Task<InterfaceStructure> GetInterfaceStructureForValidationFromMessage(string message, MessageTypes messageType)
        {
            return await GetInterfaceStructureForValidationFromMessage(message, messageType, (HL7DescriptionManager)null);
        }

        public async Task<InterfaceStructure> GetInterfaceStructureForValidationFromMessage(string message, MessageTypes messageType, HL7DescriptionManager hL7Descriptions)
        {
            return await GetInterfaceStructureForValidationFromMessage(message, messageType, hL7Descriptions, null);
        }

        /// <summary>
        /// HL7 options use groups and keep MSH out of the header, and CSV assumes a header row;
        /// MessageStructure gets no options.
        /// </summary>
        public async Task<InterfaceStructure> GetInterfaceStructureForValidationFromMessage(string message, MessageTypes messageType, HL7DescriptionManager hL7Descriptions, InterfaceStructureValidationRules validationRules)
        {
            IMessageTypeOptions messageTypeOptions = null;
            switch (messageType)
            {
                case MessageTypes.HL7V2:
                    messageTypeOptions = new HL7MessageTypeOptions();
                    ((HL7MessageTypeOptions)messageTypeOptions).UseHL7Groups = true;
                    ((HL7MessageTypeOptions)messageTypeOptions).MshToHeader = false;
                    break;
                case MessageTypes.XML:
                    messageTypeOptions = new XMLMessageTypeOptions();
                    break;
                case MessageTypes.CSV:
                    messageTypeOptions = new CsvMessageTypeOptions();
                    ((CsvMessageTypeOptions)messageTypeOptions).HasHeader = true;
                    break;
                case MessageTypes.JSON:
                case MessageTypes.Unknown:
                    messageTypeOptions = new JsonMessageTypeOptions();
                    break;
                case MessageTypes.MessageStructure:
                    break;
            }

            return await GetInterfaceStructureForValidationFromMessage(message, messageType, messageTypeOptions, hL7Descriptions, validationRules);
        }

        public async Task<InterfaceStructure> GetInterfaceStructureForValidationFromMessage(string message, MessageTypes messageType, IMessageTypeOptions messageTypeOptions, HL7DescriptionManager hl7Descriptions)
        {
            return await GetInterfaceStructureForValidationFromMessage(message, messageType, messageTypeOptions, hl7Descriptions, null);
        }

        public async Task<InterfaceStructure> GetInterfaceStructureForValidationFromMessage(string message, MessageTypes messageType, IMessageTypeOptions messageTypeOptions, HL7DescriptionManager hl7Descriptions, InterfaceStructureValidationRules validationRules)
        {
            return await GetInterfaceStructureFromMessage(message, messageType, messageTypeOptions, hl7Descriptions, null, true, validationRules);
        }

        #endregion

        #region GetMessageTypeForDisplay
        public async Task<InterfaceStructure> GetInterfaceStructureFromMessage(string message, MessageTypes messageType, IMessageTypeOptions messageTypeOptions, HL7DescriptionManager HL7Descriptions, CommonFieldsManager CommonFields)
        {
            return await GetInterfaceStructureFromMessage(message, messageType, messageTypeOptions, HL7Descriptions, CommonFields, false);
        }

        public async Task<InterfaceStructure> GetInterfaceStructureFromMessage(string message, MessageTypes messageType, IMessageTypeOptions messageTypeOptions, HL7DescriptionManager HL7Descriptions, CommonFieldsManager CommonFields, InterfaceStructureValidationRules validationRules)
        {
            return await GetInterfaceStructureFromMessage(message, messageType, messageTypeOptions, HL7Descriptions, CommonFields, false, validationRules);
        }
        #endregion
        #region GetMessageType
        public async Task<InterfaceStructure> GetInterfaceStructureFromMessage(string message, MessageTypes messageType, IMessageTypeOptions messageTypeOptions, HL7DescriptionManager HL7Descriptions, CommonFieldsManager CommonFields, bool forValidation)
        {
            return await GetInterfaceStructureFromMessage(message, messageType, messageTypeOptions, HL7Descriptions, CommonFields, forValidation, null);
        }

        /// <summary>
        /// Builds an InterfaceStructure from raw message text for the given type, then trims sample
        /// values and adds generated validators. Null rules are replaced by defaults.
        /// MessageStructure builds nothing, and the null result passes through the later helpers
        /// unchanged.
        /// </summary>
        public async Task<InterfaceStructure> GetInterfaceStructureFromMessage(string message, MessageTypes messageType, IMessageTypeOptions messageTypeOptions, HL7DescriptionManager HL7Descriptions, CommonFieldsManager CommonFields, bool forValidation, InterfaceStructureValidationRules validationRules)
        {
            if (validationRules == null)
            {
                validationRules = new InterfaceStructureValidationRules();
            }

            InterfaceStructure messageStructure = null;
            string hl7Version = null;
            // The normalised limit is handed to each parser, and ApplyMaxSampleValuesPerField
            // applies it again to the finished structure.
            var maxSampleValuesPerField = validationRules.MaxSampleValuesPerField == null
                ? (int?)null
                : InterfaceStructureValidationRules.NormalizeMaxSampleValuesPerField(validationRules.MaxSampleValuesPerField.Value);
            switch (messageType)
            {
                case MessageTypes.HL7V2:

                    var hl7Message = new HL7Message(message, true);
                    hl7Version = hl7Message.HL7Version;
                    // HL7 descriptions are loaded for this message and version before the
                    // structure is built, so the builder and later validation lookups can use
                    // them.
                    if (HL7Descriptions != null)
                    {
                        string messID = hl7Message.GetPartText(new PathSplitter("MSH-9.3"));
                        // When MSH-9.3 is empty, the message ID is built from MSH-9.1 and MSH-9.2
                        // joined by an underscore.
                        if (messID == "")
                        {
                            messID = hl7Message.GetPartText(new PathSplitter("MSH-9.1")) + "_" + hl7Message.GetPartText(new PathSplitter("MSH-9.2"));
                        }

                        await Task.WhenAll(
                            HL7Descriptions.PopulateSegmentGroups(messID, hl7Message.HL7Version),
                            HL7Descriptions.PopulateVersion(hl7Message.HL7Version)
                            );
                    }

                    messageStructure = HL7Message.GetInterfaceStructure(hl7Message, (HL7MessageTypeOptions)messageTypeOptions, CommonFields, HL7Descriptions, forValidation, maxSampleValuesPerField);

                    break;
                case MessageTypes.XML:
                    try
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        // With no resolver, the document does not fetch external resources while
                        // loading.
                        xmlDoc.XmlResolver = null;
                        xmlDoc.LoadXml(message);

                        messageStructure = XMLParser.GetInterfaceStructure(xmlDoc, (XMLMessageTypeOptions)messageTypeOptions, CommonFields, forValidation, maxSampleValuesPerField);
                    }
                    catch (XmlException xex)
                    {
                        // The XML error is rethrown with guidance for the user, keeping the
                        // original exception as inner exception.
                        throw new XmlException("Couldn't load invalid XML message due to '" + xex.Message + ". This is often caused because a value has not been encoded for XML.  E.G. an & in XML should be converted to &amp;.  Consider right-clicking on the variable or bindingName and selecting to Encode for XML.  It's also possible that your XML isn't valid due to missing angle brackets or similar.  Consider checking your XML with an online XML validator.", xex);
                    }

                    break;
                case MessageTypes.CSV:
                    messageStructure = CSVParser.GetInterfaceStructure(message, (CsvMessageTypeOptions)messageTypeOptions, CommonFields, forValidation, maxSampleValuesPerField);

                    break;

                case MessageTypes.JSON:
                case MessageTypes.Unknown:
                    messageStructure = JSONParser.GetInterfaceStructure(message, (JsonMessageTypeOptions) messageTypeOptions, CommonFields, forValidation, maxSampleValuesPerField);
                    break;
                case MessageTypes.MessageStructure:
                    break;
            }

            // Both steps run in this order, so date and format rules are derived from the trimmed
            // sample values.
            ApplyMaxSampleValuesPerField(messageStructure, validationRules.MaxSampleValuesPerField);
            ApplyGeneratedValidationRules(messageStructure, messageType, HL7Descriptions, hl7Version, validationRules);

            return messageStructure;
        }
        #endregion

        /// <summary>
        /// HL7 data type codes treated as dates when the description lookup reports them for a
        /// field.
        /// </summary>
        private static readonly HashSet<string> HL7DateTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DT",
            "DTM",
            "TS",
            "TM"
        };

        /// <summary>
        /// Tokens from field names and paths that mark a field as date-like, compared
        /// case-insensitively.
        /// </summary>
        private static readonly HashSet<string> DateLikeTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "date",
            "dates",
            "time",
            "timestamp",
            "datetime",
            "dob",
            "birth",
            "birthdate",
            "birthtime",
            "expiry",
            "expiration",
            "expires",
            "expired"
        };

        /// <summary>
        /// Matches zero-width positions at camel-case and letter/digit boundaries; replacing them
        /// with spaces turns "PatientDOB2" into "Patient DOB 2".
        /// </summary>
        private static readonly Regex TokenBoundaryRegex = new(@"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Za-z])(?=[0-9])|(?<=[0-9])(?=[A-Za-z])", RegexOptions.Compiled);
        private static readonly Regex NonAlphaNumericRegex = new("[^A-Za-z0-9]+", RegexOptions.Compiled);
        /// <summary>
        /// Captures the text between "${" and "}" as body, allowing no braces inside it.
        /// </summary>
        private static readonly Regex SampleVariableRegex = new(@"\$\{(?<body>[^{}]+)\}", RegexOptions.Compiled);
        private static readonly Regex CounterVariableRegex = new(@"^Counter[1-9]?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// A null limit leaves the values as they are. Fields over the limit are rebuilt by keeping
        /// the first values and then letting later distinct values replace earlier duplicates. For
        /// example, with limit 3, [A, A, A, B, C] becomes [A, A, A], then B replaces the second A
        /// and C the third, giving [A, B, C].
        /// </summary>
        private static void ApplyMaxSampleValuesPerField(InterfaceStructure interfaceStructure, int? maxSampleValuesPerField)
        {
            if (interfaceStructure?.Fields == null || !maxSampleValuesPerField.HasValue)
            {
                return;
            }

            var maxValues = InterfaceStructureValidationRules.NormalizeMaxSampleValuesPerField(maxSampleValuesPerField.Value);

            foreach (var field in MessageStructureParser.FlattenFields(interfaceStructure.Fields))
            {
                if (field?.SampleValues == null || field.SampleValues.Count <= maxValues)
                {
                    continue;
                }

                var limitedValues = new List<string>();
                foreach (var sampleValue in field.SampleValues)
                {
                    AddSampleValueWithDistinctPreference(limitedValues, sampleValue, maxValues);
                }

                field.SampleValues = limitedValues;
            }
        }

        /// <summary>
        /// Fills up to maxValues unconditionally; after that a value already present is dropped,
        /// and a new one replaces the earliest entry that repeats an earlier entry, or is dropped
        /// when all entries are distinct.
        /// </summary>
        private static void AddSampleValueWithDistinctPreference(List<string> values, string value, int maxValues)
        {
            var candidate = value ?? string.Empty;
            if (values.Count < maxValues)
            {
                values.Add(candidate);
                return;
            }

            if (values.Any(existing => string.Equals(existing, candidate, StringComparison.Ordinal)))
            {
                return;
            }

            var earliestDuplicateIndex = FindEarliestDuplicateIndex(values);
            if (earliestDuplicateIndex >= 0)
            {
                values[earliestDuplicateIndex] = candidate;
            }
        }

        /// <summary>
        /// Returns the index of the first entry equal to an earlier one, treating null as empty, or
        /// -1 when all entries differ.
        /// </summary>
        private static int FindEarliestDuplicateIndex(List<string> values)
        {
            var seenValues = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < values.Count; i++)
            {
                if (!seenValues.Add(values[i] ?? string.Empty))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Visits leaf fields only. Depending on the rules it adds a required validator, adds a
        /// set-id sequence validator for HL7, and for date-like fields adds a date validity check
        /// and a format check derived from a sample value.
        /// </summary>
        private static void ApplyGeneratedValidationRules(InterfaceStructure interfaceStructure, MessageTypes messageType, HL7DescriptionManager hl7Descriptions, string hl7Version, InterfaceStructureValidationRules validationRules)
        {
            if (interfaceStructure?.Fields == null || validationRules == null)
            {
                return;
            }

            // Built once so containing segments can be found by walking upward from any field.
            var parentLookup = BuildParentLookup(interfaceStructure.Fields);
            // Row keys per segment are computed once per segment and reused for all of its fields.
            var hl7SegmentRowCache = new Dictionary<StructureField, HashSet<string>>();

            foreach (var field in MessageStructureParser.FlattenFields(interfaceStructure.Fields))
            {
                if (field == null || field.HasChildren)
                {
                    continue;
                }

                if (validationRules.ValidateFieldsHaveValues)
                {
                    EnsureRequiredValidator(field, messageType, parentLookup, hl7SegmentRowCache);
                }

                if (messageType == MessageTypes.HL7V2 && IsHl7SetIdField(field, hl7Descriptions, hl7Version))
                {
                    EnsureSequentialFromOneValidator(field);
                }

                if (!ShouldAddDateValidation(field, messageType, hl7Descriptions, hl7Version))
                {
                    continue;
                }

                if (validationRules.ValidateDatesAreValid)
                {
                    EnsureDateValidityValidator(field);
                }

                if (validationRules.ValidateDateFormat && TryGetRepresentativeValue(field, out var sampleDateValue) && TryGetDetectedDateFormat(sampleDateValue, out var detectedFormat))
                {
                    EnsureDateFormatValidator(field, detectedFormat);
                }
            }
        }

        /// <summary>
        /// Adds an unconditional RequiredValidator unless one already exists, unless the field
        /// never had a meaningful value, or unless an HL7 field is absent from some occurrence of
        /// its repeating segment.
        /// </summary>
        private static void EnsureRequiredValidator(StructureField field, MessageTypes messageType, IReadOnlyDictionary<StructureField, StructureField> parentLookup, IDictionary<StructureField, HashSet<string>> hl7SegmentRowCache)
        {
            field.Validators ??= new List<IValidator>();

            if (field.Validators.Any(validator =>
                validator is RequiredValidator requiredValidator &&
                !requiredValidator.Not &&
                string.IsNullOrWhiteSpace(requiredValidator.InterfaceConditionGroup)))
            {
                return;
            }

            if (!HasMeaningfulValue(field, messageType))
            {
                return;
            }

            if (messageType == MessageTypes.HL7V2 && !ShouldAddHl7RequiredValidator(field, parentLookup, hl7SegmentRowCache))
            {
                return;
            }

            field.Validators.Add(new RequiredValidator());
        }

        /// <summary>
        /// Fields outside a segment, or in a segment seen in one row or none, are always required.
        /// In a repeated segment a field is required only if its meaningful values cover exactly
        /// the segment's rows; for example, a field filled in the first of two rows gets no
        /// required rule.
        /// </summary>
        private static bool ShouldAddHl7RequiredValidator(StructureField field, IReadOnlyDictionary<StructureField, StructureField> parentLookup, IDictionary<StructureField, HashSet<string>> hl7SegmentRowCache)
        {
            var hl7SegmentContext = GetContainingHl7Segment(field, parentLookup);
            if (hl7SegmentContext == null)
            {
                return true;
            }

            var segmentRowKeys = GetHl7SegmentRowKeys(hl7SegmentContext, hl7SegmentRowCache);
            if (segmentRowKeys.Count <= 1)
            {
                return true;
            }

            var fieldRowKeys = GetHl7SegmentRowKeys(field, true);
            return fieldRowKeys.Count > 0 && segmentRowKeys.SetEquals(fieldRowKeys);
        }

        /// <summary>
        /// Maps each field to its parent; roots have no entry, which ends the upward walk in
        /// GetContainingHl7Segment.
        /// </summary>
        private static Dictionary<StructureField, StructureField> BuildParentLookup(List<StructureField> fields)
        {
            var parentLookup = new Dictionary<StructureField, StructureField>();
            AddParents(fields, null, parentLookup);
            return parentLookup;
        }

        private static void AddParents(IEnumerable<StructureField> fields, StructureField parent, IDictionary<StructureField, StructureField> parentLookup)
        {
            if (fields == null)
            {
                return;
            }

            foreach (var field in fields)
            {
                if (field == null)
                {
                    continue;
                }

                if (parent != null)
                {
                    parentLookup[field] = parent;
                }

                if (field.HasChildren)
                {
                    AddParents(field.Children, field, parentLookup);
                }
            }
        }

        private static StructureField GetContainingHl7Segment(StructureField field, IReadOnlyDictionary<StructureField, StructureField> parentLookup)
        {
            var current = field;
            while (current != null)
            {
                if (IsHl7SegmentField(current))
                {
                    return current;
                }

                current = parentLookup.TryGetValue(current, out var parent) ? parent : null;
            }

            return null;
        }

        /// <summary>
        /// A segment node has a three-character HL7 path with no '-' or '.', such as "PID".
        /// </summary>
        private static bool IsHl7SegmentField(StructureField field)
        {
            var messageTypePath = field?.MessageTypePath(MessageTypes.HL7V2);
            return !string.IsNullOrWhiteSpace(messageTypePath) &&
                messageTypePath.Length == 3 &&
                messageTypePath.IndexOf('-') == -1 &&
                messageTypePath.IndexOf('.') == -1;
        }

        private static HashSet<string> GetHl7SegmentRowKeys(StructureField field, IDictionary<StructureField, HashSet<string>> cache)
        {
            if (!cache.TryGetValue(field, out var rowKeys))
            {
                rowKeys = GetHl7SegmentRowKeys(field);
                cache[field] = rowKeys;
            }

            return rowKeys;
        }

        /// <summary>
        /// This overload collects rows from every runtime value, used for the segment's full set of
        /// rows.
        /// </summary>
        private static HashSet<string> GetHl7SegmentRowKeys(StructureField field)
        {
            var rowKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectHl7SegmentRowKeys(field, rowKeys, false);
            return rowKeys;
        }

        /// <summary>
        /// With onlyMeaningfulValues true only rows where the value carries data are collected,
        /// used for the field side of the comparison.
        /// </summary>
        private static HashSet<string> GetHl7SegmentRowKeys(StructureField field, bool onlyMeaningfulValues)
        {
            var rowKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectHl7SegmentRowKeys(field, rowKeys, onlyMeaningfulValues);
            return rowKeys;
        }

        /// <summary>
        /// Gathers row keys from the field and all descendants; a runtime tuple's name item is the
        /// value text, as GetBindingValue reads the first item.
        /// </summary>
        private static void CollectHl7SegmentRowKeys(StructureField field, ISet<string> rowKeys, bool onlyMeaningfulValues)
        {
            if (field == null)
            {
                return;
            }

            foreach (var runtimeValue in field.RuntimeValues ?? Enumerable.Empty<(string name, string path)>())
            {
                if (onlyMeaningfulValues && !IsMeaningfulValue(runtimeValue.name, MessageTypes.HL7V2))
                {
                    continue;
                }

                var rowKey = GetHl7SegmentRowKey(runtimeValue.path);
                if (!string.IsNullOrWhiteSpace(rowKey))
                {
                    rowKeys.Add(rowKey);
                }
            }

            foreach (var child in field.Children ?? Enumerable.Empty<StructureField>())
            {
                CollectHl7SegmentRowKeys(child, rowKeys, onlyMeaningfulValues);
            }
        }

        /// <summary>
        /// The row key is the text before the first '-'; a path with no '-' or starting with one
        /// gives null.
        /// </summary>
        private static string GetHl7SegmentRowKey(string runtimePath)
        {
            if (string.IsNullOrWhiteSpace(runtimePath))
            {
                return null;
            }

            var splitIndex = runtimePath.IndexOf('-');
            if (splitIndex <= 0)
            {
                return null;
            }

            return runtimePath.Substring(0, splitIndex);
        }

        /// <summary>
        /// True when any runtime value or sample value is meaningful under IsMeaningfulValue for
        /// the message type.
        /// </summary>
        private static bool HasMeaningfulValue(StructureField field, MessageTypes messageType)
        {
            foreach (var runtimeValue in field.RuntimeValues ?? new List<(string name, string path)>())
            {
                if (IsMeaningfulValue(runtimeValue.Value, messageType))
                {
                    return true;
                }
            }

            foreach (var sampleValue in field.SampleValues ?? new List<string>())
            {
                if (IsMeaningfulValue(sampleValue, messageType))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Blank is never meaningful. For HL7, a value made only of whitespace and the delimiters ^
        /// &amp; ~ | is empty too, so "^^~" is not meaningful while "^A" is.
        /// </summary>
        private static bool IsMeaningfulValue(string value, MessageTypes messageType)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (messageType != MessageTypes.HL7V2)
            {
                return true;
            }

            foreach (var character in value)
            {
                if (char.IsWhiteSpace(character) || character == '^' || character == '&' || character == '~' || character == '|')
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds an unconditional negated InvalidDate check unless an equivalent one is already
        /// present.
        /// </summary>
        private static void EnsureDateValidityValidator(StructureField field)
        {
            field.Validators ??= new List<IValidator>();

            if (field.Validators.Any(IsUnconditionalInvalidDateValidator))
            {
                return;
            }

            field.Validators.Add(new ValueValidator
            {
                Not = true,
                Comparer = new DateComparer(DateComparerOperators.InvalidDate)
            });
        }

        /// <summary>
        /// Adds a regex format validator with the detected pattern unless an unconditional one with
        /// the identical pattern already exists.
        /// </summary>
        private static void EnsureDateFormatValidator(StructureField field, string detectedFormat)
        {
            if (string.IsNullOrWhiteSpace(detectedFormat))
            {
                return;
            }

            field.Validators ??= new List<IValidator>();

            if (field.Validators.Any(validator =>
                validator is FormatValidator formatValidator &&
                !formatValidator.Not &&
                string.IsNullOrWhiteSpace(formatValidator.InterfaceConditionGroup) &&
                formatValidator.FormatType == FormatValidationTypes.Regex &&
                string.Equals(formatValidator.Pattern, detectedFormat, StringComparison.Ordinal)))
            {
                return;
            }

            field.Validators.Add(new FormatValidator
            {
                FormatType = FormatValidationTypes.Regex,
                Pattern = detectedFormat
            });
        }

        /// <summary>
        /// Adds an unconditional Sequential comparer starting at 1 unless
        /// IsUnconditionalSequentialFromOneValidator finds one already.
        /// </summary>
        private static void EnsureSequentialFromOneValidator(StructureField field)
        {
            field.Validators ??= new List<IValidator>();

            if (field.Validators.Any(IsUnconditionalSequentialFromOneValidator))
            {
                return;
            }

            field.Validators.Add(new ValueValidator
            {
                Comparer = new DateComparer(DateComparerOperators.Sequential, new NumericValuePart(1))
            });
        }

        /// <summary>
        /// A field qualifies when it is declared as Date, when its HL7 description type is a date
        /// type, or when its names contain a date-like token and its representative value passes
        /// the InvalidDate date condition check.
        /// </summary>
        private static bool ShouldAddDateValidation(StructureField field, MessageTypes messageType, HL7DescriptionManager hl7Descriptions, string hl7Version)
        {
            if (field.DataType == DravaZo.Integrations.DataTypes.Date)
            {
                return true;
            }

            if (messageType == MessageTypes.HL7V2 && IsHl7DateField(field, hl7Descriptions, hl7Version))
            {
                return true;
            }

            return HasDateLikeIdentity(field)
                && TryGetRepresentativeValue(field, out var value)
                && Condition.EvaluateDateCondition(value, string.Empty, true, DateComparerOperators.InvalidDate);
        }

        /// <summary>
        /// The pattern comes from Helpers.GetDateFormat and is used only after the value passes the
        /// same date condition check as above.
        /// </summary>
        private static bool TryGetDetectedDateFormat(string sampleValue, out string detectedFormat)
        {
            detectedFormat = null;

            if (string.IsNullOrWhiteSpace(sampleValue))
            {
                return false;
            }

            if (!Condition.EvaluateDateCondition(sampleValue, string.Empty, true, DateComparerOperators.InvalidDate))
            {
                return false;
            }

            var dateFormat = Helpers.GetDateFormat(sampleValue);
            if (string.IsNullOrWhiteSpace(dateFormat))
            {
                return false;
            }

            detectedFormat = dateFormat;
            return true;
        }

        /// <summary>
        /// Uses the HL7 path, or the structure path when it is blank; any exception from the
        /// description lookup counts as not a date.
        /// </summary>
        private static bool IsHl7DateField(StructureField field, HL7DescriptionManager hl7Descriptions, string hl7Version)
        {
            if (hl7Descriptions == null || string.IsNullOrWhiteSpace(hl7Version))
            {
                return false;
            }

            var path = field.MessageTypePath(MessageTypes.HL7V2);
            if (string.IsNullOrWhiteSpace(path))
            {
                path = field.StructurePath;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                var hl7Description = hl7Descriptions.GetNameByPath(path, hl7Version);
                return HL7DateTypes.Contains(hl7Description.Type);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Name-based detection runs first and needs no descriptions; otherwise the field counts as
        /// a set ID when its description type is "SI" or its description name starts with "Set ID".
        /// </summary>
        private static bool IsHl7SetIdField(StructureField field, HL7DescriptionManager hl7Descriptions, string hl7Version)
        {
            if (HasSetIdIdentity(field))
            {
                return true;
            }

            if (hl7Descriptions == null || string.IsNullOrWhiteSpace(hl7Version))
            {
                return false;
            }

            var path = field.MessageTypePath(MessageTypes.HL7V2);
            if (string.IsNullOrWhiteSpace(path))
            {
                path = field.StructurePath;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                var hl7Description = hl7Descriptions.GetNameByPath(path, hl7Version);
                return string.Equals(hl7Description.Type, "SI", StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(hl7Description.Name) && hl7Description.Name.StartsWith("Set ID", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when any candidate, once reduced to letters and digits, starts with "setid"; for
        /// example, "Set ID - PID" becomes "SetIDPID" and matches, while "PID-1" becomes "PID1" and
        /// does not.
        /// </summary>
        private static bool HasSetIdIdentity(StructureField field)
        {
            foreach (var candidate in GetSetIdCandidates(field))
            {
                if (!string.IsNullOrWhiteSpace(candidate) &&
                    NormalizeSetIdText(candidate).StartsWith("setid", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Candidates are produced lazily, so HasSetIdIdentity stops reading at the first match.
        /// </summary>
        private static IEnumerable<string> GetSetIdCandidates(StructureField field)
        {
            if (field == null)
            {
                yield break;
            }

            yield return field.Name;
            yield return field.DisplayName;
            yield return field.Description;
            yield return field.CommonField;
            yield return field.StructurePath;

            if (field.MessageTypePaths == null)
            {
                yield break;
            }

            foreach (var value in field.MessageTypePaths.Values)
            {
                yield return value;
            }
        }

        /// <summary>
        /// The boundary regex matches only empty positions, so replacing them with an empty string
        /// leaves the text as is; the second replacement removes every non-alphanumeric run.
        /// </summary>
        private static string NormalizeSetIdText(string value)
        {
            return NonAlphaNumericRegex.Replace(TokenBoundaryRegex.Replace(value ?? string.Empty, string.Empty), string.Empty);
        }

        /// <summary>
        /// Splits every name, description and path into tokens and checks whether any token is in
        /// DateLikeTokens.
        /// </summary>
        private static bool HasDateLikeIdentity(StructureField field)
        {
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddTokens(tokens, field.Name);
            AddTokens(tokens, field.DisplayName);
            AddTokens(tokens, field.Description);
            AddTokens(tokens, field.CommonField);
            AddTokens(tokens, field.StructurePath);

            if (field.MessageTypePaths != null)
            {
                foreach (var value in field.MessageTypePaths.Values)
                {
                    AddTokens(tokens, value);
                }
            }

            return tokens.Overlaps(DateLikeTokens);
        }

        /// <summary>
        /// Spaces are inserted at camel-case and letter/digit boundaries before splitting on
        /// non-alphanumerics, so "BirthDate" yields "Birth" and "Date".
        /// </summary>
        private static void AddTokens(ISet<string> tokens, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var spacedValue = TokenBoundaryRegex.Replace(value, " ");
            foreach (var token in NonAlphaNumericRegex.Split(spacedValue))
            {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    tokens.Add(token);
                }
            }
        }

        /// <summary>
        /// HL7 delimiter rules apply only when the field has an HL7 path. The first meaningful
        /// runtime value is returned, and sample values are checked only when no runtime value
        /// qualifies.
        /// </summary>
        private static bool TryGetRepresentativeValue(StructureField field, out string value)
        {
            var messageType = string.IsNullOrWhiteSpace(field.MessageTypePath(MessageTypes.HL7V2))
                ? MessageTypes.Unknown
                : MessageTypes.HL7V2;

            foreach (var runtimeValue in field.RuntimeValues ?? new List<(string name, string path)>())
            {
                if (IsMeaningfulValue(runtimeValue.Value, messageType))
                {
                    value = runtimeValue.Value;
                    return true;
                }
            }

            foreach (var sampleValue in field.SampleValues ?? new List<string>())
            {
                if (IsMeaningfulValue(sampleValue, messageType))
                {
                    value = sampleValue;
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Matches a negated, unconditional InvalidDate comparer with no comparison values, the
        /// shape EnsureDateValidityValidator adds.
        /// </summary>
        private static bool IsUnconditionalInvalidDateValidator(IValidator validator)
        {
            return validator is ValueValidator valueValidator &&
                valueValidator.Not &&
                string.IsNullOrWhiteSpace(valueValidator.InterfaceConditionGroup) &&
                valueValidator.Comparer is DateComparer dateComparer &&
                dateComparer.Operator == DateComparerOperators.InvalidDate &&
                (dateComparer.To == null || dateComparer.To.Count == 0);
        }

        /// <summary>
        /// Matches a non-negated, unconditional Sequential comparer whose start value is 1.
        /// </summary>
        private static bool IsUnconditionalSequentialFromOneValidator(IValidator validator)
        {
            if (validator is not ValueValidator valueValidator ||
                valueValidator.Not ||
                !string.IsNullOrWhiteSpace(valueValidator.InterfaceConditionGroup) ||
                valueValidator.Comparer is not DateComparer dateComparer ||
                dateComparer.Operator != DateComparerOperators.Sequential)
            {
                return false;
            }

            return TryGetSequentialStart(dateComparer.To, out var sequentialStart) && sequentialStart == 1;
        }

        /// <summary>
        /// Accepts exactly one value part, either numeric or text that parses as a decimal.
        /// </summary>
        private static bool TryGetSequentialStart(List<IValuePart> parts, out decimal sequentialStart)
        {
            sequentialStart = 0;

            if (parts == null || parts.Count != 1 || parts[0] == null)
            {
                return false;
            }

            if (parts[0] is NumericValuePart numericValue)
            {
                sequentialStart = numericValue.Value;
                return true;
            }

            return parts[0] is StringValuePart stringValue && TryParseDecimalValue(stringValue.Value, out sequentialStart);
        }

        /// <summary>
        /// Uses invariant culture, so "1.5" parses the same regardless of the user's locale.
        /// </summary>
        private static bool TryParseDecimalValue(string value, out decimal parsedValue)
        {
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsedValue);
        }
    }
}
