/*
 * Tests how sample XML, JSON, CSV and HL7 v2 messages become an InterfaceStructure and how that
 * structure turns back into sample messages. Further tests cover HL7 definitions and segment
 * groups, generated validators, JSON serialization of a structure, and loading common fields over
 * HTTP. LoadAsync asks a controller for the structure, sets MessageType, loads the structure and
 * returns both controller and structure. Fields are looked up by message type path through the
 * controller's MessageStructureParser. The xunit collection keeps this class from running
 * alongside other classes in the same collection while one test changes Helpers.StorageAddress.
 */
using System.Net;
using DravaZo.BaseTypes;
using DravaZo.CommonFields;
using DravaZo.Integrations.Condition;
using DravaZo.Integrations.MessageTypeOptions;
using DravaZo.Integrations.Validation;
using DravaZo.MessageParsers;
using MessageEditor;
using Newtonsoft.Json;

namespace DravaZo.Tests.Core;

[Collection("Helpers.StorageAddress")] // sets the static storage address the page reads too
public class InterfaceStructureTests
{
    /// <summary>
    /// MessageType is assigned after the structure is built but before Load. Common fields are only
    /// used when a manager is passed.
    /// </summary>
    private static async Task<(InterfaceController Controller, InterfaceStructure Structure)> LoadAsync(string text, MessageTypes type, IMessageTypeOptions options, CommonFieldsManager commonFields = null)
    {
        var controller = new InterfaceController { Hightlighter = new MessageHighlighter() };
        var structure = await controller.GetInterfaceStructureFromMessage(text, type, options, new HL7DescriptionManager(), commonFields);
        controller.MessageType = type;
        controller.Load(structure);
        return (controller, structure);
    }

    private static StructureField Field(InterfaceController controller, string path, MessageTypes type) =>
        controller.messageStructureParser.GetFieldByMessageTypePath(path, type);

    /// <summary>
    /// Each case gives a message, a path that repeats in it, and the expected outline with tab
    /// indentation. The namespaced XML case expects r/rec/name without the p prefix. The second CSV
    /// case has an extra empty cell on its last row but still yields the same two columns.
    /// </summary>
    [Theory]
    [InlineData(MessageTypes.XML, "<patient id=\"7\"><name>Jim</name><phone>1</phone><phone>2</phone></patient>", "patient/phone", "patient\n\tid\n\tname\n\tphone\n")]
    [InlineData(MessageTypes.JSON, "{\"patient\":{\"id\":7,\"name\":\"Jim\",\"phones\":[\"1\",\"2\"]}}", "patient.phones", "patient\n\tid\n\tname\n\tphones\n")]
    [InlineData(MessageTypes.CSV, "id,name\r\n7,Jim\r\n8,Ann\r\n", "[1]", "id\nname\n")]
    [InlineData(MessageTypes.JSON, "[{\"name\":\"Jim\",\"id\":7},{\"name\":\"Ann\",\"id\":8}]", "[0].name", "name\nid\n")]
    [InlineData(MessageTypes.XML, "<r xmlns:p=\"urn:p\"><rec><p:name>Jim</p:name></rec><rec><p:name>7</p:name></rec></r>", "r/rec/name", "r\n\trec\n\t\tname\n")]
    [InlineData(MessageTypes.CSV, "id,name\r\n7,Jim\r\n8,Ann,\r\n", "[1]", "id\nname\n")]
    public async Task A_sample_message_gives_a_structure_and_the_structure_gives_the_sample_back(MessageTypes type, string text, string repeatedPath, string outline)
    {
        IMessageTypeOptions options = type switch
        {
            MessageTypes.XML => new XMLMessageTypeOptions { FormatXml = false },
            MessageTypes.JSON => new JsonMessageTypeOptions { FormatJson = false },
            _ => new CsvMessageTypeOptions { HasHeader = true },
        };

        var (controller, _) = await LoadAsync(text, type, options);

        // Expected outlines are written with \n and compared after conversion to
        // Environment.NewLine.
        Assert.Equal(outline.Replace("\n", Environment.NewLine), controller.currentMessage.Text);
        var sample = controller.GetSampleMessage();
        // Both occurrences of the repeated path become sample values: phones 1 and 2, the two JSON
        // array items, or the two CSV rows.
        Assert.Equal(2, Field(controller, repeatedPath, type).SampleValues.Count);
        Assert.Equal(type, sample.MessageType);
        Assert.Contains("Jim", sample.Text);
        // The CSV case checks that the second row survives intact; the others look for the value
        // 7.
        Assert.Contains(type == MessageTypes.CSV ? "8,Ann" : "7", sample.Text);
    }

