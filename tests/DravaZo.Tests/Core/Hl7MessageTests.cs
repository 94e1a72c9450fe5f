/*
 * Tests the HL7 v2 message model on a small lab result message: values are read by paths such as
 * "PID-5.1" or "OBX[2]-5", and written back by path. Writing by value creates any segment, field,
 * repeat or component the path needs and escapes delimiter characters, while writing by structure
 * keeps them as delimiters. Cursor positions and paths are also mapped both ways. PathSplitter
 * reports why a path is invalid, and setting through an invalid path throws.
 */
using DravaZo.MessageParsers;

namespace DravaZo.Tests.Core;

public class Hl7MessageTests
{
    /// <summary>
    /// Segments end in carriage returns, so splitting Text on '\r' gives one entry per segment:
    /// index 1 is PID and index 4 is the second OBX.
    /// </summary>
    internal const string Oru = "MSH|^~\\&|LAB|HOSP|EHR|CLINIC|20091102102200||ORU^R01^ORU_R01|64322|P|2.5.1\r" +
        "PID|1||103456^^^Hosp^MR||Stanley^Jim||19780429|M\r" +
        "OBR|1||555|CBC^Blood count\r" +
        "OBX|1|NM|WBC||7.5|10*9/L\r" +
        "OBX|2|NM|RBC||4.8|10*12/L\r";

    [Fact]
    public void Hl7_message_is_read_and_set_by_path_creating_missing_parts()
    {
        var message = new HL7Message(Oru, true);

        Assert.Equal("2.5.1", message.HL7Version);
        Assert.Equal("Stanley", message.GetPartText(new PathSplitter("PID-5.1")));
        // Segment indexes count from 1 among segments of the same name, so OBX[2] is the RBC
        // result.
        Assert.Equal("4.8", message.GetPartText(new PathSplitter("OBX[2]-5")));
        Assert.Equal("Hosp", message.GetPartText(new PathSplitter("PID-3.4")));

        message.SetValueAtPath(message, "OBX[2]-5.1", "5.0");
        // "&" is the subcomponent separator declared in MSH-2, so the stored text holds the escape
        // "\T\" in its place.
        message.SetValueAtPath(message, "PID-5.2", "James & Co");
        message.SetValueAtPath(message, "PID-13.4", "jim@example.org");
        // Setting the second repeat of field 11 leaves an empty first repeat, which is why the
        // field reads "~^^Albany".
        message.SetValueAtPath(message, "PID-11[2].3", "Albany");
        // No NTE segment exists, yet the expected text has one with field 3 set.
        message.SetValueAtPath(message, "NTE[2]-3", "note");

        var lines = message.Text.Split('\r');
        Assert.Equal("PID|1||103456^^^Hosp^MR||Stanley^James \\T\\ Co||19780429|M|||~^^Albany||^^^jim@example.org", lines[1]);
        Assert.Equal("OBX|2|NM|RBC||5.0|10*12/L", lines[4]);
        Assert.Equal("NTE|||note", lines[6]);
    }

    [Fact]
    public void Path_at_a_cursor_and_location_of_a_path_point_at_the_same_text()
    {
        var message = new HL7Message(Oru, true);

        // The cursor falls inside "103456", the first component of PID-3.
        Assert.Equal("PID-3.1", message.GetPathAtLocation(10, 2));
        var location = message.GetLocationByPath("PID-5.1");
        Assert.Equal(MessageLocationTypes.StartAndLength, location.MessageLocationType);
        Assert.Equal("Stanley", message.Text.Substring(location.Start, location.Length));
        // A path to a segment the message does not contain gives null rather than throwing.
        Assert.Null(message.GetLocationByPath("ZZZ-1"));
    }

    [Fact]
    public void Structure_is_written_raw_and_a_whole_field_replaces_its_repeats()
    {
        var message = new HL7Message("MSH|^~\\&|A\rPID|1||1~2~3\r", true);

        // Written raw, so "^" stays a component separator and PID-5.2 reads back as "John".
        message.SetStructureAtPath(message, "PID-5", "Smith^John");
        // A value for the whole field replaces all three repeats "1~2~3" with the single value
        // "9".
        message.SetValueAtPath(message, "PID-3", "9");

        Assert.Equal("John", message.GetPartText(new PathSplitter("PID-5.2")));
        // Field 4 is created empty to reach field 5.
        Assert.Equal("PID|1||9||Smith^John", message.Text.Split('\r')[1]);
    }

    [Fact]
    public void Invalid_paths_say_why_and_are_refused_when_setting()
    {
        var notNumber = new PathSplitter("PID-a.1");
        Assert.False(notNumber.IsValid);
        Assert.Contains("Field must be a number", notNumber.InvalidReason);
        Assert.False(new PathSplitter("PID").IsValid);
        // With the extra true argument, a bare segment name counts as a valid path.
        Assert.True(new PathSplitter("PID", true).IsValid);
        Assert.True(new PathSplitter("PID", 5).IsValid);
        Assert.Equal("OBX[3]-5[2].1.1", new PathSplitter("OBX[3]-5[2].1.1").ToString());
        // Segment indexes start at 1, so index 0 throws when read as a number.
        Assert.Throws<Exception>(() => new PathSplitter("OBX[0]-5").SegmentIndexInt);

        var message = new HL7Message(Oru, true);
        // A dash with no field number after it makes the path invalid, and the thrown message says
        // so.
        var error = Assert.Throws<Exception>(() => message.SetValueAtPath(message, "OBX[2]-", "x"));
        Assert.Contains("Invalid HL7 Path", error.Message);
    }
}
