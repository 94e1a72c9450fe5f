using DravaZo.WorkflowExpressions;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// The outcome of validating a Binding source reference, including the source activity
/// and message role that were resolved.
/// </summary>
public sealed record WorkflowBindingSourceValidationResult(
    bool IsValid,
    string Code,
    string Message,
    Guid? EffectiveSourceActivityId,
    BindingMessageRole EffectiveRole)
{
    /// <summary>
    /// A valid result always carries a message that is an empty string, together with the resolved
    /// source and role.
    /// </summary>
    internal static WorkflowBindingSourceValidationResult Valid(Guid sourceActivityId, BindingMessageRole role)
    {
        return new WorkflowBindingSourceValidationResult(true, "binding.source.valid", string.Empty, sourceActivityId, role);
    }

    /// <summary>
    /// With the defaults, the result has no source activity and the Message role. Callers pass
    /// these only when they resolved them.
    /// </summary>
    internal static WorkflowBindingSourceValidationResult Invalid(
        string code,
        string message,
        Guid? sourceActivityId = null,
        BindingMessageRole role = BindingMessageRole.Message)
    {
        return new WorkflowBindingSourceValidationResult(false, code, message, sourceActivityId, role);
    }
}
