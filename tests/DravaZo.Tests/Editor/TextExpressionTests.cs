/*
 * Tests the ${...} expression layer through plain calls. The parser reads names, arguments,
 * formatters and display tokens. The semantic kernel turns text into atomic tokens and rewrites
 * formatter chains and data-table row modes, and atomic editing moves and deletes over a whole
 * token. Also covered are function catalog lookups, the drop policy and the hover preview cut.
 * Offsets are 0-based, and a range ends after its last character.
 */
using MessageEditor;

namespace DravaZo.Tests.Editor;

/// <summary>The ${...} expression logic the editor's pills, menus and drops rest on.</summary>
public class TextExpressionTests
{
    /// <summary>
    /// A single-line profile allowing edits, variables and bindings; the drop test compares it with
    /// a read-only profile.
    /// </summary>
    private static readonly TextExpressionProfile TextAndVariables = new("t", TextExpressionSemanticCategory.TextAndVariables,
        TextExpressionEditorShape.SingleLine, TextExpressionCapabilities.Mutation | TextExpressionCapabilities.Variables | TextExpressionCapabilities.Bindings);

    [Fact]
    public void Parser_reads_a_variable_function_with_arguments_and_formatter()
    {
        // The second argument shifts every reported offset: "200" sits at 11 to 14 within the
        // expression and is reported as 15 to 18.
        var expression = TextVariableExpressionParser.ParseExpression("${Rand(100,200):Trim}", 4, 25);

        Assert.Equal(TextVariableExpressionKind.Variable, expression.Kind);
        Assert.Equal("Rand", expression.VariableName);
        Assert.Equal(new[] { "100", "200" }, expression.VariableArguments.Select(a => a.Value));
        Assert.Equal((15, 18), (expression.VariableArguments[1].StartOffset, expression.VariableArguments[1].EndOffset));
        Assert.Equal("Trim", expression.Formatter);
        // ApplyFormatter replaces the existing formatter rather than adding a second one.
        Assert.Equal("${Rand(100,200):UpperCase}", TextVariableExpressionParser.ApplyFormatter(expression, "UpperCase"));
        Assert.Equal("${Rand(100,200)}", TextVariableExpressionParser.RemoveFormatter(expression));
    }

    [Fact]
    public void Display_tokens_label_each_closed_expression_and_stop_at_an_unclosed_opener()
    {
        // "${two words}" holds a space and yields no token, and the unclosed "${HL7:x.y" ends the
        // scan. The first token spans 18 characters from offset 2, ending at 20. The data-table
        // label drops "Clinics/" and the "?" marker.
        var tokens = TextVariableExpressionParser.GetDisplayTokens("a ${Binding:PID-5.1} ${DataTable:Clinics/Auckland?.Name} ${two words} ${HL7:x.y");

        Assert.Equal(new[] { "binding", "datatable" }, tokens.Select(t => t.CssClass));
        Assert.Equal(new[] { "PID-5.1", "Auckland.Name" }, tokens.Select(t => t.Label));
        Assert.Equal((2, 20), (tokens[0].StartOffset, tokens[0].EndOffset));
        Assert.Empty(TextVariableExpressionParser.GetDisplayTokens(""));
        // The caret at offset 4 is inside an expression with no closing brace, so none is found.
        Assert.False(TextVariableExpressionParser.TryParseClosedExpressionAtOffset("x ${Name", 4, out _));
    }

    [Fact]
    public void Activation_needs_more_than_an_opener_and_a_known_name_under_shared_behaviour()
    {
        // Only an opener, closing brace and whitespace count as activation-only syntax.
        Assert.True(TextVariableExpressionParser.IsActivationOnlyBraceSyntax("${"));
        Assert.True(TextVariableExpressionParser.IsActivationOnlyBraceSyntax(" ${ } "));
        Assert.False(TextVariableExpressionParser.IsActivationOnlyBraceSyntax("${Name}"));

        string[] names = { "MessageID" };
        Assert.True(TextVariableExpressionParser.IsKnownVariableExpression("${MessageID}", names));
        // "count" is not in names, but as a catalog function call it is still known; the Binding
        // prefix is known in the same way.
        Assert.True(TextVariableExpressionParser.IsKnownVariableExpression("${count(5)}", names));
        Assert.True(TextVariableExpressionParser.IsKnownVariableExpression("${Binding:PID-3}", names));
        Assert.False(TextVariableExpressionParser.IsKnownVariableExpression("${Nobody}", names));
        // Without its closing brace, even a listed name is not known.
        Assert.False(TextVariableExpressionParser.IsKnownVariableExpression("${MessageID", names));
    }

