/*
 * Tests setting edits in the workflow designer. Each test loads the sample workflow and builds a
 * versioned command envelope for one setting kind. ExecuteThenUndo applies it, checks the changed
 * document, and requires Undo to restore the document and editor state. Refused checks that a
 * rejected or no-change command leaves the document text as it was. Later tests cover version
 * checks, history counts, a UTF-8 size limit on JavaScript source, and how a JavaScript code step
 * is exported and loaded again.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using IntegrationHost.WorkflowDesigner.Core;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static DravaZo.Tests.WorkflowActivities.ActivityWorkflow;

namespace DravaZo.Tests.WorkflowActivities;

/// <summary>
/// The setting property panels: each edit goes through WorkflowDocumentSession.Execute and
/// is undone again.
/// </summary>
public class ActivitySettingTests
{
    [Fact]
    public void Mllp_receiver_port_edit_renames_the_generated_workflow_name()
    {
        // The envelope factory receives the session version, so the command is always built on the
        // current one. The port edit also rewrites the generated pattern name.
        ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new UpdateMllpSettingV1(Receiver, "{\"Port\":6000}"), version), document =>
        {
            Assert.Equal(6000, (int)Setting(document, Receiver)["Port"]!);
            Assert.Equal("Receive on TCP port 6000", (string?)Setting(document, Receiver)["WorkflowPatternName"]);
            // The document-level Name follows the receiver's generated name, so one port edit
            // changes three values.
            Assert.Equal("Receive on TCP port 6000", (string?)document["Name"]);
        });
    }

    [Fact]
    public void Directory_scan_receiver_edit_sets_path_and_error_action()
    {
        // The patch sets the directory, the error action and the move-to folder in one command;
        // the test checks the first two.
        ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new UpdateDirectoryFileSettingV1(DirectoryReceiver, "{\"DirectoryPath\":\"incoming\",\"ErrorAction\":2,\"DirectoryToMoveIntoOnError\":\"failed\"}"), version), document =>
        {
            Assert.Equal("incoming", (string?)Setting(document, DirectoryReceiver)["DirectoryPath"]);
            Assert.Equal(2, (int)Setting(document, DirectoryReceiver)["ErrorAction"]!);
        });
    }

    [Fact]
    public void Http_sender_authentication_mode_keeps_the_authentication_flag_in_step()
    {
        // Only AuthenticationMode and UserName are sent, yet the stored Authentication flag is
        // required to turn true with the mode.
        ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new UpdateHttpSettingV1(HttpSender, "{\"AuthenticationMode\":1,\"UserName\":\"svc\"}"), version), document =>
        {
            Assert.Equal(1, (int)Setting(document, HttpSender)["AuthenticationMode"]!);
            Assert.True((bool)Setting(document, HttpSender)["Authentication"]!);
        });
    }

    [Fact]
    public void Http_message_type_and_template_change_as_one_step()
    {
        var session = Load();
        // Message type and template go through one command, and a HistoryCount of 1 inside the
        // check shows they form a single undo step.
        ExecuteThenUndo(session, version => WorkflowCommandEnvelope.Create(new UpdateHttpMessageTypeAndTemplateV1(HttpSender, 1, "MessageTemplate", "MSH|^~\\&|A"), version), document =>
        {
            Assert.Equal(1, (int)Setting(document, HttpSender)["MessageType"]!);
            Assert.Equal("MSH|^~\\&|A", (string?)Setting(document, HttpSender)["MessageTemplate"]);
            Assert.Equal(1, session.HistoryCount);
        });
    }

    [Fact]
    public void Web_service_operation_sets_action_and_wait_for_response()
    {
        // Choosing a one-way operation copies its Action into the setting and turns
        // WaitForResponse off.
        ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new UpdateWebServiceSettingV1(WebServiceSender, "{\"Operation\":{\"Name\":\"Get\",\"Action\":\"urn:get\",\"IsOneWay\":true}}"), version), document =>
        {
            Assert.Equal("urn:get", (string?)Setting(document, WebServiceSender)["Action"]);
            Assert.False((bool)Setting(document, WebServiceSender)["WaitForResponse"]!);
        });
    }

    [Fact]
    public void Database_sender_query_builds_its_parameter_rows()
    {
        // The parameter rows come from the @-names in the query text, in the order they appear.
        ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new UpdateDatabaseSettingV1(DatabaseSender, "{\"MessageTemplate\":\"INSERT INTO t VALUES (@id, @name)\"}"), version), document =>
            Assert.Equal(new[] { "@id", "@name" }, Setting(document, DatabaseSender)["Parameters"]!.Select(row => (string?)row["Name"])));

        var culture = CultureInfo.CurrentCulture;
        // Under de-DE the decimal separator is a comma, yet 1.5 seconds must still be stored as
        // the invariant TimeSpan text with a dot.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new UpdateDatabaseSettingV1(DatabaseReceiver, "{\"PollingInterval\":1.5}"), version), document =>
                Assert.Equal("00:00:01.5000000", (string?)Setting(document, DatabaseReceiver)["PollingInterval"]));
        }
        finally
        {
            // Restores the thread's culture even if the assertion fails, so later tests do not run
            // under de-DE.
            CultureInfo.CurrentCulture = culture;
        }

        var session = Load();
        // SHA-256 hex digest of the receiver setting's compact JSON as it stands before the
        // change, handed to the named-template command.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Setting(session, DatabaseReceiver).ToString(Formatting.None))));
        // Replacing the canonical input-row template with an empty payload leaves
        // ReceivedMessageTemplate empty.
        ExecuteThenUndo(session, version => WorkflowCommandEnvelope.Create(new ManageWorkflowNamedTemplateV1(DatabaseReceiver, WorkflowInboundTemplateRole.DatabaseReceiverInputRow,
            WorkflowNamedTemplateAction.ReplacePayload, "__canonical__", "", "", hash, Guid.NewGuid(), Guid.NewGuid()), version), document =>
            Assert.Equal("", (string?)Setting(document, DatabaseReceiver)["ReceivedMessageTemplate"]));
    }

    [Fact]
    public void Timer_interval_in_seconds_is_stored_as_a_time_span()
    {
        // An Interval of 90 seconds is stored as the TimeSpan text 00:01:30.
        ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new UpdateTimerSettingV1(TimerReceiver, "{\"Interval\":90}"), version), document =>
            Assert.Equal("00:01:30", (string?)Setting(document, TimerReceiver)["Interval"]));
    }

    [Fact]
    public void Dicom_sender_remote_port_edit()
    {
        ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new UpdateDicomSettingV1(DicomSender, "{\"RemotePort\":11112}"), version), document =>
            Assert.Equal(11112, (int)Setting(document, DicomSender)["RemotePort"]!));
    }

    [Fact]
    public void Azure_service_bus_sender_entity_edit()
    {
        ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new UpdateAzureServiceBusSettingV1(ServiceBusSender, "{\"EntityName\":\"orders\"}"), version), document =>
            Assert.Equal("orders", (string?)Setting(document, ServiceBusSender)["EntityName"]));
    }

    [Fact]
    public void Code_activity_code_and_response_edit()
    {
        // UseResponse true is stored inverted, as ResponseNotAvailable false.
        ExecuteThenUndo(Load(), version => WorkflowCommandEnvelope.Create(new UpdateCodeActivitySettingV1(CodeSender, "{\"Code\":\"SetVariable(\\\"a\\\", \\\"1\\\");\",\"VariableNames\":[\"a\"],\"UseResponse\":true}"), version), document =>
        {
            Assert.Equal(new[] { "a" }, Setting(document, CodeSender)["VariableNames"]!.Values<string>());
            Assert.False((bool)Setting(document, CodeSender)["ResponseNotAvailable"]!);
        });
    }

    [Fact]
    public void Custom_activity_parameter_and_name_mode_edit()
    {
        var session = Load();
        // The name-mode key does not appear among the checked settings; it lands in the editor
        // state under nameModes, keyed by the activity id in D format.
        ExecuteThenUndo(session, version => WorkflowCommandEnvelope.Create(new UpdateCustomActivitySettingV1(CustomActivity, "{\"Parameters\":{\"Table\":\"units\"},\"__workflowDesignerNameMode\":\"custom\"}"), version), document =>
        {
            // Parameters are merged: Table changes to units while the stored Column value stays.
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"Table\":\"units\",\"Column\":\"value\"}"), Setting(document, CustomActivity)["Parameters"]));
            Assert.Equal("custom", (string?)session.GetSnapshot().GetEditorStateClone()["nameModes"]![CustomActivity.ToString("D")]);
        });
    }

    [Fact]
    public void Setting_edits_that_break_a_rule_are_rejected_and_change_nothing()
    {
        var session = Load();
        // Each command here goes through Refused, which also requires the document text to stay as
        // it was.
        WorkflowOperationStatus Update(WorkflowCommandEnvelope envelope) => Refused(session, envelope);

        // A receiver-only MLLP property on a sender, a port out of range, an unknown name mode.
        Assert.Equal(WorkflowOperationStatus.Rejected, Update(WorkflowCommandEnvelope.Create(new UpdateMllpSettingV1(MllpSender, "{\"ReponsePriority\":1}"), session.Version)));
        // Port 0 is outside the accepted range.
        Assert.Equal(WorkflowOperationStatus.Rejected, Update(WorkflowCommandEnvelope.Create(new UpdateMllpSettingV1(Receiver, "{\"Port\":0}"), session.Version)));
        Assert.Equal(WorkflowOperationStatus.Rejected, Update(WorkflowCommandEnvelope.Create(new UpdateMllpSettingV1(Receiver, "{\"WorkflowDesignerNameMode\":\"sometimes\"}"), session.Version)));
        // The command must match the setting's type.
        Assert.Equal(WorkflowOperationStatus.Rejected, Update(WorkflowCommandEnvelope.Create(new UpdateTimerSettingV1(Receiver, "{\"Interval\":5}"), session.Version)));
        Assert.Equal(WorkflowOperationStatus.Rejected, Update(WorkflowCommandEnvelope.Create(new UpdateDirectoryFileSettingV1(MllpSender, "{\"FilePathToWrite\":\"x\"}"), session.Version)));
        // Range and identity rules of the Directory/File and Custom Activity panels.
        Assert.Equal(WorkflowOperationStatus.Rejected, Update(WorkflowCommandEnvelope.Create(new UpdateDirectoryFileSettingV1(DirectoryReceiver, "{\"ErrorAction\":4}"), session.Version)));
        Assert.Equal(WorkflowOperationStatus.Rejected, Update(WorkflowCommandEnvelope.Create(new UpdateDirectoryFileSettingV1(FileWriter, "{\"DirectoryPath\":\"in\"}"), session.Version)));
        Assert.Equal(WorkflowOperationStatus.Rejected, Update(WorkflowCommandEnvelope.Create(new UpdateCustomActivitySettingV1(CustomActivity, "{\"CustomActivityTypeName\":\"Other\"}"), session.Version)));
        // An edit is always its own undo step and must be built on the current version.
        Assert.Equal(WorkflowCommandPreviewStatus.Rejected, session.Preview(WorkflowCommandEnvelope.Create(new UpdateMllpSettingV1(Receiver, "{\"Port\":6000}"), session.Version), new WorkflowExecutionOptions(Guid.NewGuid())).Status);
        // An envelope built on a version one ahead of the session is refused as StaleVersion
        // rather than Rejected.
        Assert.Equal(WorkflowOperationStatus.StaleVersion, Update(WorkflowCommandEnvelope.Create(new UpdateMllpSettingV1(Receiver, "{\"Port\":6000}"), session.Version + 1)));
        // None of the commands above entered the undo history.
        Assert.Equal(0, session.HistoryCount);
    }

    [Fact]
    public void Setting_edits_that_restate_the_stored_values_are_no_change()
    {
        var session = Load();
        // Each edit restates what the loaded workflow already holds, so the result is NoChange.
        Assert.Equal(WorkflowOperationStatus.NoChange, Refused(session, WorkflowCommandEnvelope.Create(new UpdateMllpSettingV1(MllpSender, "{\"Port\":6000,\"Server\":\"lab\"}"), session.Version)));
        Assert.Equal(WorkflowOperationStatus.NoChange, Refused(session, WorkflowCommandEnvelope.Create(new UpdateDirectoryFileSettingV1(FileWriter, "{\"FilePathToWrite\":\"archive.txt\"}"), session.Version)));
        // A Parameters patch carrying the stored Table value is NoChange even without Column, in
        // line with the merge in the Custom Activity test.
        Assert.Equal(WorkflowOperationStatus.NoChange, Refused(session, WorkflowCommandEnvelope.Create(new UpdateCustomActivitySettingV1(CustomActivity, "{\"Parameters\":{\"Table\":\"codes\"}}"), session.Version)));
        Assert.Equal(WorkflowOperationStatus.NoChange, Refused(session, WorkflowCommandEnvelope.Create(new UpdateTimerSettingV1(TimerReceiver, "{\"Interval\":10}"), session.Version)));
        // After four NoChange results the session is still not dirty.
        Assert.False(session.IsDirty);
    }

    [Fact]
    public void JavaScript_source_is_limited_to_32_KiB_of_UTF_8()
    {
        var session = Load();
        // "é" takes two UTF-8 bytes, so 16384 of them fill the limit exactly.
        string Change(int count) => new JObject { ["CodeLanguage"] = "JavaScript", ["JavaScriptCode"] = new string('é', count) }.ToString();

        // 16385 two-byte characters make 32770 bytes, two over the 32768-byte limit.
        Assert.Equal(WorkflowOperationStatus.Rejected, Refused(session, WorkflowCommandEnvelope.Create(new UpdateCodeActivitySettingV1(CodeSender, Change(16385)), session.Version)));
        // Execute is called directly because this edit is expected to apply.
        Assert.Equal(WorkflowOperationStatus.Applied, session.Execute(WorkflowCommandEnvelope.Create(new UpdateCodeActivitySettingV1(CodeSender, Change(16384)), session.Version)).Status);
    }

    [Fact]
    public void Saved_JavaScript_step_is_guarded_for_older_hosts_and_restored_on_load()
    {
        var session = Load();
        Assert.Equal(WorkflowOperationStatus.Applied, session.Execute(WorkflowCommandEnvelope.Create(new UpdateCodeActivitySettingV1(CodeSender, "{\"CodeLanguage\":\"JavaScript\",\"Code\":\"setVariable('a', '1');\",\"VariableNames\":[\"a\"]}"), session.Version)).Status);

        // On export, the Code of the JavaScript step starts with an #error line instead of the
        // source.
        var saved = session.ExportJson();
        Assert.StartsWith("#error", (string?)Setting(JObject.Parse(saved), CodeSender)["Code"]);

        // Loading the exported text puts the JavaScript source back into Code, and the session
        // counts as unchanged.
        var reopened = WorkflowDocumentSession.Load(saved);
        Assert.Equal("setVariable('a', '1');", (string?)Setting(reopened, CodeSender)["Code"]);
        Assert.False(reopened.IsDirty);
    }
}
