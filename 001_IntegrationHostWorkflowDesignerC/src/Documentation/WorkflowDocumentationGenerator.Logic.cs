#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public static partial class WorkflowDocumentationGenerator
{
    private sealed partial class Builder
    {
        // An authored Name wins; otherwise the name is derived from the activity's own configuration.
        private string SettingName(JObject setting)
        {
            var name = Str(setting, "Name").Trim();
            if (name.Length > 0) { return name; }
            // Only the receiver instance derives its name from its semantics. If that throws one
            // of these exceptions, the name falls back to its type name without "Setting", split
            // into words.
            if (ReferenceEquals(setting, receiver))
            {
                try { return WorkflowReceiverNameSemantics.DeriveEffectiveName(setting); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException) { return SplitWords(ShortType(setting).Replace("Setting", "", StringComparison.Ordinal)); }
            }

            return ShortType(setting) switch
            {
                "MLLPSenderSetting" => $"Send TCP {FirstNonEmpty(Str(setting, "Server"), "127.0.0.1")}:{Int(setting, "Port", 22222)}",
                "HttpSenderSetting" => FirstNonEmpty(Str(setting, "Server").Length > 0 ? "Call " + PlainText(Str(setting, "Server")) : "", "Call HTTP service"),
                "DatabaseSenderSetting" => "Database Query",
                "FileWriterSenderSetting" => "Write to file " + PlainText(Str(setting, "FilePathToWrite")),
                "CodeSenderSetting" => "Run Code",
                "CustomActivityContainerSetting" => FirstNonEmpty(Str(setting, "CustomActivityName"), "Custom Activity"),
                { } type => SplitWords(type.Replace("Setting", "", StringComparison.Ordinal)),
            };
        }

        // The transformers of the configuration a setting points at by GUID.
        private JArray LinkedRows(JObject setting, string property)
        {
            // Null when the property holds no GUID, no setting has that id, or the linked setting
            // has no Transformers array.
            return TryGuid(setting, property, out var id)
                && settingsById.TryGetValue(id, out var linked)
                   ? linked["Transformers"] as JArray
                   : null;
        }

        // A designer note on an activity.
        private static string NoteOf(JObject setting)
        {
            var note = Str(setting, NotePropertyName).Trim();
            return note.Length == 0 ? null : note;
        }

        // Records that a place uses a shared condition. Only a known condition set is recorded.
        private void RecordConditionSetUse(JObject holder, string place)
        {
            // A missing or non-array list records nothing. A set listed twice records the place
            // twice.
            foreach (var item in holder["WorkflowConditionSetUses"] as JArray ?? Enumerable.Empty<JToken>())
            {
                if (item is JObject candidate
                    && TryGuid(candidate, "SetId", out var setId)
                    && conditionSets.ContainsKey(setId))
                {
                    if (!conditionSetUses.TryGetValue(setId, out var uses))
                    {
                        conditionSetUses[setId] = uses = new List<string>();
                    }

                    uses.Add(place);
                }
            }
        }

        internal static WorkflowDocumentCondition SingleGroupCondition(WorkflowDocumentConditionGroup group) =>
            new(new[] { group with { Conjunction = "" } });

        private sealed class FieldUse
        {
            public string Name { get; set; }
            public string Path { get; init; } = "";
            public List<string> Uses { get; } = new();
            public List<string> Values { get; } = new();
        }

        // One assignment of a variable: its value and notes, the condition it is reached under, whether it is set in a
        // loop, the step it came from with that step's condition, and whether code may set it.
        internal sealed record Assignment(WorkflowDocumentValue Value, IReadOnlyList<string> Notes, string When, bool InLoop, string Origin, string OriginWhen, bool FromCode = false);

        // The step being traced, its condition, and the content-mapping rows it assigns.
        private sealed record TraceScope(string Origin, string OriginWhen, List<WorkflowDocumentContentRow> Mappings);

        internal sealed class GroupScope
        {
            public Stack<(WorkflowDocumentGroupKind Kind, string Text, WorkflowDocumentCondition Condition, WorkflowDocumentValue Time, List<WorkflowDocumentStep> Body)> open;
            public List<WorkflowDocumentStep> root;
            public Builder builder;

            internal List<WorkflowDocumentStep> CurrentBody()
            {
                return open.Count > 0 ? open.Peek().Body : root;
            }

            internal string ActiveCondition()
            {
                // A stack enumerates from the top, so reversing it joins the conditions from
                // outermost to innermost, as in "A and B". Loops and empty conditions add nothing.
                var parts = open.Reverse().Where(frame => frame.Kind == WorkflowDocumentGroupKind.When && frame.Condition is { IsEmpty: false })
                    .Select(frame => DiagramConditionText(frame.Condition, false)).ToList();
                // Null rather than an empty string when no If group applies.
                return parts.Count == 0 ? null : string.Join(" and ", parts);
            }

            internal bool InLoop()
            {
                return open.Any(frame => frame.Kind == WorkflowDocumentGroupKind.ForEach);
            }

            internal void CloseGroup()
            {
                // The frame must be popped before CurrentBody is read, so the finished group lands
                // in its parent's body, or in the root. Popping with no open group throws.
                var finished = open.Pop();
                CurrentBody().Add(new WorkflowDocumentGroupStep(finished.Kind, finished.Text, finished.Condition, finished.Time, finished.Body));
            }

            internal string MappingText(JProperty p) => p.Name + " = " + builder.PlainText(Str((JObject)p.Value, "FromPath"));
        }

        internal sealed class VariableLookup
        {
            public string name;
            public string origin;
            public int depth;
            public Builder builder;
            public string label;

            internal bool NameStartsWith(string prefix) => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

            // An assignment with no condition, loop or code behind it, and not limited to another step's route, holds one fixed value.
            internal bool IsFixedValue(Assignment assignment) => assignment.When == null && !assignment.InLoop && !assignment.FromCode && (assignment.OriginWhen == null || assignment.Origin == origin);

            // The source an assignment gives a variable where it is used. A value that is just another variable is followed,
            // a few levels deep, to that variable's own assignment so the chain resolves to one value; otherwise notes mark
            // a value that code may set or that is the last one set in a loop.
            internal WorkflowDocumentContentSource SourceOf(Assignment assignment, string when, bool otherwise)
            {
                var value = assignment.Value;
                // Variable chains are followed only while depth is below 4. This bounds the
                // recursion even when two variables refer to each other.
                if (value is { Kind: WorkflowDocumentValueKind.Text }
                    && value.Parts is { Count: 1 } parts
                    && parts[0] is { IsVariable: true } variable
                    && depth < 4)
                {
                    // Only the text before the first ':' names the variable, so "Total:0.00"
                    // follows "Total".
                    var target = (variable.Text.Contains(':') ? variable.Text[..variable.Text.IndexOf(':')] : variable.Text).Trim();
                    // A variable that refers to itself is not followed.
                    if (!target.Equals(name, StringComparison.OrdinalIgnoreCase) && builder.assignments.ContainsKey(target))
                    {
                        var followed = builder.ResolveVariable(target, label, origin, depth + 1, false);
                        // The followed value is used only if it resolves to exactly one source
                        // with a value. The condition at this use takes precedence over the
                        // followed one.
                        if (followed.Count == 1 && followed[0].Value != null)
                        {
                            return followed[0] with { When = when ?? followed[0].When, Otherwise = otherwise };
                        }
                    }
                }

                var notes = new List<string>();
                if (assignment.FromCode)
                {
                    notes.Add("may be set by code; not verified");
                }

                if (assignment.InLoop)
                {
                    notes.Add("last value set in the loop");
                }

                notes.AddRange(assignment.Notes);
                // The code note comes first, then the loop note, then the assignment's own notes,
                // joined with "; ". Notes are null when there are none.
                return new WorkflowDocumentContentSource(label, assignment.Value, when, notes.Count == 0 ? null : string.Join("; ", notes), otherwise);
            }
        }
    }
}
