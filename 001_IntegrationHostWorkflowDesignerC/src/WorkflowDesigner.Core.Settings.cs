/*
 * Declares ten internal build-status enums, one for each setting type. Every one has the same
 * three members, Ready, NoChange and Rejected, valued zero to two, so a default status is Ready. A
 * value still needs an explicit cast to move from one of these enums to another.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;

namespace IntegrationHost.WorkflowDesigner.Core;

enum MllpSettingBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum AzureServiceBusSettingBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum CodeActivitySettingBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum CustomActivitySettingBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum DatabaseSettingBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum DicomSettingBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum DirectoryFileSettingBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum HttpSettingBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum TimerSettingBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum WebServiceSettingBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}
