/*
 * Declares immutable command records, each naming its target setting by Guid alongside a payload;
 * as records, commands with equal field values compare equal.
 */
using System;

namespace IntegrationHost.WorkflowDesigner.Core.Commands;

/// <summary>
/// Carries plain text for one template slot instead of a JSON change string.
/// </summary>
public sealed record SetWorkflowTemplateTextV1(
    Guid SettingId,
    WorkflowTemplateSlot Slot,
    string Text);

public sealed record UpdateHttpSettingV1(Guid SettingId, string ChangesJson);

/// <summary>
/// Carries its message type and template as separate typed fields rather than one JSON string.
/// </summary>
public sealed record UpdateHttpMessageTypeAndTemplateV1(Guid SettingId, int MessageType, string TemplateProperty, string Template);

public sealed record UpdateCustomActivitySettingV1(Guid SettingId, string ChangesJson);

public sealed record UpdateCodeActivitySettingV1(Guid SettingId, string ChangesJson);

public sealed record UpdateDatabaseSettingV1(Guid SettingId, string ChangesJson);

public sealed record UpdateAzureServiceBusSettingV1(Guid SettingId, string ChangesJson);

public sealed record UpdateDirectoryFileSettingV1(Guid SettingId, string ChangesJson);

public sealed record UpdateDicomSettingV1(Guid SettingId, string ChangesJson);
