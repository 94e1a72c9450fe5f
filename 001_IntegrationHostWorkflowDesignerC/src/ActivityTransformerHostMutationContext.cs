namespace IntegrationHost.WorkflowDesigner.Core;

using Newtonsoft.Json.Linq;

/// <summary>
/// Immutable private-host context resolved by the transformer-selection semantics.
/// </summary>
internal sealed record ActivityTransformerHostMutationContext(
    ActivityTransformerHostKind Kind,
    string LinkProperty,
    int HostIndex,
    JObject? Host,
    bool CreateHost);
