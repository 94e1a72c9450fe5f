/*
 * Turns each typed workflow command into an immutable envelope that holds a schema version, a
 * string kind, a command id, an expected session version and a compact JSON payload string. Every
 * public Create overload follows the same path: reject null inputs, build a Json.NET JObject from
 * the command's fields (parsing embedded JSON strings and checking their shape), then call the
 * internal constructor with CurrentSchemaVersion, the matching kind constant and either the
 * caller's id or a new Guid. The seven transformer mutations that carry no extra fields share
 * CreateSimpleActivityTransformerMutation. Named-template and HL7 v2 binding payloads are built by
 * separate semantics helpers. Readers get the payload back either as the stored string or as a
 * freshly parsed, deep-cloned token.
 */
using System;
using System.Linq;
using System.Text.Json;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Canonical versioned command envelope. Typed commands are serialized into this
/// envelope before they cross into a session.
/// </summary>
public sealed class WorkflowCommandEnvelope
{
    /// <summary>
    /// Every Create overload stamps this value. The internal constructor accepts any schema version
    /// without checking it, so only the Create path guarantees the current one.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    // Stable wire identities are intentionally independent of .NET type names so
    // renaming or moving a command class cannot silently break a persisted command.
    public const string SetWorkflowNameKind = "workflow.setWorkflowName.v1";
    public const string SetWorkflowSaveNoteKind = "workflow.setWorkflowSaveNote.v1";
    public const string SetActivityDisabledKind = "workflow.setActivityDisabled.v1";
    public const string MoveActivityKind = "workflow.moveActivity.v1";
    public const string AddActivityAfterKind = "workflow.addActivityAfter.v1";
    public const string DeleteActivityKind = "workflow.deleteActivity.v1";
    public const string ChangeActivityTypeKind = "workflow.changeActivityType.v1";
    public const string UpdateMllpSettingKind = "workflow.updateMllpSetting.v1";
    public const string UpdateDirectoryFileSettingKind = "workflow.updateDirectoryFileSetting.v1";
    public const string UpdateHttpSettingKind = "workflow.updateHttpSetting.v1";
    public const string UpdateHttpMessageTypeAndTemplateKind = "workflow.updateHttpMessageTypeAndTemplate.v1";
    public const string UpdateWebServiceSettingKind = "workflow.updateWebServiceSetting.v1";
    public const string UpdateDatabaseSettingKind = "workflow.updateDatabaseSetting.v1";
    public const string UpdateTimerSettingKind = "workflow.updateTimerSetting.v1";
    public const string UpdateDicomSettingKind = "workflow.updateDicomSetting.v1";
    public const string UpdateAzureServiceBusSettingKind = "workflow.updateAzureServiceBusSetting.v1";
    public const string UpdateCodeActivitySettingKind = "workflow.updateCodeActivitySetting.v1";
    public const string UpdateCustomActivitySettingKind = "workflow.updateCustomActivitySetting.v1";
    /// <summary>
    /// The Mutate kinds from here on describe transformer edits. Their payloads pair a mutation
    /// object with the expected state it applies to: expected actions, expected filters and
    /// transformers, or an expected receiver.
    /// </summary>
    public const string MutateActivityMappingKind = "workflow.mutateActivityMapping.v1";
    public const string MutateActivityVariableKind = "workflow.mutateActivityVariable.v1";
    public const string MutateActivityAppendLineKind = "workflow.mutateActivityAppendLine.v1";
    public const string MutateActivityNotificationKind = "workflow.mutateActivityNotification.v1";
    public const string MutateActivityCommentKind = "workflow.mutateActivityComment.v1";
    public const string MutateActivityForEachKind = "workflow.mutateActivityForEach.v1";
    public const string MutateActivityConditionalKind = "workflow.mutateActivityConditional.v1";
    public const string MutateActivityCodeTransformerKind = "workflow.mutateActivityCodeTransformer.v1";
    public const string MutateActivityCustomTransformerKind = "workflow.mutateActivityCustomTransformer.v1";
    public const string MutateActivityFilterCriteriaKind = "workflow.mutateActivityFilterCriteria.v1";
    public const string MutateActivityFilterTransformerKind = "workflow.mutateActivityFilterTransformer.v1";
    public const string MutateReceiverWorkflowVariableTransformerKind = "workflow.mutateReceiverWorkflowVariableTransformer.v1";
    public const string SetWorkflowTemplateTextKind = "workflow.setWorkflowTemplateText.v1";
    /// <summary>
    /// A wire string need not echo its constant's name. This one drops the word "Workflow" and
    /// keeps only manageNamedTemplate.
    /// </summary>
    public const string ManageWorkflowNamedTemplateKind = "workflow.manageNamedTemplate.v1";
    public const string InsertReceiverHl7V2BindingIntoSenderTemplateKind = "workflow.insertReceiverHl7V2BindingIntoSenderTemplate.v1";
    public const string InsertReceiverHl7V2BindingsIntoSenderTemplateBatchKind = "workflow.insertReceiverHl7V2BindingsIntoSenderTemplateBatch.v1";
    /// <summary>
    /// Holds the serialized payload as compact JSON text. It is set once in the constructor and
    /// read only through PayloadJson and GetPayloadClone, so the payload cannot change after
    /// construction.
    /// </summary>
    private readonly string payloadJson;

