/*
 * Tests the MessageParser family. Covered are mapping a text location to a path and back for each
 * message type, XML end lines, CSV cells, JSON ranges, the parser factory, outline renames with
 * their change event, and the workflow designer's path checks. Parsers are mostly obtained through
 * MessageParser.GetMessageParser from a Message, while some tests construct a parser directly.
 */
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;
using MessageEditor;

namespace DravaZo.Tests.Core;

public class ParserTests
{
    [Theory]
    [InlineData(MessageTypes.XML, "<patient id=\"7\">\n  <name>Jim</name>\n  <phone>1</phone>\n  <phone>2</phone>\n</patient>", 4, 6, "patient/phone[2]", 4, 3)]
    [InlineData(MessageTypes.XML, "<patient xmlns=\"urn:p\">\n  <phone>1</phone>\n  <phone>2</phone>\n</patient>", 3, 6, "patient/phone[2]", 3, 3)]
    [InlineData(MessageTypes.JSON, "{\n  \"patient\": {\n    \"name\": \"Jim\",\n    \"phones\": [\"1\", \"2\"]\n  }\n}", 3, 9, "patient.name", 3, 5)]
    [InlineData(MessageTypes.CSV, "id,name\r\n7,Jim\r\n8,Ann\r\n", 3, 3, "[1 3]", 3, 3)]
    [InlineData(MessageTypes.MessageStructure, "Patient\n\tName\n\tPhone\nVisit\n", 3, 3, "Patient/Phone", 3, 2)]
    public void Each_parser_maps_a_location_to_a_path_and_back(MessageTypes type, string text, int line, int column, string path, int pathLine, int pathColumn)
    {
        var parser = MessageParser.GetMessageParser(new Message(text, type));

        // GetPathAtLocation takes column before line, whereas the returned location is read as
        // Line then Column.
        Assert.Equal(path, parser.GetPathAtLocation(column, line));
        var location = parser.GetLocationByPath(path);
        Assert.Equal((pathLine, pathColumn), (location.Line, location.Column));
        // An unknown path yields null rather than a location.
        Assert.Null(parser.GetLocationByPath("nothing/here"));
    }

    [Fact]
    public void An_xml_element_end_line_is_the_line_of_its_closing_tag()
    {
        var text = "<patient>\n  <phones>\n    <phone>1</phone>\n  </phones>\n</patient>";
        var phones = System.Xml.Linq.XDocument.Parse(text, System.Xml.Linq.LoadOptions.SetLineInfo).Root.Element("phones");

        Assert.Equal(4, new XMLParser(text).GetXelementEndLineNo(phones));
    }

    [Fact]
    public void The_caret_on_each_csv_cell_gives_the_path_of_that_cell()
    {
        // The quoted header cell contains a comma, so cells cannot be found by splitting on
        // commas.
        var parser = MessageParser.GetMessageParser(new Message("sku,\"name, long\"\r\nA1,3", MessageTypes.CSV));

        // Header cells have only a column index; cells on data lines add the line number.
        foreach (var path in new[] { "[0]", "[1]", "[0 2]", "[1 2]" })
        {
            var location = parser.GetLocationByPath(path);
            // The path is read one column to the left of the reported start and must still resolve
            // to the same cell.
            Assert.Equal(path, parser.GetPathAtLocation(location.Column - 1, location.Line));
        }
    }

    [Fact]
    public void Json_objects_and_arrays_are_located_from_their_start_to_their_end()
    {
        var parser = new JSONParser("{\n  \"patient\": {\n    \"name\": \"Jim\",\n    \"phones\": [\"1\", \"2\"]\n  }\n}");

        var phones = parser.GetLocationByPath("patient.phones");

        Assert.Equal(MessageLocationTypes.LineColumnAndEndLineColumnAndLengthAfterEndPosition, phones.MessageLocationType);
        Assert.Equal((4, 5, 4, 24), (phones.Line, phones.Column, phones.EndLine, phones.EndColumn));
        // An array item gets a start and length, not an end position.
        Assert.Equal(MessageLocationTypes.LineAndColumnAndLength, parser.GetLocationByPath("patient.phones[1]").MessageLocationType);
    }

    [Theory]
    [InlineData(MessageTypes.HL7V2, typeof(HL7Message))]
    [InlineData(MessageTypes.Unknown, typeof(HL7Message))]
    [InlineData(MessageTypes.XML, typeof(XMLParser))]
    [InlineData(MessageTypes.CSV, typeof(CSVParser))]
    [InlineData(MessageTypes.FHIR, typeof(JSONParser))]
    [InlineData(MessageTypes.MessageStructure, typeof(MessageStructureParser))]
    public void Every_message_type_gets_a_parser(MessageTypes type, Type parserType)
    {
        // Unknown falls back to the HL7 parser and FHIR uses the JSON parser. Empty text is enough
        // to build each parser.
        Assert.IsType(parserType, MessageParser.GetMessageParser(new Message("", type)));
    }

    [Fact]
    public void Renaming_an_outline_field_renames_its_children_and_reports_the_old_paths()
    {
        // The outline must be loaded before fields can be found or renamed.
        var parser = new MessageStructureParser("Patient\n\tName\n\t\tFamily\n".Replace("\n", Environment.NewLine));
        parser.Load();
        List<(StructureField, string)> changes = null;
        parser.UpdateChangedPaths += (_, e) => changes = e;

        parser.RenameField(parser.GetFieldByPath("Patient/Name"), "FullName");

        Assert.Equal("Patient/FullName/Family", parser.GetFieldByPath("Patient/FullName/Family").StructurePath);
        // The event carries the old paths of the renamed field and of its child, parent first.
        Assert.Equal(new[] { "Patient/Name", "Patient/Name/Family" }, changes.Select(change => change.Item2));
    }

    [Theory]
    [InlineData(1, "PID-5.1", "")]
    [InlineData(1, "Enter Path", "HL7 paths look like MSH-9.2.1.")]
    [InlineData(3, "Enter Path", "")]
    [InlineData(11, "PID-5", "JSON paths look like rootnode/node[1].")]
    [InlineData(4, "a\\b", "XML paths look like rootnode/node[1].")]
    [InlineData(5, "1", "CSV paths look like [1].")]
    public void Workflow_designer_paths_are_checked_by_message_type(int messageType, string path, string message)
    {
        // Each integer message type is checked against its own path rule. An empty string means
        // the path is accepted, so Enter Path is rejected for 1 but accepted for 3.
        Assert.Equal(message, WorkflowDesignerMessagePathValidation.GetValidationMessage(path, messageType));
    }
}