    [Fact]
    public async Task Json_values_keep_their_types_in_the_sample()
    {
        // The input holds a date-like string, an integer, a decimal, a boolean and an empty
        // string. An exact match means none is re-quoted, converted or dropped.
        var text = "{\"seen\":\"2024-01-15T10:30:00\",\"count\":2,\"rate\":1.5,\"ok\":true,\"name\":\"\"}";

        var (controller, _) = await LoadAsync(text, MessageTypes.JSON, new JsonMessageTypeOptions { FormatJson = false });

        Assert.Equal(text, controller.GetSampleMessage().Text);
    }

    [Fact]
    public async Task An_hl7_sample_gives_named_fields_merged_repeats_and_the_same_message_back()
    {
        var (controller, structure) = await LoadAsync(Hl7MessageTests.Oru, MessageTypes.HL7V2, new HL7MessageTypeOptions());

        // Without segment groups, each segment type becomes one top-level field named from the HL7
        // definitions.
        Assert.Equal(new[] { "MessageHeader", "PatientIdentification", "ObservationRequest", "Observation" }, structure.Fields.Select(field => field.Name));
        Assert.Equal("PatientIdentification/PatientName/FamilyName", Field(controller, "PID-5.1", MessageTypes.HL7V2).StructurePath);
        var observation = Field(controller, "OBX", MessageTypes.HL7V2);
        // The repeated OBX segments are merged into one repeatable field rather than separate
        // fields.
        Assert.True(observation.IsRepeatable);
        // The merged field keeps one sample value per OBX occurrence, in message order.
        Assert.Equal(new[] { "7.5", "4.8" }, Field(controller, "OBX-5", MessageTypes.HL7V2).SampleValues);

        var sample = controller.GetSampleMessage().Text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // Every segment after MSH comes back exactly as in the source.
        Assert.Equal(Hl7MessageTests.Oru.Split('\r', StringSplitOptions.RemoveEmptyEntries).Skip(1), sample.Skip(1));
        // MSH is checked only by prefix, with MSH-9 as ORU^R01^ORU_R01.
        Assert.StartsWith("MSH|^~\\&|LAB|HOSP|EHR|CLINIC|20091102102200||ORU^R01^ORU_R01|64322|P|2.5.1", sample[0]);
    }

    [Theory]
    [InlineData(MessageTypes.XML, "<tags><tag>x</tag><tag>y</tag><tag>z</tag></tags>", "tags/tag", "y")]
    [InlineData(MessageTypes.HL7V2, "MSH|^~\\&|A|B|C|D|20240101||ADT^A01^ADT_A01|1|P|2.5.1\r\nPID|1||X1~X2~X3\r\n", "PatientIdentification/PatientIdentifierList", "X2")]
    [InlineData(MessageTypes.HL7V2, "MSH|^~\\&|A|B|C|D|20240101||ADT^A01^ADT_A01|1|P|2.5.1\r\nPID|1||A111^^^SiteA^MR~B222^^^SiteB^PI\r\n", "PatientIdentification/PatientIdentifierList/IDNumber", "B222")]
    public async Task Each_repeat_keeps_its_own_values_in_the_sample_and_for_conditions(MessageTypes type, string text, string path, string secondRepeat)
    {
        // The HL7 cases use MshToHeader.
        IMessageTypeOptions options = type == MessageTypes.XML ? new XMLMessageTypeOptions { FormatXml = false } : new HL7MessageTypeOptions { MshToHeader = true };

        var (controller, _) = await LoadAsync(text, type, options);

        // The exact text, including its separators, must come back, so each repeat keeps its own
        // value.
        Assert.Equal(text, controller.GetSampleMessage().Text);
        // The condition compares the bound path to the value in the second repeat and passes, so
        // evaluation looks past the first occurrence.
        Assert.True(new Condition(new BindingValuePart(path, path)) { Comparer = new TextComparer(StringComparerOperators.Equals, new StringValuePart(secondRepeat)) }.Evaluate(controller));
    }

