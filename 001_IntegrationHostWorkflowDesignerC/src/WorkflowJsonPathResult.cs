/*
 * Carries a JSON path plus an optional problem and an unreachable flag.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

public sealed record WorkflowJsonPathResult(string Path, string? Problem = null, bool Unreachable = false);
