/*
 * Records which message roles a binding source can supply; Supports maps a role to its flag,
 * treating unknown roles as unsupported, and the default role prefers Received, then Response,
 * then Sent, else Auto.
 */
using DravaZo.WorkflowExpressions;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed record WorkflowBindingSourceCapabilities(
    bool Received,
    bool Sent,
    bool Response)
{
    public bool Supports(BindingMessageRole role) =>
        role switch
        {
            BindingMessageRole.Received => Received,
            BindingMessageRole.Sent => Sent,
            BindingMessageRole.Response => Response,
            _ => false
        };

    public BindingMessageRole InferDefaultRole()
    {
        if (Received)
        {
            return BindingMessageRole.Received;
        }

        if (Response)
        {
            return BindingMessageRole.Response;
        }

        return Sent
            ? BindingMessageRole.Sent
            : BindingMessageRole.Auto;
    }
}
