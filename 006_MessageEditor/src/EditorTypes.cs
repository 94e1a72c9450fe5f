namespace MessageEditor;

/// <summary>The family of a ${...} expression, as TextVariableExpressionParser classifies it.</summary>
public enum TextVariableExpressionKind { None, Unknown, Invalid, Variable, Binding, DataTable, HL7, ActivityMessage }

/// <summary>Formatter buckets in the order a chain applies them (SetFormatter sorts by it).</summary>
public enum TextExpressionFormatterBucket { Encoding, TextAndName, Truncation, Padding, Remove, Replace, Lookup, DateNumberOrCustom }

/// <summary>How a ${DataTable:...} expression takes its row: no marker, '?' or '&gt;'.</summary>
public enum TextExpressionDataTableRowMode { Sequential, Random, GetNext }

public enum TextExpressionActionChipKind { ChangeType, EditArgument, DataTableRowMode, Formatter, AddFormatter, Delete }

public enum TextExpressionActionKind { ChangeVariableArgument, AddOrChangeFormatter, RemoveFormatter, DeleteExpression }

public enum TextExpressionResolutionState { Resolved, Malformed }

[Flags]
public enum TextExpressionCapabilities
{
    Mutation = 1,
    Variables = 2,
    Bindings = 4,
    DataTables = 8,
    Hl7DataTables = 16,
    ActivityMessages = 32,
    ExpressionFormatting = 64,
    SourceAnchor = 128,
    CategorySwitch = 256,
    StructuredMessageTargeting = 512
}

public enum TextExpressionSemanticCategory { MessageTemplate, TextAndVariables, BindingPath }

public enum TextExpressionEditorShape { SingleLine }

public enum TextExpressionDirectBindingDropPolicy { CategoryDefault, NoAnchorScalarAutomaticVariableWithControlEmbedded }

public enum TextExpressionDropOperation
{
    Reject,
    HostDecisionRequired,
    RequestAutomaticVariableInsertion,
    InsertEmbeddedBinding,
    InsertEmbeddedExpression,
    SwitchToBindingPath,
    ReplaceBindingPath,
    SwitchToTextAndVariables
}

[Flags]
public enum TextExpressionDropModifiers { None = 0, Control = 1, Shift = 2 }

public enum TextExpressionDropSourceKind { DirectBindingPath }

public enum TextExpressionDropTargetKind { Invalid, CharacterCaret, BeforeExpression, ReplaceExpression, AfterExpression, StructuredValue, WholeBindingPath }

public enum TextExpressionContextAction { Menu }

public enum TextExpressionDirectScalarActionKind { Format }

public enum TextVariableFunctionValueKind { Number, Date }

/// <summary>The kind of one hover card line; each gets its own style.</summary>
public enum EditorHoverAdornerLineRole { Path, Title, Pill, Detail, Validation }

public enum WorkflowTemplateBindingDropEditorApplicationStatus { Rejected, NotReady, Applied }

/// <summary>What ApplyAuthoritativeBindingDropAsync did with a host's binding drop completion.</summary>
public sealed record WorkflowTemplateBindingDropEditorApplicationResult(
    WorkflowTemplateBindingDropEditorApplicationStatus Status,
    string EditorId,
    Guid EditorGeneration);

/// <summary>Value suggestions for the field at a path of an HL7 v2 message.</summary>
public interface IEditorCompletionSource
{
    EditorCompletionModel? GetCompletion(IMessage message, string path);
}

/// <summary>Suggestions for the caret in a text-with-variables editor.</summary>
public interface IEditorTextCompletionSource
{
    Task<EditorCompletionModel?> GetCompletionAsync(EditorCompletionRequest request, CancellationToken cancellationToken);
}

/// <summary>The hover card lines for a field path.</summary>
public interface IEditorHoverAdornerSource
{
    Task<EditorHoverAdornerModel?> GetHoverAdornerAsync(string path, CancellationToken cancellationToken);
}
