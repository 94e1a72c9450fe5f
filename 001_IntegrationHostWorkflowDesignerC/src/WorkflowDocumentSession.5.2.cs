/*
 * Turns settings-update and activity-mutation command envelopes into previews. Each preview method
 * first runs the matching semantics type's reader over the envelope payload. If the reader fails,
 * the method returns a Rejected preview with a payload-invalid diagnostic. Otherwise that type's
 * Build computes a change set and a candidate state from the session's `state` field and the
 * command's identity. The build status is then mapped onto WorkflowCommandPreviewStatus through
 * CreatePreview, either inline or through a shared helper for the simple and paired transformer
 * kinds. None of these methods assigns to `state`.
 */
using System.Text.Json;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using DravaZo.WorkflowExpressions;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Previews an UpdateHttpSettingV1 command for a single activity. The reader supplies the
    /// activity id and the settings value, and HttpSettingSemantics.Build decides whether they
    /// change anything.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateHttpSetting(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // A false return from the reader stops the method here, so Build only ever receives an
        // activity id and settings that the reader accepted.
        if (!HttpSettingSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var activityId, out var settings))
        {
            // Rejected previews carry no change set and no candidate state. Every kind in this
            // file uses the same diagnostic code, "command.payload.invalid", and only the message
            // text names the command kind.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "UpdateHttpSettingV1 payload is invalid.")]);
        }

        // Build gets the parsed values and the raw PayloadJson text. It also gets the command id,
        // kind and history group id, so it knows both the typed settings and the envelope they
        // came from.
        var result = HttpSettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            activityId,
            settings);

        // Ready maps to a Ready preview only when ChangeSet and CandidateState are both non-null.
        // A Ready result missing either one fails the guard and falls to the discard arm, which
        // rejects it with the build's own Diagnostic. NoChange gives a preview with no change set,
        // no state and an empty diagnostic list. Every other status is rejected.
        return result.Status switch
        {
            HttpSettingBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            HttpSettingBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }

    /// <summary>
    /// Previews UpdateHttpMessageTypeAndTemplateV1. This command sets three HTTP values for one
    /// activity in a single step: the message type, the HL7 listener type and the HL7 template.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateHttpMessageTypeAndTemplate(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // All four values come from one reader call. A single false rejects the whole command, so
        // Build never works with only some of the three values.
        if (!HttpSettingSemantics.TryReadMessageTypeAndTemplatePayload(
                envelope.GetPayloadClone(),
                out var activityId,
                out var httpMessageType,
                out var hl7ListenerType,
                out var hl7Template))
        {
            // The rejection has the same shape as every other reader failure here. Only the
            // message differs, naming this command kind so the caller can tell which payload
            // failed.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "UpdateHttpMessageTypeAndTemplateV1 payload is invalid.")]);
        }

        // Calls BuildMessageTypeAndTemplate rather than Build, but the result still uses
        // HttpSettingBuildStatus. It therefore goes through the same three outcomes as the general
        // HTTP settings preview.
        var result = HttpSettingSemantics.BuildMessageTypeAndTemplate(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            activityId,
            httpMessageType,
            hl7ListenerType,
            hl7Template);

        // A Ready preview takes its diagnostics from the candidate state's projection, so it may
        // still carry diagnostics. The build result's own Diagnostic is used only on the rejected
        // path.
        return result.Status switch
        {
            HttpSettingBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            HttpSettingBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }

    /// <summary>
    /// Previews UpdateWebServiceSettingV1 for one activity. It follows the same read, build and map
    /// sequence as the HTTP settings preview, but uses WebServiceSettingSemantics and its own
    /// status enum.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateWebServiceSetting(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // The out parameters keep the same names as in the other settings previews, but their
        // types belong to WebServiceSettingSemantics. They cannot be passed to a different
        // semantics type's Build.
        if (!WebServiceSettingSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var activityId, out var settings))
        {
            // Rejects with no candidate state, so a failed read yields no projection diagnostics,
            // only the single payload-invalid entry.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "UpdateWebServiceSettingV1 payload is invalid.")]);
        }

        // The session's current `state` is the baseline Build compares against. Whether the result
        // is Ready or NoChange therefore depends on what the session holds when this preview runs,
        // not only on the payload.
        var result = WebServiceSettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            activityId,
            settings);

        // The null checks on the Ready arm matter because that arm reads
        // result.CandidateState.Projection. Without them, a Ready result with no candidate would
        // throw here instead of becoming a Rejected preview.
        return result.Status switch
        {
            WebServiceSettingBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            WebServiceSettingBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }

    /// <summary>
    /// Previews UpdateDatabaseSettingV1. The payload is read by DatabaseSettingSemantics and the
    /// outcome is built from the session state, the same way as the other per-kind settings
    /// previews.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateDatabaseSetting(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // Only the reader's boolean is checked. The activity id and settings it produces are used
        // only after a true return.
        if (!DatabaseSettingSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var activityId, out var settings))
        {
            // Same rejection shape as the other kinds, with the message naming
            // UpdateDatabaseSettingV1.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "UpdateDatabaseSettingV1 payload is invalid.")]);
        }

        // Like the other settings builders, this one receives PayloadJson alongside the parsed
        // settings. The mutation previews further down do not pass the raw JSON.
        var result = DatabaseSettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            activityId,
            settings);

        // DatabaseSettingBuildStatus is mapped the same way as the other settings enums. Ready
        // needs both a change set and a candidate, NoChange returns empty, and any other value is
        // Rejected with result.Diagnostic.
        return result.Status switch
        {
            DatabaseSettingBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            DatabaseSettingBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }

    /// <summary>
    /// Previews UpdateTimerSettingV1 for one activity, using TimerSettingSemantics for both reading
    /// and building.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateTimerSetting(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // The reader decides what counts as a valid timer payload. This method only turns a false
        // return into a rejection.
        if (!TimerSettingSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var activityId, out var settings))
        {
            // The early return skips Build entirely. An invalid payload is reported without
            // looking at the session state.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "UpdateTimerSettingV1 payload is invalid.")]);
        }

        // The history group id from the options is passed through unchanged, so previews made with
        // the same options share that group value.
        var result = TimerSettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            activityId,
            settings);

        // When Ready, both the change set and the candidate state go into CreatePreview. In the
        // NoChange and Rejected cases, both are null.
        return result.Status switch
        {
            TimerSettingBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            TimerSettingBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }

    /// <summary>
    /// Previews UpdateDicomSettingV1. The flow matches the other settings previews, but reading and
    /// building go through DicomSettingSemantics.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateDicomSetting(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // Reads the activity id and settings in one call. A false return rejects the command
        // before any state is consulted.
        if (!DicomSettingSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var activityId, out var settings))
        {
            // Rejects with the generic payload-invalid code and a message naming this kind.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "UpdateDicomSettingV1 payload is invalid.")]);
        }

        // Build gets the command id and kind from the envelope and the history group id from the
        // options. The activity id and settings come from the reader.
        var result = DicomSettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            activityId,
            settings);

        // Ready with a missing change set or candidate falls into the discard arm. That case is
        // reported with the build's Diagnostic, not the candidate projection's diagnostics.
        return result.Status switch
        {
            DicomSettingBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            DicomSettingBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }

    /// <summary>
    /// Previews UpdateAzureServiceBusSettingV1 for one activity, using the same read, build and map
    /// pattern as the other settings kinds.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateAzureServiceBusSetting(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // Parsing is delegated to AzureServiceBusSettingSemantics, which defines what a valid
        // payload for this kind is.
        if (!AzureServiceBusSettingSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var activityId, out var settings))
        {
            // The rejection carries exactly one diagnostic, built by this class's Diagnostic
            // helper.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "UpdateAzureServiceBusSettingV1 payload is invalid.")]);
        }

        // Build works against the session's current `state`. Two previews of the same envelope can
        // differ if the state changes between them.
        var result = AzureServiceBusSettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            activityId,
            settings);

        // NoChange passes an empty collection rather than null for diagnostics, so callers always
        // receive a list.
        return result.Status switch
        {
            AzureServiceBusSettingBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            AzureServiceBusSettingBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }

    /// <summary>
    /// Previews UpdateCodeActivitySettingV1, the settings update for code activities. The
    /// code-transformer mutation further down is a separate command.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateCodeActivitySetting(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // The reader returns the activity id and the settings. Only a true return reaches Build.
        if (!CodeActivitySettingSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var activityId, out var settings))
        {
            // Rejects with the message naming UpdateCodeActivitySettingV1.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "UpdateCodeActivitySettingV1 payload is invalid.")]);
        }

        // Passes the same seven arguments as the other settings builders: state, command id, kind,
        // raw payload JSON, history group id, activity id and settings.
        var result = CodeActivitySettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            activityId,
            settings);

        // Ready requires both the change set and the candidate state. Every other outcome except
        // NoChange is rejected with result.Diagnostic.
        return result.Status switch
        {
            CodeActivitySettingBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            CodeActivitySettingBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }

    /// <summary>
    /// Previews UpdateCustomActivitySettingV1 through CustomActivitySettingSemantics, using the
    /// same read, build and map sequence.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateCustomActivitySetting(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // Rejects straight away if the reader cannot produce an activity id and settings.
        if (!CustomActivitySettingSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var activityId, out var settings))
        {
            // Same shape as the other rejections, with the message naming this kind.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "UpdateCustomActivitySettingV1 payload is invalid.")]);
        }

        // Build gets the raw PayloadJson as well as the parsed settings, like every settings
        // preview in this file.
        var result = CustomActivitySettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            activityId,
            settings);

        // The Ready preview's diagnostics come from the candidate state's projection. Rejected
        // previews carry only the build result's single Diagnostic.
        return result.Status switch
        {
            CustomActivitySettingBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            CustomActivitySettingBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }

    /// <summary>
    /// Previews MutateActivityMappingV1. The reader produces a single payload object instead of an
    /// activity id and a settings pair.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityMapping(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // The whole mutation is read into one payload value, so any details beyond it are left to
        // ActivityMappingMutationSemantics.
        if (!ActivityMappingMutationSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var payload))
        {
            // Rejects with the message naming MutateActivityMappingV1.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "MutateActivityMappingV1 payload is invalid.")]);
        }

        // Unlike the settings builders, this Build gets no PayloadJson. It works only from the
        // parsed payload, the command id, the kind and the history group id.
        var result = ActivityMappingMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            payload);

        // Same three-way mapping as elsewhere, using ActivityMappingMutationBuildStatus. A Ready
        // result missing either its change set or its candidate state is rejected.
        return result.Status switch
        {
            ActivityMappingMutationBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            ActivityMappingMutationBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }

    /// <summary>
    /// Previews MutateActivityVariableV1. Like the mapping mutation, it reads one payload object
    /// and passes no raw JSON to Build.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityVariable(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // A false return from the reader skips Build and rejects the command.
        if (!ActivityVariableMutationSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var payload))
        {
            // Rejects with the message naming MutateActivityVariableV1.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "MutateActivityVariableV1 payload is invalid.")]);
        }

        // Build computes the variable change against the session's current `state`.
        var result = ActivityVariableMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            payload);

        // The Ready arm only runs with a non-null candidate, which is what makes the
        // Projection.Diagnostics access safe from a null dereference.
        return result.Status switch
        {
            ActivityVariableMutationBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            ActivityVariableMutationBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }

    /// <summary>
    /// Previews MutateActivityAppendLineV1. This is one of three simple transformer kinds that
    /// share ActivitySimpleTransformerMutationSemantics.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityAppendLine(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // Each simple transformer kind has its own reader on the shared semantics type, and this
        // one is the append-line reader.
        if (!ActivitySimpleTransformerMutationSemantics.TryReadAppendLinePublicPayload(
                envelope.GetPayloadClone(),
                out var payload))
        {
            // Rejects with the message naming MutateActivityAppendLineV1.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "MutateActivityAppendLineV1 payload is invalid.")]);
        }

        // Build is called inline, and its result goes straight to
        // CreateSimpleTransformerMutationPreview instead of through a local switch.
        return CreateSimpleTransformerMutationPreview(
            envelope,
            options,
            ActivitySimpleTransformerMutationSemantics.Build(
                state,
                envelope.CommandId,
                envelope.Kind,
                options.HistoryGroupId,
                payload));
    }

    /// <summary>
    /// Previews MutateActivityNotificationV1, the second simple transformer kind.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityNotification(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // Uses the notification reader. The payload it produces is passed to the same Build call
        // as the append-line and comment kinds.
        if (!ActivitySimpleTransformerMutationSemantics.TryReadNotificationPublicPayload(
                envelope.GetPayloadClone(),
                out var payload))
        {
            // Rejects with the message naming MutateActivityNotificationV1.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "MutateActivityNotificationV1 payload is invalid.")]);
        }

        // Shares its status mapping with the other simple transformer kinds through
        // CreateSimpleTransformerMutationPreview.
        return CreateSimpleTransformerMutationPreview(
            envelope,
            options,
            ActivitySimpleTransformerMutationSemantics.Build(
                state,
                envelope.CommandId,
                envelope.Kind,
                options.HistoryGroupId,
                payload));
    }

    /// <summary>
    /// Previews MutateActivityCommentV1, the third simple transformer kind.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityComment(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // Uses the comment reader. A false return rejects the command before Build is called.
        if (!ActivitySimpleTransformerMutationSemantics.TryReadCommentPublicPayload(
                envelope.GetPayloadClone(),
                out var payload))
        {
            // Rejects with the message naming MutateActivityCommentV1.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "MutateActivityCommentV1 payload is invalid.")]);
        }

        // Same Build and mapping path as the append-line and notification previews. Only the
        // reader differs.
        return CreateSimpleTransformerMutationPreview(
            envelope,
            options,
            ActivitySimpleTransformerMutationSemantics.Build(
                state,
                envelope.CommandId,
                envelope.Kind,
                options.HistoryGroupId,
                payload));
    }

    /// <summary>
    /// Maps a simple transformer build result onto a preview using the same rules as the inline
    /// switches: guarded Ready, empty NoChange, and Rejected with the result's Diagnostic. A change
    /// here affects all three simple kinds at once, while the other previews keep their own copies
    /// of the mapping.
    /// </summary>
    private WorkflowCommandPreview CreateSimpleTransformerMutationPreview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        ActivitySimpleTransformerMutationBuildResult result) =>
        result.Status switch
        {
            ActivitySimpleTransformerMutationBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            ActivitySimpleTransformerMutationBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };

    /// <summary>
    /// Previews MutateActivityForEachV1. This is one of two paired transformer kinds handled by
    /// ActivityPairedTransformerMutationSemantics.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityForEach(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // The for-each reader parses the payload. Its output goes to the shared paired Build.
        if (!ActivityPairedTransformerMutationSemantics.TryReadForEachPublicPayload(
                envelope.GetPayloadClone(),
                out var payload))
        {
            // Rejects with the message naming MutateActivityForEachV1.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "MutateActivityForEachV1 payload is invalid.")]);
        }

        // The Build result is passed straight to CreatePairedTransformerMutationPreview.
        return CreatePairedTransformerMutationPreview(
            envelope,
            options,
            ActivityPairedTransformerMutationSemantics.Build(
                state,
                envelope.CommandId,
                envelope.Kind,
                options.HistoryGroupId,
                payload));
    }

    /// <summary>
    /// Previews MutateActivityConditionalV1, the second paired transformer kind.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityConditional(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // Uses the conditional reader. The reader is the only part of this method that differs
        // from the for-each preview.
        if (!ActivityPairedTransformerMutationSemantics.TryReadConditionalPublicPayload(
                envelope.GetPayloadClone(),
                out var payload))
        {
            // Rejects with the message naming MutateActivityConditionalV1.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "MutateActivityConditionalV1 payload is invalid.")]);
        }

        // Follows the same build and mapping path as the for-each preview.
        return CreatePairedTransformerMutationPreview(
            envelope,
            options,
            ActivityPairedTransformerMutationSemantics.Build(
                state,
                envelope.CommandId,
                envelope.Kind,
                options.HistoryGroupId,
                payload));
    }

    /// <summary>
    /// Shared status mapping for the for-each and conditional kinds, using
    /// ActivityPairedTransformerMutationBuildStatus. Ready needs both the change set and the
    /// candidate state; NoChange returns an empty preview; anything else is Rejected with
    /// result.Diagnostic.
    /// </summary>
    private WorkflowCommandPreview CreatePairedTransformerMutationPreview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        ActivityPairedTransformerMutationBuildResult result) =>
        result.Status switch
        {
            ActivityPairedTransformerMutationBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            ActivityPairedTransformerMutationBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };

    /// <summary>
    /// Previews MutateActivityCodeTransformerV1. It reads one payload object and keeps its status
    /// mapping inline rather than using a shared helper.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityCodeTransformer(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // Rejects straight away when ActivityCodeTransformerMutationSemantics cannot read the
        // payload.
        if (!ActivityCodeTransformerMutationSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var payload))
        {
            // Rejects with the message naming MutateActivityCodeTransformerV1.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [Diagnostic("command.payload.invalid", "MutateActivityCodeTransformerV1 payload is invalid.")]);
        }

        // Like the other mutation builders, Build gets the parsed payload but not PayloadJson.
        var result = ActivityCodeTransformerMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            payload);

        // Last copy of the mapping. Ready with both a change set and a candidate state gives a
        // Ready preview carrying the projection diagnostics, NoChange gives an empty preview, and
        // everything else is Rejected.
        return result.Status switch
        {
            ActivityCodeTransformerMutationBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            ActivityCodeTransformerMutationBuildStatus.NoChange =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, []),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                [result.Diagnostic])
        };
    }
}
