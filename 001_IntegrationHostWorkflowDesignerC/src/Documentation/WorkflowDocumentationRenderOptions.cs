namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

/// <summary>
/// Rendering switches for generated documentation.
/// <see cref="DarkTheme"/> is tri-state.
/// </summary>
public sealed record WorkflowDocumentationRenderOptions
{
    public bool Plain { get; init; }
    public bool InteractiveVariables { get; init; }
    /// <summary>
    /// Null follows the system theme. True means dark and false means light.
    /// </summary>
    public bool? DarkTheme { get; init; }
}
