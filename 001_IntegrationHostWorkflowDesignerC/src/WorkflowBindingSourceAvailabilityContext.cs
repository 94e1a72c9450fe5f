/*
 * Decides whether a Binding reference from one workflow activity to another activity's message is
 * available where it is used, and returns a validation result with an error code instead of
 * throwing. There are three public entry points: a textual Binding expression, a structured source
 * with a numeric direction, and a variable's defining activity. Each resolves the owning activity
 * through the document state's projection and then applies one ordering rule. That rule places the
 * owner at the receiver root or directly under it. It accepts only sources listed earlier among
 * the root's Activities references, or the root itself for its received message. Questions about
 * which messages a setting exposes go to WorkflowBindingSourceCapabilityPolicy.
 */
using DravaZo.WorkflowConditionSets;
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed class WorkflowBindingSourceAvailabilityContext
{
    /// <summary>
    /// Parsed document and its projection of settings; it is set once at creation, and every lookup
    /// in the instance methods goes through it.
    /// </summary>
    private readonly WorkflowDocumentState state;

    private WorkflowBindingSourceAvailabilityContext(WorkflowDocumentState state)
    {
        this.state = state;
    }

    /// <summary>
    /// Builds a context from raw workflow JSON, pairing the parsed document with a new empty
    /// JObject to form the state.
    /// </summary>
    public static WorkflowBindingSourceAvailabilityContext Create(string documentJson)
    {
        var document = WorkflowJsonSemantics.ParseObject(documentJson);
        return Create(WorkflowDocumentState.Create(document, new JObject()));
    }

    internal static WorkflowBindingSourceAvailabilityContext Create(WorkflowDocumentState state)
    {
        return new WorkflowBindingSourceAvailabilityContext(state);
    }

    /// <summary>
    /// Rejections come in a fixed order: not a Binding, malformed, owner missing, implicit source
    /// ambiguous, and after that whatever ValidateCore reports.
    /// </summary>
    public WorkflowBindingSourceValidationResult ValidateExpression(Guid ownerActivityId, string expressionText)
    {
        if (!BindingExpressionParser.TryParse(expressionText, out var expression))
        {
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.expression.notBinding",
                "The value is not a Binding expression.");
        }

        if (!expression.IsValid)
        {
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.expression.malformed",
                $"The Binding expression is malformed ({expression.ParseError}).",
                sourceActivityId: expression.SourceActivityId,
                requestedRole: expression.Role);
        }

        if (!state.Projection.TryResolveLogicalActivity(ownerActivityId, false, out var ownerEntry, out _) || ownerEntry is null)
        {
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.owner.missing",
                "The activity containing this Binding expression no longer exists in the workflow.");
        }

        var sourceActivityId = expression.SourceActivityId;

        // An expression with no source refers to the receiver root. It resolves only when exactly
        // one Root setting has an id, so zero roots or two roots both give rootAmbiguous.
        if (sourceActivityId is null)
        {
            var roots = state.Projection.Settings
                .Where(entry => entry.Role == WorkflowSettingRole.Root && entry.SettingId is not null)
                .ToArray();

            if (roots.Length != 1)
            {
                return WorkflowBindingSourceValidationResult.Invalid(
                    "binding.source.rootAmbiguous",
                    "The Binding expression omits its source, but the workflow does not have one unambiguous receiver root.");
            }

            sourceActivityId = roots[0].SettingId;
        }

        // sourceActivityId cannot be null here, because either the expression supplied it or the
        // single root's SettingId did.
        return ValidateCore(state, ownerEntry, sourceActivityId!.Value, expression.Role, expression.HasExplicitRole);
    }

    /// <summary>
    /// Resolves the owner id, then shares the static overload with callers that already hold the
    /// owner's entry.
    /// </summary>
    public WorkflowBindingSourceValidationResult ValidateStructuredSource(
        Guid ownerActivityId,
        Guid sourceActivityId,
        int direction)
    {
        if (!state.Projection.TryResolveLogicalActivity(ownerActivityId, false, out var ownerEntry, out _) || ownerEntry is null)
        {
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.owner.missing",
                "The activity containing this binding no longer exists in the workflow.");
        }

        return ValidateStructuredSource(state, ownerEntry, sourceActivityId, direction);
    }

    /// <summary>
    /// Variables carry no message role, so only the ordering rule applies: a definition is visible
    /// to its own activity, from the root, or from a root child listed before the owner. Any
    /// resolution failure, including an owner that is neither root nor a direct root child, reports
    /// phaseUnsupported.
    /// </summary>
    public WorkflowBindingSourceValidationResult ValidateVariableSourceActivity(Guid ownerActivityId, Guid definingActivityId)
    {
        if (
            !state.Projection.TryResolveLogicalActivity(ownerActivityId, false, out var ownerEntry, out _) ||
            ownerEntry is null ||
            !state.Projection.TryResolveLogicalActivity(definingActivityId, false, out var definingEntry, out _) ||
            definingEntry is null ||
            !TryResolveRootLevelSourceBoundary(state, ownerEntry, out var rootEntry, out var boundaryIndex) ||
            rootEntry?.SettingId is null)
        {
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.owner.phaseUnsupported",
                "The variable source requires one exact supported activity ordering.",
                sourceActivityId: definingActivityId);
        }

        // Example: for root Activities [A, B, C] with owner C, the boundary is 2, so definitions
        // in A or B pass and a definition in C passes only because C is the owner.
        if (
            definingActivityId == ownerActivityId ||
            definingActivityId == rootEntry.SettingId.Value ||
            (
                TryGetRootChildReferenceIndex(rootEntry, definingActivityId, out var definingReferenceIndex) &&
                definingReferenceIndex < boundaryIndex
            )
        )
        {
            return WorkflowBindingSourceValidationResult.Valid(definingActivityId);
        }

        return WorkflowBindingSourceValidationResult.Invalid(
            "binding.source.notAvailableBeforeOwner",
            "The variable definition is not available before the current activity.",
            sourceActivityId: definingActivityId);
    }

    internal static WorkflowBindingSourceValidationResult ValidateStructuredSource(
        WorkflowDocumentState state,
        WorkflowSettingEntry ownerEntry,
        Guid sourceActivityId,
        int direction)
    {
        if (!state.Projection.TryResolveLogicalActivity(sourceActivityId, false, out var sourceEntry, out _) || sourceEntry is null)
        {
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.source.missing",
                "The selected source activity no longer exists in this workflow.",
                sourceActivityId: sourceActivityId);
        }

        var sourceIsReceiver = IsReceiverSetting(sourceEntry.Setting);

        // Direction 0 reads the incoming side: a receiver's received message, or another
        // activity's response. Direction 1 reads the outgoing side: a receiver's response, or
        // another activity's sent message. Any other number maps to Default and is rejected below.
        var role = direction switch
        {
            0 when sourceIsReceiver => BindingMessageRole.ReceivedMessage,
            0 => BindingMessageRole.ResponseMessage,
            1 when sourceIsReceiver => BindingMessageRole.ResponseMessage,
            1 => BindingMessageRole.SentMessage,
            _ => BindingMessageRole.Default
        };

        if (role == BindingMessageRole.Default)
        {
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.source.directionInvalid",
                "The selected source uses an unsupported message direction.",
                sourceActivityId: sourceActivityId);
        }

        // The role is passed as explicit so ValidateCore uses it as given rather than inferring
        // one, and the resolved entry avoids a second lookup.
        return ValidateCore(state, ownerEntry, sourceActivityId, role, hasExplicitRole: true, resolvedSourceEntry: sourceEntry);
    }

    /// <summary>
    /// Shared core check. It resolves the source, chooses the role, confirms the source supports
    /// that role, and locates the owner under the root. It then accepts only the root's received
    /// message or an earlier non-receiver child.
    /// </summary>
    internal static WorkflowBindingSourceValidationResult ValidateCore(
        WorkflowDocumentState state,
        WorkflowSettingEntry ownerEntry,
        Guid sourceActivityId,
        BindingMessageRole requestedRole,
        bool hasExplicitRole,
        WorkflowSettingEntry? resolvedSourceEntry = null)
    {
        if (resolvedSourceEntry is null &&
            (!state.Projection.TryResolveLogicalActivity(sourceActivityId, false, out resolvedSourceEntry, out _) || resolvedSourceEntry is null))
        {
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.source.missing",
                "The Binding source activity no longer exists in this workflow.",
                sourceActivityId: sourceActivityId,
                requestedRole: requestedRole);
        }

        var sourceIsReceiver = IsReceiverSetting(resolvedSourceEntry.Setting);
        // A Default role falls back to the policy's inferred role for the source, even when the
        // expression wrote Default explicitly.
        var role = hasExplicitRole && requestedRole != BindingMessageRole.Default
            ? requestedRole
            : WorkflowBindingSourceCapabilityPolicy.InferDefaultRole(resolvedSourceEntry.Setting);

        if (!IsRoleCompatible(resolvedSourceEntry.Setting, role))
        {
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.source.roleUnavailable",
                "The source activity does not expose a " + GetRoleDisplayName(role) + ".",
                sourceActivityId,
                role);
        }

        if (!TryResolveRootLevelSourceBoundary(state, ownerEntry, out var rootEntry, out var childBoundary) || rootEntry?.SettingId is null)
        {
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.owner.phaseUnsupported",
                "Binding sources require the current activity to be the receiver root or one of its direct activities.",
                sourceActivityId,
                role);
        }

        // From the root, only the received message is accepted; every other role is reported as
        // not yet available.
        if (sourceActivityId == rootEntry.SettingId.Value)
        {
            if (role == BindingMessageRole.ReceivedMessage)
            {
                return WorkflowBindingSourceValidationResult.Valid(sourceActivityId, role);
            }

            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.source.notAvailableBeforeOwner",
                "The receiver's response message is not available before the current activity.",
                sourceActivityId,
                role);
        }

        // Receiver settings are never accepted as earlier children. The source must appear exactly
        // once in the root's list, at an index below the owner's boundary.
        if (
            !sourceIsReceiver &&
            TryGetRootChildReferenceIndex(rootEntry, sourceActivityId, out var sourceIndex) &&
            sourceIndex < childBoundary
        )
        {
            return WorkflowBindingSourceValidationResult.Valid(sourceActivityId, role);
        }

        return WorkflowBindingSourceValidationResult.Invalid(
            "binding.source.notAvailableBeforeOwner",
            "The Binding source is the current or a future activity and is not available yet.",
            sourceActivityId,
            role);
    }

    internal static bool IsReceiverSetting(JObject setting)
    {
        return WorkflowBindingSourceCapabilityPolicy.IsReceiverSetting(setting);
    }

    internal static bool HasResponseMessage(JObject setting)
    {
        return WorkflowBindingSourceCapabilityPolicy.GetCapabilities(setting).Response;
    }

    internal static bool HasSentMessage(JObject setting)
    {
        return WorkflowBindingSourceCapabilityPolicy.GetCapabilities(setting).Sent;
    }

    private static bool IsRoleCompatible(JObject setting, BindingMessageRole role)
    {
        return WorkflowBindingSourceCapabilityPolicy.Supports(setting, role);
    }

    private static string GetRoleDisplayName(BindingMessageRole role)
    {
        return role switch
        {
            BindingMessageRole.ReceivedMessage => "Received Message",
            BindingMessageRole.SentMessage => "Sent Message",
            BindingMessageRole.ResponseMessage => "Response Message",
            _ => "requested message"
        };
    }

    /// <summary>
    /// Finds the root the owner sits under and the exclusive bound on the indexes of root children
    /// that precede it. A root owner sees all of its children only when ShouldContinuePastReceiver
    /// holds, and none otherwise. Any other owner needs a single reference from
    /// TryGetSingleReference whose parent is a Root setting, and its index there becomes the bound.
    /// Example: owner B in [A, B, C] gives bound 1, so only A qualifies.
    /// </summary>
    private static bool TryResolveRootLevelSourceBoundary(
        WorkflowDocumentState state,
        WorkflowSettingEntry ownerEntry,
        out WorkflowSettingEntry rootEntry,
        out int childBoundary)
    {
        // The outs are filled before any return; null! only satisfies the non-nullable type, so
        // callers must check the boolean before using rootEntry.
        rootEntry = null!;
        childBoundary = 0;

        if (ownerEntry.Role == WorkflowSettingRole.Root)
        {
            rootEntry = ownerEntry;
            // Example: a root with ReturnCustomResponse true and three children gets bound 3, so
            // every child is available. Without any such flag, or without an Activities array, the
            // bound is 0.
            childBoundary = ShouldContinuePastReceiver(ownerEntry.Setting)
                ? ownerEntry.Setting["Activities"] is JArray children ? children.Count : 0
                : 0;
            return true;
        }

        if (
            ownerEntry.SettingId is null ||
            !state.Projection.TryGetSingleReference(ownerEntry.SettingId.Value, out var ownerReference) ||
            ownerReference is null ||
            ownerReference.Parent.Role != WorkflowSettingRole.Root
        )
        {
            return false;
        }

        rootEntry = ownerReference.Parent;
        childBoundary = ownerReference.ReferenceIndex;
        return true;
    }

    /// <summary>
    /// Scans the root's Activities for string entries that parse as a Guid equal to childId. It
    /// succeeds only on exactly one match. With duplicates it returns false while referenceIndex
    /// holds the last matching index; with no match referenceIndex stays -1.
    /// </summary>
    private static bool TryGetRootChildReferenceIndex(WorkflowSettingEntry rootEntry, Guid childId, out int referenceIndex)
    {
        referenceIndex = -1;

        if (rootEntry.Setting["Activities"] is not JArray children)
        {
            return false;
        }

        var matches = 0;

        for (var index = 0; index < children.Count; index++)
        {
            if (
                children[index].Type == JTokenType.String &&
                Guid.TryParse(children[index].Value<string>(), out var referencedId) &&
                referencedId == childId
            )
            {
                matches++;
                referenceIndex = index;
            }
        }

        return matches == 1;
    }

    /// <summary>
    /// If any one of these flags is JSON true, a root owner can see its children.
    /// </summary>
    private static bool ShouldContinuePastReceiver(JObject setting)
    {
        return IsTrue(setting["ReturnCustomResponse"]) ||
            IsTrue(setting["ExecutePostProcess"]) ||
            IsTrue(setting["ExecutePostProcessQuery"]) ||
            IsTrue(setting["MoveIntoDirectoryOnComplete"]);
    }

    /// <summary>
    /// Only a JSON boolean true counts; a string "true", a number and a missing property all read
    /// as false.
    /// </summary>
    private static bool IsTrue(JToken? value)
    {
        return value is not null &&
            value.Type == JTokenType.Boolean &&
            value.Value<bool>();
    }
}
