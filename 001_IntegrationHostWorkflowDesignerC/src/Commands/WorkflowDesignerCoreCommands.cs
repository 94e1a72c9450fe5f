using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Commands;

/// <summary>
/// Only the two ids are required, because the activity kind, the initial message type and the
/// custom setting JSON all have defaults.
/// </summary>
public sealed record AddActivityAfterV1
(
    Guid AnchorSettingId,
    Guid NewActivitySettingId,
    WorkflowBuiltInActivityKind ActivityKind = WorkflowBuiltInActivityKind.MllpSender,
    int? InitialMessageType = null,
    string? CustomActivitySettingJson = null
);

/// <summary>
/// The replacement setting is held as a raw JSON string and is not parsed or checked by this
/// record.
/// </summary>
public sealed record ChangeActivityTypeV1
(
    Guid SettingId,
    string ReplacementSettingJson
);

public sealed record DeleteActivityV1(Guid SettingId);

/// <summary>
/// SelectionStart and SelectionEnd are plain ints that this record does not range-check, and the
/// last three members have defaults.
/// </summary>
public sealed record InsertReceiverHl7V2BindingIntoSenderTemplateV1
(
    Guid SourceSettingId,
    string SourcePath,
    string SourceDescription,
    string SourceSample,
    IReadOnlyDictionary<string, string> SourceNamespaces,
    Guid DestinationSettingId,
    string ExpectedTemplateText,
    int SelectionStart,
    int SelectionEnd,
    Guid WorkflowVariableTransformerSettingId,
    WorkflowTemplateVariableFormatterV1? Formatter = null,
    string ReplacementText = "",
    WorkflowStructuredTemplateBindingSourceV1? StructuredSource = null
);

public sealed record WorkflowStructuredTemplateBindingSourceV1(
    int MessageType,
    int Direction);

/// <summary>
/// Record equality compares Bindings by list reference, so two batches holding equal bindings in
/// different list instances are not equal.
/// </summary>
public sealed record InsertReceiverHl7V2BindingsIntoSenderTemplateBatchV1(
    IReadOnlyList<InsertReceiverHl7V2BindingIntoSenderTemplateV1> Bindings);
