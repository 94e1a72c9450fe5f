/*
 * Defines internal enumerations that name the kinds of edit made to activity variables, mappings,
 * custom, paired, simple and code transformers and filter criteria, and pairs each kind with a
 * build-status enum. Most build statuses offer Ready, NoChange and Rejected, while the two
 * bootstrap statuses have only Ready and Rejected. Every enum except the filter-criteria kinds
 * takes implicit values starting at zero.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

enum ActivityVariableMutationKind
{
	Add,
	AddBatch,
	Delete,
	Move,
	Edit,
}

enum ActivityVariableMutationBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum ActivityMappingMutationKind
{
	Add,
	Delete,
	Move,
	Edit,
}

enum ActivityMappingMutationBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum ActivityCustomTransformerMutationKind
{
	Add,
	Delete,
	Move,
	EditParameter,
}

enum ActivityCustomTransformerMutationBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum ActivityFilterTransformerBootstrapBuildStatus
{
	Ready,
	Rejected,
}

enum ReceiverWorkflowVariableTransformerBootstrapBuildStatus
{
	Ready,
	Rejected,
}

enum ActivityPairedTransformerFamily
{
	ForEach,
	Conditional,
}

enum ActivityPairedTransformerMutationKind
{
	Add,
	Edit,
	Delete,
	Move,
}

enum ActivityPairedTransformerMutationBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum ActivitySimpleTransformerFamily
{
	AppendLine,
	Notification,
	Comment,
}

enum ActivitySimpleTransformerMutationKind
{
	Add,
	Delete,
	Move,
	Edit,
}

enum ActivitySimpleTransformerMutationBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

enum ActivityCodeTransformerMutationKind
{
	Add,
	Delete,
	Move,
	Edit,
}

enum ActivityCodeTransformerMutationBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}

/// <summary>
/// Values are explicit and do not follow the order of the listing. They cover 0 through 11 once
/// each, so sorting or casting by number gives a different order from the one shown here.
/// </summary>
enum ActivityFilterCriteriaMutationKind
{
	AddString = 0,
	AddCanonical = 7,
	AddGroupWithStarter = 1,
	EditString = 2,
	EditCanonical = 11,
	EditGroup = 3,
	Delete = 4,
	Move = 5,
	AddFromBinding = 6,
	SetStringBinding = 8,
	AddFromBindingWithVariable = 9,
	SetStringBindingWithVariable = 10,
}

enum ActivityFilterCriteriaMutationBuildStatus
{
	Ready,
	NoChange,
	Rejected,
}
