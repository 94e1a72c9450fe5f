/*
 * Decides from a setting's JSON alone whether the rows linked under "Transformers" or
 * "VariableTransformers" can be treated as never running. LinkedRowsNeverRun dispatches on the
 * property name. Receiver transformers go through per-receiver-type rules built from boolean
 * flags. Variable transformers are ruled out by an exact type match against a fixed list of sender
 * and container types. Any other property name, or an unrecognised type, gives false, so those
 * rows are treated as possibly running.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Implements only the linked work whose inactivity the engine proves
/// unconditionally before any workflow variable is changed.
/// </summary>
public static class WorkflowLinkedRowsRuntimeSemantics
{
    /// <summary>
    /// Joined with a short receiver name in IsReceiver to form the full type name that is compared.
    /// </summary>
    private const string ReceiversNamespace = "DravaZo.Functions.Settings.Receivers.";

    /// <summary>
    /// Settings of these exact types never run their VariableTransformers rows; matching is by full
    /// type name through IsEngineType, not by substring.
    /// </summary>
    private static readonly string[] ActivityTypesWithoutWorkflowVariables =
    [
        "DravaZo.Functions.Settings.Senders.AzureServiceBusSenderSetting",
        "DravaZo.Functions.Settings.Senders.CodeSenderSetting",
        "DravaZo.Functions.Settings.Senders.DatabaseSenderSetting",
        "DravaZo.Functions.Settings.Senders.DicomSenderSetting",
        "DravaZo.Functions.Settings.Senders.FileWriterSenderSetting",
        "DravaZo.Functions.Settings.Senders.HttpSenderSetting",
        "DravaZo.Functions.Settings.Senders.MLLPSenderSetting",
        "DravaZo.Functions.Settings.Senders.WebServiceSenderSetting",
        "DravaZo.Functions.Settings.Activities.CustomActivityContainerSetting"
    ];

    /// <summary>
    /// A null activity throws ArgumentNullException, while a null or unknown linkPropertyName falls
    /// to the discard arm and returns false.
    /// </summary>
    public static bool LinkedRowsNeverRun(JObject activity, string linkPropertyName)
    {
        ArgumentNullException.ThrowIfNull(activity);

        return linkPropertyName switch
        {
            "Transformers" => ReceiverTransformersNeverRun(activity),
            "VariableTransformers" => ActivityTypesWithoutWorkflowVariables
                .Any(typeName => IsEngineType(activity, typeName)),
            _ => false
        };
    }

    /// <summary>
    /// Dicom and Azure Service Bus receivers always report true, and unlisted types report false.
    /// For example, a database receiver with no flags set reads ExecutePostProcessQuery as absent,
    /// falls back to ExecutePostProcess (absent, so false), and returns true.
    /// </summary>
    private static bool ReceiverTransformersNeverRun(JObject receiver)
    {
        if (IsReceiver(receiver, "MLLPReceiverSetting"))
        {
            // MLLP defaults are custom response off and transformers unavailable, so with neither
            // flag present the rows never run.
            return !BuildsCustomReplyWithTransformers(receiver, false, true);
        }

        if (IsReceiver(receiver, "HttpReceiverSetting")
            || IsReceiver(receiver, "WebServiceReceiverSetting"))
        {
            // HTTP and web service defaults are custom response on and transformers available, so
            // with no flags present the rows may run.
            return !BuildsCustomReplyWithTransformers(receiver, true, false);
        }

        if (IsReceiver(receiver, "TimerReceiverSetting"))
        {
            return ReadBoolean(receiver, "TransformersNotAvailable", false);
        }

        if (IsReceiver(receiver, "DatabaseReceiverSetting"))
        {
            // ExecutePostProcessQuery wins when it is a boolean; only when it is missing or not
            // boolean does ExecutePostProcess decide.
            return ReadBoolean(receiver, "TransformersNotAvailable", false)
                || !ReadBoolean(
                    receiver,
                    "ExecutePostProcessQuery",
                    ReadBoolean(receiver, "ExecutePostProcess", false));
        }

        if (IsReceiver(receiver, "DirectoryScanReceiverSetting"))
        {
            // Rows can run only when the directory is moved into on completion and transformers
            // are not flagged unavailable.
            return !ReadBoolean(receiver, "MoveIntoDirectoryOnComplete", false)
                || ReadBoolean(receiver, "TransformersNotAvailable", false);
        }

        return IsReceiver(receiver, "DicomReceiverSetting")
            || IsReceiver(receiver, "AzureServiceBusReceiverSetting");
    }

    private static bool BuildsCustomReplyWithTransformers(
        JObject receiver,
        bool customResponseByDefault,
        bool transformersNotAvailableByDefault)
    {
        // True when a custom response is returned and transformers are available, each flag
        // falling back to the default its caller passes.
        return ReadBoolean(receiver, "ReturnCustomResponse", customResponseByDefault)
            && !ReadBoolean(
                receiver,
                "TransformersNotAvailable",
                transformersNotAvailableByDefault);
    }

    private static bool IsReceiver(JObject setting, string shortTypeName)
    {
        return IsEngineType(setting, ReceiversNamespace + shortTypeName);
    }

    private static bool IsEngineType(JObject setting, string typeName)
    {
        return ActivityTransformerHostMutationSemantics.IsExactWorkflowType(
            setting["$type"],
            typeName,
            true);
    }

    private static bool ReadBoolean(JObject setting, string propertyName, bool defaultValue)
    {
        // A missing property, or a string such as "true" or a number, yields the default rather
        // than being converted.
        return setting[propertyName] is { Type: JTokenType.Boolean }
            ? setting[propertyName]!.Value<bool>()
            : defaultValue;
    }
}
