/*
 * Turns workflow setting objects (Newtonsoft JSON) into documentation sections for each activity
 * and for the reply sent back to the sender. BuildActivitySection switches on the setting's short
 * type name to collect facts and a summary. It then adds filter, message, code, mapping and
 * content blocks, appends a diagram stage, and updates builder-level state: the counters, the
 * filtered-stage list and the forwarders list. BuildResponseSection works from the receiver
 * setting and a mode chosen by GetResponseMode. It also reads the activity counters, so its
 * failure facts only reflect activities whose sections were built before it is called.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DravaZo.MessageParsers;
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public static partial class WorkflowDocumentationGenerator
{
    private sealed partial class Builder
    {
        /// <summary>
        /// Builds one activity's section and, as a side effect, appends its stage to the shared
        /// diagram list. Data flows from the type-specific switch (facts and summary) through the
        /// filter, message, value-step, transformer and content blocks. Those blocks are added to
        /// the section in the order they are created here.
        /// </summary>
        private WorkflowDocumentSection BuildActivitySection(
            JObject setting,
            int number,
            List<WorkflowDocumentDiagramStage> diagram)
        {
            var typeName = ShortType(setting);
            var settingName = SettingName(setting);
            // A missing or unparsable Id gives Guid.Empty. That Guid still becomes the result key
            // paired with 1 below.
            var guid = TryGuid(setting, "Id", out var parsedGuid)
                ? parsedGuid
                : Guid.Empty;
            // The anchor is built from the invariant-culture number, e.g. 3 gives "wfdoc-step-3".
            // The same anchor links the section, its diagram stage, its filter blocks and its
            // summary details.
            var anchor = "wfdoc-step-" + number.ToString(CultureInfo.InvariantCulture);
            // An activity counts as disabled only when Disabled is true and DisableNotAvailable is
            // not. Disabled=true with DisableNotAvailable=true is therefore treated as enabled.
            var isDisabled = Bool(setting, "Disabled", false)
                && !Bool(setting, "DisableNotAvailable", false);
            var facts = new List<WorkflowDocumentFact>();
            var blocks = new List<WorkflowDocumentBlock>();
            var valueSteps = new List<WorkflowDocumentBlock>();
            string activityType;
            string summary;
            // Cleared by the database and custom-activity cases. That suppresses the message
            // block, the content rows and the message-type label on the diagram.
            var summariseMessage = true;
            // Counts the variables set by transformer steps. It is used only to reword the summary
            // of an empty Code activity.
            var transformerValues = 0;

            switch (typeName)
            {
                case "MLLPSenderSetting":
                    {
                        activityType = "MLLP Sender";
                        var mllpServer = FirstNonEmpty(Str(setting, "Server"), "127.0.0.1");
                        var mllpPort = Int(setting, "Port", 22222);
                        summary = $"Sends the message over TCP (MLLP) to {mllpServer} on port {mllpPort}.";
                        AddFact(facts, "Sends to", $"{mllpServer}, port {mllpPort}");
                        AddFact(facts, "Security", Bool(setting, "UseSsl", false) ? "Encrypted with TLS" : "Not encrypted");
                        // The timeout fact appears only when WaitForResponse is true or absent. It
                        // defaults to 5 seconds here, against 30 for HTTP.
                        AddFact(facts, "Reply", Bool(setting, "WaitForResponse", true)
                            ? "Waits up to " + Count(Int(setting, "TimeoutSeconds", 5), "second") + " for the acknowledgement"
                            : "Does not wait for a reply");
                        break;
                    }
                case "HttpSenderSetting":
                    {
                        activityType = "HTTP Sender";
                        var server = Str(setting, "Server");
                        string[] methods = ["POST", "GET", "PUT", "DELETE"];
                        // The enum index is clamped to 0–3 before indexing, so an out-of-range
                        // stored value such as 7 reads as DELETE instead of throwing.
                        var method = methods[Math.Clamp(EnumInt(setting, "Method", methods, 0), 0, 3)];
                        summary = $"Calls {FirstNonEmpty(PlainText(server), "an HTTP service")} using HTTP {method}.";
                        facts.Add(new("Address", ParseText(server)));
                        AddFact(facts, "Method", method);
                        AddFact(facts, "Content type", Str(setting, "ContentType"));
                        // Mode 1 names the user when UserName is non-empty. For example "svc"
                        // gives "User name and password (user “svc”)", and an empty name falls
                        // back to the plain label. Any other value besides 2 reports a client
                        // certificate only when UseAuthenticationCertificate is set, otherwise an
                        // empty value.
                        AddFact(facts, "Authentication", EnumInt(setting, "AuthenticationMode", ["None", "Basic", "OAuth2"], 0) switch
                        {
                            1 => FirstNonEmpty(Str(setting, "UserName").Length > 0
                                ? $"User name and password (user “{Str(setting, "UserName")}”)"
                                : "", "User name and password"),
                            2 => "OAuth 2",
                            _ => Bool(setting, "UseAuthenticationCertificate", false) ? "Client certificate" : ""
                        });
                        if (setting["Headers"] is JArray headers && headers.Count > 0)
                        {
                            // Only header objects with a non-empty Name are listed, joined with
                            // commas. Their values are not shown.
                            AddFact(facts, "Headers", string.Join(", ", headers.OfType<JObject>()
                                .Select(h => Str(h, "Name")).Where(h => h.Length > 0)));
                        }

                        AddFact(facts, "Reply", Bool(setting, "WaitForResponse", true)
                            ? "Waits up to " + Count(Int(setting, "TimeoutSeconds", 30), "second") + " for the response"
                            : "Does not wait for a response");
                        break;
                    }
                case "DatabaseSenderSetting":
                    {
                        activityType = "Database Query";
                        var provider = ProviderLabel(setting);
                        // ResponseNotAvailable defaults to true, so a database setting without
                        // that key is described as not returning a result.
                        var capturesResponse = !Bool(setting, "ResponseNotAvailable", true);
                        summary = capturesResponse
                            ? $"Runs a query against a {provider} database and makes the result available to later activities."
                            : $"Runs a SQL statement against a {provider} database.";
                        // The connection string is passed through RedactedConnection and appended
                        // to the provider label before being parsed as text.
                        facts.Add(new("Database", ParseText(provider + RedactedConnection(Str(setting, "ConnectionString")))));
                        summariseMessage = false;
                        AddCode(valueSteps, "SQL", "sql", NormalizeLines(Str(setting, "MessageTemplate")), false);
                        if (setting["Parameters"] is JArray parameters && parameters.Count > 0)
                        {
                            var values = new List<WorkflowDocumentStep>();
                            foreach (var parameter in parameters.OfType<JObject>())
                            {
                                // Each parameter becomes a value step assigning the parameter name
                                // as a variable. Its source is resolved against the receiver's
                                // message with index 0, the index AddMessageBlock maps to
                                // "inbound".
                                values.Add(new WorkflowDocumentValueStep(new(
                                    WorkflowDocumentValueKind.Variable,
                                    Text(Str(parameter, "Name"))), SourceValue(
                                    parameter, "Value", (receiverId, 0), false),
                                    FormattingNotes(parameter)));
                            }

                            // The parameters block is added to valueSteps, not blocks, so it
                            // appears after the filter and message blocks.
                            valueSteps.Add(new WorkflowDocumentStepsBlock(
                                "Query parameters",
                                null,
                                values,
                                null,
                                false));
                        }

                        if (capturesResponse)
                        {
                            AddFact(facts, "Columns returned", Str(setting, "ResponseMessageTemplate"));
                        }

                        break;
                    }
                case "FileWriterSenderSetting":
                    {
                        activityType = "File Writer";
                        var filePath = Str(setting, "FilePathToWrite");
                        summary = "Writes the message to the file " + FirstNonEmpty(PlainText(filePath), "(no file set)") + ".";
                        facts.Add(new("File", ParseText(filePath)));
                        if (Bool(setting, "MoveIntoDirectoryOnComplete", false))
                        {
                            AddFact(facts, "When the file is complete", "It is moved to " + Str(setting, "DirectoryToMoveInto"));
                        }

                        break;
                    }
                case "CodeSenderSetting":
                    {
                        activityType = "Code";
                        var (codeSummary, code) = DescribeCode(setting);
                        // A summary from DescribeCode wins. Otherwise non-blank code gives "Runs
                        // custom C# code." and blank code gives the "No code has been written"
                        // wording. That last wording can be replaced further down when
                        // transformers set variables.
                        summary = codeSummary.Length > 0 ? codeSummary
                            : code.Trim().Length > 0 ? "Runs custom C# code." : "Builds the message below. No code has been written for it.";
                        AddCode(valueSteps, "Code", "csharp", code, true);
                        break;
                    }
                case "WebServiceSenderSetting":
                    {
                        activityType = "Web Service Sender";
                        var server = Str(setting, "Server");
                        var operation = FirstNonEmpty(Str(setting, "Action"), Str(setting, "ServiceName"));
                        summary = "Calls the SOAP web service "
                            + FirstNonEmpty(PlainText(server), "(no address set)") + ".";
                        facts.Add(new("Address", ParseText(server)));
                        AddFact(facts, "Operation", operation);
                        break;
                    }
                case "DicomSenderSetting":
                    {
                        activityType = "DICOM Sender";
                        summary = $"Sends DICOM to {Str(setting, "RemoteHost")} on port {Int(setting, "RemotePort", 104)}.";
                        AddFact(facts, "Sends to", $"{Str(setting, "RemoteHost")}, port {Int(setting, "RemotePort", 104)}");
                        AddFact(facts, "Remote AE title", Str(setting, "RemoteAET"));
                        AddFact(facts, "Our AE title", Str(setting, "OurAET"));
                        break;
                    }
                case "AzureServiceBusSenderSetting":
                    {
                        activityType = "Azure Service Bus Sender";
                        // Only enum value 1 selects a topic; anything else is a queue. EntityName
                        // "orders" with value 0 yields queue “orders” in both the summary and the
                        // fact.
                        var targetType = EnumInt(setting, "TargetType", ["Queue", "Topic"], 0) == 1 ? "topic “" : "queue “";
                        var entity = targetType + Str(setting, "EntityName") + "”";
                        summary = "Sends the message to the Azure Service Bus " + entity + ".";
                        AddFact(facts, "Sends to", "Azure Service Bus " + entity);
                        break;
                    }
                case "CustomActivityContainerSetting":
                    {
                        activityType = "Custom Activity";
                        var customName = FirstNonEmpty(Str(setting, "CustomActivityName"), Str(setting, "CustomActivityTypeName"));
                        summary = "Runs the custom activity “" + customName + "”.";
                        summariseMessage = false;
                        // Without a Parameters object no parameter facts are added. The summary
                        // already names the activity, so breaking here loses nothing else.
                        if (setting["Parameters"] is not JObject parameters)
                        {
                            break;
                        }

                        foreach (var parameter in parameters.Properties())
                        {
                            // Only parameters whose value is an object become facts. Value is
                            // preferred, and FromPath is used when Value is empty.
                            if (parameter.Value is JObject value)
                            {
                                facts.Add(new(parameter.Name, ParseText(FirstNonEmpty(
                                    Str(value, "Value"), Str(value, "FromPath")))));
                            }
                        }

                        break;
                    }
                default:
                    // Unknown types get a label from the type name with every "Setting" removed.
                    // The result is then passed through SplitWords.
                    activityType = SplitWords(typeName.Replace("Setting", "", StringComparison.Ordinal));
                    summary = "Runs “" + activityType + "”.";
                    break;
            }

            if (isDisabled)
            {
                // The disabled notice is prefixed to whatever summary the type case produced.
                summary = "This activity is disabled, so it is skipped. " + summary;
            }

            // Activities read the receiver's message with index 0 and publish their own result
            // under their Guid with index 1. Step sources are resolved against these keys.
            var accepts = (receiverId, 0);
            var result = (guid, 1);
            // Returns null when there is no filter or its condition is empty. The filter's
            // pre-check steps may still have been added to blocks.
            var filter = AddFilterBlocks(setting, anchor, accepts, blocks, settingName, "Runs only when",
                "Otherwise this activity is skipped and the workflow carries on with the next one.");
            if (summariseMessage)
            {
                AddMessageBlock(setting, blocks);
            }

            blocks.AddRange(valueSteps);
            // The trace scope is labelled with the activity name, and carries a "ran" note only
            // when the activity is filtered. It is handed to BuildSteps and AddCodeAssignments,
            // and its Mappings are read afterwards for the content rows.
            var origin = new TraceScope(settingName, filter is null ? null : "“" + settingName + "” ran", []);
            WorkflowDocumentStepsBlock? mappingsBlock = null;
            WorkflowDocumentLogicBlock? logicBlock = null;
            var logicDetail = new List<WorkflowDocumentDiagramDetail>();
            if (LinkedRows(setting, "Transformers") is { Count: > 0 } transformers)
            {
                var transformSteps = BuildSteps(transformers, anchor, accepts, result, origin);
                var cards = SummarizeSteps(transformSteps);
                var cardCount = CountLogicNodes(cards);
                // The logic overview is shown only when at least one card is something other than
                // a plain step and the card count stays within MaximumLogicNodes. A flat list of
                // steps adds nothing over the detailed block.
                if (cards.Any(node => node.Kind != WorkflowDocumentLogicKind.Step)
                    && cardCount <= MaximumLogicNodes)
                {
                    logicBlock = new("Transformer logic", "Each box summarises the steps at that point; the detail follows below.", cards);
                }

                if (options.IncludeTransformerSummary)
                {
                    AddSummaryDetails(cards, anchor, 0, logicDetail);
                    // Caps the diagram detail at six entries: five kept plus an "and N more" line.
                    // For example 9 entries give hidden = 4, the first 5 are kept and "and 4 more"
                    // is added. Exactly 6 are left untouched.
                    if (logicDetail.Count > 6)
                    {
                        var hidden = logicDetail.Count - 5;
                        logicDetail.RemoveRange(5, hidden);
                        logicDetail.Add(new($"and {hidden} more", anchor, 0));
                    }
                }

                mappingsBlock = new(
                    "Mappings and logic",
                    "Carried out in this order, just before the activity runs. Values come from the received message unless another source is named.",
                    transformSteps);
                transformerValues = CountValueSteps(transformSteps, WorkflowDocumentValueKind.Variable);
            }

            // Code activities are described a second time here so their assignments can be traced
            // into origin. This must happen before origin.Mappings is read for the content rows.
            if (typeName == "CodeSenderSetting")
            {
                var code = DescribeCode(setting).Detail ?? "";
                AddCodeAssignments(setting, code, null, false, origin);
                if (code.Trim().Length == 0 && transformerValues > 0)
                {
                    // This rewrite replaces the earlier summary entirely, so the disabled prefix
                    // has to be applied again. Example: no code and 3 transformer variables gives
                    // "it sets 3 variables".
                    summary = (isDisabled ? "This activity is disabled, so it is skipped. " : "")
                        + $"Holds shared logic: it sets {Count(transformerValues, "variable")} for the activities that follow. No code has been written for it.";
                }
            }

            var contentRows = summariseMessage ? BuildContentRows(setting, settingName) : [];
            if (contentRows.Count > 0)
            {
                // Mappings recorded in origin by the transformer steps and code assignments are
                // appended after the message-derived rows.
                contentRows.AddRange(origin.Mappings);
                blocks.Add(new WorkflowDocumentContentsBlock(
                    "What goes into the message",
                    "Each value is shown at the place it ends up in the message, however it got there.",
                    contentRows));
            }

            if (logicBlock is not null)
            {
                blocks.Add(logicBlock);
            }

            if (mappingsBlock is not null)
            {
                // When content rows already show where values end up, the step list is retitled
                // and collapsed. The with-expression produces a modified copy rather than changing
                // mappingsBlock.
                blocks.Add(contentRows.Count > 0
                    ? mappingsBlock with
                    {
                        Title = "Step-by-step detail",
                        Collapsed = true
                    }
                    : mappingsBlock);
            }

            // Only enabled activities with a filter mark the workflow as filtered, and only they
            // are counted and connected. Disabled activities leave the counters used by
            // BuildResponseSection unchanged.
            anyActivityFiltered |= filter is not null && !isDisabled;
            if (!isDisabled)
            {
                enabledActivities++;
                filteredActivities += filter is null ? 0 : 1;
                AddConnection("Out", settingName, anchor, facts);
            }

            // The diagram's message-type suffix appears only when the message is summarised and
            // the template is non-blank. This stops a label from appearing with no message behind
            // it.
            var type = summariseMessage && Str(setting, "MessageTemplate").Trim().Length > 0
                ? MessageTypeLabel(Int(setting, "MessageType", 0)) : "";
            if (filter is not null)
            {
                // diagram.Count is taken before the stage is added, so the stored index is the
                // position this activity's stage is about to occupy.
                filteredStages.Add((diagram.Count, AndTerms(filter), ConditionVariables(filter), settingName));
            }

            // The diagram stage gets a short condition text and, through ConditionFull, the
            // complete one. Both are null when there is no filter.
            diagram.Add(new(
                WorkflowDocumentDiagramStageKind.Activity,
                settingName,
                type.Length == 0 ? activityType : activityType + " · " + type,
                anchor,
                isDisabled,
                filter is null ? null : DiagramConditionText(filter, false),
                logicDetail,
                0,
                null)
            {
                ConditionFull = filter is null ? null : DiagramConditionText(filter, true)
            });

            return new WorkflowDocumentSection(
                anchor,
                number.ToString(CultureInfo.InvariantCulture),
                WorkflowDocumentSectionKind.Activity,
                settingName,
                activityType,
                isDisabled,
                summary,
                facts,
                blocks,
                guid,
                NoteOf(setting));
        }

        /// <summary>
        /// Describes the activity's outgoing message. A template that is just one reference to a
        /// whole message becomes a sentence; any other non-blank template is shown as a code block.
        /// </summary>
        private void AddMessageBlock(JObject setting, List<WorkflowDocumentBlock> blocks)
        {
            var template = Str(setting, "MessageTemplate");
            if (template.Trim().Length == 0)
            {
                return;
            }

            var hasTransforms = LinkedRows(setting, "Transformers") is { Count: > 0 };
            // The regex runs on the template with leading $ and { and trailing } trimmed. The
            // checks below make sure the original really was a single ${...} expression.
            var whole = WholeMessageExpression.Match(template.Trim().TrimStart('$').TrimStart('{').TrimEnd('}'));
            // A second "${" after the opening one means several expressions, so the template is
            // treated as a literal. An empty group 3 is also required before the short form is
            // used.
            if (template.Trim().StartsWith("${", StringComparison.Ordinal)
                && template.Trim().EndsWith('}')
                && template.Trim().IndexOf("${", 2, StringComparison.Ordinal) < 0
                && whole.Success
                && whole.Groups[3].Length == 0)
            {
                // Group 2 equal to "inbound", in any case, maps to index 0 and anything else to 1,
                // the same convention used for the accepts and result keys.
                var source = MessageLabel(Guid.Parse(whole.Groups[1].Value),
                    whole.Groups[2].Value.Equals("inbound", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
                // Records the activity as a forwarder when it sends the receiver's inbound message
                // unchanged in form. This check uses Disabled alone, not DisableNotAvailable.
                if (whole.Groups[1].Value.Equals(receiverId.ToString("D"), StringComparison.OrdinalIgnoreCase)
                    && whole.Groups[2].Value.Equals("inbound", StringComparison.OrdinalIgnoreCase)
                    && !Bool(setting, "Disabled", false))
                {
                    forwarders.Add(SettingName(setting));
                }

                blocks.Add(new WorkflowDocumentParagraphBlock("Message",
                    Text(hasTransforms ? "Uses the " + source + " with the changes listed below." : "Uses the " + source + " unchanged.")));

                return;
            }

            var type = Int(setting, "MessageType", 0);
            // The code block title includes the message-type label when MessageTypeLabel returns
            // one, otherwise it is the generic "Message template".
            blocks.Add(new WorkflowDocumentCodeBlock(
                MessageTypeLabel(type).Length == 0 ? "Message template" : MessageTypeLabel(type) + " message template",
                "message",
                ParseText(NormalizeLines(template)),
                false));
        }

        /// <summary>
        /// Looks up the filter setting referenced by the setting's Filters Guid and turns its
        /// Filters array into a condition block appended to blocks. Returns the condition, or null
        /// when there is no filter or it is empty.
        /// </summary>
        private WorkflowDocumentCondition? AddFilterBlocks(
            JObject setting,
            string anchor,
            (Guid Setting, int Result) accepts,
            List<WorkflowDocumentBlock> blocks,
            string? origin = null,
            string? title = null,
            string? otherwise = null)
        {
            if (!TryGuid(setting, "Filters", out var filterId)
                || !settingsById.TryGetValue(filterId, out var filter))
            {
                return null;
            }

            // The receiver's filter is phrased with UseAccept, while any other setting's filter
            // uses UseRuns followed by that setting's name.
            var condition = BuildCondition(
                filter["Filters"] as JArray,
                accepts,
                ReferenceEquals(setting, receiver) ? UseAccept : UseRuns + SettingName(setting),
                filter);
            // The filter's own transformers run before the check and are listed under an anchor
            // suffixed "-prefilter". Both the read and written keys are the accepts key, so these
            // steps work on the received message.
            if (filter["Transformers"] is JArray preferred && preferred.Count > 0)
            {
                blocks.Add(new WorkflowDocumentStepsBlock("Before the filter is checked",
                    null,
                    BuildSteps(preferred, anchor + "-prefilter", accepts, accepts,
                        origin is null ? null : new TraceScope(origin, null, null))));
            }

            // An empty condition adds no condition block and returns null. Any pre-filter steps
            // added above stay in blocks.
            if (condition.IsEmpty)
            {
                return null;
            }

            blocks.Add(new WorkflowDocumentConditionBlock(title, condition, otherwise));
            return condition;
        }

        /// <summary>
        /// Returns null when the receiver sends no reply. Otherwise it returns the section together
        /// with its diagram stage, which the caller has to place itself.
        /// </summary>
        private (WorkflowDocumentSection Section, WorkflowDocumentDiagramStage Diagram)? BuildResponseSection(int number)
        {
            var setting = receiver;
            var mode = GetResponseMode(setting);
            if (mode == ResponseMode.None)
            {
                return null;
            }

            var facts = new List<WorkflowDocumentFact>();
            var blocks = new List<WorkflowDocumentBlock>();
            // responsePriority 0 and 1 mean an early reply, and any other value means after all
            // activities. The failure facts further down depend on the same value.
            AddFact(facts, "Sent", responsePriority switch
            {
                0 => "As soon as the message arrives, before it is processed",
                1 => "Once the message has been accepted, before the activities run",
                _ => "After all activities have finished"
            });

            var anchor = "wfdoc-response";
            string summary;
            string detail;
            string? replyName = null;
            switch (mode)
            {
                case ResponseMode.Accept:
                    summary = "Replies to the sender with an acknowledgement that the message was accepted.";
                    detail = "Acknowledgement (accept)";
                    break;
                case ResponseMode.Reject:
                    summary = "Replies to the sender with a rejection.";
                    detail = "Acknowledgement (reject)";
                    AddFact(facts, "Reject message", Str(setting, "RejectMessage"));
                    break;
                case ResponseMode.Error:
                    summary = "Replies to the sender with an error.";
                    detail = "Acknowledgement (error)";
                    AddFact(facts, "Error message", Str(setting, "ErrorMessage"));
                    break;
                case ResponseMode.FromActivity:
                    // The reply source is resolved by Id in settingsById. If that fails, the
                    // stored ReturnResponseFromActivityName is used, which may be empty.
                    replyName = TryGuid(setting, "ReturnResponseFromActivityId", out var returnFrom)
                        && settingsById.TryGetValue(returnFrom, out var replySetting)
                        ? SettingName(replySetting) : Str(setting, "ReturnResponseFromActivityName");
                    summary = "Replies to the sender with the response received from “" + replyName + "”.";
                    detail = "Response from " + replyName;
                    break;
                default:
                    summary = "Replies to the sender with a custom response.";
                    detail = "Custom response";
                    var template = Str(setting, "ResponseMessageTemplate");
                    if (template.Trim().Length > 0)
                    {
                        blocks.Add(new WorkflowDocumentCodeBlock(
                            "Response template",
                            "message",
                            ParseText(NormalizeLines(template)),
                            false));
                    }

                    // TransformersNotAvailable defaults to true only for MLLP receivers, so they
                    // show response mappings only when it is explicitly false. Mappings read from
                    // the receiver's index 0 and write to its index 1.
                    if (!Bool(setting, "TransformersNotAvailable",
                        ShortType(setting) == "MLLPReceiverSetting") && LinkedRows(setting, "Transformers") is { Count: > 0 } transformers)
                    {
                        blocks.Add(new WorkflowDocumentStepsBlock(
                            "Response mappings",
                            "Values come from the received message unless another source is named.",
                            BuildSteps(transformers, anchor, (receiverId, 0), (receiverId, 1), null)));
                    }

                    break;
            }

            AddFact(facts, "If the message cannot be read", "An error is returned and nothing is processed");
            if (receiverFiltered)
            {
                AddFact(facts, "If the receiver's filter turns the message away", "A rejection is returned");
            }

            if (responsePriority == 2)
            {
                // Added only when the reply is an accept and every enabled activity has a filter.
                // For example 3 enabled and 3 filtered qualifies, while 0 enabled does not.
                if (mode == ResponseMode.Accept && enabledActivities > 0 && filteredActivities == enabledActivities)
                {
                    AddFact(facts, "If every activity's filter turns the message away", "A rejection is returned");
                }

                if (mode == ResponseMode.FromActivity)
                {
                    AddFact(facts, "If “" + replyName + "” did not run", "A rejection is returned");
                }

                AddFact(facts, "If the workflow fails", "An error is returned instead");
            }
            else
            {
                // With an early reply, later failures can no longer change what the sender
                // received, so this fact replaces the priority-2 failure facts.
                AddFact(facts, "If an activity fails later", "The reply has already been sent, so it cannot report the failure");
            }

            var section = new WorkflowDocumentSection(
                anchor,
                number.ToString(CultureInfo.InvariantCulture),
                WorkflowDocumentSectionKind.Response,
                "Replying to the sender",
                "Response",
                false,
                summary,
                facts,
                blocks);
            var nodeDetail = detail;
            return (section, new WorkflowDocumentDiagramStage(
                WorkflowDocumentDiagramStageKind.Response,
                "Reply to the sender",
                nodeDetail,
                anchor,
                false));
        }
        /// <summary>
        /// Only these three receiver types can reply. Every other type gets ResponseMode.None.
        /// </summary>
        private static bool HasResponse(JObject setting) => ShortType(setting) is "MLLPReceiverSetting"
            or "HttpReceiverSetting" or "WebServiceReceiverSetting";

        /// <summary>
        /// Checks the flags in a fixed order and returns on the first one that is set. For example
        /// Accept and Reject both true gives Accept, and ReturnNoResponse overrides them all.
        /// </summary>
        private static ResponseMode GetResponseMode(JObject setting)
        {
            if (!HasResponse(setting) || Bool(setting, "ReturnNoResponse", false))
            {
                return ResponseMode.None;
            }

            if (Bool(setting, "ReturnApplicationAccept", false))
            {
                return ResponseMode.Accept;
            }

            if (Bool(setting, "ReturnApplicationReject", false))
            {
                return ResponseMode.Reject;
            }

            if (Bool(setting, "ReturnApplicationError", false))
            {
                return ResponseMode.Error;
            }

            if (Bool(setting, "ReturnResponseFromActivity", false))
            {
                return ResponseMode.FromActivity;
            }

            // ReturnCustomResponse defaults to true only for HTTP receivers. An HTTP receiver with
            // no flags set therefore replies with a custom response, while MLLP or web-service
            // receivers reply with nothing.
            return Bool(setting, "ReturnCustomResponse",
                ShortType(setting) == "HttpReceiverSetting") ? ResponseMode.Custom : ResponseMode.None;
        }
    }
}
