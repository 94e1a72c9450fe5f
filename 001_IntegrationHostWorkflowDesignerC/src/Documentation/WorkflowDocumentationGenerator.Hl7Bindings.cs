/*
 * Lists every "${" binding in an HL7 message template, each with a position label, an optional
 * description and the raw binding text. A first pass counts how often each segment type occurs. A
 * second pass walks the lines in order, splitting each segment that contains a binding into
 * fields, repetitions, components and subcomponents with SplitOutsideTokens. Lines that contain a
 * binding but do not match Hl7SegmentLine are reported as a whole line. Descriptions come from
 * options.DescribeHl7Path.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public static partial class WorkflowDocumentationGenerator
{
    private enum ResponseMode
    {
        None,
        Accept,
        Reject,
        Error,
        FromActivity,
        Custom
    }

    private sealed partial class Builder
    {
        /// <summary>Every template-level binding, located by segment and HL7 position.</summary>
        public IEnumerable<(string Source, string? Description, string Binding)> EnumerateHl7Bindings(string template)
        {
            var lines = template.Split('\n');
            // Totals decide whether a label needs an occurrence index: with two OBX lines the
            // labels become OBX[1] and OBX[2], while a single PID stays PID.
            Dictionary<string, int> typeTotals = new(StringComparer.Ordinal);
            foreach (var candidate in lines)
                if (Hl7SegmentLine.IsMatch(candidate))
                    typeTotals[candidate[..3]] = typeTotals.GetValueOrDefault(candidate[..3]) + 1;

            Dictionary<string, int> typeSeen = new(StringComparer.Ordinal);
            for (var number = 0; number < lines.Length; number++)
            {
                var line = lines[number];
                if (!line.Contains("${", StringComparison.Ordinal))
                {
                    // Segment lines without bindings still advance the counter, so occurrence
                    // numbers follow the segment's real position in the template.
                    if (Hl7SegmentLine.IsMatch(line))
                        typeSeen[line[..3]] = typeSeen.GetValueOrDefault(line[..3]) + 1;
                    continue;
                }

                if (!Hl7SegmentLine.IsMatch(line))
                {
                    // Reported with a 1-based line number, because there is no segment position to
                    // give.
                    yield return ($"line {number + 1}", "whole line", line);
                    continue;
                }

                var type = line[..3];
                var occurrence = typeSeen[type] = typeSeen.GetValueOrDefault(type) + 1;
                var source = typeTotals[type] > 1 ? $"{type}[{occurrence}]" : type;
                var fields = SplitOutsideTokens(line, '|');
                for (var fieldIndex = 1; fieldIndex < fields.Count; fieldIndex++)
                {
                    if (!fields[fieldIndex].Contains("${", StringComparison.Ordinal))
                        continue;
                    // In MSH the field separator itself counts as MSH-1, so split index 1 is
                    // MSH-2.
                    var parsedIndex = type == "MSH" ? fieldIndex + 1 : fieldIndex;
                    var repetitions = SplitOutsideTokens(fields[fieldIndex], '~');
                    for (var repetitionIndex = 0; repetitionIndex < repetitions.Count; repetitionIndex++)
                    {
                        var components = SplitOutsideTokens(repetitions[repetitionIndex], '^');
                        for (var componentIndex = 0; componentIndex < components.Count; componentIndex++)
                        {
                            var subcomponents = SplitOutsideTokens(components[componentIndex], '&');
                            for (var subcomponentIndex = 0; subcomponentIndex < subcomponents.Count; subcomponentIndex++)
                            {
                                if (!subcomponents[subcomponentIndex].Contains("${", StringComparison.Ordinal))
                                    continue;
                                // Index parts appear only when a split yields more than one piece.
                                // For example, field 5 holding "a~${x}" has two repetitions and
                                // one component, giving "5[2]".
                                var hl7Path = $"{parsedIndex}{(repetitions.Count > 1 ? $"[{repetitionIndex + 1}]" : "")}{(components.Count > 1 || subcomponents.Count > 1 ? $".{componentIndex + 1}" : "")}{(subcomponents.Count > 1 ? $".{subcomponentIndex + 1}" : "")}";
                                // The lookup key leaves out the repetition index, so every
                                // repetition of a field shares one description.
                                var lookupPath = $"{type}-{parsedIndex}{(components.Count > 1 || subcomponents.Count > 1 ? $".{componentIndex + 1}" : "")}{(subcomponents.Count > 1 ? $".{subcomponentIndex + 1}" : "")}";
                                var meaning = options.DescribeHl7Path?.Invoke(lookupPath);
                                // A blank description, or one that only echoes the lookup path,
                                // becomes null.
                                yield return ($"{source}-{hl7Path}", string.IsNullOrWhiteSpace(meaning) || meaning.Trim().Equals(lookupPath, StringComparison.OrdinalIgnoreCase) ? null : meaning.Trim(), subcomponents[subcomponentIndex]);
                            }
                        }
                    }
                }
            }
        }
    }
}
