/*
 * Immutable command record that pairs a setting Guid with a JSON changes string.
 */
using System;

namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public sealed record UpdateTimerSettingV1(
	Guid SettingId,
	string ChangesJson);
