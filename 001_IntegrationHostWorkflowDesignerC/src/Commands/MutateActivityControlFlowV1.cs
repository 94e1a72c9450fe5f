/*
 * Immutable command records that each pair an activity setting id and a host setting id with JSON
 * text. Every one carries a mutation payload, and all but the filter-transformer record also carry
 * the expected JSON. Being records, they compare by value.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public sealed record MutateActivityCommentV1(
    System.Guid ActivitySettingId,
    System.Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);

public sealed record MutateActivityConditionalV1(
    System.Guid ActivitySettingId,
    System.Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);

public sealed record MutateActivityCustomTransformerV1(
    System.Guid ActivitySettingId,
    System.Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);

/// <summary>
/// Unlike the transformer-hosted records, this one carries two expected JSON strings, one for
/// filters and one for transformers.
/// </summary>
public sealed record MutateActivityFilterCriteriaV1(
    System.Guid ActivitySettingId,
    System.Guid FilterHostSettingId,
    string ExpectedFiltersJson,
    string ExpectedTransformersJson,
    string MutationJson);

/// <summary>
/// Carries a transformer family string in place of any expected JSON.
/// </summary>
public sealed record MutateActivityFilterTransformerV1(
    System.Guid ActivitySettingId,
    System.Guid FilterHostSettingId,
    string TransformerFamily,
    string MutationJson);

public sealed record MutateActivityForEachV1(
    System.Guid ActivitySettingId,
    System.Guid TransformerHostSettingId,
    string ExpectedActionsJson,
    string MutationJson);
