/*
 * Builds immutable, versioned envelopes for workflow edit commands. Each Create overload takes one
 * typed command, checks its required inputs and turns it into a compact JSON payload object. It
 * then wraps that payload with a kind string, the current schema version, a command id and the
 * caller's expected session version. Inputs given as JSON text are parsed while the envelope is
 * built, so through these overloads malformed or wrongly shaped JSON fails with an exception
 * before an envelope exists. Seven transformer-mutation overloads share one private helper, the
 * named-template and binding overloads hand payload building to other semantics classes, and the
 * rest build their payload inline. The payload is stored only as text, and GetPayloadClone
 * re-parses it for readers.
 */
using System;
using System.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// State is set once by the internal constructor and exposed through getter-only properties, so an
/// instance cannot change after it is created; outside code gets instances through the Create
/// overloads.
/// </summary>
public sealed class WorkflowCommandEnvelope
{
    /// <summary>
    /// Each Create overload stamps exactly one of these kind strings on its envelope. The shared
    /// helper receives its kind from its caller instead of choosing one itself. All of the strings
    /// end in a .v1 suffix, matching CurrentSchemaVersion.
    /// </summary>
    public const string MutateWorkflowConditionSetKind = "workflow.mutateConditionSet.v1";
    /// <summary>
    /// Every Create overload passes this value as SchemaVersion. The constructor itself accepts any
    /// integer, so an envelope with a different version can only come from code that calls the
    /// internal constructor directly.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public const string SetWorkflowNameKind = "workflow.setWorkflowName.v1";
    public const string SetWorkflowSaveNoteKind = "workflow.setWorkflowSaveNote.v1";
    public const string SetDocumentationNoteKind = "workflow.setDocumentationNote.v1";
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
    public const string ManageWorkflowNamedTemplateKind = "workflow.manageNamedTemplate.v1";
    public const string InsertReceiverHl7V2BindingIntoSenderTemplateKind = "workflow.insertReceiverHl7V2BindingIntoSenderTemplate.v1";
    public const string InsertReceiverHl7V2BindingsIntoSenderTemplateBatchKind = "workflow.insertReceiverHl7V2BindingsIntoSenderTemplateBatch.v1";
    /// <summary>
    /// The payload is held as compact JSON text rather than as a token, so the envelope never
    /// shares a mutable JSON tree with anyone; readers get a fresh tree from GetPayloadClone.
    /// </summary>
    private readonly string payloadJson;

    /// <summary>
    /// Nulls are normalised here: a null kind becomes an empty string and a null payload becomes
    /// "{}", so Kind and PayloadJson never return null. The schema version, command id and expected
    /// session version are stored exactly as given, without any range or emptiness check.
    /// </summary>
    internal WorkflowCommandEnvelope(int schemaVersion, string kind, Guid commandId, long expectedSessionVersion, string payloadJson)
    {
        SchemaVersion = schemaVersion;
        Kind = kind ?? string.Empty;
        CommandId = commandId;
        ExpectedSessionVersion = expectedSessionVersion;
        this.payloadJson = payloadJson ?? "{}";
    }

    public int SchemaVersion { get; }
    public string Kind { get; }
    public Guid CommandId { get; }
    /// <summary>
    /// Stored unchanged from the Create call; nothing in this class compares it with any session
    /// state.
    /// </summary>
    public long ExpectedSessionVersion { get; }
    /// <summary>
    /// Returns the same stored text on every call; callers who want a JSON tree should use
    /// GetPayloadClone instead of parsing this themselves.
    /// </summary>
    public string PayloadJson => payloadJson;

    /// <summary>
    /// Parses the stored text on each call and deep-clones the result, so each caller owns its own
    /// token. Editing that token changes neither PayloadJson nor any other caller's copy, whatever
    /// ParseToken does internally.
    /// </summary>
    public JToken GetPayloadClone() => WorkflowJsonSemantics.ParseToken(payloadJson).DeepClone();