    /// <summary>
    /// The constructor is internal, so code outside the assembly can only obtain envelopes through
    /// the Create overloads and their validation. Code inside the assembly can pass any values
    /// here, and none of them is checked.
    /// </summary>
    internal WorkflowCommandEnvelope(
        int schemaVersion,
        string kind,
        Guid commandId,
        long expectedSessionVersion,
        string payloadJson)
    {
        SchemaVersion = schemaVersion;
        // A null kind becomes an empty string, so Kind is never null. An empty kind matches none
        // of the kind constants.
        Kind = kind ?? string.Empty;
        CommandId = commandId;
        ExpectedSessionVersion = expectedSessionVersion;
        // A null payload becomes an empty JSON object, so GetPayloadClone always has text to
        // parse.
        this.payloadJson = payloadJson ?? "{}";
    }

    public int SchemaVersion { get; }
    public string Kind { get; }
    public Guid CommandId { get; }
    /// <summary>
    /// Carried through unchanged from the caller. No Create overload checks its range, so zero or
    /// negative values are stored as given.
    /// </summary>
    public long ExpectedSessionVersion { get; }
    public string PayloadJson => payloadJson;
    /// <summary>
    /// Parses the stored text on every call and returns a deep clone of the result, so a caller can
    /// edit the returned token freely without touching the envelope's stored string.
    /// </summary>
    public Newtonsoft.Json.Linq.JToken GetPayloadClone() =>
        WorkflowJsonSemantics.ParseToken(payloadJson).DeepClone();

