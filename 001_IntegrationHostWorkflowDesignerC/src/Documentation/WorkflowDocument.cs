/*
 * Records that model a workflow document: condition rows joining a subject, operator and value,
 * and a step tree in which value, text and group steps nest, with groups holding child steps.
 */
using System.Collections.Generic;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public sealed record WorkflowDocumentConditionRow(
    string Conjunction,
    WorkflowDocumentValue Subject,
    string Operator,
    WorkflowDocumentValue Value,
    string ShortOperator = "")
{
    public const int ListDisplayLimit = 50;

    public bool IsList { get; init; }

    /// <summary>
    /// Only list rows whose value is text longer than 50 plain-text characters count as long.
    /// </summary>
    public bool HasLongList =>
        IsList && Value is { Kind: WorkflowDocumentValueKind.Text } value &&
        value.PlainText.Length > ListDisplayLimit;

    /// <summary>
    /// Longer text keeps 47 characters plus "...", so 80 characters become exactly 50.
    /// </summary>
    public static string AbbreviateList(string text) =>
        text.Length <= ListDisplayLimit
            ? text
            : text[..(ListDisplayLimit - 3)] + "...";
}

public abstract record WorkflowDocumentStep;

public sealed record WorkflowDocumentValueStep(
    WorkflowDocumentValue Target,
    WorkflowDocumentValue Source,
    IReadOnlyList<string> Notes) : WorkflowDocumentStep;

public sealed record WorkflowDocumentGroupStep(
    WorkflowDocumentGroupKind Kind,
    string Anchor,
    WorkflowDocumentCondition Condition,
    WorkflowDocumentValue Over,
    IReadOnlyList<WorkflowDocumentStep> Steps) : WorkflowDocumentStep;

public sealed record WorkflowDocumentTextStep(
    WorkflowDocumentTextStepKind Kind,
    string Title,
    IReadOnlyList<WorkflowDocumentTextPart> Text,
    string? Code = null) : WorkflowDocumentStep;
