/*
 * Decides whether an owner activity may reference a binding source activity, and returns a result
 * that carries an error code, a message, the source id and a message role. Three entry points take
 * expression text, a structured source with a numeric direction, or a variable-defining activity.
 * Each first resolves the owner through the document projection, then applies a shared ordering
 * rule: the owner must be the root activity or a direct root child reached through one reference,
 * and the source must be the root or a root child at an earlier index. Role inference and role
 * support come from the capability policy.
 */
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed class WorkflowBindingSourceAvailabilityContext
{
    /// <summary>
    /// Document state that every validation reads; it is set once in the constructor.
    /// </summary>
    private readonly WorkflowDocumentState state;

    private WorkflowBindingSourceAvailabilityContext(WorkflowDocumentState state) => this.state = state;

    /// <summary>
    /// Parses the raw JSON into a document state, passing a new empty JObject as the state's second
    /// input, and wraps it.
    /// </summary>
    public static WorkflowBindingSourceAvailabilityContext Create(string documentJson)
        => Create(WorkflowDocumentState.Create(WorkflowJsonSemantics.ParseObject(documentJson), new JObject()));

    internal static WorkflowBindingSourceAvailabilityContext Create(WorkflowDocumentState state)
        => new(state);

    /// <summary>
    /// Checks run in a fixed order (parse, well-formedness, owner lookup, source fallback), and the
    /// first failure is returned without running later checks.
    /// </summary>
    public WorkflowBindingSourceValidationResult ValidateExpression(Guid ownerActivityId, string expressionText)
    {
        if (!BindingExpressionParser.TryParse(expressionText, out BindingExpression expression))
            return WorkflowBindingSourceValidationResult.Invalid("binding.expression.notBinding", "The value is not a Binding expression.");
        if (!expression.IsValid)
            return WorkflowBindingSourceValidationResult.Invalid("binding.expression.malformed", $"The Binding expression is malformed ({expression.ParseError}).", expression.SourceActivityId, expression.Role);

        if (!state.Projection.TryResolveLogicalActivity(ownerActivityId, false, out WorkflowSettingEntry? ownerEntry, out _) ||
            ownerEntry is null)
            return WorkflowBindingSourceValidationResult.Invalid("binding.owner.missing", "The activity containing this Binding expression no longer exists in the workflow.");

        Guid? sourceId = expression.SourceActivityId;
        // An expression with no source falls back to the root activity, but only when exactly one
        // root entry has an id; zero roots or two or more give rootAmbiguous.
        if (!sourceId.HasValue)
        {
            WorkflowSettingEntry[] roots = state.Projection.Settings
                .Where(entry => entry.Role == WorkflowSettingRole.RootActivity && entry.SettingId.HasValue)
                .ToArray();
            if (roots.Length != 1)
                return WorkflowBindingSourceValidationResult.Invalid("binding.source.rootAmbiguous", "The Binding expression omits its source, but the workflow does not have one unambiguous receiver root.");
            sourceId = roots[0].SettingId;
        }

        // Either the expression or the root fallback has supplied sourceId by this point.
        // HasExplicitRole decides whether ValidateCore keeps the parsed role or infers one.
        return ValidateCore(state, ownerEntry, sourceId!.Value, expression.Role, expression.HasExplicitRole);
    }

    public WorkflowBindingSourceValidationResult ValidateStructuredSource(Guid ownerActivityId, Guid sourceActivityId, int direction)
    {
        if (!state.Projection.TryResolveLogicalActivity(ownerActivityId, false, out WorkflowSettingEntry? ownerEntry, out _) ||
            ownerEntry is null)
            return WorkflowBindingSourceValidationResult.Invalid("binding.owner.missing", "The activity containing this binding no longer exists in the workflow.");

        return ValidateStructuredSource(state, ownerEntry, sourceActivityId, direction);
    }

    /// <summary>
    /// Every failure to resolve the owner, the defining activity or the root boundary is reported
    /// as phaseUnsupported. A success always carries the Auto role.
    /// </summary>
    public WorkflowBindingSourceValidationResult ValidateVariableSourceActivity(Guid ownerActivityId, Guid definingActivityId)
    {
        if (!state.Projection.TryResolveLogicalActivity(
                ownerActivityId,
                false,
                out WorkflowSettingEntry? ownerEntry,
                out _) ||
            ownerEntry is null ||
            !state.Projection.TryResolveLogicalActivity(
                definingActivityId,
                false,
                out WorkflowSettingEntry? definingEntry,
                out _) ||
            definingEntry is null ||
            !TryResolveRootLevelSourceBoundary(
                state,
                ownerEntry,
                out WorkflowSettingEntry? rootEntry,
                out int childBoundary) ||
            rootEntry?.SettingId is null)
        {
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.owner.phaseUnsupported",
                "The variable source requires one exact supported activity ordering.",
                definingActivityId);
        }

        // && binds tighter than ||, so the index check applies only to the third alternative. With
        // a boundary of 2, a defining child at index 1 is valid, while one at index 2 falls
        // through to notAvailableBeforeOwner.
        if (definingActivityId == ownerActivityId ||
            definingActivityId == rootEntry.SettingId.Value ||
            TryGetRootChildReferenceIndex(rootEntry, definingActivityId, out int childIndex) &&
            childIndex < childBoundary)
        {
            return WorkflowBindingSourceValidationResult.Valid(definingActivityId, BindingMessageRole.Auto);
        }

        return WorkflowBindingSourceValidationResult.Invalid(
            "binding.source.notAvailableBeforeOwner",
            "The variable definition is not available before the current activity.",
            definingActivityId);
    }

    internal static WorkflowBindingSourceValidationResult ValidateStructuredSource(
        WorkflowDocumentState state,
        WorkflowSettingEntry ownerEntry,
        Guid sourceActivityId,
        int direction)
    {
        if (!state.Projection.TryResolveLogicalActivity(sourceActivityId, false, out WorkflowSettingEntry? sourceEntry, out _) ||
            sourceEntry is null)
            return WorkflowBindingSourceValidationResult.Invalid("binding.source.missing", "The selected source activity no longer exists in this workflow.", sourceActivityId);

        // Direction means different things for receivers and other activities. For a receiver, 0
        // gives Received and 1 gives Response. For any other activity, 0 gives Response and 1
        // gives Sent. Every other number gives Unknown.
        BindingMessageRole requestedRole = IsReceiverSetting(sourceEntry.Setting)
            ? direction switch
            {
                0 => BindingMessageRole.Received,
                1 => BindingMessageRole.Response,
                _ => BindingMessageRole.Unknown
            }
            : direction switch
            {
                0 => BindingMessageRole.Response,
                1 => BindingMessageRole.Sent,
                _ => BindingMessageRole.Unknown
            };

        if (requestedRole == BindingMessageRole.Unknown)
            return WorkflowBindingSourceValidationResult.Invalid("binding.source.directionInvalid", "The selected source uses an unsupported message direction.", sourceActivityId);

        // Passes the already resolved entry so ValidateCore skips a second lookup, and marks the
        // role as explicit.
        return ValidateCore(state, ownerEntry, sourceActivityId, requestedRole, true, sourceEntry);
    }

    /// <summary>
    /// Order of checks: resolve the source, choose the role, confirm the source supports that role,
    /// find the owner's root and boundary, then compare positions.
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
            (!state.Projection.TryResolveLogicalActivity(sourceActivityId, false, out resolvedSourceEntry, out _) ||
            resolvedSourceEntry is null))
            return WorkflowBindingSourceValidationResult.Invalid("binding.source.missing", "The Binding source activity no longer exists in this workflow.", sourceActivityId, requestedRole);

        bool sourceIsReceiver = IsReceiverSetting(resolvedSourceEntry.Setting);
        // An explicit role wins unless it is Unknown; otherwise the policy infers a default from
        // the source setting.
        BindingMessageRole role = hasExplicitRole && requestedRole != BindingMessageRole.Unknown
            ? requestedRole
            : WorkflowBindingSourceCapabilityPolicy.InferDefaultRole(resolvedSourceEntry.Setting);

        if (!IsRoleCompatible(resolvedSourceEntry.Setting, role))
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.source.roleUnavailable",
                $"The source activity does not expose a {GetRoleDisplayName(role)}.",
                sourceActivityId,
                role);

        if (!TryResolveRootLevelSourceBoundary(state, ownerEntry, out WorkflowSettingEntry? rootEntry, out int childBoundary) ||
            rootEntry?.SettingId is null)
            return WorkflowBindingSourceValidationResult.Invalid(
                "binding.owner.phaseUnsupported",
                "Binding sources require the current activity to be the receiver root or one of its direct activities.",
                sourceActivityId,
                role);

        Guid rootActivityId = rootEntry.SettingId.Value;
        // When the root itself is the source, only its Received message is available; every other
        // role is rejected even for owners placed after it.
        if (sourceActivityId == rootActivityId)
            return role == BindingMessageRole.Received
                ? WorkflowBindingSourceValidationResult.Valid(sourceActivityId, role)
                : WorkflowBindingSourceValidationResult.Invalid("binding.source.notAvailableBeforeOwner", "The receiver's response message is not available before the current activity.", sourceActivityId, role);

        // A receiver that is not the root never passes here. Any other source must appear exactly
        // once in the root's Activities, at an index below the boundary. With the owner at
        // reference index 3, sources at indexes 0 to 2 pass.
        if (!sourceIsReceiver &&
            TryGetRootChildReferenceIndex(rootEntry, sourceActivityId, out int referenceIndex) &&
            referenceIndex < childBoundary)
            return WorkflowBindingSourceValidationResult.Valid(sourceActivityId, role);

        return WorkflowBindingSourceValidationResult.Invalid("binding.source.notAvailableBeforeOwner", "The Binding source is the current or a future activity and is not available yet.", sourceActivityId, role);
    }

    internal static bool IsReceiverSetting(JObject setting) =>
        WorkflowBindingSourceCapabilityPolicy.IsReceiverSetting(setting);

    internal static bool HasResponseMessage(JObject setting) =>
        WorkflowBindingSourceCapabilityPolicy.GetCapabilities(setting).Response;

    internal static bool HasSentMessage(JObject setting) =>
        WorkflowBindingSourceCapabilityPolicy.GetCapabilities(setting).Sent;

    private static bool IsRoleCompatible(JObject setting, BindingMessageRole role)
        => WorkflowBindingSourceCapabilityPolicy.Supports(setting, role);

    /// <summary>
    /// Every role not listed, such as Unknown, gets a generic name.
    /// </summary>
    private static string GetRoleDisplayName(BindingMessageRole role)
        => role switch
        {
            BindingMessageRole.Received => "Received Message",
            BindingMessageRole.Sent => "Sent Message",
            BindingMessageRole.Response => "Response Message",
            _ => "requested message"
        };

    /// <summary>
    /// Finds the root entry and how many leading root children count as preceding the owner.
    /// Returns false when the owner is neither the root nor a direct child of a root reached
    /// through a single reference.
    /// </summary>
    private static bool TryResolveRootLevelSourceBoundary(
        WorkflowDocumentState state,
        WorkflowSettingEntry ownerEntry,
        out WorkflowSettingEntry? rootEntry,
        out int childBoundary)
    {
        rootEntry = null;
        childBoundary = 0;

        if (ownerEntry.Role == WorkflowSettingRole.RootActivity)
        {
            rootEntry = ownerEntry;
            // A root owner sees all of its children only when one of the three flags is a JSON
            // true. Otherwise the boundary stays 0 and no child precedes it.
            if (ShouldContinuePastReceiver(ownerEntry.Setting))
                childBoundary = ownerEntry.Setting["Activities"] is JArray children ? children.Count : 0;
            return true;
        }

        if (ownerEntry.SettingId.HasValue &&
            state.Projection.TryGetSingleReference(ownerEntry.SettingId.Value, out WorkflowActivityReference? reference) &&
            reference is not null &&
            reference.Parent.Role == WorkflowSettingRole.RootActivity)
        {
            rootEntry = reference.Parent;
            // The owner's own position is the boundary, so only children listed before it qualify.
            childBoundary = reference.ReferenceIndex;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scans every entry and skips values that are not strings or do not parse as a GUID. It
    /// succeeds only with exactly one match, so a child listed twice is treated as not found.
    /// </summary>
    private static bool TryGetRootChildReferenceIndex(WorkflowSettingEntry rootEntry, Guid childId, out int referenceIndex)
    {
        referenceIndex = -1;
        if (rootEntry.Setting["Activities"] is not JArray children)
            return false;

        int count = 0;
        for (int index = 0; index < children.Count; index++)
        {
            if (children[index].Type == JTokenType.String &&
                Guid.TryParse(children[index].Value<string>(), out Guid declaredId) &&
                declaredId == childId)
            {
                count++;
                referenceIndex = index;
            }
        }

        return count == 1;
    }

    private static bool ShouldContinuePastReceiver(JObject setting) =>
        IsTrue(setting["ReturnCustomResponse"]) ||
        IsTrue(setting["ExecutePostProcess"]) ||
        IsTrue(setting["ExecutePostProcessQuery"]);

    /// <summary>
    /// Only a JSON boolean true counts; the string "true" or the number 1 do not.
    /// </summary>
    private static bool IsTrue(JToken? value) => value is not null && value.Type == JTokenType.Boolean && value.Value<bool>();
}
