/*
 * Built-in activity kinds take explicit values from 1 through 9, so a default zero value matches
 * no named kind.
 */
using System.Buffers.Binary;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public enum WorkflowBuiltInActivityKind
{
	MllpSender = 1,
	HttpSender = 2,
	DatabaseSender = 3,
	FileWriter = 4,
	DicomSender = 5,
	WebServiceSender = 6,
	AzureServiceBusSender = 7,
	CodeActivity = 8,
	CustomActivityContainer = 9,
}
