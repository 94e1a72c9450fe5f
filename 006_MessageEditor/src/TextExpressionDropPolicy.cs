/*
 * Decides what a drag-and-drop onto a text expression field should do and returns a decision
 * holding an operation, the target, a boolean flag and a reason string. Decide runs shared guards
 * in a fixed order: the profile must be mutable, the payload and the target must be valid, and the
 * target kind must fit the profile's category. It then reads the Control and Shift bits and hands
 * off to one decider per semantic category. Every refusal produced by Decide goes through Reject.
 * DecideDirectBindingOperation is a narrower public check that returns only an operation, and the
 * Text and Variables path reuses it for the no-anchor scalar policy.
 */
namespace MessageEditor;

public static class TextExpressionDropPolicy
{
    /// <summary>
    /// Applies only to Text and Variables profiles that use the no-anchor scalar policy; any other
    /// profile, or a read-only one, gives Reject. Without Control the profile must allow Variables,
    /// but Control alone yields InsertEmbeddedBinding and the Bindings capability is not checked
    /// here.
    /// </summary>
    public static TextExpressionDropOperation DecideDirectBindingOperation(
        TextExpressionProfile profile,
        TextExpressionDropModifiers modifiers)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (!profile.CanMutate)
            return TextExpressionDropOperation.Reject;

        if (profile.Category != TextExpressionSemanticCategory.TextAndVariables ||
            profile.DirectBindingDropPolicy != TextExpressionDirectBindingDropPolicy.NoAnchorScalarAutomaticVariableWithControlEmbedded)
        {
            return TextExpressionDropOperation.Reject;
        }

        if ((modifiers & TextExpressionDropModifiers.Control) == 0)
        {
            return profile.HasCapability(TextExpressionCapabilities.Variables)
                ? TextExpressionDropOperation.RequestAutomaticVariableInsertion
                : TextExpressionDropOperation.Reject;
        }

