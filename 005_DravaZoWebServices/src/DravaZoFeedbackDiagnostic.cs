namespace DravaZoWeb.Services;

/// <summary>
/// A problem the app reports to the feedback dialog: what went wrong, when, and its details
/// (redacted with <see cref="DravaZoFeedbackRedactor"/> before they are sent).
/// </summary>
public sealed record DravaZoFeedbackDiagnostic(string Title, string Message, string? Details = null)
{
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
}
