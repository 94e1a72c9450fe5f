/*
 * Holds a fixed table of the text variable functions that take arguments (a counter, a random
 * number range and two random dates) and resolves a typed variable name to one of those entries.
 * Lookup keeps only the text before the first '(' and trims it, maps the alias "Count" to
 * "Counter", and then matches Name ignoring case. GetMenuLabel and GetDefaultBody return the
 * entry's Label or DefaultBody on a match and otherwise fall back to the trimmed input, so callers
 * always get a non-null string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MessageEditor;

public sealed class TextVariableFunctionArgumentSpec
{
    /// <summary>
    /// Null strings become empty and a null suggestion list becomes empty, so none of the
    /// properties is ever null.
    /// </summary>
    public TextVariableFunctionArgumentSpec( string name , string description , string defaultValue , IReadOnlyList<string> suggestions )
    {
        Name = name ?? "";
        Description = description ?? "";
        DefaultValue = defaultValue ?? "";
        Suggestions = suggestions ?? [];
    }

    public string Name { get; }

    public string Description { get; }

    public string DefaultValue { get; }

    public IReadOnlyList<string> Suggestions { get; }
}

public sealed class TextVariableFunctionSpec
{
    /// <summary>
    /// Every null string and a null argument list are replaced with empty values, so consumers can
    /// read any property without null checks.
    /// </summary>
    public TextVariableFunctionSpec(
        string name ,
        string label ,
        string defaultBody ,
        string snippetBody ,
        string description ,
        string detail ,
        TextVariableFunctionValueKind valueKind ,
        IReadOnlyList<TextVariableFunctionArgumentSpec> arguments )
    {
        Name = name ?? "";
        Label = label ?? "";
        DefaultBody = defaultBody ?? "";
        SnippetBody = snippetBody ?? "";
        Description = description ?? "";
        Detail = detail ?? "";
        ValueKind = valueKind;
        Arguments = arguments ?? [];
    }

    public string Name { get; }

    public string Label { get; }

    public string DefaultBody { get; }

    public string SnippetBody { get; }

    public string Description { get; }

    public string Detail { get; }

    public TextVariableFunctionValueKind ValueKind { get; }

    public IReadOnlyList<TextVariableFunctionArgumentSpec> Arguments { get; }

    public bool HasArguments => Arguments.Count > 0;
}

public static class TextVariableFunctionCatalog
{
    /// <summary>
    /// Snippet bodies use the ${1:default} placeholder form, with ${0} marking where the cursor
    /// ends after the last argument. Array order is the order ArgumentFunctions exposes.
    /// </summary>
    private static readonly TextVariableFunctionSpec[] Specs =
    [
        new(
            name: "Counter",
            label: "Counter",
            defaultBody: "Counter(1)",
            snippetBody: "Counter(${1:1})${0}",
            description: "Variable",
            detail: "Counter start value",
            valueKind: TextVariableFunctionValueKind.Number,
            arguments:
            [
                new TextVariableFunctionArgumentSpec(
                    "Start",
                    "Initial counter value",
                    "1",
                    [])
            ]),
        new(
            name: "Rand",
            label: "Rand",
            defaultBody: "Rand(100,200)",
            snippetBody: "Rand(${1:100},${2:200})${0}",
            description: "Variable",
            detail: "Random number range",
            valueKind: TextVariableFunctionValueKind.Number,
            arguments:
            [
                new TextVariableFunctionArgumentSpec(
                    "Min",
                    "Minimum value",
                    "100",
                    []),
                new TextVariableFunctionArgumentSpec(
                    "Max",
                    "Maximum value",
                    "200",
                    [])
            ]),
        new(
            name: "RecentDate",
            label: "Recent date",
            defaultBody: "RecentDate(1Year)",
            snippetBody: "RecentDate(${1:1Year})${0}",
            description: "Variable",
            detail: "Random date before today",
            valueKind: TextVariableFunctionValueKind.Date,
            arguments:
            [
                new TextVariableFunctionArgumentSpec(
                    "Offset",
                    "How far before today",
                    "1Year",
                    [
                        "1Day",
                        "1Month",
                        "1Year"
                    ])
            ]),
        new(
            name: "UpcomingDate",
            label: "Upcoming date",
            defaultBody: "UpcomingDate(1Month)",
            snippetBody: "UpcomingDate(${1:1Month})${0}",
            description: "Variable",
            detail: "Random date after today",
            valueKind: TextVariableFunctionValueKind.Date,
            arguments:
            [
                new TextVariableFunctionArgumentSpec(
                    "Offset",
                    "How far after today",
                    "1Month",
                    [
                        "1Day",
                        "1Month",
                        "1Year"
                    ])
            ])
    ];

    /// <summary>
    /// Hands out the backing array itself, typed as a read-only list.
    /// </summary>
    public static IReadOnlyList<TextVariableFunctionSpec> ArgumentFunctions => Specs;

    public static bool TryGetArgumentFunction( string variableName , out TextVariableFunctionSpec spec )
    {
        // For example, " count(5) " becomes "count" after NormalizeName and then "Counter" after
        // NormalizeAlias, which matches the Counter entry. Null input becomes "" and finds
        // nothing.
        var normalized = NormalizeAlias( NormalizeName( variableName ) );
        // The names are distinct, so at most one entry can match. When nothing matches, spec is
        // null and the method returns false.
        spec = Specs.FirstOrDefault( item => string.Equals( item.Name , normalized , StringComparison.OrdinalIgnoreCase ) );
        return spec is not null;
    }

    public static string NormalizeName( string variableName )
    {
        var value = ( variableName ?? "" ).Trim();
        // Only the first '(' counts, so any argument text is dropped. For example, "Rand (1,2)"
        // becomes "Rand ", and the final Trim removes the space before the parenthesis.
        var openIndex = value.IndexOf( '(' );
        if ( openIndex >= 0 )
        {
            value = value[ ..openIndex ];
        }

        return value.Trim();
    }

    private static string NormalizeAlias( string variableName )
    {
        // "Count" is the only alias, and it is compared ignoring case.
        return string.Equals( variableName , "Count" , StringComparison.OrdinalIgnoreCase ) ? "Counter" : variableName;
    }

    public static string GetMenuLabel( string variable )
    {
        // For example, "RecentDate(1Day)" yields "Recent date". An unknown value such as " Name(x)
        // " comes back as "Name(x)", with its parentheses kept.
        return TryGetArgumentFunction( NormalizeName( variable ) , out var spec ) ? spec.Label : ( variable ?? "" ).Trim();
    }

    public static string GetDefaultBody( string variable )
    {
        // For example, "Rand" yields "Rand(100,200)". An unmatched name is returned trimmed but
        // otherwise unchanged.
        return TryGetArgumentFunction( NormalizeName( variable ) , out var spec ) ? spec.DefaultBody : ( variable ?? "" ).Trim();
    }
}
