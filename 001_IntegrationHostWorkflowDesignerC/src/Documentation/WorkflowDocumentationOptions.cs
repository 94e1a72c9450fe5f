/*
 * Optional settings for generating workflow documentation; each property is null or false unless
 * set in an initializer.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public sealed record WorkflowDocumentationOptions
{
    public Func<string, string>? DescribeHl7Path { get; init; }
    public string? DesignedOn { get; init; }
    public DateTimeOffset? GeneratedAt { get; init; }
    public bool IncludeTransformerSummary { get; init; }
}
