/*
 * Cleans free-text feedback line by line: any line that looks like an HL7 segment or dense
 * pipe-delimited data becomes a fixed marker, and other lines are trimmed and capped in length.
 * Separately, DravaZoFeedbackState holds the feedback dialog state. NotifyProblem records a
 * pending diagnostic, and OpenProblemReport attaches it unless an explicit one is given.
 * Dismissing the problem or marking it reported clears it. Every mutator except a no-op
 * CloseDialog raises StateChanged.
 */
using System.Text.RegularExpressions;

namespace DravaZoWeb.Services;

public static class DravaZoFeedbackRedactor
{
    private const int MaxLineLength = 1000;

    /// <summary>
    /// Matches a listed segment ID followed by a pipe at the start or after whitespace, ignoring
    /// case, so both "PID|1||" and "see obx|5" hit.
    /// </summary>
    private static readonly Regex Hl7SegmentLinePattern = new(
        @"(^|\s)(MSH|EVN|PID|PD1|PV1|PV2|ORC|OBR|OBX|NTE|AL1|DG1|IN1|IN2|GT1|NK1|MSA|QAK|QRD|SCH|AIG|AIL|AIP|AIS|TXA|RX[A-Z])\|",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string Redact(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Turns CRLF and lone CR into LF first, so every line ending splits and each line is
        // checked on its own.
        var lines = value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');

        for (var index = 0; index < lines.Length; index++)
        {
            lines[index] = RedactLine(lines[index]);
        }

        // Trim drops blank lines left at either end of the joined text.
        return string.Join(Environment.NewLine, lines).Trim();
    }

    private static string RedactLine(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        if (Hl7SegmentLinePattern.IsMatch(trimmed) || LooksLikePipeDelimitedMessageData(trimmed))
        {
            return "[HL7 message data redacted]";
        }

        // A 1200-character line keeps its first 1000 characters plus the truncation suffix.
        return trimmed.Length <= MaxLineLength
            ? trimmed
            : trimmed[..MaxLineLength] + "... [truncated]";
    }

    private static bool LooksLikePipeDelimitedMessageData(string line)
    {
        // Lines under 30 characters never count as pipe data, whatever their pipe count.
        if (line.Length < 30)
        {
            return false;
        }

        var pipeCount = 0;
        foreach (var character in line)
        {
            if (character == '|')
            {
                pipeCount++;
                // Stops at the fourth pipe, so "a|b|c|d|..." of 30 or more characters is redacted.
                if (pipeCount >= 4)
                {
                    return true;
                }
            }
        }

        return false;
    }
}

public sealed class DravaZoFeedbackState
{
    public event Action? StateChanged;

    public bool IsDialogOpen { get; private set; }

    public bool IsProblemReport { get; private set; }

    public DravaZoFeedbackDiagnostic? PendingDiagnostic { get; private set; }

    public DravaZoFeedbackDiagnostic? ActiveDiagnostic { get; private set; }

    /// <summary>
    /// Goes up on each open, including reopening an already open dialog, but not on close.
    /// </summary>
    public int DialogVersion { get; private set; }

    public void OpenManual()
    {
        IsDialogOpen = true;
        IsProblemReport = false;
        ActiveDiagnostic = null;
        DialogVersion++;
        NotifyStateChanged();
    }

    public void OpenProblemReport(DravaZoFeedbackDiagnostic? diagnostic = null)
    {
        IsDialogOpen = true;
        IsProblemReport = true;
        // An explicit diagnostic wins; otherwise the pending one, possibly null, is shown.
        ActiveDiagnostic = diagnostic ?? PendingDiagnostic;
        DialogVersion++;
        NotifyStateChanged();
    }

    public void NotifyProblem(DravaZoFeedbackDiagnostic diagnostic)
    {
        PendingDiagnostic = diagnostic;
        NotifyStateChanged();
    }

    public void CloseDialog()
    {
        // Closing an already closed dialog raises no StateChanged event.
        if (!IsDialogOpen)
        {
            return;
        }

        IsDialogOpen = false;
        ActiveDiagnostic = null;
        NotifyStateChanged();
    }

    public void DismissPendingProblem()
    {
        PendingDiagnostic = null;
        NotifyStateChanged();
    }

    public void MarkProblemReported()
    {
        PendingDiagnostic = null;
        ActiveDiagnostic = null;
        NotifyStateChanged();
    }

    private void NotifyStateChanged()
    {
        StateChanged?.Invoke();
    }
}
