/*
 * Holds the sample workflow's setting ids and the helpers that the other documentation tests
 * import statically, plus one test for each job a caller does with the library. The command tests
 * load a WorkflowDocumentSession and wrap each command in an envelope with session.Version. They
 * check the result with Applied and read the document back through Setting. The documentation and
 * save-validation tests work on the parsed JSON instead.
 */
using System.Security.Cryptography;
using System.Text;
using IntegrationHost.WorkflowDesigner.Core;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using IntegrationHost.WorkflowDesigner.Core.Documentation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DravaZo.Tests.WorkflowDocumentation;

/// <summary>One test a job, through the library as a caller uses it.</summary>
public class WorkflowDocumentationJobTests
{
    /// <summary>
    /// These ids must match the Id values in sample-workflow.json; lookups compare them as
    /// Guid.ToString() text, the lowercase hyphenated form.
    /// </summary>
    internal static readonly Guid Receiver = Guid.Parse("6b1f4c1e-0000-4000-8000-000000000001");
    internal static readonly Guid LabSender = Guid.Parse("6b1f4c1e-0000-4000-8000-000000000002");
    internal static readonly Guid AuditDatabase = Guid.Parse("6b1f4c1e-0000-4000-8000-000000000003");
    internal static readonly Guid VariableHost = Guid.Parse("6b1f4c1e-0000-4000-8000-0000000000a1");
    internal static readonly Guid LabFilterHost = Guid.Parse("6b1f4c1e-0000-4000-8000-0000000000f2");