    /// <summary>
    /// Unlike the other overloads, nested JSON here goes straight through JObject.Parse and
    /// JArray.Parse. ExpectedOwnerJson must therefore be object text, and CriteriaJson, when
    /// present, must be array text; for example "[]" as the owner throws JsonReaderException. Guids
    /// use the "D" format, the hyphenated 8-4-4-4-12 form.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        MutateWorkflowConditionSetV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Every key is written even when its value is missing. A null ReuseSetId or CriteriaJson
        // becomes JSON null rather than a dropped key, so this payload always carries the same
        // thirteen keys.
        var payload = new JObject
        {
            ["ownerSettingId"] = command.OwnerSettingId.ToString("D"),
            ["expectedOwner"] = JObject.Parse(command.ExpectedOwnerJson),
            ["action"] = command.Action,
            ["groupIndex"] = command.GroupIndex,
            ["reuseSetId"] = command.ReuseSetId?.ToString("D"),
            ["criteria"] = command.CriteriaJson is null ? null : JArray.Parse(command.CriteriaJson),
            ["conjunction"] = command.Conjunction,
            ["customName"] = command.CustomName,
            ["description"] = command.Description,
            ["collectionName"] = command.CollectionName,
            ["conditionalActionIndex"] = command.ConditionalActionIndex,
            ["criterionIndex"] = command.CriterionIndex,
            ["targetGapIndex"] = command.TargetGapIndex
        };
        // A new Guid is drawn only when no command id is supplied; a supplied id is kept as is.
        // Callers that need to repeat a command under the same identity must pass its id
        // explicitly.
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            MutateWorkflowConditionSetKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        SetWorkflowNameV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A null name is written as an empty string, so the payload always holds a string; empty
        // or whitespace names are not rejected here.
        var payload = new JObject { ["name"] = command.Name ?? string.Empty };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            SetWorkflowNameKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        SetWorkflowSaveNoteV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Same rule as the name: a null note is written as an empty string rather than JSON null.
        var payload = new JObject { ["note"] = command.Note ?? string.Empty };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            SetWorkflowSaveNoteKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        SetDocumentationNoteV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Only Text is coalesced to an empty string. ProjectContext is written exactly as the
        // command holds it, with no default applied.
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString("D"),
            ["projectContext"] = command.ProjectContext,
            ["text"] = command.Text ?? string.Empty
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            SetDocumentationNoteKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        SetActivityDisabledV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Two keys only. The disabled flag is copied as given, and nothing at envelope build time
        // checks that the setting exists or its current state.
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["disabled"] = command.Disabled
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            SetActivityDisabledKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        MoveActivityV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Both neighbour keys are always present. The pattern match turns each optional id into
        // its string, or picks an explicit JValue.CreateNull when the id is absent. For example, a
        // move with only AfterSettingId set yields beforeSettingId as null and afterSettingId
        // holding that id's text.
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["beforeSettingId"] = command.BeforeSettingId?.ToString() is { } beforeSettingId
                ? new JValue(beforeSettingId)
                : JValue.CreateNull(),
            ["afterSettingId"] = command.AfterSettingId?.ToString() is { } afterSettingId
                ? new JValue(afterSettingId)
                : JValue.CreateNull()
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            MoveActivityKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        AddActivityAfterV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The two ids are always written, while the optional parts below are added only when
        // present, so the set of keys varies from one payload to the next.
        var payload = new JObject
        {
            ["anchorSettingId"] = command.AnchorSettingId.ToString(),
            ["newActivitySettingId"] = command.NewActivitySettingId.ToString()
        };
        // MllpSender is left out, and every other kind is written as its integer enum value, so an
        // absent activityKind is the only trace of MllpSender. Anything reading this payload must
        // map a missing key back to that kind to recover the original command.
        if (command.ActivityKind != WorkflowBuiltInActivityKind.MllpSender)
        {
            payload["activityKind"] = (int)command.ActivityKind;
        }
        // Written only when the command has a value, so a missing message type shows up as an
        // absent key rather than as JSON null.
        if (command.InitialMessageType.HasValue)
        {
            payload["initialMessageType"] = command.InitialMessageType.Value;
        }
        // A present CustomActivitySettingJson must be a JSON object; an array, a scalar or
        // malformed text makes ParseObject throw. A null one leaves the key out of the payload.
        if (command.CustomActivitySettingJson is not null)
        {
            payload["customActivitySetting"] = WorkflowJsonSemantics.ParseObject(command.CustomActivitySettingJson);
        }
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            AddActivityAfterKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        DeleteActivityV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        var payload = new JObject { ["settingId"] = command.SettingId.ToString() };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            DeleteActivityKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        ChangeActivityTypeV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // ReplacementSettingJson is required here, unlike the optional custom setting of
        // AddActivityAfter. A null throws ArgumentNullException before any parsing happens, and
        // non-object text fails inside ParseObject.
        ArgumentNullException.ThrowIfNull(command.ReplacementSettingJson);
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["replacementSetting"] = WorkflowJsonSemantics.ParseObject(command.ReplacementSettingJson)
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            ChangeActivityTypeKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    /// <summary>
    /// The Update…Setting overloads from here down to the custom-activity one, except the HTTP
    /// message-type overload, build the same two-key shape: settingId plus a changes object parsed
    /// from ChangesJson. They differ only in the kind they stamp.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        UpdateMllpSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The null check comes before parsing, so a missing ChangesJson is reported as
        // ArgumentNullException rather than as a JSON error.
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        // changes is inserted as a parsed object, so it appears in the payload as nested JSON and
        // not as an escaped string; "{}" is accepted and yields an empty changes object.
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson)
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            UpdateMllpSettingKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        UpdateDirectoryFileSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson)
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            UpdateDirectoryFileSettingKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    /// <summary>
    /// Same shape and checks as the MLLP update; only the kind differs.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        UpdateHttpSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson)
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            UpdateHttpSettingKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    /// <summary>
    /// Unlike the other HTTP update, this overload does no JSON parsing. TemplateProperty and
    /// Template are plain strings, with nulls written as empty strings, and MessageType is written
    /// as given.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        UpdateHttpMessageTypeAndTemplateV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["messageType"] = command.MessageType,
            ["templateProperty"] = command.TemplateProperty ?? string.Empty,
            ["template"] = command.Template ?? string.Empty
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            UpdateHttpMessageTypeAndTemplateKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        UpdateWebServiceSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson)
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            UpdateWebServiceSettingKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        UpdateDatabaseSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson)
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            UpdateDatabaseSettingKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        UpdateTimerSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson)
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            UpdateTimerSettingKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        UpdateDicomSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson)
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            UpdateDicomSettingKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        UpdateAzureServiceBusSettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson)
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            UpdateAzureServiceBusSettingKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    /// <summary>
    /// Changes go through the same object check as the other settings, so any value, including code
    /// text, must arrive as a property inside a JSON object and not as a bare string.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        UpdateCodeActivitySettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson)
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            UpdateCodeActivitySettingKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        UpdateCustomActivitySettingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ChangesJson);
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["changes"] = WorkflowJsonSemantics.ParseObject(command.ChangesJson)
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            UpdateCustomActivitySettingKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityMappingV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        // All three null checks run before any parsing, so a null input is reported as
        // ArgumentNullException and never as a JSON error.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ExpectedActionsJson);
        ArgumentNullException.ThrowIfNull(command.MutationJson);

        // ExpectedActionsJson must parse to an array in which every element is an object; an empty
        // array passes because Any finds nothing. For example "[]" and "[{}]" pass, while "[{},
        // 1]" and "{}" throw JsonReaderException, with a message naming MutateActivityMappingV1
        // and the property through nameof.
        if (WorkflowJsonSemantics.ParseToken(command.ExpectedActionsJson) is not JArray expectedActions ||
            expectedActions.Any(action => action is not JObject))
        {
            throw new JsonReaderException(
                $"{nameof(MutateActivityMappingV1)} {nameof(MutateActivityMappingV1.ExpectedActionsJson)} " +
                "must contain an array of objects.");
        }

        // The mutation is checked only after the expected actions, so when both inputs are bad the
        // expected-actions message is the one raised.
        if (WorkflowJsonSemantics.ParseToken(command.MutationJson) is not JObject mutation)
        {
            throw new JsonReaderException(
                $"{nameof(MutateActivityMappingV1)} {nameof(MutateActivityMappingV1.MutationJson)} must contain an object.");
        }

        // The tokens parsed during validation are inserted directly, so each input string is
        // parsed once. The envelope still keeps only the re-serialised text.
        var payload = new JObject
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["transformerHostSettingId"] = command.TransformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions,
            ["mutation"] = mutation
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            MutateActivityMappingKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    /// <summary>
    /// Same null checks, validation order and payload shape as the mapping overload, written inline
    /// rather than through CreateSimpleActivityTransformerMutation. The only difference in output
    /// is the kind.
    /// </summary>
    public static WorkflowCommandEnvelope Create(
        MutateActivityVariableV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ExpectedActionsJson);
        ArgumentNullException.ThrowIfNull(command.MutationJson);

        if (WorkflowJsonSemantics.ParseToken(command.ExpectedActionsJson) is not JArray expectedActions ||
            expectedActions.Any(action => action is not JObject))
        {
            throw new JsonReaderException(
                $"{nameof(MutateActivityVariableV1)} {nameof(MutateActivityVariableV1.ExpectedActionsJson)} " +
                "must contain an array of objects.");
        }

        if (WorkflowJsonSemantics.ParseToken(command.MutationJson) is not JObject mutation)
        {
            throw new JsonReaderException(
                $"{nameof(MutateActivityVariableV1)} {nameof(MutateActivityVariableV1.MutationJson)} " +
                "must contain an object.");
        }

        var payload = new JObject
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["transformerHostSettingId"] = command.TransformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions,
            ["mutation"] = mutation
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            MutateActivityVariableKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityAppendLineV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Delegates to the shared helper and passes the command's type name for error messages.
        // The null check on the command must run first, because its properties are read to build
        // the argument list.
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
        // Identical to the append-line path apart from the kind and the name used in messages.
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
        // Routed through the same helper, so a conditional mutation is validated only for shape
        // here: array of objects plus one object, with no check on what those objects contain.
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
        // The last of the seven overloads that share the helper; the JSON it produces has the same
        // four keys as the mapping payload.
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
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.ExpectedFiltersJson);
        ArgumentNullException.ThrowIfNull(command.ExpectedTransformersJson);
        ArgumentNullException.ThrowIfNull(command.MutationJson);

        // Three inputs are validated in order: filters array, transformers array, then mutation
        // object, and the first one that fails decides the message. Either array may be empty.
        if (WorkflowJsonSemantics.ParseToken(command.ExpectedFiltersJson) is not JArray expectedFilters ||
            expectedFilters.Any(filter => filter is not JObject))
        {
            throw new JsonReaderException(
                $"{nameof(MutateActivityFilterCriteriaV1)} {nameof(MutateActivityFilterCriteriaV1.ExpectedFiltersJson)} " +
                "must contain an array of objects.");
        }

        if (WorkflowJsonSemantics.ParseToken(command.ExpectedTransformersJson) is not JArray expectedTransformers ||
            expectedTransformers.Any(action => action is not JObject))
        {
            throw new JsonReaderException(
                $"{nameof(MutateActivityFilterCriteriaV1)} {nameof(MutateActivityFilterCriteriaV1.ExpectedTransformersJson)} " +
                "must contain an array of objects.");
        }

        if (WorkflowJsonSemantics.ParseToken(command.MutationJson) is not JObject mutation)
        {
            throw new JsonReaderException(
                $"{nameof(MutateActivityFilterCriteriaV1)} {nameof(MutateActivityFilterCriteriaV1.MutationJson)} " +
                "must contain an object.");
        }

        // Keys the target host as filterHostSettingId rather than transformerHostSettingId, and
        // carries both expected lists side by side.
        var payload = new JObject
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["filterHostSettingId"] = command.FilterHostSettingId.ToString(),
            ["expectedFilters"] = expectedFilters,
            ["expectedTransformers"] = expectedTransformers,
            ["mutation"] = mutation
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            MutateActivityFilterCriteriaKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        MutateActivityFilterTransformerV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // ThrowIfNullOrWhiteSpace throws ArgumentNullException for null and ArgumentException for
        // empty or whitespace text, so a family such as "  " is rejected before the mutation is
        // parsed.
        ArgumentException.ThrowIfNullOrWhiteSpace(command.TransformerFamily);
        ArgumentNullException.ThrowIfNull(command.MutationJson);

        if (WorkflowJsonSemantics.ParseToken(command.MutationJson) is not JObject mutation)
        {
            throw new JsonReaderException(
                $"{nameof(MutateActivityFilterTransformerV1)} {nameof(MutateActivityFilterTransformerV1.MutationJson)} " +
                "must contain an object.");
        }

        // Unlike the other mutation overloads, there is no expected-actions list here. The family
        // string is written as given, with no trimming.
        var payload = new JObject
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["filterHostSettingId"] = command.FilterHostSettingId.ToString(),
            ["transformerFamily"] = command.TransformerFamily,
            ["mutation"] = mutation
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            MutateActivityFilterTransformerKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        MutateReceiverWorkflowVariableTransformerV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentException.ThrowIfNullOrWhiteSpace(command.TransformerFamily);
        ArgumentNullException.ThrowIfNull(command.ExpectedReceiverJson);
        ArgumentNullException.ThrowIfNull(command.ExpectedActionsJson);
        ArgumentNullException.ThrowIfNull(command.MutationJson);

        // expectedReceiver must be a single object, not an array. The checks run receiver, then
        // actions, then mutation, so the receiver error wins when several inputs are bad.
        if (WorkflowJsonSemantics.ParseToken(command.ExpectedReceiverJson) is not JObject expectedReceiver)
        {
            throw new JsonReaderException(
                $"{nameof(MutateReceiverWorkflowVariableTransformerV1)} " +
                $"{nameof(MutateReceiverWorkflowVariableTransformerV1.ExpectedReceiverJson)} " +
                "must contain an object.");
        }

        if (WorkflowJsonSemantics.ParseToken(command.ExpectedActionsJson) is not JArray expectedActions ||
            expectedActions.Any(action => action is not JObject))
        {
            throw new JsonReaderException(
                $"{nameof(MutateReceiverWorkflowVariableTransformerV1)} " +
                $"{nameof(MutateReceiverWorkflowVariableTransformerV1.ExpectedActionsJson)} " +
                "must contain an array of objects.");
        }

        if (WorkflowJsonSemantics.ParseToken(command.MutationJson) is not JObject mutation)
        {
            throw new JsonReaderException(
                $"{nameof(MutateReceiverWorkflowVariableTransformerV1)} " +
                $"{nameof(MutateReceiverWorkflowVariableTransformerV1.MutationJson)} " +
                "must contain an object.");
        }

        // Six keys. The ids are named receiverSettingId and variableTransformerHostSettingId, not
        // the activity and host names that the activity-level mutations use.
        var payload = new JObject
        {
            ["receiverSettingId"] = command.ReceiverSettingId.ToString(),
            ["variableTransformerHostSettingId"] = command.VariableTransformerHostSettingId.ToString(),
            ["expectedReceiver"] = expectedReceiver,
            ["expectedActions"] = expectedActions,
            ["transformerFamily"] = command.TransformerFamily,
            ["mutation"] = mutation
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            MutateReceiverWorkflowVariableTransformerKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    /// <summary>
    /// Shared by the seven simple transformer-mutation overloads. It repeats the inline validation
    /// of the mapping overload but takes the kind and the command name from the caller, so a wrong
    /// kind passed here goes straight into the envelope.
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
        // The JSON inputs are null-checked here rather than by the callers, which only check the
        // command object itself.
        ArgumentNullException.ThrowIfNull(expectedActionsJson);
        ArgumentNullException.ThrowIfNull(mutationJson);

        if (WorkflowJsonSemantics.ParseToken(expectedActionsJson) is not JArray expectedActions ||
            expectedActions.Any(action => action is not JObject))
        {
            // The property names in these messages are literal text, while the inline overloads
            // use nameof; commandName supplies the type name at the front.
            throw new JsonReaderException($"{commandName} ExpectedActionsJson must contain an array of objects.");
        }

        if (WorkflowJsonSemantics.ParseToken(mutationJson) is not JObject mutation)
        {
            throw new JsonReaderException($"{commandName} MutationJson must contain an object.");
        }

        // The Guid ids use the parameterless ToString, which yields the same hyphenated text as
        // the "D" format used in the condition-set payload.
        var payload = new JObject
        {
            ["activitySettingId"] = activitySettingId.ToString(),
            ["transformerHostSettingId"] = transformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions,
            ["mutation"] = mutation
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            kind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        ManageWorkflowNamedTemplateV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        // The payload comes entirely from WorkflowNamedTemplateSemantics.CreatePayload; this
        // overload adds no checks on the command's content beyond its own null check.
        ArgumentNullException.ThrowIfNull(command);
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            ManageWorkflowNamedTemplateKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            WorkflowNamedTemplateSemantics.CreatePayload(command).ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        SetWorkflowTemplateTextV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Text must be non-null, unlike the name and note setters that coalesce to empty; an empty
        // string is still accepted.
        ArgumentNullException.ThrowIfNull(command.Text);
        // The slot is written through ToString, so the payload carries its text form rather than a
        // raw value.
        var payload = new JObject
        {
            ["settingId"] = command.SettingId.ToString(),
            ["templateSlot"] = command.Slot.ToString(),
            ["text"] = command.Text
        };
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            SetWorkflowTemplateTextKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        InsertReceiverHl7V2BindingIntoSenderTemplateV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        // Each of the six inputs is checked for null up front, so CreatePublicPayload only
        // receives commands where none of them is null; empty values are not rejected here.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.SourcePath);
        ArgumentNullException.ThrowIfNull(command.SourceDescription);
        ArgumentNullException.ThrowIfNull(command.SourceSample);
        ArgumentNullException.ThrowIfNull(command.SourceNamespaces);
        ArgumentNullException.ThrowIfNull(command.ExpectedTemplateText);
        ArgumentNullException.ThrowIfNull(command.ReplacementText);

        // The payload's shape is decided by WorkflowTemplateBindingDropSemantics; this overload
        // only wraps it with the single-binding kind.
        var payload = WorkflowTemplateBindingDropSemantics.CreatePublicPayload(command);
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            InsertReceiverHl7V2BindingIntoSenderTemplateKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }

    public static WorkflowCommandEnvelope Create(
        InsertReceiverHl7V2BindingsIntoSenderTemplateBatchV1 command,
        long expectedSessionVersion,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Only the Bindings collection itself is checked for null. An empty collection or a null
        // entry is not rejected by this overload before the batch payload is built.
        ArgumentNullException.ThrowIfNull(command.Bindings);

        // Built by the batch counterpart of the single-binding payload method and stamped with the
        // batch kind, so single and batch insertions can be told apart by Kind alone.
        var payload = WorkflowTemplateBindingDropSemantics.CreatePublicBatchPayload(command);
        return new WorkflowCommandEnvelope(
            CurrentSchemaVersion,
            InsertReceiverHl7V2BindingsIntoSenderTemplateBatchKind,
            commandId ?? Guid.NewGuid(),
            expectedSessionVersion,
            payload.ToString(Formatting.None));
    }
}
