/*
 * Tests InterfaceController against one ADT message. The areas covered are ${...} sample values
 * expanded into generated sample messages, rotation of sample value alternatives, path
 * highlighting spread through MessageHighlighter, and edited outline text passed between controls.
 * Each test builds a controller with LoadAsync, which turns the Adt text into an interface
 * structure and loads it. Tests then override field SampleValues by HL7 path through Sample before
 * asking for sample messages. Editor is a recording control implementing both the highlighter and
 * container interfaces, so a test can read back what the controller and highlighter pushed to it.
 */
using DravaZo.BaseTypes;
using DravaZo.Integrations.MessageTypeOptions;
using DravaZo.MessageParsers;
using MessageEditor;

namespace DravaZo.Tests.Core;

public class InterfaceControllerTests
{
    /// <summary>
    /// Segments are split by bare \r. The assertions depend on PID-3 being 103456, PID-5 being
    /// Stanley^Jim and PID-8 being M, which is the first value of the alternatives test.
    /// </summary>
    private const string Adt = "MSH|^~\\&|LAB|HOSP|EHR|CLINIC|20091102102200||ADT^A01|64322|P|2.5.1\rPID|1||103456||Stanley^Jim||19780429|M\r";

    /// <summary>
    /// The highlighter is optional so the highlighting test can register its own controls on the
    /// same instance the controller uses. No common fields manager is passed, so field names come
    /// from the HL7 descriptions alone.
    /// </summary>
    private static async Task<InterfaceController> LoadAsync(MessageHighlighter highlighter = null)
    {
        var controller = new InterfaceController { Hightlighter = highlighter ?? new MessageHighlighter(), MessageType = MessageTypes.HL7V2 };
        controller.Load(await controller.GetInterfaceStructureFromMessage(Adt, MessageTypes.HL7V2, new HL7MessageTypeOptions(), new HL7DescriptionManager(), null));
        return controller;
    }

    /// <summary>
    /// Replaces the whole SampleValues list of the field at that HL7 path. Passing several values
    /// gives alternatives that AdvanceSampleValueAlternatives steps through.
    /// </summary>
    private static void Sample(InterfaceController controller, string path, params string[] values) =>
        controller.messageStructureParser.GetFieldByMessageTypePath(path, MessageTypes.HL7V2).SampleValues = values.ToList();

    /// <summary>
    /// Generated messages join segments with \r\n even though Adt uses \r, so index 1 is the PID
    /// segment.
    /// </summary>
    private static string Pid(IMessage sample) => sample.Text.Split("\r\n")[1];

    [Fact]
    public async Task Sample_messages_resolve_variables_counters_message_ids_data_tables_and_bindings()
    {
        var controller = await LoadAsync();
        Sample(controller, "MSH-10", "${MessageID}");
        Sample(controller, "PID-3", "MRN${Counter(5)}");
        Sample(controller, "PID-5.1", "${DataTable:Names.Family:UpperCase}");
        Sample(controller, "PID-5.2", "${Binding:MessageHeader/SendingApplication:LowerCase}");
        Sample(controller, "PID-8", "${HL7:0001}");
        Sample(controller, "PID-1", "${SetID}");
        // Supplies rows for the DataTable variable and for the HL7 table 0001 lookup. "smith"
        // becomes SMITH through the UpperCase modifier, and the binding to MSH-3 "LAB" becomes
        // "lab" through LowerCase.
        controller.SetDataTableFieldValues("Names", "Family", new[] { "smith", "jones" });
        controller.SetDataTableFieldValues("HL7/0001", "Value", new[] { "F" });

        var first = controller.GetSampleMessage();
        var second = controller.GetSampleMessage();

        // MessageID starts at 1000 for the first message. The rebuilt MSH also carries six
        // trailing empty fields after 2.5.1.
        Assert.Equal("MSH|^~\\&|LAB|HOSP|EHR|CLINIC|20091102102200||ADT^A01|1000|P|2.5.1||||||", first.Text.Split("\r\n")[0]);
        // Counter(5) starts at 5, so the first PID-3 is MRN5 and the next message gives MRN6.
        // PID-8 takes F from table 0001 in place of the sample's M.
        Assert.Equal("PID|1||MRN5||SMITH^lab||19780429|F", Pid(first));
        Assert.Equal("PID|1||MRN6||SMITH^lab||19780429|F", Pid(second));
        // The second message's MessageID has moved on to 1001.
        Assert.Contains("|1001|", second.Text);
    }

    [Fact]
    public async Task Other_variables_fall_in_their_ranges_and_unknown_ones_stay_as_written()
    {
        var controller = await LoadAsync();
        // The bounds are written high then low, yet the value is still expected between 100 and
        // 200 inclusive.
        Sample(controller, "PID-3", "${Rand(200,100)}");
        Sample(controller, "PID-7", "${RecentDate(1Year):yyyyMMdd}");
        Sample(controller, "PID-5.1", "${Nope}");

        var fields = Pid(controller.GetSampleMessage()).Split('|');

        Assert.InRange(int.Parse(fields[3]), 100, 200);
        // The lower bound allows one day beyond a year back from today.
        Assert.InRange(DateTime.ParseExact(fields[7], "yyyyMMdd", null), DateTime.Today.AddYears(-1).AddDays(-1), DateTime.Today);
        // An unknown variable is left as literal text, and PID-5.2 keeps Jim because only
        // component 1 was overridden.
        Assert.Equal("${Nope}^Jim", fields[5]);
    }