    [Fact]
    public void Kernel_keeps_atomic_tokens_and_orders_formatter_buckets()
    {
        // The nested "${a${b}}" and the expression split by a newline yield no tokens, leaving
        // two.
        var document = TextExpressionSemanticKernel.Parse("A ${Name:UpperCase:HL7Encode} ${a${b}} ${x\ny} ${Binding:PID-5}", new[] { "Name" });

        Assert.Equal(new[] { "${Name:UpperCase:HL7Encode}", "${Binding:PID-5}" }, document.Tokens.Select(t => t.SerializedText));
        var name = document.Tokens[0];
        // UpperCase written before HL7Encode is out of canonical order. Setting the truncation
        // formatter rewrites the chain as HL7Encode, UpperCase, then Trim.
        Assert.False(name.Formatters.IsCanonicalOrder);
        Assert.Equal("${Name:HL7Encode:UpperCase:Trim}", TextExpressionSemanticKernel.SetFormatter(name, TextExpressionFormatterBucket.Truncation, "Trim"));
        // Occurrence 0 is UpperCase, so removing it leaves HL7Encode.
        Assert.Equal("${Name:HL7Encode}", TextExpressionSemanticKernel.RemoveFormatterOccurrence(name, 0));
        Assert.Empty(TextExpressionSemanticKernel.Parse("${").Tokens);
        // The unclosed "${Fn(a" is skipped, and the complete ${Name} inside it is still found.
        Assert.Equal("${Name}", Assert.Single(TextExpressionSemanticKernel.Parse("${Fn(a ${Name}", new[] { "Name" }).Tokens).SerializedText);
    }

    [Fact]
    public void Formatter_chain_keeps_a_custom_date_format_with_colons_whole()
    {
        // The colon in "HH:mm" does not split it; it stays one custom-format formatter.
        var chain = TextExpressionSemanticKernel.ParseFormatterChain("UpperCase:HH:mm");

        Assert.Equal(new[] { "UpperCase", "HH:mm" }, chain.Tokens.Select(t => t.SerializedText));
        Assert.Equal(TextExpressionFormatterBucket.DateNumberOrCustom, chain.Tokens[1].Bucket);
        // The arguments of Replace come out as "," and ";".
        Assert.Equal(new[] { ",", ";" }, TextExpressionSemanticKernel.ParseFormatterChain("Replace(,,;)").Tokens[0].Arguments);
    }

    [Theory]
    [InlineData("${Rand(1,5)}", 0, "7", true)]
    [InlineData("${Rand(1,5)}", 0, "abc", false)]
    [InlineData("${RecentDate(1Year)}", 0, "3 Days", true)]
    [InlineData("${RecentDate(1Year)}", 0, "-3Days", false)]
    [InlineData("${Unknown(1)}", 0, "1", false)]
    [InlineData("${Rand(1,5)}", 2, "1", false)]
    public void Function_arguments_are_checked_by_the_function_catalog(string expression, int argument, string value, bool valid)
    {
        // A "7" for Rand's first argument passes even though it exceeds the 5 beside it. "3 Days"
        // passes while "-3Days" fails, and an unknown function or an argument index past Rand's
        // two fails.
        var token = TextExpressionSemanticKernel.Parse(expression).Tokens.Single();

        Assert.Equal(valid, TextExpressionSemanticKernel.TryValidateVariableArgument(token, argument, value, out _));
    }

    [Fact]
    public void Data_table_row_mode_is_the_marker_before_the_field()
    {
        var token = TextExpressionSemanticKernel.Parse("${DataTable:Clinics/Auckland.Name}").Tokens.Single();

        // Without "?" before the field, the row mode is Sequential; Random writes the "?" in.
        Assert.True(TextExpressionSemanticKernel.TryGetDataTableRowMode(token, out var mode));
        Assert.Equal(TextExpressionDataTableRowMode.Sequential, mode);
        Assert.Equal("${DataTable:Clinics/Auckland?.Name}", TextExpressionSemanticKernel.SetDataTableRowMode(token, TextExpressionDataTableRowMode.Random));
        // The action line for a data-table token offers a delete chip.
        Assert.Contains(TextExpressionSemanticKernel.CreateActionLine(TextAndVariables, token).Chips, chip => chip.Kind == TextExpressionActionChipKind.Delete);
    }

