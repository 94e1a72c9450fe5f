namespace MessageEditor;

/// <summary>
/// Immutable consumer profile for one text control. The profile is the access gate:
/// model helpers may parse successfully without granting mutation to a read-only
/// or inapplicable consumer object.
/// </summary>
public sealed record TextExpressionProfile
{
    /// <summary>
    /// Creates a strict profile. Binding Path expressions are always single-line.
    /// </summary>
    public TextExpressionProfile(
        string key,
        TextExpressionSemanticCategory category,
        TextExpressionEditorShape shape,
        TextExpressionCapabilities capabilities,
        bool isReadOnly = false,
        TextExpressionDirectBindingDropPolicy directBindingDropPolicy = TextExpressionDirectBindingDropPolicy.CategoryDefault)
    {
        // Whitespace-only keys are refused before trimming, so the stored Key is never empty after
        // the Trim below.
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("A text-expression profile requires a stable key.", nameof(key));
        }

        // A Binding Path in any other shape is rejected here, so no profile can pair a Binding
        // Path with a multi-line editor.
        if (category == TextExpressionSemanticCategory.BindingPath &&
            shape != TextExpressionEditorShape.SingleLine)
        {
            throw new ArgumentException("A Binding Path profile must be single-line.", nameof(shape));
        }

        // Keys differing only in surrounding whitespace become equal, for example "  name " and
        // "name".
        Key = key.Trim();
        Category = category;
        Shape = shape;
        // Stored as given with no check against the category, so a profile may grant features its
        // category never uses.
        Capabilities = capabilities;
        // Read-only overrides every capability; CanMutate stays false even when Mutation is
        // granted.
        IsReadOnly = isReadOnly;
        // CategoryDefault is the parameter default, so callers that omit the policy get that
        // value.
        DirectBindingDropPolicy = directBindingDropPolicy;
    }

    /// <summary>
    /// Stable per-control identity, trimmed of surrounding whitespace.
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// The consuming object's vocabulary family.
    /// </summary>
    public TextExpressionSemanticCategory Category { get; }

    /// <summary>
    /// The surface shape supplied by the consumer.
    /// </summary>
    public TextExpressionEditorShape Shape { get; }

    /// <summary>
    /// Features a consumer deliberately grants.
    /// </summary>
    public TextExpressionCapabilities Capabilities { get; }

    /// <summary>
    /// Whether all mutations are denied.
    /// </summary>
    public bool IsReadOnly { get; }

    /// <summary>
    /// Per-object replacement or append intent for an explicit Binding Path drop.
    /// </summary>
    public TextExpressionDirectBindingDropPolicy DirectBindingDropPolicy { get; }

    /// <summary>
    /// A consumer must declare both non-read-only access and the Mutation capability.
    /// </summary>
    public bool CanMutate => !IsReadOnly && HasCapability(TextExpressionCapabilities.Mutation);

    /// <summary>
    /// Returns whether a capability is enabled in this immutable profile.
    /// </summary>
    public bool HasCapability(TextExpressionCapabilities capability) =>
        (Capabilities & capability) == capability;

    /// <summary>
    /// Returns whether the profile permits a syntax-level expression kind. Unknown is
    /// always permitted.
    /// </summary>
    public bool AllowsExpressionKind(TextVariableExpressionKind kind) => kind switch
    {
        TextVariableExpressionKind.Variable => HasCapability(TextExpressionCapabilities.Variables),
        TextVariableExpressionKind.Binding => HasCapability(TextExpressionCapabilities.Bindings),
        TextVariableExpressionKind.DataTable => HasCapability(TextExpressionCapabilities.DataTables),
        TextVariableExpressionKind.HL7 => HasCapability(TextExpressionCapabilities.Hl7DataTables),
        TextVariableExpressionKind.ActivityMessage => HasCapability(TextExpressionCapabilities.ActivityMessages),
        TextVariableExpressionKind.Unknown => true,
        _ => false
    };
}