    [Fact]
    public async Task An_hl7_repeat_whose_first_occurrence_is_empty_stays_in_its_own_field()
    {
        // PID-3 is ~X2, an empty first repetition followed by X2.
        var (controller, _) = await LoadAsync("MSH|^~\\&|A|B|C|D|20240301||ADT^A01|1|P|2.5\rPID|1||~X2||Doe^Jo\r", MessageTypes.HL7V2, new HL7MessageTypeOptions { MshToHeader = true });

        // The empty repeat is dropped and X2 stays in PID-3, leaving PID-5 as Doe^Jo.
        Assert.Contains("PID|1||X2||Doe^Jo", controller.GetSampleMessage().Text.Split("\r\n"));
    }

    [Fact]
    public async Task Hl7_segments_are_nested_in_the_segment_groups_of_their_message_structure()
    {
        // A second OBR and OBX pair is appended, so the order group repeats.
        var text = Hl7MessageTests.Oru + "OBR|2||556|LFT\rOBX|1|NM|ALT||30|U/L\r";

        var (_, structure) = await LoadAsync(text, MessageTypes.HL7V2, new HL7MessageTypeOptions { UseHL7Groups = true, MshToHeader = true });

        // With UseHL7Groups, all segments in Fields sit under a single top-level group.
        var result = Assert.Single(structure.Fields);
        Assert.Equal("PATIENT_RESULT", result.Name);
        var order = result.Children.Single(field => field.Name == "ORDER_OBSERVATION");
        Assert.True(order.IsRepeatable);
        // A group's children mix segment fields named from the definitions, such as
        // ObservationRequest, with nested group names in upper case.
        Assert.Equal(new[] { "ObservationRequest", "OBSERVATION" }, order.Children.Select(field => field.Name));
    }

    [Fact]
    public void Hl7_definitions_name_segments_fields_components_and_subcomponents()
    {
        var descriptions = new HL7DescriptionManager();

        // Names resolve by segment, field, component and subcomponent across versions. A repeat
        // index such as PID[2] and an empty version still resolve.
        Assert.Equal("Patient Identification", descriptions.GetNameByPath("PID", "2.3").Name);
        Assert.Equal(("Patient Name", "XPN"), (descriptions.GetNameByPath("PID-5", "2.5.1").Name, descriptions.GetNameByPath("PID-5", "2.5.1").Type));
        Assert.Equal("Surname", descriptions.GetNameByPath("PID[2]-5.1.1", "").Name);
        // A segment with no definition falls back to its path as the name.
        Assert.Equal("ZPI-1", descriptions.GetNameByPath("ZPI-1", "2.5.1").Name);
        Assert.Contains("INSURANCE-IN1|IN2|IN3|ROL", descriptions.GetSegmentGroups("ADT_A04", "2.4"));
        // GetSegmentGroups returns the group text for a known structure and an empty string for an
        // unknown one.
        Assert.Equal("", descriptions.GetSegmentGroups("ZZZ_Z01", "2.5.1"));
    }

    [Fact]
    public async Task Generated_rules_require_values_number_set_ids_and_check_dates()
    {
        var (controller, _) = await LoadAsync(Hl7MessageTests.Oru, MessageTypes.HL7V2, new HL7MessageTypeOptions());

        // PID-8 gets exactly one generated validator, a RequiredValidator.
        Assert.IsType<RequiredValidator>(Field(controller, "PID-8", MessageTypes.HL7V2).Validators.Single());
        var setId = Field(controller, "OBX-1", MessageTypes.HL7V2);
        // The OBX set IDs as given in the sample produce no errors.
        Assert.Empty(setId.Validators.SelectMany(validator => validator.Evaluate(setId, controller)));
        // RuntimeValues holds (value, path) pairs per occurrence. Setting the second OBX set ID to
        // 3 breaks the numbering, and the error is reported at OBX[2]-1.
        setId.RuntimeValues[1] = ("3", setId.RuntimeValues[1].Path);
        Assert.Equal("OBX[2]-1", Assert.Single(setId.Validators.SelectMany(validator => validator.Evaluate(setId, controller))).MessageTypePath);

        var birth = Field(controller, "PID-7", MessageTypes.HL7V2);
        // A month of 13 makes the birth date fail exactly one validator.
        birth.RuntimeValues[0] = ("19781340", birth.RuntimeValues[0].Path);
        Assert.Single(birth.Validators.SelectMany(validator => validator.Evaluate(birth, controller)));
    }