    internal static string WorkflowJson()
    {
        // Walks up from the test output folder to the folder that holds DravaZo.sln, then reads
        // the example workflow relative to that folder.
        var directory = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "DravaZo.sln")))
        {
            directory = Path.GetDirectoryName(directory)!;
        }
        return File.ReadAllText(Path.Combine(directory, "examples/WorkflowDesignerExample/sample-workflow.json"));
    }

    /// <summary>
    /// Finds the one pattern entry with this Id in the session's current snapshot; Single throws on
    /// no match or on duplicates.
    /// </summary>
    internal static JObject Setting(WorkflowDocumentSession session, Guid id) =>
        session.GetSnapshot().GetDocumentClone()["WorkflowPattern"]!.OfType<JObject>().Single(setting => (string?)setting["Id"] == id.ToString());

    internal static void Applied(WorkflowOperationResult result) =>
        Assert.True(result.Status == WorkflowOperationStatus.Applied, string.Join("; ", result.Diagnostics.Select(diagnostic => diagnostic.Code + ": " + diagnostic.Message)));

    [Fact]
    public void Documentation_page_of_the_example_workflow_has_its_sections_diagrams_and_masked_password()
    {
        var document = WorkflowDocumentationGenerator.Build(JObject.Parse(WorkflowJson()));

        var plain = WorkflowDocumentationHtmlRenderer.Render(document);
        // Both checks below apply to a render without options and to one with default options.
        var designed = WorkflowDocumentationHtmlRenderer.Render(document, new WorkflowDocumentationRenderOptions());

        Assert.Equal("Admissions to the lab", document.Title);
        // Section anchors follow the workflow's order: receive, the two steps, the response, then
        // the senders.
        Assert.Equal(new[] { "wfdoc-receive", "wfdoc-step-2", "wfdoc-step-3", "wfdoc-response", "wfdoc-senders" }, document.Sections.Select(section => section.Anchor));
        foreach (var html in new[] { plain, designed })
        {
            Assert.Contains("<svg", html);
            Assert.Contains("class=\"d-decision\"", html);
            Assert.Contains("class=\"d-loop\"", html);
            // The password shows as bullets, and the sample's password text appears in neither
            // page.
            Assert.Contains("••••", html);
            Assert.DoesNotContain("s3cret", html);
        }
        // The Mermaid text names the condition set in curly quotes.
        Assert.Contains("“Admissions”", WorkflowDocumentationDiagramRenderer.RenderMermaid(document.Diagram));
    }

    [Fact]
    public void Setting_a_senders_template_text_changes_it_and_undo_restores_it()
    {
        var session = WorkflowDocumentSession.Load(WorkflowJson());
        var before = (string?)Setting(session, LabSender)["MessageTemplate"];

        var result = session.Execute(WorkflowCommandEnvelope.Create(
            new SetWorkflowTemplateTextV1(LabSender, WorkflowTemplateSlot.MessageTemplate, "MSH|^~\\&|A\rPID|1||${PatientId}"), session.Version));

        Applied(result);
        Assert.Equal("MSH|^~\\&|A\rPID|1||${PatientId}", (string?)Setting(session, LabSender)["MessageTemplate"]);
        session.Undo();
        Assert.Equal(before, (string?)Setting(session, LabSender)["MessageTemplate"]);
    }

    [Fact]
    public void A_named_inbound_template_can_be_added_to_the_receiver()
    {
        var session = WorkflowDocumentSession.Load(WorkflowJson());
        // Uppercase hex SHA-256 of the receiver setting serialized without indentation, taken from
        // the same state the command runs against.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Setting(session, Receiver).ToString(Formatting.None))));
        var added = Guid.NewGuid();

        var result = session.Execute(WorkflowCommandEnvelope.Create(new ManageWorkflowNamedTemplateV1(
            Receiver, WorkflowInboundTemplateRole.ReceiverInputMessage, WorkflowNamedTemplateAction.Add, "", "Discharge",
            "MSH|^~\\&|HIS|HOSP|LAB|HOSP|20240101120000||ADT^A03|9|P|2.5", hash, Guid.NewGuid(), added), session.Version));

        Applied(result);
        Assert.Contains(added.ToString("D"), session.ExportJson());
        Assert.Contains("Discharge", session.ExportJson());
    }

    [Fact]
    public void Dropping_a_received_field_into_a_template_inserts_a_workflow_variable()
    {
        var session = WorkflowDocumentSession.Load(WorkflowJson());
        var template = (string)Setting(session, LabSender)["MessageTemplate"]!;
        // Offset just after "ORC|NW", which is where the variable gets inserted.
        var at = template.IndexOf("ORC|NW", StringComparison.Ordinal) + "ORC|NW".Length;

        var result = session.Execute(WorkflowCommandEnvelope.Create(new InsertReceiverHl7V2BindingIntoSenderTemplateV1(
            Receiver, "PID-7", "Date/Time of Birth", "19700101", new Dictionary<string, string>(), LabSender,
            template, at, at, VariableHost, new WorkflowTemplateVariableFormatterV1(WorkflowTemplateVariableFormatterKindV1.Hl7Date)), session.Version));

        Applied(result);
        // The Hl7Date formatter adds ":yyyyMMdd", and the name comes from the description with its
        // slash and spaces dropped: "Date/Time of Birth" becomes "DateTimeOfBirth".
        Assert.Contains("ORC|NW${DateTimeOfBirth:yyyyMMdd}", (string)Setting(session, LabSender)["MessageTemplate"]!);
        Assert.Contains(Setting(session, VariableHost)["Transformers"]!, action => (string?)action["VariableName"] == "DateTimeOfBirth" && (string?)action["FromPath"] == "PID-7");
    }

    [Fact]
    public void Renaming_a_condition_set_and_editing_one_of_its_uses_keeps_every_use_in_step()
    {
        var session = WorkflowDocumentSession.Load(WorkflowJson());
        var owner = Setting(session, LabFilterHost);
        var renamed = session.Execute(WorkflowCommandEnvelope.Create(new MutateWorkflowConditionSetV1(
            LabFilterHost, owner.ToString(Formatting.None), "rename", 0, CustomName: "ADT admissions"), session.Version));
        var edited = session.Execute(WorkflowCommandEnvelope.Create(new MutateWorkflowConditionSetV1(
            LabFilterHost, Setting(session, LabFilterHost).ToString(Formatting.None), "edit", 0,
            CriteriaJson: new JArray(Setting(session, LabFilterHost)["Filters"]![0]!.DeepClone()).ToString().Replace("\"A01\"", "\"A04\"")), session.Version));

        Applied(renamed);
        Applied(edited);
        var document = session.GetSnapshot().GetDocumentClone();
        // The registry lives on WorkflowPattern[0] and the filter host on [1]; the edit must reach
        // both.
        Assert.Equal("ADT admissions", (string?)document.SelectToken("WorkflowPattern[0].WorkflowConditionSets.Sets[0].CustomName"));
        Assert.Equal("A04", (string?)document.SelectToken("WorkflowPattern[1].Filters[0].ToPath"));
        Assert.Equal("A04", (string?)document.SelectToken("WorkflowPattern[0].WorkflowConditionSets.Sets[0].Criteria[0].ToPath"));
    }

    [Fact]
    public void A_filter_criteria_edit_applies_on_the_example_workflow()
    {
        var session = WorkflowDocumentSession.Load(WorkflowJson());
        var host = Setting(session, LabFilterHost);
        // Takes row 3 of the host's filters and changes its value from "M" to "U".
        var edited = host["Filters"]![3]!.ToString(Formatting.None).Replace("\"M\"", "\"U\"");

        Applied(session.Execute(WorkflowCommandEnvelope.Create(new MutateActivityFilterCriteriaV1(LabSender, LabFilterHost,
            host["Filters"]!.ToString(), "[]", $"{{\"kind\":\"editString\",\"rowIndex\":3,\"filter\":{edited}}}"), session.Version)));
        Assert.Equal("U", (string?)Setting(session, LabFilterHost)["Filters"]![3]!["ToPath"]);
    }

    [Fact]
    public void Save_validation_reports_a_binding_to_a_message_not_sent_yet_and_accepts_one_to_the_receiver()
    {
        var workflow = JObject.Parse(WorkflowJson());
        var lab = workflow["WorkflowPattern"]!.OfType<JObject>().Single(setting => (string?)setting["Id"] == LabSender.ToString());
        // A binding to the receiver's message, given without a role, is accepted.
        lab["MessageTemplate"] = "MSH|^~\\&|A\rPID|1||${Binding[" + Receiver + "]:PID-3.1}";
        Assert.Empty(WorkflowBindingExpressionSaveValidationSemantics.Validate(workflow.ToString()));

        // A template that binds to its own activity's sent message is reported against that
        // activity.
        lab["MessageTemplate"] = "MSH|^~\\&|A\rPID|1||${Binding[" + LabSender + "][Sent]:PID-3}";
        var issue = Assert.Single(WorkflowBindingExpressionSaveValidationSemantics.Validate(workflow.ToString()));
        Assert.Equal((LabSender, "binding.source.notAvailableBeforeOwner"), (issue.OwnerActivityId, issue.Code));
    }
}
