using System;

namespace MessageEditor;

/// <summary>
/// Platform-neutral payload produced by drag/tree features and consumed by the Monaco drop bridge.
///
/// The payload deliberately stores a serialized expression/path rather than a Monaco IRange or a Radzen
/// TreeItem. The editor owns translating client coordinates into an integer text offset before asking
/// what should happen. This keeps the policy testable in ordinary .NET tests while still allowing the
/// browser bridge to pass only JSON-safe data across interop.
/// </summary>
public sealed record TextExpressionDropPayload(
    TextExpressionDropSourceKind SourceKind,
    TextVariableExpressionKind ExpressionKind,
    string SerializedValue)
{
    public bool IsValid
    {
        get
        {
            // Blank values are rejected first, so the checks below can assume there is text to
            // inspect.
            if (string.IsNullOrWhiteSpace(SerializedValue))
            {
                return false;
            }

            if (ExpressionKind is TextVariableExpressionKind.None or TextVariableExpressionKind.Unknown)
            {
                return false;
            }

            // A direct binding path is raw path text, not wrapped in ${...}. Any opener, closing
            // brace or line break would change how it is parsed once inserted, so these are
            // rejected.
            if (SourceKind == TextExpressionDropSourceKind.DirectBindingPath)
            {
                return ExpressionKind == TextVariableExpressionKind.Binding &&
                       SerializedValue.IndexOf("${", StringComparison.Ordinal) < 0 &&
                       SerializedValue.IndexOf('}') < 0 &&
                       SerializedValue.IndexOf('\r') < 0 &&
                       SerializedValue.IndexOf('\n') < 0;
            }

            // Strict non-asserting parse lets malformed or unknown payloads flow through the
            // result model. It must not throw from ordinary validation code.
            var document = TextExpressionSemanticKernel.Parse(SerializedValue, null);
            // The value must parse as exactly one token covering the whole string. Surrounding
            // text or multiple expressions fail here.
            if (document.Tokens.Count != 1)
            {
                return false;
            }

            var token = document.Tokens[0];
            // A Variable payload also accepts a token the parser classifies as Unknown. No other
            // kind mismatch is accepted.
            return token.Range.StartOffset == 0 &&
                   token.Range.EndOffset == SerializedValue.Length &&
                   (token.Kind == ExpressionKind ||
                    (ExpressionKind == TextVariableExpressionKind.Variable &&
                     token.Kind == TextVariableExpressionKind.Unknown));
        }
    }
}

/// <summary>
/// UI-neutral destination information supplied by the host/tree integration at drop time.
///
/// The Range is the caret or replacement range produced by the Monaco bridge. Tree/canvas code should
/// supply the range from the browser text-layout mapper, then let this C# model decide whether the drop
/// is within HL7-editable text.
/// </summary>
public sealed record TextExpressionDropTarget(
    TextExpressionDropTargetKind Kind,
    TextExpressionRange Range,
    string MessagePath = "",
    string InvalidReason = "")
{
    /// <summary>
    /// A target with any non-blank InvalidReason is invalid, even when its Kind is not Invalid.
    /// </summary>
    public bool IsValid => Kind != TextExpressionDropTargetKind.Invalid && string.IsNullOrWhiteSpace(InvalidReason);
}

/// <summary>
/// Shared drop decision returned to Monaco, Radzen tree, Canvas, or any other host integration.
///
/// Operation == HostDecisionRequired intentionally leaves the choice of inserted value as a policy/UI
/// decision rather than a parser assumption.
/// </summary>
public sealed record TextExpressionDropDecision(
    TextExpressionDropOperation Operation,
    TextExpressionDropTarget Target,
    bool UsesPreciseCharacterTarget,
    string Reason)
{
    /// <summary>
    /// HostDecisionRequired does not count as accepted; the host must resolve it before inserting.
    /// </summary>
    public bool IsAccepted =>
        Operation != TextExpressionDropOperation.Reject &&
        Operation != TextExpressionDropOperation.HostDecisionRequired;
}