        return TextExpressionDropOperation.InsertEmbeddedBinding;
    }

    public static TextExpressionDropDecision Decide(
        TextExpressionProfile profile,
        TextExpressionDropPayload payload,
        TextExpressionDropTarget target,
        TextExpressionDropModifiers modifiers)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(target);

        // The guards run in order, so a read-only profile reports that reason even when the
        // payload or the target is also invalid.
        if (!profile.CanMutate)
            return Reject(target, "The target profile is read-only.");
        if (!payload.IsValid)
            return Reject(target, "The drop payload is invalid or does not match its declared expression family.");
        if (!target.IsValid)
            return Reject(target, string.IsNullOrWhiteSpace(target.InvalidReason) ? "The drop target is invalid." : target.InvalidReason);
        if (!IsTargetKindSupported(profile, target))
            return Reject(target, "The drop target kind is incompatible with the target semantic category.");

        // Modifiers is tested as bit flags, so any other bits are ignored.
        bool control = (modifiers & TextExpressionDropModifiers.Control) != 0;
        bool shift = (modifiers & TextExpressionDropModifiers.Shift) != 0;

        // Only the message-template decider sees Shift, Text and Variables sees only Control, and
        // Binding Path uses neither modifier.
        return profile.Category switch
        {
            TextExpressionSemanticCategory.MessageTemplate => DecideMessageTemplate(profile, payload, target, control, shift),
            TextExpressionSemanticCategory.TextAndVariables => DecideTextAndVariables(profile, payload, target, control),
            TextExpressionSemanticCategory.BindingPath => DecideBindingPath(profile, payload, target),
            _ => Reject(target, "The target semantic category is unsupported.")
        };
    }

    /// <summary>
    /// For a direct binding path, Shift selects an embedded Binding and needs Bindings, while no
    /// Shift requests an automatic variable and needs Variables. Control never chooses the
    /// operation here and is only passed through as the decision's flag. Any other payload needs
    /// its expression kind allowed by the profile.
    /// </summary>
    private static TextExpressionDropDecision DecideMessageTemplate(
        TextExpressionProfile profile,
        TextExpressionDropPayload payload,
        TextExpressionDropTarget target,
        bool control,
        bool shift)
    {
        if (payload.SourceKind == TextExpressionDropSourceKind.DirectBindingPath)
        {
            if (shift && !profile.HasCapability(TextExpressionCapabilities.Bindings))
                return Reject(target, "Embedded Binding expressions are not permitted by the target profile.");
            if (!shift && !profile.HasCapability(TextExpressionCapabilities.Variables))
                return Reject(target, "Automatic workflow-variable insertion is not permitted by the target profile.");

            return new TextExpressionDropDecision(
                shift ? TextExpressionDropOperation.InsertEmbeddedBinding : TextExpressionDropOperation.RequestAutomaticVariableInsertion,
                target,
                control,
                shift ? "Shift preserves the direct binding as an embedded expression." : "The host must resolve the WPF-compatible automatic variable request.");
        }

        if (!profile.AllowsExpressionKind(payload.ExpressionKind))
            return Reject(target, "This expression family is not permitted by the target profile.");

        return new TextExpressionDropDecision(
            TextExpressionDropOperation.InsertEmbeddedExpression,
            target,
            control,
            "Insert or replace the complete embedded expression.");
    }

    /// <summary>
    /// The flag is true for each accepted embedded insertion here and false for the switch to
    /// Binding Path.
    /// </summary>
    private static TextExpressionDropDecision DecideTextAndVariables(
        TextExpressionProfile profile,
        TextExpressionDropPayload payload,
        TextExpressionDropTarget target,
        bool control)
    {
        if (payload.SourceKind == TextExpressionDropSourceKind.DirectBindingPath)
        {
            if (profile.DirectBindingDropPolicy == TextExpressionDirectBindingDropPolicy.NoAnchorScalarAutomaticVariableWithControlEmbedded)
            {
                // The modifiers are rebuilt from the bool, so Shift is dropped. Mutability,
                // category and policy are already known to hold at this point, so Reject can only
                // come from a missing Variables capability without Control, which is what the
                // message states.
                var operation = DecideDirectBindingOperation(
                    profile,
                    control ? TextExpressionDropModifiers.Control : TextExpressionDropModifiers.None);

                return operation == TextExpressionDropOperation.Reject
                    ? Reject(target, "Automatic workflow-variable insertion is not permitted by the target profile.")
                    : new TextExpressionDropDecision(
                        operation,
                        target,
                        true,
                        control
                            ? "Control keeps the no-anchor scalar value and inserts an embedded Binding expression."
                            : "The host must resolve the WPF-compatible automatic variable request for this no-anchor scalar field.");
            }

            // This point is reached only under other direct-binding policies. Control keeps the
            // category and embeds a Binding, which needs the Bindings capability.
            if (control)
            {
                if (!profile.HasCapability(TextExpressionCapabilities.Bindings))
                    return Reject(target, "Embedded Binding expressions are not permitted by the target profile.");
                return new TextExpressionDropDecision(
                    TextExpressionDropOperation.InsertEmbeddedBinding,
                    target,
                    true,
                    "Control keeps Text and Variables and inserts an embedded Binding expression.");
            }

            // Without Control, the whole field changes category, which needs both SourceAnchor and
            // CategorySwitch.
            if (!profile.HasCapability(TextExpressionCapabilities.SourceAnchor) ||
                !profile.HasCapability(TextExpressionCapabilities.CategorySwitch))
            {
                return Reject(target, "The target cannot switch from Text and Variables to Binding Path.");
            }

            return new TextExpressionDropDecision(
                TextExpressionDropOperation.SwitchToBindingPath,
                target,
                false,
                "Replace the complete value and select the dragged source/path.");
        }

        if (!profile.AllowsExpressionKind(payload.ExpressionKind))
            return Reject(target, "This expression family is not permitted by the target profile.");

        return new TextExpressionDropDecision(
            TextExpressionDropOperation.InsertEmbeddedExpression,
            target,
            true,
            "Insert before/after literal text or replace the expression under the pointer.");
    }

    /// <summary>
    /// A direct binding path replaces the whole anchor and path with no further capability check,
    /// because IsTargetKindSupported has already required Bindings for this category. Any other
    /// payload converts the field to Text and Variables, which needs SourceAnchor, CategorySwitch
    /// and an allowed expression kind.
    /// </summary>
    private static TextExpressionDropDecision DecideBindingPath(
        TextExpressionProfile profile,
        TextExpressionDropPayload payload,
        TextExpressionDropTarget target)
    {
        if (payload.SourceKind == TextExpressionDropSourceKind.DirectBindingPath)
        {
            return new TextExpressionDropDecision(
                TextExpressionDropOperation.ReplaceBindingPath,
                target,
                false,
                "Replace the complete source anchor and path.");
        }

        if (!profile.HasCapability(TextExpressionCapabilities.SourceAnchor) ||
            !profile.HasCapability(TextExpressionCapabilities.CategorySwitch))
        {
            return Reject(target, "The target cannot switch from Binding Path to Text and Variables.");
        }

        if (!profile.AllowsExpressionKind(payload.ExpressionKind))
            return Reject(target, "This expression family is not permitted by the Text and Variables target profile.");

        return new TextExpressionDropDecision(
            TextExpressionDropOperation.SwitchToTextAndVariables,
            target,
            false,
            "Replace the complete path and switch the anchored field to Text and Variables.");
    }

    /// <summary>
    /// Both text categories accept caret, before, replace and after positions. StructuredValue is
    /// accepted only for message templates that have StructuredMessageTargeting. Binding Path
    /// accepts only WholeBindingPath, and only with Bindings. An unknown category gives false, so
    /// Decide rejects the drop with the target-kind message.
    /// </summary>
    private static bool IsTargetKindSupported(TextExpressionProfile profile, TextExpressionDropTarget target)
    {
        return profile.Category switch
        {
            TextExpressionSemanticCategory.MessageTemplate =>
                target.Kind is TextExpressionDropTargetKind.CharacterCaret or
                    TextExpressionDropTargetKind.BeforeExpression or
                    TextExpressionDropTargetKind.ReplaceExpression or
                    TextExpressionDropTargetKind.AfterExpression ||
                (target.Kind == TextExpressionDropTargetKind.StructuredValue &&
                    profile.HasCapability(TextExpressionCapabilities.StructuredMessageTargeting)),

            TextExpressionSemanticCategory.TextAndVariables =>
                target.Kind is TextExpressionDropTargetKind.CharacterCaret or
                    TextExpressionDropTargetKind.BeforeExpression or
                    TextExpressionDropTargetKind.ReplaceExpression or
                    TextExpressionDropTargetKind.AfterExpression,

            TextExpressionSemanticCategory.BindingPath =>
                target.Kind == TextExpressionDropTargetKind.WholeBindingPath &&
                    profile.HasCapability(TextExpressionCapabilities.Bindings),

            _ => false
        };
    }

    /// <summary>
    /// A rejection always carries the target and a false flag, so callers can still report where
    /// the refused drop landed.
    /// </summary>
    private static TextExpressionDropDecision Reject(TextExpressionDropTarget target, string reason)
        => new(TextExpressionDropOperation.Reject, target, false, reason);
}
