/*
 * Immutable value grouping a parent setting entry, a child setting id, an index, a JSON pointer
 * and an activities array.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed record WorkflowActivityReference(
    WorkflowSettingEntry Parent,
    Guid ChildSettingId,
    int ReferenceIndex,
    string JsonPointer,
    JArray Activities);
