/*
 * Runs the binding-drop commands through a WorkflowDocumentSession loaded from the sample
 * workflow. Each command goes in an envelope stamped with the session's current Version. Drop
 * builds one command, Template and Variables read the result back through the shared Setting
 * helper, and Applied fails with the returned diagnostics. The tests cover a stale template,
 * variable naming, a missing variable host, and a batch that is undone in one step.
 */
using IntegrationHost.WorkflowDesigner.Core;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json.Linq;
using static DravaZo.Tests.WorkflowDocumentation.WorkflowDocumentationJobTests;

namespace DravaZo.Tests.WorkflowDocumentation;

public class BindingDropRuleTests
{
    /// <summary>
    /// Inserts from Receiver into LabSender's template, passing the same offset in both position
    /// arguments, "x" as the sample value and no extra entries; with the default at = 0 the text
    /// lands in front of "MSH|".
    /// </summary>
    private static InsertReceiverHl7V2BindingIntoSenderTemplateV1 Drop(string template, string path, string description, Guid host, int at = 0) =>
        new(Receiver, path, description, "x", new Dictionary<string, string>(), LabSender, template, at, at, host);

    private static string Template(WorkflowDocumentSession session) => (string)Setting(session, LabSender)["MessageTemplate"]!;

    private static JObject[] Variables(WorkflowDocumentSession session, Guid host) =>
        Setting(session, host)["Transformers"]!.OfType<JObject>().ToArray();

    [Fact]
    public void A_drop_on_a_template_that_changed_since_is_rejected()
    {
        var session = WorkflowDocumentSession.Load(WorkflowJson());

        // "MSH|old" is not the template the session holds, so the command is refused with exactly
        // one stale-template diagnostic.
        var result = session.Execute(WorkflowCommandEnvelope.Create(Drop("MSH|old", "PID-7", "Birth", VariableHost), session.Version));

        Assert.Equal(WorkflowOperationStatus.Rejected, result.Status);
        Assert.Equal("command.bindingDrop.template.stale", Assert.Single(result.Diagnostics).Code);
    }

    [Fact]
    public void A_field_read_already_reuses_its_variable_and_a_taken_name_gets_a_number()
    {
        var session = WorkflowDocumentSession.Load(WorkflowJson());

        Applied(session.Execute(WorkflowCommandEnvelope.Create(Drop(Template(session), "PID-5", "Patient Name", VariableHost), session.Version)));
        // This drop has the same description but a different path, so its name is taken and gets a
        // number; both drops use offset 0, so the second variable ends up before the first.
        Applied(session.Execute(WorkflowCommandEnvelope.Create(Drop(Template(session), "NK1-2", "Patient Name", VariableHost), session.Version)));

        Assert.StartsWith("${PatientName2}${PatientName}MSH|", Template(session));
        Assert.Equal(3, Variables(session, VariableHost).Length);
    }

    [Fact]
    public void A_receiver_without_workflow_variables_gets_a_host_with_the_commands_id()
    {
        var workflow = JObject.Parse(WorkflowJson());
        var pattern = (JArray)workflow["WorkflowPattern"]!;
        ((JObject)pattern[0]!).Remove("VariableTransformers");
        pattern.RemoveAt(2);
        var session = WorkflowDocumentSession.Load(workflow.ToString());
        var host = Guid.NewGuid();

        Applied(session.Execute(WorkflowCommandEnvelope.Create(Drop(Template(session), "PID-7", "Birth", host), session.Version)));

        Assert.Equal(host.ToString(), (string?)Setting(session, Receiver)["VariableTransformers"]);
        Assert.Equal("Birth", (string?)Assert.Single(Variables(session, host))["VariableName"]);
    }

    [Fact]
    public void A_batch_inserts_each_binding_on_the_text_left_by_the_one_before_and_undoes_as_one()
    {
        var session = WorkflowDocumentSession.Load(WorkflowJson());
        var template = Template(session);
        var first = Drop(template, "PID-7", "Birth", VariableHost);
        // The second command states the text the first one leaves behind, and its offset sits
        // right after "${Birth}" (8 characters), giving "${Birth}${Sex}MSH|".
        var second = Drop("${Birth}" + template, "PID-8", "Sex", VariableHost, "${Birth}".Length);

        Applied(session.Execute(WorkflowCommandEnvelope.Create(new InsertReceiverHl7V2BindingsIntoSenderTemplateBatchV1([first, second]), session.Version)));
        Assert.StartsWith("${Birth}${Sex}MSH|", Template(session));

        // One undo reverts both inserts of the batch back to the original template text.
        session.Undo();
        Assert.Equal(template, Template(session));
        Assert.Equal(2, Variables(session, VariableHost).Length);
    }
}
