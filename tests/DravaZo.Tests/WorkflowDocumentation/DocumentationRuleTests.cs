/*
 * Builds documentation from the sample workflow with WorkflowDocumentationGenerator. It then
 * checks the sender's contents block, the condition-set listing with its drift flag, and the theme
 * class that WorkflowDocumentationHtmlRenderer writes on the page.
 */
using IntegrationHost.WorkflowDesigner.Core.Documentation;
using Newtonsoft.Json.Linq;
using static DravaZo.Tests.WorkflowDocumentation.WorkflowDocumentationJobTests;

namespace DravaZo.Tests.WorkflowDocumentation;

public class DocumentationRuleTests
{
    /// <summary>
    /// Single throws when no setting, or more than one, has that Id.
    /// </summary>
    private static JObject Pattern(JObject workflow, Guid id) =>
        workflow["WorkflowPattern"]!.OfType<JObject>().Single(setting => (string?)setting["Id"] == id.ToString());

    [Fact]
    public void A_template_variable_is_traced_back_to_the_received_field_that_sets_it()
    {
        var document = WorkflowDocumentationGenerator.Build(JObject.Parse(WorkflowJson()));

        var contents = document.Sections.Single(section => section.SettingId == LabSender).Blocks.OfType<WorkflowDocumentContentsBlock>().Single();
        // The sender row at PID-5 has exactly one source, and that source is the received path
        // PID-5.
        var source = Assert.Single(contents.Rows.Single(row => row.Location == "PID-5").Sources);
        Assert.Equal((WorkflowDocumentValueKind.Path, "PID-5"), (source.Value.Kind, source.Value.PlainText));
    }

    [Fact]
    public void A_template_variable_in_msh_10_is_listed_at_msh_10()
    {
        var workflow = JObject.Parse(WorkflowJson());
        // Splitting this text on "|" puts ${PatientId} at index 9; since MSH-1 is the field
        // separator itself, that position is MSH-10.
        Pattern(workflow, LabSender)["MessageTemplate"] = "MSH|^~\\&|HIS|HOSP|LAB|HOSP|20240101120000||ORM^O01|${PatientId}|P|2.5";
        var document = WorkflowDocumentationGenerator.Build(workflow);

        var contents = document.Sections.Single(section => section.SettingId == LabSender).Blocks.OfType<WorkflowDocumentContentsBlock>().Single();
        Assert.Contains(contents.Rows, row => row.Location == "MSH-10");
    }

    [Fact]
    public void A_condition_set_used_twice_is_listed_with_both_uses_and_a_changed_use_shows_drift()
    {
        var workflow = JObject.Parse(WorkflowJson());
        var document = WorkflowDocumentationGenerator.Build(workflow);
        var set = Assert.Single(document.ConditionSets);
        Assert.Equal(("Admissions", 2, false), (set.Name, set.UsedBy.Count, set.HasDrift));

        // Changing one use's criteria away from its set flags drift on the set and marks that
        // diagram condition.
        Pattern(workflow, LabFilterHost)["Filters"]![0]!["ToPath"] = "A04";
        var drifted = WorkflowDocumentationGenerator.Build(workflow);
        Assert.True(Assert.Single(drifted.ConditionSets).HasDrift);
        Assert.Contains(drifted.Diagram, stage => stage.Condition?.Contains("(criteria differ here)") == true);
    }

    [Fact]
    public void The_dark_theme_option_gives_the_page_the_dark_theme_and_the_default_stays_light()
    {
        var document = WorkflowDocumentationGenerator.Build(JObject.Parse(WorkflowJson()));

        var dark = WorkflowDocumentationHtmlRenderer.Render(document, new WorkflowDocumentationRenderOptions { DarkTheme = true });
        var light = WorkflowDocumentationHtmlRenderer.Render(document, new WorkflowDocumentationRenderOptions());

        Assert.Contains("<html lang=\"en\" class=\"soup-theme-dark\">", dark);
        // The expected string ends with the quote, so it matches only a class attribute whose
        // value ends with the designed class.
        Assert.DoesNotContain("wfdoc-page--designed\"", dark);
        Assert.Contains("<html lang=\"en\" class=\"soup-theme-light\">", light);
    }
}
