using System;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Optional host-supplied execution context. <c>HistoryGroupId</c> ties the
/// run's execution-history entries to a caller-chosen identifier; null leaves
/// them ungrouped.
/// </summary>
public sealed record WorkflowExecutionOptions(Guid? HistoryGroupId = null);
