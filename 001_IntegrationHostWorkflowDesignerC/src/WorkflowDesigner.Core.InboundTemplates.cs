/*
 * Declares a public enum of inbound template roles and an internal enum of template formats. The
 * format enum's default, zero, is Text.
 */
using System.Text.Json;
using System.Xml;
using DravaZo.MessageParsers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public enum WorkflowInboundTemplateRole
{
	ReceiverInputMessage,
	SenderInboundResponseMessage,
	DatabaseReceiverInputRow,
	DatabaseSenderInboundResponseRow,
}

enum WorkflowInboundTemplateFormat
{
	Text,
	Hl7V2,
	Json,
	Xml,
	Csv,
	DatabaseRow,
}
