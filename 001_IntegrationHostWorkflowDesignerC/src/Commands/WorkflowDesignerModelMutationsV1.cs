/*
 * Defines command records for workflow templates: a variable formatter selected by kind, and an
 * action on a named inbound template tied to one setting.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace IntegrationHost.WorkflowDesigner.Core.Commands;

/// <summary>
/// Optional fields left unset default to zero or empty strings.
/// </summary>
public sealed record WorkflowTemplateVariableFormatterV1(
    WorkflowTemplateVariableFormatterKindV1 Kind,
    int Length = 0,
    string Text = "",
    string Replacement = "",
    string CustomFormat = "");

public sealed record ManageWorkflowNamedTemplateV1(
    Guid SettingId,
    WorkflowInboundTemplateRole Role,
    WorkflowNamedTemplateAction Action,
    string TemplateId,
    string Name,
    string Payload,
    string ExpectedSettingHash,
    Guid InitialTemplateId,
    Guid AddedTemplateId);
