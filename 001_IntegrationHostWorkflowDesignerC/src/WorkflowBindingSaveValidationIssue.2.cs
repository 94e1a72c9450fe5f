/*
 * Records one validation issue for an owner activity and setting, with a code, message, JSON
 * pointer and structured-binding flag.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

public sealed record WorkflowBindingSaveValidationIssue(
    Guid OwnerActivityId,
    Guid SettingId,
    string Code,
    string Message,
    string JsonPointer,
    bool IsStructuredBinding = false);
