/*
 * Turns the builder's receiver setting, a JSON object, into the first document section, "Receiving
 * the message", choosing its title, lead text, facts and blocks by the setting's type name. Shared
 * steps then add filter blocks, workflow variable steps, after-activity steps and an example
 * message, and put a warning paragraph first when the immediate-reply mode leaves the filter or
 * variables unused. It appends a receiver stage, and a variables stage when variables apply, to
 * the diagram list passed in, and records an incoming connection through AddConnection. The facts,
 * applied condition and lead text are left in builder fields, and DescribeReceiverSecurity
 * supplies the encryption wording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public static partial class WorkflowDocumentationGenerator
{
    private sealed partial class Builder
    {
        /// <summary>
        /// Every switch branch must assign title, text and anchorText before the shared steps below
        /// run; the compiler's definite-assignment check enforces this.
        /// </summary>
        private WorkflowDocumentSection BuildReceiverSection(List<WorkflowDocumentDiagramStage> diagram)
        {
            var setting = receiver;
            var settingType = ShortType(setting);
            var messageType = MessageTypeLabel(Int(setting, "MessageType", 0));
            // An empty type label gives plain "messages", while a label such as "X" gives "X
            // messages".
            var messagesLabel = messageType.Length == 0 ? "messages" : $"{messageType} messages";
            var facts = new List<WorkflowDocumentFact>();
            var blocks = new List<WorkflowDocumentBlock>();
            string title;
            string text;
            string anchorText;

            switch (settingType)
            {
                case "MLLPReceiverSetting":
                {
                    title = "MLLP Receiver";
                    var port = Int(setting, "Port", 22222);
                    var server = FirstNonEmpty(Str(setting, "Server"), "0.0.0.0");
                    // Only the wildcard and loopback values get a friendly wording; any other
                    // server value is shown as written.
                    var bindTo = server switch
                    {
                        "0.0.0.0" => "all network addresses of the server",
                        "127.0.0.1" or "localhost" => "this server only (localhost)",
                        _ => server
                    };
                    text = $"Listens for {messagesLabel} over TCP (MLLP) on port {port}.";
                    anchorText = $"TCP (MLLP) port {port}";
                    AddFact(facts, "Connection", "TCP using MLLP framing");
                    AddFact(facts, "Listens on", $"Port {port}, {bindTo}");
                    AddFact(facts, "Security", DescribeReceiverSecurity(setting, "TLS"));
                    break;
                }
                case "HttpReceiverSetting":
                case "WebServiceReceiverSetting":
                {
                    var isService = settingType == "WebServiceReceiverSetting";
                    title = isService ? "Web Service Receiver" : "HTTP Receiver";
                    var port = Int(setting, "Port", 8080);
                    var service = FirstNonEmpty(Str(setting, "ServiceName"), "DravaZo");
                    var protocol = Bool(setting, "UseSsl", false) ? "HTTPS" : "HTTP";
                    // This branch applies only to the HTTP receiver. It adds no port and no
                    // Security fact, and because its Address value does not start with a scheme,
                    // AddConnection adds no encryption note for it.
                    if (!isService && Bool(setting, "UseIntegrationHostServiceAddress", false))
                    {
                        text = $"Receives {messagesLabel} at /{service}/ on the Integration Host's own address.";
                        anchorText = $"Integration Host address /{service}/";
                        AddFact(facts, "Address", $"<Integration Host address>/{service}/");
                    }
                    else
                    {
                        text = isService
                            ? $"Receives {messagesLabel} through the SOAP web service “{service}” on port {port}."
                            : $"Receives {messagesLabel} over {protocol} at /{service}/ on port {port}.";
                        anchorText = $"{protocol} port {port} /{service}/";
                        AddFact(facts, "Address", $"{protocol.ToLowerInvariant()}://<server>:{port}/{service}/");
                        AddFact(facts, "Security", DescribeReceiverSecurity(setting, "HTTPS"));
                    }
                    var userName = Str(setting, "AuthenticationUserName");
                    // A user name alone is enough to add the fact, even when the Authentication
                    // flag is false.
                    if (Bool(setting, "Authentication", false) || userName.Length > 0)
                        AddFact(facts, "Authentication",
                            userName.Length > 0 ? $"User name and password (user “{userName}”)" : "User name and password");
                    // Only the parameter names are listed, and only when extraction is on and the
                    // object has at least one property.
                    if (Bool(setting, "ExtractParameters", false) &&
                        setting["QueryStringParameters"] is JObject parameters && parameters.Count > 0)
                        AddFact(facts, "Query string values kept as variables",
                            string.Join(", ", parameters.Properties().Select(p => p.Name)));
                    break;
                }
                case "DirectoryScanReceiverSetting":
                {
                    title = "Directory Scanner";
                    var folder = Str(setting, "DirectoryPath");
                    var filter = FirstNonEmpty(Str(setting, "DirectoryFilter"), "*.*");
                    text = $"Reads {(messageType.Length == 0 ? "" : messageType + " ")}files matching {filter} from {FirstNonEmpty(folder, "a folder that has not been set")}.";
                    anchorText = $"Folder {folder}";
                    AddFact(facts, "Folder", folder);
                    AddFact(facts, "Files", filter);
                    // The fallback here is true, so a setting without this key reads as watching
                    // for new files.
                    AddFact(facts, "New files", Bool(setting, "SearchForNewFiles", true)
                        ? "Keeps watching the folder for new files"
                        : "Only processes the files present when the workflow starts");
                    // Deleting wins over moving when both flags are set.
                    AddFact(facts, "After a file is processed", Bool(setting, "DeleteFileOnComplete", false)
                        ? "The file is deleted"
                        : Bool(setting, "MoveIntoDirectoryOnComplete", false)
                            ? $"The file is moved to {Str(setting, "DirectoryToMoveInto")}"
                            : "The file is left in place");
                    // Results 1 to 3 line up with Retry, MoveToDirectory and Delete in the list
                    // passed; any other result, including 0, reads as the workflow stopping.
                    AddFact(facts, "If a file fails", EnumInt(setting, "ErrorAction", new[] { "StopWorkflow", "Retry", "MoveToDirectory", "Delete" }, 0) switch
                    {
                        1 => "The file is retried",
                        2 => $"The file is moved to {Str(setting, "DirectoryToMoveIntoOnError")}",
                        3 => "The file is deleted",
                        _ => "The workflow stops"
                    });
                    if (Bool(setting, "EndAfterProcessing", false))
                        AddFact(facts, "Stops", "Once every file in the folder has been processed");
                    break;
                }
                case "DatabaseReceiverSetting":
                {
                    title = "Database Receiver";
                    var provider = ProviderLabel(setting);
                    var interval = DescribeInterval(Str(setting, "PollingInterval"), "10 seconds");
                    text = $"Queries a {provider} database every {interval} and processes each row returned.";
                    anchorText = $"{provider} query every {interval}";
                    // Built with ParseText rather than AddFact; the connection string goes through
                    // RedactedConnection and is appended directly to the provider label.
                    facts.Add(new WorkflowDocumentFact("Database",
                        ParseText(provider + RedactedConnection(Str(setting, "ConnectionString")))));
                    AddFact(facts, "Checked", $"Every {interval}");
                    AddCode(blocks, "Query", "sql", Str(setting, "SqlQuery"), false);
                    if (Bool(setting, "ExecutePostProcessQuery", false))
                        AddCode(blocks, "Query run after each row is processed", "sql", Str(setting, "PostExecutionSqlQuery"), false);
                    break;
                }
                case "TimerReceiverSetting":
                {
                    title = "Timer";
                    var every = DescribeInterval(Str(setting, "Interval"), "10 seconds");
                    text = $"Runs on a timer every {every}; it does not receive a message from another system.";
                    anchorText = $"Every {every}";
                    AddFact(facts, "Runs", $"Every {every}");
                    var iterations = Int(setting, "Iterations", 0);
                    // Both conditions are needed: an iteration count of 0 adds no Stops fact even
                    // when EndAfterProcessing is set.
                    if (Bool(setting, "EndAfterProcessing", false) && iterations > 0)
                        AddFact(facts, "Stops", $"After {iterations} runs");
                    break;
                }
                case "DicomReceiverSetting":
                {
                    title = "DICOM Receiver";
                    var port = Int(setting, "Port", 104);
                    text = $"Receives DICOM on port {port}.";
                    anchorText = $"DICOM port {port}";
                    AddFact(facts, "Listens on", $"Port {port}");
                    AddFact(facts, "Our AE title", Str(setting, "OurAET"));
                    AddFact(facts, "Accepted calling AE titles", Str(setting, "AcceptedCallingAETs"));
                    break;
                }
                case "AzureServiceBusReceiverSetting":
                {
                    title = "Azure Service Bus Receiver";
                    // Result 1 is the second name in the list, TopicSubscription; anything else is
                    // treated as a queue.
                    var topic = EnumInt(setting, "TargetType", new[] { "Queue", "TopicSubscription" }, 0) == 1;
                    var target = Str(setting, "EntityName");
                    var targetText = topic
                        ? $"topic “{target}”, subscription “{Str(setting, "SubscriptionName")}”"
                        : $"queue “{target}”";
                    text = $"Receives {messagesLabel} from the Azure Service Bus {targetText}.";
                    anchorText = $"Azure Service Bus {(topic ? "topic " : "queue ")}{target}";
                    AddFact(facts, "Source", $"Azure Service Bus {targetText}");
                    break;
                }
                default:
                    // Replace removes every occurrence of "Setting" from the type name before
                    // SplitWords runs.
                    title = SplitWords(settingType.Replace("Setting", ""));
                    text = $"Receives {messagesLabel} using “{title}”.";
                    anchorText = title;
                    break;
            }

            // A timer receives no message from another system, so it never gets a Message type
            // fact.
            if (messageType.Length > 0 && settingType != "TimerReceiverSetting")
                AddFact(facts, "Message type", messageType);
            if (!string.IsNullOrWhiteSpace(options.DesignedOn))
                AddFact(facts, "Designed on", options.DesignedOn.Trim());

            // One id is used for the section, the receiver diagram stage and, with suffixes, the
            // variable and after-activity blocks, so they all link to each other.
            var receiveBy = "wfdoc-receive";
            var workflowPath = (receiverId, 0);
            // In the immediate-reply mode the filter gets no trace label. The closing sentence
            // says "rejected" only when HasResponse finds a response for this setting.
            var condition = AddFilterBlocks(setting, receiveBy, workflowPath, blocks,
                responsePriority == 0 ? null : "the receiver's filter",
                "Only processes messages where",
                HasResponse(setting) ? "Any other message is rejected and nothing further happens." : "Any other message is ignored and nothing further happens.");

            var variableCount = 0;
            var variables = LinkedRows(setting, "VariableTransformers");
            if (variables != null && variables.Count > 0)
            {
                // Only Variable-kind steps are counted, so rows that set no variables do not raise
                // the count that drives the diagram stage and the warning.
                var steps = BuildSteps(variables, receiveBy + "-variables", workflowPath, workflowPath,
                    responsePriority == 0 ? null
                        : new TraceScope("Workflow variables", null, null));
                variableCount = CountValueSteps(steps, WorkflowDocumentValueKind.Variable);
                blocks.Add(new WorkflowDocumentStepsBlock("Workflow variables",
                    "Set for every message as soon as it has been accepted, and available to every activity.",
                    steps, receiveBy + "-variables"));
            }

            // Only these two receiver types get the "After all activities have run" block.
            if (settingType == "TimerReceiverSetting" || settingType == "DatabaseReceiverSetting")
            {
                var after = LinkedRows(setting, "Transformers");
                if (after != null && after.Count > 0)
                    blocks.Add(new WorkflowDocumentStepsBlock("After all activities have run",
                        null, BuildSteps(after, receiveBy + "-after", workflowPath, workflowPath)));
            }

            var message = Str(setting, "ReceivedMessageTemplate");
            // Trimming first means a template of only whitespace adds no example block.
            if (message.Trim().Length > 0)
                blocks.Add(new WorkflowDocumentCodeBlock("Example of a received message", "message",
                    ParseText(NormalizeLines(message)), true));

            // A responsePriority of 0 is the mode where the reply goes out on arrival. The warning
            // is inserted at index 0 so that it comes before the filter and variable blocks it
            // refers to.
            var mode = responsePriority == 0;
            if (mode && (condition != null || variableCount > 0))
                blocks.Insert(0, new WorkflowDocumentParagraphBlock("Check this setting",
                    Text("The reply is sent as soon as a message arrives. In that mode the workflow goes straight on to the activities, " +
                         "so the filter and workflow variables below are not applied.")));

            // receiverFiltered is true only when a filter exists and is actually applied. It
            // decides both the diagram's condition text and the stored receiverCondition.
            receiverFiltered = condition != null && !mode;

            // AddConnection must run after every fact has been added, because it searches the
            // finished list for address and security labels.
            AddConnection("In", SettingName(setting), receiveBy, facts);
            // The stage carries a short condition text for the diagram and the full text in
            // ConditionFull, and both are null when no filter is applied.
            diagram.Add(new WorkflowDocumentDiagramStage(WorkflowDocumentDiagramStageKind.Receiver,
                SettingName(setting), anchorText, receiveBy, false,
                receiverFiltered ? DiagramConditionText(condition, false) : null,
                Array.Empty<WorkflowDocumentDiagramDetail>(), 0, null)
            {
                ConditionFull = receiverFiltered ? DiagramConditionText(condition, true) : null
            });
            // The variables stage is left out in the immediate-reply mode, because the variables
            // are not set there.
            if (variableCount > 0 && !mode)
                diagram.Add(new WorkflowDocumentDiagramStage(WorkflowDocumentDiagramStageKind.Variables,
                    "Set workflow variables", Count(variableCount, "variable"), receiveBy + "-variables", false,
                    null, Array.Empty<WorkflowDocumentDiagramDetail>(), 0, null));

            // These fields keep the finished facts and lead text after this method returns.
            receiverFacts = facts;
            receiverCondition = receiverFiltered ? condition : null;
            receiverLead = text;
            return new WorkflowDocumentSection(receiveBy, "1", WorkflowDocumentSectionKind.Receiver,
                "Receiving the message", title, false, text, facts, blocks, receiverId, NoteOf(setting));
        }

        /// <summary>
        /// Records where a message arrived or went.
        /// </summary>
        private void AddConnection(string direction, string name, string anchor, List<WorkflowDocumentFact> facts)
        {
            // The first label in this fixed order that has a fact wins. For example, a database
            // receiver matches "Database", a directory scanner matches "Folder", and a timer,
            // whose facts are only "Runs", "Stops" or "Designed on", matches none and records no
            // connection.
            var address = new[] { "Listens on", "Sends to", "Address", "Folder", "File", "Database", "Source" }
                .Select(label => facts.FirstOrDefault(f => f.Label == label))
                .FirstOrDefault(f => f != null);
            if (address == null)
                return;
            // The connection keeps the fact's value parts, and the same parts are joined into one
            // string here only to test the scheme prefix.
            var value = string.Concat(address.Value.Select(p => p.Text));
            var notes = new[] { "Security", "Authentication" }
                .Select(label => facts.FirstOrDefault(f => f.Label == label))
                .Where(f => f != null)
                .Select(f => string.Concat(f.Value.Select(p => p.Text)))
                .ToList();
            // A scheme-based note is added only when no security or authentication note exists, or
            // when the address is an Address fact without a Security fact. For example, the
            // Integration Host address with authentication set qualifies, but its value has no
            // scheme, so nothing is added.
            if (notes.Count == 0 || (address.Label == "Address" && !facts.Any(f => f.Label == "Security")))
            {
                if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    notes.Insert(0, "Encrypted with HTTPS");
                else if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    notes.Insert(0, "Not encrypted");
            }
            // Notes are joined with "; ", giving an empty string when there are none.
            connections.Add(new WorkflowDocumentConnection(direction, name, anchor, address.Value, string.Join("; ", notes)));
        }

        private static string DescribeReceiverSecurity(JObject setting, string protocol)
        {
            // With UseSsl missing or false, nothing else is checked.
            if (!Bool(setting, "UseSsl", false))
                return "Not encrypted";
            var certificate = Str(setting, "CertificateThumbPrint");
            // The default-certificate flag falls back to true, so a thumbprint is shown only when
            // that flag is explicitly false and the thumbprint is not empty.
            var certificateText = Bool(setting, "UseDefaultSSLCertificate", true) || certificate.Length == 0
                ? "the server's default certificate"
                : $"certificate {certificate}";
            // Either an explicit client-certificate requirement or an authentication type of the
            // third name, Certificate, adds the client-certificate clause.
            var clientCertificate = Bool(setting, "RequireClientCertificate", false) ||
                                    EnumInt(setting, "AuthenticationType", new[] { "None", "Basic", "Certificate" }, 0) == 2
                ? "; the sender must present a client certificate"
                : "";
            return $"Encrypted with {protocol} using {certificateText}{clientCertificate}";
        }
    }
}
