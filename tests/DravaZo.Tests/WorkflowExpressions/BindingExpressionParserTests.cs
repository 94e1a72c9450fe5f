/*
 * Checks BindingExpressionParser against the form ${Binding[source][role]:path:formatters}.
 * TryParse returns false with a null result when the text is no binding at all. It returns true
 * with IsValid false and a ParseError when the text is a binding with a broken part. Valid results
 * rebuild through ToExpression, and WithFormatter and WithoutFormatter change their formatter.
 */
using DravaZo.WorkflowExpressions;

namespace DravaZo.Tests.WorkflowExpressions;

public class BindingExpressionParserTests
{
    private const string Source = "3f2b8c1e-9a4d-4e6f-8b7a-1c2d3e4f5a6b";

    [Fact]
    public void Binding_expression_parses_into_source_role_path_and_formatter_and_rebuilds_unchanged()
    {
        // Gives the source id, the explicit role, the path and the formatter, in that order.
        var text = "${Binding[" + Source + "][Sent]:PID-5.1:UpperCase}";

        Assert.True(BindingExpressionParser.TryParse(text, out var binding));

        Assert.True(binding.IsValid);
        Assert.Equal(Guid.Parse(Source), binding.SourceActivityId);
        Assert.Equal(BindingMessageRole.Sent, binding.Role);
        Assert.True(binding.HasExplicitRole);
        Assert.Equal("PID-5.1", binding.Path);
        Assert.Equal("UpperCase", binding.FormatterText);
        // Rebuilding gives back the input text character for character.
        Assert.Equal(text, binding.ToExpression());
    }

    [Fact]
    public void Formatter_is_replaced_removed_and_added_back_without_touching_source_or_path()
    {
        BindingExpressionParser.TryParse("${Binding[" + Source + "]:PID-3[1].1:UpperCase:Trim}", out var binding);

        // WithFormatter replaces the whole "UpperCase:Trim" chain, not just its first part.
        var replaced = binding.WithFormatter("Truncate(5)");
        var removed = replaced.WithoutFormatter();
        var added = removed.WithFormatter("LowerCase");

        Assert.Equal("${Binding[" + Source + "]:PID-3[1].1:Truncate(5)}", replaced.ToExpression());
        Assert.Equal("${Binding[" + Source + "]:PID-3[1].1}", removed.ToExpression());
        Assert.False(removed.HasFormatter);
        Assert.Equal("${Binding[" + Source + "]:PID-3[1].1:LowerCase}", added.ToExpression());
        Assert.Equal(binding.SourceActivityId, added.SourceActivityId);
        Assert.Equal("PID-3[1].1", added.Path);
    }

    [Fact]
    public void Path_ends_at_the_first_colon_outside_brackets_and_the_rest_is_the_formatter_chain()
    {
        // The colon in '1:2' sits inside brackets, so it does not end the path; the first colon
        // after the closing bracket does, and the rest is kept as one chain.
        BindingExpressionParser.TryParse("${Binding:/a/b[@c='1:2']:UpperCase:Trim}", out var binding);

        Assert.True(binding.IsValid);
        Assert.Equal("/a/b[@c='1:2']", binding.Path);
        Assert.Equal("UpperCase:Trim", binding.FormatterText);
    }

    [Fact]
    public void Without_source_the_root_is_meant_and_a_lone_role_selector_sets_the_role()
    {
        BindingExpressionParser.TryParse("${binding:MSH-10}", out var plain);
        // A single selector that is not a source id is read as the role, and "binding" in lower
        // case is accepted as well.
        BindingExpressionParser.TryParse("${Binding[response]:MSA-2}", out var response);

        Assert.True(plain.IsValid);
        Assert.Null(plain.SourceActivityId);
        Assert.Equal(BindingMessageRole.Auto, plain.Role);
        Assert.False(plain.HasExplicitRole);
        Assert.True(response.IsValid);
        Assert.Null(response.SourceActivityId);
        Assert.Equal(BindingMessageRole.Response, response.Role);
        Assert.True(response.HasExplicitRole);
    }

    [Theory]
    [InlineData("${Bindings:PID-3}")]
    [InlineData("${Binding}")]
    [InlineData("Binding:PID-3")]
    public void Text_that_is_no_binding_is_refused(string text)
    {
        Assert.False(BindingExpressionParser.TryParse(text, out var binding));
        Assert.Null(binding);
    }

    [Theory]
    [InlineData("${Binding:PID-3", "missing closing brace")]
    [InlineData("${Binding[" + Source + ":PID-3}", "unclosed '[' selector")]
    [InlineData("${Binding[" + Source + "][Sent][Sent]:PID-3}", "more than two selectors")]
    [InlineData("${Binding[Lab][Sent]:PID-3}", "'Lab' is not a source activity id")]
    [InlineData("${Binding[" + Source + "]PID-3}", "missing ':' before the path")]
    [InlineData("${Binding[" + Source + "]: }", "missing path")]
    [InlineData("${Binding:PID-3:}", "empty formatter")]
    public void Malformed_binding_is_recognised_but_invalid_with_the_reason(string text, string reason)
    {
        Assert.True(BindingExpressionParser.TryParse(text, out var binding));

        Assert.False(binding.IsValid);
        Assert.Equal(reason, binding.ParseError);
    }

    [Fact]
    public void Unknown_role_is_invalid_and_reported_as_unknown()
    {
        // The second selector names no known role.
        BindingExpressionParser.TryParse("${Binding[" + Source + "][Outbound]:PID-3}", out var binding);

        Assert.False(binding.IsValid);
        Assert.Equal(BindingMessageRole.Unknown, binding.Role);
        Assert.Equal("unknown role 'Outbound'", binding.ParseError);
    }
}
