/*
 * Declares two immutable records for simple activity transformers: a command pairing two setting
 * ids with expected-actions and mutation JSON text, and a definition giving a transformer's names,
 * editable and required property sets, and source and destination flags.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Security.Cryptography;
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// As a positional record, two commands are equal only when both ids match and both JSON strings
/// match character for character, so differently formatted but equivalent JSON makes commands
/// unequal.
/// </summary>
internal sealed record ActivitySimpleTransformerMutationCommand(
    Guid ActivitySettingId,
    Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);

/// <summary>
/// The two property-name sets are exposed as read-only sets, so code holding a definition cannot
/// add or remove names through this type.
/// </summary>
internal sealed record ActivitySimpleTransformerDefinition(
    ActivitySimpleTransformerFamily Family,
    string TypeName,
    string MutationPropertyName,
    string DiagnosticName,
    string DisplayName,
    IReadOnlySet<string> EditableProperties,
    IReadOnlySet<string> RequiredNewProperties,
    bool HasSource,
    bool HasDestination);