    /// <summary>
    /// Produces a payload of the form {"name":"Orders"}. A null name is written as "" rather than
    /// as a JSON null.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        SetWorkflowNameV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        var payload = new Newtonsoft.Json.Linq.JObject { ["name"] = command.Name ?? string.Empty };
        // Passing a commandId keeps that identity, so a command built twice with the same id
        // carries the same CommandId. Omitting it gives a new random Guid on each call.
        // Formatting.None writes the payload without indentation or line breaks.
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            SetWorkflowNameKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        SetWorkflowSaveNoteV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // As with the name command, a null note is stored as an empty string, so the "note" key
        // always holds a string.
        var payload = new Newtonsoft.Json.Linq.JObject { ["note"] = command.Note ?? string.Empty };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            SetWorkflowSaveNoteKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        SetActivityDisabledV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The Guid's default ToString gives the 36-character lower-case hyphenated form. The flag
        // is written as a JSON boolean, not as text.
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["disabled"] = command.Disabled,
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            SetActivityDisabledKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        MoveActivityV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Both placement keys are always present, even when a side is absent. With no before id
        // and an after id, the payload reads
        // {"settingId":"…","beforeSettingId":null,"afterSettingId":"…"}.
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            // Explicit nulls document both placement edges.
            ["beforeSettingId"] = command.BeforeSettingId is { } beforeSettingId
                ? beforeSettingId.ToString() : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
            ["afterSettingId"] = command.AfterSettingId is { } afterSettingId
                ? afterSettingId.ToString() : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, MoveActivityKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        AddActivityAfterV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["anchorSettingId"] = command.AnchorSettingId.ToString(),
            ["newActivitySettingId"] = command.NewActivitySettingId.ToString(),
        };
        // activityKind is written only when it differs from MllpSender, so a payload without the
        // key carries MllpSender. Changing which kind is omitted would change the meaning of
        // payloads already written.
        if (command.ActivityKind != WorkflowBuiltInActivityKind.MllpSender)
        {
            // The enum is stored as its integer value, not its name. Renumbering
            // WorkflowBuiltInActivityKind would therefore change what existing payloads mean.
            payload["activityKind"] = (int)command.ActivityKind;
        }
        // Omitted entirely when null, rather than written as a JSON null.
        if (command.InitialMessageType is { } initialMessageType)
        {
            payload["initialMessageType"] = initialMessageType;
        }
        if (command.CustomActivitySettingJson is { } customSettingJson)
        {
            // ParseObject throws on malformed JSON and also rejects valid
            // JSON whose root is not an object, so a bad custom setting fails here before any
            // envelope exists.
            payload["customActivitySetting"] = WorkflowJsonSemantics.ParseObject(customSettingJson);
        }
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, AddActivityAfterKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        DeleteActivityV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        var payload = new Newtonsoft.Json.Linq.JObject { ["settingId"] = command.SettingId.ToString() };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, DeleteActivityKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        ChangeActivityTypeV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Checked before parsing, so a missing replacement gives an ArgumentNullException naming
        // the property instead of an error from ParseObject.
        ArgumentNullException.ThrowIfNull(command.ReplacementSettingJson);
        // Embeds the replacement as a nested object. ParseObject rejects text whose root is not an
        // object, so a replacement such as "[1]" fails here.
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["replacementSetting"] = WorkflowJsonSemantics.ParseObject(command.ReplacementSettingJson),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, ChangeActivityTypeKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Every Update…Setting overload from here to the custom-activity one builds the same
    /// {"settingId":…,"changes":{...}} payload. Only the kind constant differs.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        UpdateMllpSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // ChangesJson must be non-null and must parse to a JSON object. Both checks run before any
        // envelope is built.
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, UpdateMllpSettingKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Same settingId/changes shape and checks as the MLLP overload, under the directory-file kind.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        UpdateDirectoryFileSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, UpdateDirectoryFileSettingKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Same shape as the other setting updates. Message type and template changes go through the
    /// separate combined command below.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        UpdateHttpSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, UpdateHttpSettingKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    // Atomic HTTP message-type + template-slot replacement: carries the
    // message-type change and the whole template replacement together in
    // ONE canonical identity.
    public static WorkflowCommandEnvelope Create(
        UpdateHttpMessageTypeAndTemplateV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // No JSON parsing happens here, so nothing in this payload is shape-checked.
        // templateProperty and template fall back to empty strings, while messageType is written
        // exactly as the command holds it.
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["messageType"] = command.MessageType,
            ["templateProperty"] = command.TemplateProperty ?? string.Empty,
            ["template"] = command.Template ?? string.Empty,
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, UpdateHttpMessageTypeAndTemplateKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Same settingId/changes pattern, under the web-service kind.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        UpdateWebServiceSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, UpdateWebServiceSettingKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        UpdateDatabaseSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, UpdateDatabaseSettingKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Same settingId/changes pattern, under the timer kind.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        UpdateTimerSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, UpdateTimerSettingKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        UpdateDicomSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, UpdateDicomSettingKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Same settingId/changes pattern, under the Azure Service Bus kind.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        UpdateAzureServiceBusSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, UpdateAzureServiceBusSettingKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        UpdateCodeActivitySettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, UpdateCodeActivitySettingKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Same settingId/changes pattern, under the custom-activity kind. ChangesJson here is a
    /// partial change set, while ChangeActivityType carries a whole replacement setting.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        UpdateCustomActivitySettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson),
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, UpdateCustomActivitySettingKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Builds the same payload shape and runs the same checks as
    /// CreateSimpleActivityTransformerMutation, with the error messages naming
    /// MutateActivityMappingV1.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        MutateActivityMappingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ExpectedActionsJson);
        ArgumentNullException.ThrowIfNull(command.MutationJson);

        // Passes only when the text parses to an array whose every element is an object. "[]"
        // passes because Any finds nothing, "[{},{}]" passes, and "[{},1]" or "{}" throws. The
        // exception is a JsonReaderException even when the JSON is well-formed but has the wrong
        // shape.
        if (WorkflowJsonSemantics.ParseToken(command.ExpectedActionsJson) is not Newtonsoft.Json.Linq.JArray expectedActions ||
            expectedActions.Any(action => action is not Newtonsoft.Json.Linq.JObject))
        {
            throw new Newtonsoft.Json.JsonReaderException("MutateActivityMappingV1 ExpectedActionsJson must contain an array of objects.");
        }

        // The mutation must be a single JSON object. An array or a bare value is rejected with the
        // same exception type.
        if (WorkflowJsonSemantics.ParseToken(command.MutationJson) is not Newtonsoft.Json.Linq.JObject mutation)
        {
            throw new Newtonsoft.Json.JsonReaderException("MutateActivityMappingV1 MutationJson must contain an object.");
        }

        // The tokens parsed above are embedded directly, so the payload carries nested JSON.
        // Re-serializing with Formatting.None turns any whitespace in the caller's text into
        // compact form.
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["transformerHostSettingId"] = command.TransformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions,
            ["mutation"] = mutation,
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, MutateActivityMappingKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// A twin of the mapping overload: same ids, same checks, same payload keys, but the variable
    /// kind and its own message text.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        MutateActivityVariableV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ExpectedActionsJson);
        ArgumentNullException.ThrowIfNull(command.MutationJson);

        if (WorkflowJsonSemantics.ParseToken(command.ExpectedActionsJson) is not Newtonsoft.Json.Linq.JArray expectedActions ||
            expectedActions.Any(action => action is not Newtonsoft.Json.Linq.JObject))
        {
            throw new Newtonsoft.Json.JsonReaderException("MutateActivityVariableV1 ExpectedActionsJson must contain an array of objects.");
        }

        if (WorkflowJsonSemantics.ParseToken(command.MutationJson) is not Newtonsoft.Json.Linq.JObject mutation)
        {
            throw new Newtonsoft.Json.JsonReaderException("MutateActivityVariableV1 MutationJson must contain an object.");
        }

        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["transformerHostSettingId"] = command.TransformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions,
            ["mutation"] = mutation,
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, MutateActivityVariableKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityAppendLineV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        // The command itself is null-checked here because its properties are read before the
        // helper runs. The helper then checks the two JSON strings.
        ArgumentNullException.ThrowIfNull(command);
        return CreateSimpleActivityTransformerMutation(
            command.ActivitySettingId,
            command.TransformerHostSettingId,
            command.ExpectedActionsJson,
            command.MutationJson,
            MutateActivityAppendLineKind,
            nameof(MutateActivityAppendLineV1),
            expectedSessionVersion,
            commandId);
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityNotificationV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The kind constant and nameof value decide what the envelope is and how any error message
        // reads. The payload shape is the shared one.
        return CreateSimpleActivityTransformerMutation(
            command.ActivitySettingId,
            command.TransformerHostSettingId,
            command.ExpectedActionsJson,
            command.MutationJson,
            MutateActivityNotificationKind,
            nameof(MutateActivityNotificationV1),
            expectedSessionVersion,
            commandId);
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityCommentV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        return CreateSimpleActivityTransformerMutation(
            command.ActivitySettingId,
            command.TransformerHostSettingId,
            command.ExpectedActionsJson,
            command.MutationJson,
            MutateActivityCommentKind,
            nameof(MutateActivityCommentV1),
            expectedSessionVersion,
            commandId);
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityForEachV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Same helper path, with the for-each kind and name.
        return CreateSimpleActivityTransformerMutation(
            command.ActivitySettingId,
            command.TransformerHostSettingId,
            command.ExpectedActionsJson,
            command.MutationJson,
            MutateActivityForEachKind,
            nameof(MutateActivityForEachV1),
            expectedSessionVersion,
            commandId);
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityConditionalV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        return CreateSimpleActivityTransformerMutation(
            command.ActivitySettingId,
            command.TransformerHostSettingId,
            command.ExpectedActionsJson,
            command.MutationJson,
            MutateActivityConditionalKind,
            nameof(MutateActivityConditionalV1),
            expectedSessionVersion,
            commandId);
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityCodeTransformerV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Same helper path. The code-transformer command supplies the same four fields as the
        // other simple mutations.
        return CreateSimpleActivityTransformerMutation(
            command.ActivitySettingId,
            command.TransformerHostSettingId,
            command.ExpectedActionsJson,
            command.MutationJson,
            MutateActivityCodeTransformerKind,
            nameof(MutateActivityCodeTransformerV1),
            expectedSessionVersion,
            commandId);
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityCustomTransformerV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        return CreateSimpleActivityTransformerMutation(
            command.ActivitySettingId,
            command.TransformerHostSettingId,
            command.ExpectedActionsJson,
            command.MutationJson,
            MutateActivityCustomTransformerKind,
            nameof(MutateActivityCustomTransformerV1),
            expectedSessionVersion,
            commandId);
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityFilterCriteriaV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        // All three JSON strings must be non-null. They are then checked in order: filters, then
        // transformers, then mutation. Input that is wrong in more than one place reports the
        // first failing check.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ExpectedFiltersJson);
        ArgumentNullException.ThrowIfNull(command.ExpectedTransformersJson);
        ArgumentNullException.ThrowIfNull(command.MutationJson);

        // Same array-of-objects rule as the expected actions elsewhere. An empty filter list is
        // accepted.
        if (WorkflowJsonSemantics.ParseToken(command.ExpectedFiltersJson) is not Newtonsoft.Json.Linq.JArray expectedFilters ||
            expectedFilters.Any(filter => filter is not Newtonsoft.Json.Linq.JObject))
        {
            throw new Newtonsoft.Json.JsonReaderException("MutateActivityFilterCriteriaV1 ExpectedFiltersJson must contain an array of objects.");
        }

        if (WorkflowJsonSemantics.ParseToken(command.ExpectedTransformersJson) is not Newtonsoft.Json.Linq.JArray expectedTransformers ||
            expectedTransformers.Any(action => action is not Newtonsoft.Json.Linq.JObject))
        {
            throw new Newtonsoft.Json.JsonReaderException("MutateActivityFilterCriteriaV1 ExpectedTransformersJson must contain an array of objects.");
        }

        if (WorkflowJsonSemantics.ParseToken(command.MutationJson) is not Newtonsoft.Json.Linq.JObject mutation)
        {
            throw new Newtonsoft.Json.JsonReaderException("MutateActivityFilterCriteriaV1 MutationJson must contain an object.");
        }

        // Uses filterHostSettingId instead of transformerHostSettingId, and carries both expected
        // lists next to the mutation.
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["filterHostSettingId"] = command.FilterHostSettingId.ToString(),
            ["expectedFilters"] = expectedFilters,
            ["expectedTransformers"] = expectedTransformers,
            ["mutation"] = mutation,
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            MutateActivityFilterCriteriaKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityFilterTransformerV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Rejects null, "" and whitespace-only text such as "  ". A family name must have at least
        // one non-space character.
        ArgumentException.ThrowIfNullOrWhiteSpace(command.TransformerFamily);
        ArgumentNullException.ThrowIfNull(command.MutationJson);

        // This command carries no expected-state arrays, so the mutation object is its only JSON
        // check.
        if (WorkflowJsonSemantics.ParseToken(command.MutationJson) is not Newtonsoft.Json.Linq.JObject mutation)
        {
            throw new Newtonsoft.Json.JsonReaderException("MutateActivityFilterTransformerV1 MutationJson must contain an object.");
        }

        // The family name is written as given, with no trimming. " X" and "X" are different
        // values.
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["filterHostSettingId"] = command.FilterHostSettingId.ToString(),
            ["transformerFamily"] = command.TransformerFamily,
            ["mutation"] = mutation,
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            MutateActivityFilterTransformerKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        MutateReceiverWorkflowVariableTransformerV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        // Five checks run before parsing: the command, a non-blank family, and three non-null JSON
        // strings.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentException.ThrowIfNullOrWhiteSpace(command.TransformerFamily);
        ArgumentNullException.ThrowIfNull(command.ExpectedReceiverJson);
        ArgumentNullException.ThrowIfNull(command.ExpectedActionsJson);
        ArgumentNullException.ThrowIfNull(command.MutationJson);

        // The expected receiver must be a single JSON object. An array here is rejected even if it
        // would pass the expected-actions check.
        if (WorkflowJsonSemantics.ParseToken(command.ExpectedReceiverJson) is not Newtonsoft.Json.Linq.JObject expectedReceiver)
        {
            throw new Newtonsoft.Json.JsonReaderException(
                "MutateReceiverWorkflowVariableTransformerV1 ExpectedReceiverJson must contain an object.");
        }

        if (WorkflowJsonSemantics.ParseToken(command.ExpectedActionsJson) is not Newtonsoft.Json.Linq.JArray expectedActions ||
            expectedActions.Any(action => action is not Newtonsoft.Json.Linq.JObject))
        {
            throw new Newtonsoft.Json.JsonReaderException(
                "MutateReceiverWorkflowVariableTransformerV1 ExpectedActionsJson must contain an array of objects.");
        }

        if (WorkflowJsonSemantics.ParseToken(command.MutationJson) is not Newtonsoft.Json.Linq.JObject mutation)
        {
            throw new Newtonsoft.Json.JsonReaderException(
                "MutateReceiverWorkflowVariableTransformerV1 MutationJson must contain an object.");
        }

        // Uses receiver-specific id keys, receiverSettingId and variableTransformerHostSettingId,
        // in place of activitySettingId and transformerHostSettingId.
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["receiverSettingId"] = command.ReceiverSettingId.ToString(),
            ["variableTransformerHostSettingId"] = command.VariableTransformerHostSettingId.ToString(),
            ["expectedReceiver"] = expectedReceiver,
            ["expectedActions"] = expectedActions,
            ["transformerFamily"] = command.TransformerFamily,
            ["mutation"] = mutation,
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            MutateReceiverWorkflowVariableTransformerKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Shared body for the seven mutations whose payload is activitySettingId,
    /// transformerHostSettingId, expectedActions and mutation. kind picks the wire identity and
    /// commandName is used only in error messages.
    /// </summary>
    private static WorkflowCommandEnvelope CreateSimpleActivityTransformerMutation(
        Guid activitySettingId,
        Guid transformerHostSettingId,
        string expectedActionsJson,
        string mutationJson,
        string kind,
        string commandName,
        long expectedSessionVersion,
        Guid? commandId)
    {
        // Guards the JSON strings that the overloads pass in without checking them.
        ArgumentNullException.ThrowIfNull(expectedActionsJson);
        ArgumentNullException.ThrowIfNull(mutationJson);

        if (WorkflowJsonSemantics.ParseToken(expectedActionsJson) is not Newtonsoft.Json.Linq.JArray expectedActions ||
            expectedActions.Any(action => action is not Newtonsoft.Json.Linq.JObject))
        {
            // For the comment command, the message reads "MutateActivityCommentV1
            // ExpectedActionsJson must contain an array of objects."
            throw new Newtonsoft.Json.JsonReaderException($"{commandName} ExpectedActionsJson must contain an array of objects.");
        }

        if (WorkflowJsonSemantics.ParseToken(mutationJson) is not Newtonsoft.Json.Linq.JObject mutation)
        {
            throw new Newtonsoft.Json.JsonReaderException($"{commandName} MutationJson must contain an object.");
        }

        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["activitySettingId"] = activitySettingId.ToString(),
            ["transformerHostSettingId"] = transformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions,
            ["mutation"] = mutation,
        };
        // Whatever kind the caller passes is stored as is. The overloads above pass only the
        // matching Mutate kind constants.
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, kind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        ManageWorkflowNamedTemplateV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The payload is built entirely by WorkflowNamedTemplateSemantics.CreatePayload. This
        // overload checks only that the command is not null.
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            ManageWorkflowNamedTemplateKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            WorkflowNamedTemplateSemantics.CreatePayload(command)
                .ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        SetWorkflowTemplateTextV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A null Text is rejected, but an empty string is accepted and stored as "".
        ArgumentNullException.ThrowIfNull(command.Text);
        // The slot is written as the text of its ToString, whereas activityKind in
        // AddActivityAfter is written as a number.
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["templateSlot"] = command.Slot.ToString(),
            ["text"] = command.Text,
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion, SetWorkflowTemplateTextKind, commandId ?? Guid.NewGuid(),
            expectedSessionVersion, payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        InsertReceiverHl7V2BindingIntoSenderTemplateV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Six properties are null-checked here before the payload builder reads any of them. Empty
        // values pass these checks.
        ArgumentNullException.ThrowIfNull(command.SourcePath);
        ArgumentNullException.ThrowIfNull(command.SourceDescription);
        ArgumentNullException.ThrowIfNull(command.SourceSample);
        ArgumentNullException.ThrowIfNull(command.SourceNamespaces);
        ArgumentNullException.ThrowIfNull(command.ExpectedTemplateText);
        ArgumentNullException.ThrowIfNull(command.ReplacementText);

        // WorkflowTemplateBindingDropSemantics builds the payload. This overload adds only the
        // kind, the id and the version around it.
        var payload = WorkflowTemplateBindingDropSemantics.CreatePublicPayload(command);
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            InsertReceiverHl7V2BindingIntoSenderTemplateKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Newtonsoft.Json.Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        InsertReceiverHl7V2BindingsIntoSenderTemplateBatchV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Only the Bindings collection itself is null-checked here. The batch payload is built by
        // WorkflowTemplateBindingDropSemantics.CreatePublicBatchPayload.
        ArgumentNullException.ThrowIfNull(command.Bindings);

        var payload = WorkflowTemplateBindingDropSemantics.CreatePublicBatchPayload(command);
        // The batch keeps its own kind separate from the single-binding insert, so one envelope
        // carries every binding in the batch.
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            InsertReceiverHl7V2BindingsIntoSenderTemplateBatchKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Newtonsoft.Json.Formatting.None));
    }
}
