/*
 * Declares two immutable positional records with value equality: one carries the ids and JSON text
 * of a mutation request, the other describes a transformer's properties.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// The JSON members are kept as raw strings and are not parsed here.
/// </summary>
internal sealed record ActivitySimpleTransformerMutationCommand(
    Guid ActivitySettingId,
    Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson
);

/// <summary>
/// Record equality compares the two sets by their own Equals, which for HashSet means the same
/// instance.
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
    bool HasDestination
);
