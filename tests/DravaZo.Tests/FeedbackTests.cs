/*
 * Tests the feedback redactor and the feedback dialog state. The first test sends one multi-line
 * string through Redact. Lines that look like HL7 segments become a placeholder, a short
 * pipe-separated line stays, an overlong line is cut, and whitespace-only input gives an empty
 * string. The second test drives the state object through notify, open, close, reopen and
 * mark-reported, counting StateChanged events.
 */
using DravaZoWeb.Services;

namespace DravaZo.Tests;

public class FeedbackTests
{
    [Fact]
    public void Redact_drops_hl7_lines_and_pipe_heavy_lines_and_keeps_short_text()
    {
        // The input mixes CRLF and LF endings, pads the ZPI line with spaces and ends with a
        // 1500-character run, so the output lines come back trimmed and joined by
        // Environment.NewLine.
        var text = "The editor froze\r\nMSH|^~\\&|LAB|HOSP\r\n  ZPI|1|2|3|4|5|custom segment data here  \na|b|c|d|e\n" + new string('x', 1500);

        var lines = DravaZoFeedbackRedactor.Redact(text).Split(Environment.NewLine);

        Assert.Equal("The editor froze", lines[0]);
        Assert.Equal("[HL7 message data redacted]", lines[1]);
        Assert.Equal("[HL7 message data redacted]", lines[2]);
        Assert.Equal("a|b|c|d|e", lines[3]);
        // A 1500-character line keeps its first 1000 characters and gains the truncation marker.
        Assert.Equal(new string('x', 1000) + "... [truncated]", lines[4]);
        Assert.Equal(string.Empty, DravaZoFeedbackRedactor.Redact("  \n "));
    }

    [Fact]
    public void Feedback_state_opens_notifies_and_closes()
    {
        var state = new DravaZoFeedbackState();
        var changes = 0;
        state.StateChanged += () => changes++;
        var problem = new DravaZoFeedbackDiagnostic("Parse failed", "OBX-5 could not be read");

        state.NotifyProblem(problem);
        state.OpenProblemReport();
        Assert.True(state.IsDialogOpen && state.IsProblemReport);
        Assert.Same(problem, state.ActiveDiagnostic);

        state.CloseDialog();
        state.CloseDialog();
        // Four calls have raised three events, and the test pins that count.
        Assert.Equal(3, changes);
        // Closing leaves the pending diagnostic in place; MarkProblemReported clears it further
        // down.
        Assert.Same(problem, state.PendingDiagnostic);

        state.OpenManual();
        Assert.Null(state.ActiveDiagnostic);
        // After two opens, the problem report and OpenManual, DialogVersion is 2.
        Assert.Equal(2, state.DialogVersion);
        state.MarkProblemReported();
        Assert.Null(state.PendingDiagnostic);
    }
}
