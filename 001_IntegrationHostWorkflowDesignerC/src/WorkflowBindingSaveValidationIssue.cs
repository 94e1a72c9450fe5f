/*
 * Describes one binding problem found on save, tied to an owner activity, a setting and a JSON
 * pointer.
 */
using System.Xml.Schema;
using DravaZo.WorkflowConditionSets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed record WorkflowBindingSaveValidationIssue(
    Guid OwnerActivityId,
    Guid SettingId,
    string Code,
    string Message,
    string JsonPointer,
    bool IsStructuredBinding);
