/*
 * Declares three enumerations. Template slots are numbered implicitly from zero, so the default
 * slot is ReceivedMessageTemplate. Named-template actions are numbered 1 to 5, and variable
 * formatter kinds 1 to 33. Because those two start at 1, a default zero value of either one names
 * no member and can be told apart from a chosen value.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public enum WorkflowTemplateSlot
{
	ReceivedMessageTemplate,
	MessageTemplate,
	ResponseMessageTemplate,
}

public enum WorkflowNamedTemplateAction
{
	Add = 1,
	Select = 2,
	Rename = 3,
	Delete = 4,
	ReplacePayload = 5,
}

public enum WorkflowTemplateVariableFormatterKindV1
{
  Hl7Encode = 1,
  Hl7Decode = 2,
  Hl7QuotesEncode = 3,
  Hl7QuotesDecode = 4,
  XmlEncode = 5,
  XmlDecode = 6,
  CsvEncode = 7,
  JsonEncode = 8,
  Base64Encode = 9,
  Base64Decode = 10,
  UrlEncode = 11,
  UrlDecode = 12,
  Hl7Date = 13,
  Hl7DateTimeMinute = 14,
  Hl7DateTimeSecond = 15,
  ShortDateTime = 16,
  LongDateTime = 17,
  ShortDate = 18,
  LongDate = 19,
  IsoDateTimeSpace = 20,
  IsoDateTimeT = 21,
  Currency = 22,
  CustomDateOrNumber = 23,
  LowerCase = 24,
  UpperCase = 25,
  TitleCase = 26,
  McNameCase = 27,
  Trim = 28,
  Truncate = 29,
  TruncateWithEllipsis = 30,
  Padding = 31,
  Remove = 32,
  Replace = 33,
}
