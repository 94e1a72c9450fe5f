/*
 * Carries the outcome of checking a binding source: validity, a code and message, and the
 * effective source activity and role. Valid always uses code binding.source.valid with an empty
 * message; Invalid leaves the source null and the role Auto unless given.
 */
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed record WorkflowBindingSourceValidationResult(
    bool IsValid,
    string Code,
    string Message,
    Guid? EffectiveSourceActivityId,
    BindingMessageRole EffectiveRole)
{
    internal static WorkflowBindingSourceValidationResult Valid(
        Guid sourceActivityId,
        BindingMessageRole role) =>
        new(
            true,
            "binding.source.valid",
            string.Empty,
            sourceActivityId,
            role);

    internal static WorkflowBindingSourceValidationResult Invalid(
        string code,
        string message,
        Guid? sourceActivityId = null,
        BindingMessageRole role = BindingMessageRole.Auto) =>
        new(false, code, message, sourceActivityId, role);
}