    [Fact]
    public async Task A_structure_keeps_its_options_and_condition_sets_through_json()
    {
        var (_, structure) = await LoadAsync("<patient id=\"7\"><name>Jim</name></patient>", MessageTypes.XML, new XMLMessageTypeOptions { FormatXml = false });
        structure.Conditions.Add(new DravaZo.Integrations.Condition.ConditionSet("Adult", "over 18"));

        // The structure is round-tripped through Newtonsoft.Json.
        var copy = JsonConvert.DeserializeObject<InterfaceStructure>(JsonConvert.SerializeObject(structure));

        // The options dictionary comes back with its concrete XMLMessageTypeOptions and FormatXml
        // still false.
        Assert.False(Assert.IsType<XMLMessageTypeOptions>(copy.MessageTypeOptionDictionary[MessageTypes.XML]).FormatXml);
        Assert.Equal("Adult", Assert.Single(copy.Conditions).Name);
        // The id attribute becomes the first child of patient, with XML path patient/@id.
        Assert.Equal("patient/@id", copy.Fields[0].Children[0].MessageTypePath(MessageTypes.XML));
    }

    [Fact]
    public async Task Common_fields_are_read_from_the_app_data_folder_and_name_the_fields()
    {
        // Five levels up from the test output folder is where the web project's wwwroot/data
        // folder is expected.
        var data = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "005_DravaZoWebServices", "wwwroot", "data");
        using var listener = new HttpListener();
        // The port is drawn from 20000 to 59999, since Next excludes its upper bound.
        var port = Random.Shared.Next(20000, 60000);
        listener.Prefixes.Add($"http://localhost:{port}/data/");
        listener.Start();
        // Serves files under /data/ from that folder with status 200, or 404 with an empty body
        // when the file is absent.
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var file = Path.Combine(data, context.Request.Url.AbsolutePath.Substring("/data/".Length));
                context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                if (File.Exists(file))
                {
                    await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
                }
                context.Response.Close();
            }
        });
        // Pointing Helpers.StorageAddress at the listener makes CommonFieldsManager fetch its
        // entities from it.
        Helpers.StorageAddress = $"http://localhost:{port}/data/";
        try
        {
            var commonFields = new CommonFieldsManager();
            await commonFields.PopulateEntities();

            var (controller, _) = await LoadAsync(Hl7MessageTests.Oru, MessageTypes.HL7V2, new HL7MessageTypeOptions(), commonFields);

            // With common fields loaded, PID-5.1 is linked to a common field, and its structure
            // path uses Name in place of the HL7 PatientName.
            Assert.Equal("Patient.Name.FamilyName", Field(controller, "PID-5.1", MessageTypes.HL7V2).CommonField);
            Assert.Equal("PatientIdentification/Name/FamilyName", Field(controller, "PID-5.1", MessageTypes.HL7V2).StructurePath);
            // XML and JSON fields are matched through the entity looked up under the key patient.
            Assert.Equal("Patient.Name", commonFields.GetByXMLOrJSONPath(new StructureField("name", "", "", "", MessageTypes.XML, "patient/name"), new DravaZo.CommonFields.CommonField { Entity = commonFields.Entities["patient"] }, null, MessageTypes.XML).ToString());
        }
        finally
        {
            // Reset in finally so later tests that need an unset address do not see this
            // listener's address.
            Helpers.StorageAddress = null;
            listener.Stop();
        }
    }

    [Fact]
    public async Task Without_a_storage_address_common_fields_stay_empty_and_nothing_is_fetched()
    {
        var commonFields = new CommonFieldsManager();

        // With no storage address, EnsurePopulatedAsync leaves Entities empty, and lookups return
        // null rather than throwing.
        await commonFields.EnsurePopulatedAsync();

        Assert.Empty(commonFields.Entities);
        Assert.Null(commonFields.GetByHL7Path("PID-5"));
    }
}
