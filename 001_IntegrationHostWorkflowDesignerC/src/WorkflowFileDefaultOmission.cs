/*
 * Produces a copy of a workflow JSON document with every property that holds a known default value
 * removed, and leaves the input document unchanged. BuildFileProjection deep-clones the document
 * and walks the WorkflowPattern array. Each setting is routed by the type name that GetBuiltInType
 * reads from its "$type". From there the code compacts setting flags, transformer rows and filter
 * rows. A property is dropped only when both its JSON type and its value match the default.
 * Entries that are not objects, unknown type names and types from any other assembly are left as
 * they are.
 */
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public static class WorkflowFileDefaultOmission
{
	private const string Settings = "DravaZo.Functions.Settings.";

	private static readonly HashSet<string> TransformerTypes = new(StringComparer.Ordinal)
	{
		"CreateVariableTransformerAction",
		"CreateMappingTransformerAction",
		"CreateParameterTransformerAction",
		"AppendLineTransformerAction",
		"NotificationTransformerAction",
		"CommentTransformerAction",
		"CodeTransformerAction",
		"CustomTransformerAction",
		"ForEachTransformerAction",
		"NextTransformerAction",
		"BeginConditionalTransformerAction",
		"EndConditionalTransformerAction"
	};

	public static JObject BuildFileProjection(JObject document)
	{
		ArgumentNullException.ThrowIfNull(document);

		// Work on a clone so that removing properties never changes the caller's document.
		var projection = (JObject)document.DeepClone();
		if (projection["WorkflowPattern"] is JArray settings)
		{
			foreach (var setting in settings.OfType<JObject>())
				CompactSetting(setting);
		}

		return projection;
	}

	private static void CompactSetting(JObject setting)
	{
		var builtInType = GetBuiltInType(setting);
		if (builtInType is null)
			return;

		// Transformer and filter settings return here, so they never reach the Disabled and
		// VariableTransformers handling below.
		if (builtInType is Settings + "TransformerSetting" or Settings + "FilterSetting")
		{
			CompactRows(setting["Transformers"] as JArray);
			if (builtInType == Settings + "FilterSetting")
				CompactFilters(setting["Filters"] as JArray);
			return;
		}

		// These five types share the Disabled flag and variable transformer rows. The directory
		// scan receiver and the MLLP sender then go on to their own defaults.
		if (builtInType is Settings + "Receivers.DirectoryScanReceiverSetting"
			or Settings + "Receivers.MLLPReceiverSetting"
			or Settings + "Senders.MLLPSenderSetting"
			or Settings + "Senders.CodeSenderSetting"
			or Settings + "Activities.CustomActivityContainerSetting")
		{
			RemoveDefault(setting, "Disabled", false);
			CompactRows(setting["VariableTransformers"] as JArray);
		}

		if (builtInType == Settings + "Receivers.DirectoryScanReceiverSetting")
		{
			RemoveDefault(setting, "SearchForNewFiles", true);
			foreach (var name in new[]
			{
				"EndAfterProcessing",
				"DeleteFileOnComplete",
				"MoveIntoDirectoryOnComplete"
			})
			{
				RemoveDefault(setting, name, false);
			}

			RemoveDefault(setting, "ErrorAction", 0);
			RemoveDefault(setting, "LineSeperator", 0);
			return;
		}

		if (builtInType == Settings + "Senders.MLLPSenderSetting")
		{
			RemoveDefault(setting, "WaitForResponse", true);
			foreach (var name in new[] { "UseResponse", "UseSsl", "KeepConnectionOpen" })
				RemoveDefault(setting, name, false);
		}
	}

	private static void CompactRows(JArray? rows)
	{
		if (rows is null)
			return;
		foreach (var row in rows.OfType<JObject>())
			CompactTransformer(row);
	}

	private static void CompactTransformer(JObject row)
	{
		var builtInType = GetBuiltInType(row);
		// A row qualifies only if its type name starts with the Settings prefix and the rest is
		// listed in TransformerTypes. For example, prefix + "CodeTransformerAction" has
		// "CodeTransformerAction" left after slicing off Settings.Length characters, which is in
		// the set.
		if (builtInType is null
			|| !builtInType.StartsWith(Settings, StringComparison.Ordinal)
			|| !TransformerTypes.Contains(builtInType[Settings.Length..]))
		{
			return;
		}

		RemoveSourceDefaults(row);
		if (builtInType is Settings + "CreateVariableTransformerAction" or Settings + "CreateMappingTransformerAction")
		{
			foreach (var name in new[]
			{
				"Start",
				"End",
				"Encoding",
				"TextFormat",
				"Truncation",
				"PaddingLength"
			})
			{
				RemoveDefault(row, name, 0);
			}

			RemoveDefault(row, "TruncationLength", 50);
			foreach (var name in new[] { "Format", "Remove", "Replace", "ReplaceWith", "Lookup" })
				RemoveDefault(row, name, string.Empty);

			if (builtInType == Settings + "CreateVariableTransformerAction")
				RemoveDefault(row, "SampleValueIsDefaultValue", false);
			else
				RemoveDefault(row, "AllowMessageStructureToChange", false);
		}

		if (builtInType == Settings + "CreateParameterTransformerAction")
			RemoveDefault(row, "IsRequired", false);
		if (builtInType == Settings + "BeginConditionalTransformerAction")
			CompactFilters(row["Filters"] as JArray);
		// Only nested parameter values whose own type is the create-parameter action are
		// compacted. That branch never reads Parameters, so the recursion goes one level deep.
		if (builtInType == Settings + "CustomTransformerAction" && row["Parameters"] is JObject parameters)
		{
			foreach (var nested in parameters.Properties()
				.Select(p => p.Value)
				.OfType<JObject>())
			{
				if (GetBuiltInType(nested) == Settings + "CreateParameterTransformerAction")
					CompactTransformer(nested);
			}
		}
	}

	private static void CompactFilters(JArray? filters)
	{
		if (filters is null)
			return;

		foreach (var row in filters.OfType<JObject>())
		{
			var builtInType = GetBuiltInType(row);
			if (builtInType is "DravaZo.MessageFilters.StringMessageFilter"
				or "DravaZo.MessageFilters.DateMessageFilter"
				or "DravaZo.MessageFilters.FilterGroup")
			{
				RemoveSourceDefaults(row);
				RemoveDefault(row, "Conjunction", 0);
				RemoveDefault(row, "IncludesRepeatFields", true);
				RemoveDefault(row, "IsValid", true);
				RemoveDefault(row, "ToDirection", 2);
				RemoveDefault(row, "ToSetting", Guid.Empty.ToString("D"));
				RemoveDefault(row, "ToType", 0);
				// An empty target namespace object carries nothing, so it is dropped. A non-empty
				// one is kept.
				RemoveEmptyNamespaces(row, "ToNamespaces");
			}
		}
	}

	private static void RemoveSourceDefaults(JObject row)
	{
		RemoveDefault(row, "FromDirection", 2);
		RemoveDefault(row, "FromType", 7);
		RemoveDefault(row, "FromSetting", Guid.Empty.ToString("D"));
		RemoveEmptyNamespaces(row, "FromNamespaces");
	}

	private static void RemoveEmptyNamespaces(JObject value, string name)
	{
		// Only an empty object is removed. Missing, non-object or populated values stay.
		if (value[name] is JObject namespaces && !namespaces.HasValues)
			value.Remove(name);
	}

	private static void RemoveDefault(JObject value, string name, object? defaultValue)
	{
		// The default is turned into a token so that it can be compared structurally: int gives
		// Integer, bool gives Boolean, and string gives String.
		var expected = JToken.FromObject(defaultValue!);
		var actual = value[name];
		// A missing property gives a null type, which never matches, so nothing is removed. A
		// string "0" is kept against an integer default of 0 because the JSON types differ.
		var expectedType = actual?.Type;

		// Require the same JSON type before removing a value.
		if (expectedType == expected.Type && JToken.DeepEquals(actual, expected))
			value.Remove(name);
	}

	private static string? GetBuiltInType(JObject value)
	{
		// Expects "TypeName, AssemblyName[, Version=...]". Anything other than a JSON string is
		// not eligible.
		var type = value["$type"];
		if (type?.Type != JTokenType.String)
			return null;

		var assemblyName = type.Value<string>()!;
		var separator = assemblyName.IndexOf(',');
		if (separator < 0)
			return null;

		try
		{
			var assembly = new AssemblyName(assemblyName[(separator + 1)..].Trim());
			// Accepts only the DravaZoWorkflow assembly with no version or exactly 1.0.0.0. The
			// example above returns "A.B". A different name or version returns null.
			return assembly.Name == "DravaZoWorkflow" && (assembly.Version is null || assembly.Version == new Version(1, 0, 0, 0))
				? assemblyName[..separator].Trim()
				: null;
		}
		catch (Exception e) when (e is ArgumentException or FileLoadException)
		{
			// A malformed assembly string is not eligible for compaction.
			return null;
		}
	}
}
