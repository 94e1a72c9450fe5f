using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Keeps dormant JavaScript field values in a per-step extension that the legacy
/// host ignores, while writing an explicit diagnostic into the executable
/// properties used by released hosts.
/// </summary>
internal static class JavaScriptWorkflowFileCompatibility
{
    internal const string LegacyDiagnostic = "#error This workflow step requires an Integration Host with JavaScript support.";
    private const string TrialOnlyDiagnostic = "#error This JavaScript workflow step requires the browser trial. The installed Host cannot execute it.";
    private const string InactiveSource = "InactiveCSharp";

    internal static void ProtectForOlderHosts(JObject document)
    {
        foreach (var step in JavaScriptSteps(document))
        {
            // Counts as already protected only when both slots hold the legacy text exactly. A
            // trial-only guard falls through and is rewritten to the legacy text.
            if (step[InactiveSource] is JObject && (string?)step["Code"] == LegacyDiagnostic && (string?)step["TraceCode"] == LegacyDiagnostic)
            {
                continue;
            }
            // Reuse an existing marker so originals saved by an earlier pass survive.
            var inactive = step[InactiveSource] as JObject ?? new JObject();
            ProtectSlot(step, inactive, "Code");
            ProtectSlot(step, inactive, "TraceCode");
            step[InactiveSource] = inactive;
        }
    }

    private static void ProtectSlot(JObject step, JObject inactive, string name)
    {
        if (step[name] is JToken token)
        {
            // Normalize an artifact whose marker was removed: compatibility
            // blocks are not user inactive language and must not round-trip.
            if (step[InactiveSource] is not JObject || !IsGuard(token))
            {
                // With the marker present, a slot that already holds a guard stores nothing, so
                // any earlier original is kept.
                inactive[name] = token.DeepClone();
            }
        }
        // The slot is always written, even when it was absent, so released hosts always see the
        // diagnostic.
        step[name] = LegacyDiagnostic;
    }

    internal static void RestoreForEditor(JObject document)
    {
        foreach (var step in JavaScriptSteps(document))
        {
            if (step[InactiveSource] is not JObject inactive)
            {
                continue;
            }
            RestoreSlot(step, inactive, "Code");
            RestoreSlot(step, inactive, "TraceCode");
            step.Remove(InactiveSource);
        }
    }

    private static void RestoreSlot(JObject step, JObject inactive, string name)
    {
        // A slot that no longer holds a guard was edited after protection, so it is left as is.
        if (!IsGuard(step[name]))
        {
            return;
        }
        if (inactive[name] is JToken original)
        {
            step[name] = original.DeepClone();
            return;
        }
        // No stored original means the slot was absent before protection.
        step.Remove(name);
    }

    private static bool IsGuard(JToken? token) =>
        token?.Type == JTokenType.String &&
        (token.Value<string>() == LegacyDiagnostic || token.Value<string>() == TrialOnlyDiagnostic);

    /// <summary>
    /// Yields only JavaScript code setting objects, never their InactiveCSharp
    /// compatibility objects. JavaScript transformers are accepted in both the
    /// legacy filter shape and the current discriminated filter shape.
    /// </summary>
    internal static IEnumerable<JObject> JavaScriptSteps(JObject document)
    {
        if (document["WorkflowPattern"] is not JArray settings)
        {
            yield break;
        }
        foreach (var setting in settings.OfType<JObject>())
        {
            // There is no continue here, so a code sender is still scanned for transformer actions
            // below.
            if (IsJavaScriptType(setting, "DravaZo.Functions.Settings.Senders.CodeSenderSetting"))
            {
                yield return setting;
            }
            if (setting["Transformers"] is not JArray transformers)
            {
                continue;
            }
            if (!HasType(setting, "DravaZo.Functions.Settings.TransformerSetting") &&
                !HasType(setting, "DravaZo.Functions.Settings.Filters.FilterHostSetting") &&
                !HasType(setting, "DravaZo.Functions.Settings.FilterSetting"))
            {
                continue;
            }
            foreach (var action in transformers.OfType<JObject>())
            {
                if (IsJavaScriptType(action, "DravaZo.Functions.Settings.CodeTransformerAction"))
                {
                    yield return action;
                }
            }
        }
    }

    private static bool IsJavaScriptType(JObject step, string expectedType) =>
        step["CodeLanguage"]?.Type == JTokenType.String &&
        (string?)step["CodeLanguage"] == "JavaScript" &&
        HasType(step, expectedType);

    private static bool HasType(JObject step, string expectedType)
    {
        if (step["$type"]?.Type != JTokenType.String)
        {
            return false;
        }
        // Example: "A.B, DravaZoWorkflow, Culture=neutral" matches "A.B", and a bare "A.B" matches
        // too. Any other assembly name never matches.
        var parts = ((string?)step["$type"])!.Split(',', 3);
        return parts[0].Trim() == expectedType &&
            (parts.Length == 1 || string.Equals(parts[1].Trim(), "DravaZoWorkflow", StringComparison.OrdinalIgnoreCase));
    }
}