    [Fact]
    public async Task Sample_value_alternatives_rotate_and_restart_on_load()
    {
        var controller = await LoadAsync();
        Sample(controller, "PID-8", "M", "F", "U");

        // The first advance reports true and moves PID-8 from M to F.
        Assert.True(controller.AdvanceSampleValueAlternatives());
        Assert.EndsWith("|F", Pid(controller.GetSampleMessage()));
        // Two more advances go F to U and then wrap back to M.
        controller.AdvanceSampleValueAlternatives();
        controller.AdvanceSampleValueAlternatives();
        Assert.EndsWith("|M", Pid(controller.GetSampleMessage()));
        // Rotating does not reorder the stored SampleValues list.
        Assert.Equal(new[] { "M", "F", "U" }, controller.messageStructureParser.GetFieldByMessageTypePath("PID-8", MessageTypes.HL7V2).SampleValues);
    }

    [Fact]
    public async Task Highlighted_paths_reach_every_registered_control_and_select_the_field()
    {
        var highlighter = new MessageHighlighter();
        var controller = await LoadAsync(highlighter);
        var editor = new Editor();
        highlighter.AddControl(controller);
        highlighter.AddControl(editor);

        // The editor both raises the path change and is registered, and it still receives the
        // highlight.
        await highlighter.PathChanged(editor, new List<string> { "PID-5.1" }, MessageTypes.HL7V2, HighlighterType.Selected);

        Assert.Equal(("PID-5.1", MessageTypes.HL7V2, HighlighterType.Selected), editor.Highlights.Last());
        // A null path list is passed through for a validation highlight. The editor records no
        // single path, while the controller keeps the field picked by the earlier Selected
        // highlight.
        await highlighter.PathChanged(editor, null, MessageTypes.HL7V2, HighlighterType.Validation);
        Assert.Equal((null, MessageTypes.HL7V2, HighlighterType.Validation), editor.Highlights.Last());
        Assert.Equal("FamilyName", controller.CurrentField.Name);
        Assert.True(((StructureFieldUI)controller.CurrentField).IsSelected);
        // GetPathForMessageType converts in both directions between the outline path and the HL7
        // path of the same field.
        Assert.Equal("PID-5.1", controller.GetPathForMessageType("PatientIdentification/PatientName/FamilyName", MessageTypes.MessageStructure, MessageTypes.HL7V2));
        Assert.Equal("PatientIdentification/PatientName/FamilyName", controller.GetPathForMessageType("PID-5.1", MessageTypes.HL7V2, MessageTypes.MessageStructure));
    }

    [Fact]
    public async Task An_edited_outline_reaches_the_other_editors_and_the_sample_editors_get_a_new_sample()
    {
        var controller = await LoadAsync();
        var outline = new Editor();
        var other = new Editor();
        var sample = new Editor();
        // outline and other are ordinary controls; sample is added as a slave control and is only
        // expected to get the HL7 sample.
        controller.AddControl(outline);
        controller.AddControl(other);
        controller.AddSlaveControl(sample);
        var changed = 0;
        controller.ContentChanged += (_, _) => changed++;

        // Renaming AdministrativeSex to Sex in the outline text renames PID-8's structure field
        // once MessageChanged reads it back.
        outline.Text = controller.currentMessage.Text.Replace("AdministrativeSex", "Sex");
        await controller.MessageChanged(outline);
        await controller.MessageChanged(sample);

        // The edited outline is forwarded to the other control but not echoed back to the control
        // that sent it.
        Assert.Equal(outline.Text, other.Received.Single().Text);
        Assert.Null(outline.Received.SingleOrDefault());
        Assert.Equal(MessageTypes.HL7V2, sample.Received.Single().MessageType);
        Assert.Equal("PatientIdentification/Sex", controller.messageStructureParser.GetFieldByMessageTypePath("PID-8", MessageTypes.HL7V2).StructurePath);
        // ContentChanged fires once across both MessageChanged calls.
        Assert.Equal(1, changed);

        // Renaming the field object directly and then calling UpdateMessageFromTheFields
        // regenerates the outline. This time the outline control itself receives it, as its first
        // and only message, with tab-indented Gender.
        controller.messageStructureParser.GetFieldByMessageTypePath("PID-8", MessageTypes.HL7V2).Name = "Gender";
        await controller.UpdateMessageFromTheFields();
        Assert.Contains("\tGender", outline.Received.Single().Text);
    }

    /// <summary>
    /// Records every highlight and every message pushed to it. GetMessageFromMessageContainer
    /// returns whatever Text was last assigned, wrapped as a MessageStructure message.
    /// </summary>
    private sealed class Editor : IMessageHighlighterControl, IMessageContainerControl
    {
        public Guid ControlId { get; } = Guid.NewGuid();
        public IMessageContainer MessageContainer { get; set; }
        public string Text { get; set; }
        public List<(string, MessageTypes, HighlighterType)> Highlights { get; } = new();
        public List<IMessage> Received { get; } = new();

        public Task HighlightPath(List<string> path, MessageTypes pathMessageType, HighlighterType highlighterType)
        {
            // SingleOrDefault keeps a lone path and records null for an empty list; a list of two
            // or more paths would throw here.
            Highlights.Add((path.SingleOrDefault(), pathMessageType, highlighterType));
            return Task.CompletedTask;
        }

        public int CalculateScrollHeight(string path) => 0;

        public Task SetMessageFromMessageContainer(IMessage message)
        {
            Received.Add(message);
            return Task.CompletedTask;
        }

        public IMessage GetMessageFromMessageContainer() => new Message(Text, MessageTypes.MessageStructure);
    }
}
