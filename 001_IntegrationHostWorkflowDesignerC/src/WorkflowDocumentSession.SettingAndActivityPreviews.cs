/*
 * Turns each setting-update or activity-mutation command envelope into a WorkflowCommandPreview,
 * using the session's current state. Each preview method first gives a clone of the envelope
 * payload to a semantics parser, then passes the parsed values to that semantics type's Build
 * along with the session state, command id, kind and the options' history group id. A Build status
 * is mapped to a preview status in one pattern: Ready needs both a change set and a candidate
 * state; NoChange gives an empty diagnostic list; any other status gives Rejected with the build's
 * own diagnostic. The Ready diagnostics are read from the candidate state's projection. The
 * custom-transformer and filter-transformer builds also receive the session's approved catalog
 * actions and its historical-replay flag.
 */
using System;
using System.Security.Cryptography;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Previews a web service setting update; a rejection can come from the parser, which yields
    /// only a fixed message, or from Build, which supplies its own diagnostic.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateWebServiceSetting(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // The parser reads the clone from GetPayloadClone, yet Build below receives
        // envelope.PayloadJson as well, so both the parsed key and body and the raw JSON come from
        // the same command.
        if (!WebServiceSettingSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var bindingKey,
                out var requestBody))
        {
            // A payload that fails to parse never reaches Build: the preview is Rejected with no
            // change set and no candidate state, and carries one diagnostic with code
            // command.payload.invalid whose message names the V1 command kind.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "UpdateWebServiceSettingV1 payload is invalid.") });
        }

        // The null-forgiving operator on requestBody only quiets the compiler's flow analysis
        // after the successful TryRead; it adds no runtime check. Build gets both the parsed
        // binding key and body and the raw PayloadJson.
        var result = WebServiceSettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            bindingKey,
            requestBody!);

        // Arm order matters: the Ready arm matches only when ChangeSet and CandidateState are both
        // non-null, so a Ready result lacking either one drops to the discard arm and is reported
        // as Rejected with result.Diagnostic. For example, Status Ready with ChangeSet set but
        // CandidateState null gives Rejected, not Ready.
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
            WebServiceSettingBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Same parse, build and map pipeline as the web service preview, driven by
    /// DatabaseSettingSemantics and its DatabaseSettingBuildStatus values.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateDatabaseSetting(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // Parsing yields a binding key and a request body; if it returns false, neither is used
        // and the rejection below is returned.
        if (!DatabaseSettingSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var bindingKey,
                out var requestBody))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "UpdateDatabaseSettingV1 payload is invalid.") });
        }

        // Session state, command id, kind, raw PayloadJson and history group id are passed in the
        // same order as for every other setting kind, so each setting Build shares one argument
        // shape.
        var result = DatabaseSettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            bindingKey,
            requestBody!);

        // A Ready preview reports the candidate state's projection diagnostics, so warnings
        // describe the document as it would be after the change; NoChange reports none.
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
            DatabaseSettingBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Timer setting preview; it follows the same three-outcome mapping, with TimerSettingSemantics
    /// doing both the parsing and the building.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateTimerSetting(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!TimerSettingSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var bindingKey,
                out var requestBody))
        {
            // The message names UpdateTimerSettingV1 so a client can tell which command's payload
            // failed, while the code command.payload.invalid is the same for every kind in this
            // file.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "UpdateTimerSettingV1 payload is invalid.") });
        }

        var result = TimerSettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            bindingKey,
            requestBody!);

        // NoChange returns Array.Empty, a shared empty array, rather than allocating a new one,
        // and sets neither change set nor candidate state, so nothing is there to apply.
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
            TimerSettingBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Dicom setting preview, handled by DicomSettingSemantics with the same argument list and
    /// status mapping as the other setting kinds.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateDicomSetting(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!DicomSettingSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var bindingKey,
                out var requestBody))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "UpdateDicomSettingV1 payload is invalid.") });
        }

        // The session field state is the base every candidate is built from; the Ready arm later
        // hands the resulting CandidateState to CreatePreview.
        var result = DicomSettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            bindingKey,
            requestBody!);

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
            DicomSettingBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Azure Service Bus setting preview; only the semantics type, the status enum and the payload
    /// message differ from the other setting previews.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateAzureServiceBusSetting(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!AzureServiceBusSettingSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var bindingKey,
                out var requestBody))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "UpdateAzureServiceBusSettingV1 payload is invalid.") });
        }

        var result = AzureServiceBusSettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            bindingKey,
            requestBody!);

        // Any status other than Ready or NoChange is treated as Rejected, and the one diagnostic
        // Build put in result.Diagnostic becomes the preview's whole diagnostic list.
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
            AzureServiceBusSettingBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Code activity setting preview, built by CodeActivitySettingSemantics on the same binding-key
    /// and request-body split.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateCodeActivitySetting(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!CodeActivitySettingSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var bindingKey,
                out var requestBody))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "UpdateCodeActivitySettingV1 payload is invalid.") });
        }

        // The history group id from options goes to Build with the command id, so the change set
        // it creates carries both.
        var result = CodeActivitySettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            bindingKey,
            requestBody!);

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
            CodeActivitySettingBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Custom activity setting preview; it is the last of the setting kinds that parse a binding
    /// key plus request body and also pass the raw PayloadJson to Build.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateCustomActivitySetting(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!CustomActivitySettingSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var bindingKey,
                out var requestBody))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "UpdateCustomActivitySettingV1 payload is invalid.") });
        }

        var result = CustomActivitySettingSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            bindingKey,
            requestBody!);

        // The mapping matches the other setting previews arm for arm, so a change to how statuses
        // become preview statuses has to be made in each of these switches.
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
            CustomActivitySettingBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Activity mapping mutation preview; unlike the setting previews, the parser yields one
    /// request object, and Build receives no raw PayloadJson.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityMapping(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // A false return means publicRequest is not used; the method returns the rejection below
        // without calling Build.
        if (!ActivityMappingMutationSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var publicRequest))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "MutateActivityMappingV1 payload is invalid.") });
        }

        // Build takes the parsed request as its last argument and no binding key; the
        // null-forgiving operator relies on TryReadPublicPayload having returned true.
        var result = ActivityMappingMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            publicRequest!);

        // For example, a mapping edit that leaves the document unchanged is expected to come back
        // as NoChange, which previews with no change set, no candidate and no diagnostics.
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
            ActivityMappingMutationBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Activity variable mutation preview, following the single-request pattern of the mapping
    /// preview with ActivityVariableMutationSemantics.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityVariable(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!ActivityVariableMutationSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var publicRequest))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "MutateActivityVariableV1 payload is invalid.") });
        }

        var result = ActivityVariableMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            publicRequest!);

        // Both the Ready guard and the fall-through to Rejected work as in the mapping preview;
        // the status values come from ActivityVariableMutationBuildStatus.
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
            ActivityVariableMutationBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Append-line mutation preview; it shares ActivitySimpleTransformerMutationSemantics.Build and
    /// the result mapping with the notification and comment previews, and only its parser and
    /// message differ.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityAppendLine(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // Each simple-transformer command kind has its own parser, TryReadAppendLinePublicPayload
        // here, while all three feed the one shared Build method.
        if (!ActivitySimpleTransformerMutationSemantics.TryReadAppendLinePublicPayload(
                envelope.GetPayloadClone(),
                out var publicRequest))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "MutateActivityAppendLineV1 payload is invalid.") });
        }

        var result = ActivitySimpleTransformerMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            publicRequest!);

        // Status mapping is delegated to CreateSimpleTransformerMutationPreview, since all three
        // simple-transformer kinds return the same result type.
        return CreateSimpleTransformerMutationPreview(envelope, options, result);
    }

    /// <summary>
    /// Notification mutation preview, parsed by TryReadNotificationPublicPayload and then built and
    /// mapped exactly as the append-line preview is.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityNotification(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // A failed parse here is reported as MutateActivityNotificationV1 even though Build and
        // the mapping are shared, so the message still names the incoming command kind.
        if (!ActivitySimpleTransformerMutationSemantics.TryReadNotificationPublicPayload(
                envelope.GetPayloadClone(),
                out var publicRequest))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "MutateActivityNotificationV1 payload is invalid.") });
        }

        var result = ActivitySimpleTransformerMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            publicRequest!);

        return CreateSimpleTransformerMutationPreview(envelope, options, result);
    }

    /// <summary>
    /// Comment mutation preview, the third user of the shared simple-transformer Build and mapping
    /// helper.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityComment(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!ActivitySimpleTransformerMutationSemantics.TryReadCommentPublicPayload(
                envelope.GetPayloadClone(),
                out var publicRequest))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "MutateActivityCommentV1 payload is invalid.") });
        }

        // envelope.Kind goes to the shared Build along with the request, so the command kind comes
        // from the envelope and not from this method.
        var result = ActivitySimpleTransformerMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            publicRequest!);

        return CreateSimpleTransformerMutationPreview(envelope, options, result);
    }

    /// <summary>
    /// Maps one ActivitySimpleTransformerMutationBuildResult to a preview for the append-line,
    /// notification and comment previews, using the same Ready, NoChange and Rejected rules as the
    /// other switches.
    /// </summary>
    private WorkflowCommandPreview CreateSimpleTransformerMutationPreview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        ActivitySimpleTransformerMutationBuildResult result)
    {
        // Ready still needs both ChangeSet and CandidateState; if either is null, the discard arm
        // returns Rejected with result.Diagnostic.
        return result.Status switch
        {
            ActivitySimpleTransformerMutationBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            ActivitySimpleTransformerMutationBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// For-each mutation preview; it shares ActivityPairedTransformerMutationSemantics.Build and
    /// CreatePairedTransformerMutationPreview with the conditional preview.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityForEach(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // TryReadForEachPublicPayload is specific to this command kind; a payload shaped for the
        // conditional command is parsed by the other reader.
        if (!ActivityPairedTransformerMutationSemantics.TryReadForEachPublicPayload(
                envelope.GetPayloadClone(),
                out var publicRequest))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "MutateActivityForEachV1 payload is invalid.") });
        }

        var result = ActivityPairedTransformerMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            publicRequest!);

        // The result is mapped by the paired helper, not by an inline switch, because both paired
        // kinds return ActivityPairedTransformerMutationBuildResult.
        return CreatePairedTransformerMutationPreview(envelope, options, result);
    }

    /// <summary>
    /// Conditional mutation preview, the second user of the paired-transformer Build and result
    /// mapping.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityConditional(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!ActivityPairedTransformerMutationSemantics.TryReadConditionalPublicPayload(
                envelope.GetPayloadClone(),
                out var publicRequest))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "MutateActivityConditionalV1 payload is invalid.") });
        }

        var result = ActivityPairedTransformerMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            publicRequest!);

        return CreatePairedTransformerMutationPreview(envelope, options, result);
    }

    /// <summary>
    /// Maps a paired-transformer build result with the same three-outcome rules used for the simple
    /// transformers.
    /// </summary>
    private WorkflowCommandPreview CreatePairedTransformerMutationPreview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        ActivityPairedTransformerMutationBuildResult result)
    {
        // A Ready status with a null change set or candidate state is reported as Rejected by the
        // discard arm, not as Ready.
        return result.Status switch
        {
            ActivityPairedTransformerMutationBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            ActivityPairedTransformerMutationBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Code transformer mutation preview, with parsing, building and status mapping all done inline
    /// by ActivityCodeTransformerMutationSemantics.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityCodeTransformer(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!ActivityCodeTransformerMutationSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var publicRequest))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "MutateActivityCodeTransformerV1 payload is invalid.") });
        }

        // This Build gets the same five arguments as the other single-request mutations and,
        // unlike the custom and filter transformers, no catalog inputs.
        var result = ActivityCodeTransformerMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            publicRequest!);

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
            ActivityCodeTransformerMutationBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Custom transformer mutation preview; its Build also takes the session's catalog inputs, so
    /// its result can depend on session configuration as well as on state and payload.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityCustomTransformer(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!ActivityCustomTransformerMutationSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var publicRequest))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "MutateActivityCustomTransformerV1 payload is invalid.") });
        }

        // approvedCustomTransformerCatalogActions and
        // allowHistoricalCustomTransformerCatalogReplay are session fields passed through
        // unchanged; the filter-transformer preview passes the same two, so both builds see the
        // same catalog settings.
        var result = ActivityCustomTransformerMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            publicRequest!,
            approvedCustomTransformerCatalogActions,
            allowHistoricalCustomTransformerCatalogReplay);

        // The status mapping is the standard three-way switch, so a NoChange from this Build still
        // gives a NoChange preview.
        return result.Status switch
        {
            ActivityCustomTransformerMutationBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            ActivityCustomTransformerMutationBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Filter criteria mutation preview, using the standard single-request parse, build and
    /// three-way mapping.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityFilterCriteria(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!ActivityFilterCriteriaMutationSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var publicRequest))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "MutateActivityFilterCriteriaV1 payload is invalid.") });
        }

        // No catalog inputs are passed here; only the filter-transformer preview below gets them
        // among the filter commands.
        var result = ActivityFilterCriteriaMutationSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            publicRequest!);

        return result.Status switch
        {
            ActivityFilterCriteriaMutationBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    result.ChangeSet,
                    result.CandidateState,
                    result.CandidateState.Projection.Diagnostics),
            ActivityFilterCriteriaMutationBuildStatus.NoChange => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { result.Diagnostic! }),
        };
    }

    /// <summary>
    /// Filter transformer preview, built by ActivityFilterTransformerBootstrapSemantics with the
    /// same catalog inputs as the custom transformer preview.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateActivityFilterTransformer(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!ActivityFilterTransformerBootstrapSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var publicRequest))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic("command.payload.invalid", "MutateActivityFilterTransformerV1 payload is invalid.") });
        }

        // The result is named candidate and is read through the same Status, ChangeSet,
        // CandidateState and Diagnostic members as the other build results.
        var candidate = ActivityFilterTransformerBootstrapSemantics.Build(
            state,
            envelope.CommandId,
            envelope.Kind,
            options.HistoryGroupId,
            publicRequest!,
            approvedCustomTransformerCatalogActions,
            allowHistoricalCustomTransformerCatalogReplay);

        // This mapping has two outcomes, not three: Ready with both change set and candidate state
        // gives a Ready preview, and every other case gives Rejected with candidate.Diagnostic.
        // For example, a Ready status with a null ChangeSet previews as Rejected; no outcome here
        // maps to NoChange.
        return candidate.Status == ActivityFilterTransformerBootstrapBuildStatus.Ready
            && candidate.ChangeSet is not null
            && candidate.CandidateState is not null
            ? CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Ready,
                candidate.ChangeSet,
                candidate.CandidateState,
                candidate.CandidateState.Projection.Diagnostics)
            : CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { candidate.Diagnostic! });
    }
}