    [Fact]
    public void Backspace_and_moves_treat_a_token_as_one_unit()
    {
        // In "ab ${Name} cd" the token spans 3 to 10. Backspace at 10 or delete at 3 removes the
        // whole token, and moving left or right jumps across it.
        var document = TextExpressionSemanticKernel.Parse("ab ${Name} cd", new[] { "Name" });

        Assert.Equal(new TextExpressionRange(3, 10), TextExpressionAtomicEditing.GetBackspaceRange(document, 10, 10));
        Assert.Equal(new TextExpressionRange(3, 10), TextExpressionAtomicEditing.GetDeleteRange(document, 3, 3));
        Assert.Equal(3, TextExpressionAtomicEditing.MoveLeft(document, 10));
        Assert.Equal(10, TextExpressionAtomicEditing.MoveRight(document, 3));
        // A selection exactly covering the token keeps it active; one covering only part of it
        // does not.
        Assert.True(TextExpressionAtomicEditing.SelectionKeepsTokenActive(document, 3, 10, 3));
        Assert.False(TextExpressionAtomicEditing.SelectionKeepsTokenActive(document, 3, 4, 10));
    }

    [Fact]
    public void Function_catalog_resolves_aliases_and_calls()
    {
        // Surrounding spaces are ignored and "count" resolves to Counter; the default body
        // replaces the given argument 7 with 1.
        Assert.True(TextVariableFunctionCatalog.TryGetArgumentFunction(" count (7) ", out var counter));
        Assert.Equal("Counter", counter.Name);
        Assert.Equal("Counter(1)", TextVariableFunctionCatalog.GetDefaultBody("Count(7)"));
        Assert.Equal("Upcoming date", TextVariableFunctionCatalog.GetMenuLabel("UpcomingDate(2Day)"));
        // A null body gives false rather than an exception.
        Assert.False(TextVariableFunctionCatalog.TryGetArgumentFunction(null!, out _));
    }

    [Fact]
    public void Binding_drop_is_embedded_with_control_and_otherwise_rejected_without_a_source_anchor()
    {
        var payload = new TextExpressionDropPayload(TextExpressionDropSourceKind.DirectBindingPath, TextVariableExpressionKind.Binding, "PID-5");
        var target = new TextExpressionDropTarget(TextExpressionDropTargetKind.CharacterCaret, new TextExpressionRange(4, 4));

        // With Control held, the bound path is embedded at the caret; without it, the drop is
        // rejected.
        Assert.Equal(TextExpressionDropOperation.InsertEmbeddedBinding,
            TextExpressionDropPolicy.Decide(TextAndVariables, payload, target, TextExpressionDropModifiers.Control).Operation);
        Assert.Equal(TextExpressionDropOperation.Reject,
            TextExpressionDropPolicy.Decide(TextAndVariables, payload, target, TextExpressionDropModifiers.None).Operation);
        // A value already written as "${PID-5}" is not a bare path and is rejected even with
        // Control held.
        Assert.Equal(TextExpressionDropOperation.Reject, TextExpressionDropPolicy.Decide(TextAndVariables,
            payload with { SerializedValue = "${PID-5}" }, target, TextExpressionDropModifiers.Control).Operation);
        var readOnly = new TextExpressionProfile("r", TextExpressionSemanticCategory.TextAndVariables, TextExpressionEditorShape.SingleLine,
            TextExpressionCapabilities.Mutation, isReadOnly: true);
        // A read-only profile refuses the drop that the editable profile accepts.
        Assert.False(TextExpressionDropPolicy.Decide(readOnly, payload, target, TextExpressionDropModifiers.Control).IsAccepted);
        Assert.True(WorkflowTemplateBindingDropContract.IsSupportedTemplateSlot("MessageTemplate"));
        // Template slot names are matched with case.
        Assert.False(WorkflowTemplateBindingDropContract.IsSupportedTemplateSlot("messagetemplate"));
    }

    [Fact]
    public void Hover_card_text_is_cut_to_ten_lines_and_two_hundred_characters()
    {
        // Twelve lines joined by CRLF: the first has 250 characters, the rest three each.
        string preview = EditorHoverAdornerTextPreview.Format(string.Join("\r\n", Enumerable.Range(1, 12).Select(i => new string('x', i == 1 ? 250 : 3))));
        var lines = preview.Split('\n');

        // The result is split on '\n' alone: nine kept lines plus a last line of only "…" marking
        // the cut. The first line stops at 200 characters with no '\r' left on it.
        Assert.Equal(10, lines.Length);
        Assert.Equal(new string('x', 200) + "…", lines[0]);
        Assert.Equal("…", lines[9]);
    }
}
