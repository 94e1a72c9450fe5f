/*
 * Loads a workflow document from the JSON file named first, applies a few edit commands, undoes
 * one, and writes the resulting JSON to standard output. Progress and errors go to standard error,
 * so standard output holds only JSON. A second argument names an HTML documentation file to write.
 */
using IntegrationHost.WorkflowDesigner.Core;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using IntegrationHost.WorkflowDesigner.Core.Documentation;

// Usage: dotnet run --project examples/WorkflowDesignerExample -- <workflow.json> [documentation.html]
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: WorkflowDesignerExample <workflow.json>");
    return 1;
}

var session = WorkflowDocumentSession.Load(File.ReadAllText(args[0]));
var index = session.GetSnapshot().Index;
// Activities are found as references whose parent is the root activity setting, so a file without
// one stops with exit code 1.
var root = index.Settings.FirstOrDefault(setting => setting.Role == WorkflowSettingRole.RootActivity);
if (root is null)
{
    Console.Error.WriteLine($"{args[0]} holds no receiver.");
    return 1;
}
var activities = index.ActivityReferences.Where(reference => reference.ParentSettingId == root.SettingId).ToArray();
Console.Error.WriteLine($"Loaded {session.WorkflowId}: {index.Settings.Count} settings, {activities.Length} activities.");

void Run(WorkflowCommandEnvelope command)
{
    var result = session.Execute(command);
    // After the status, only diagnostics of Error severity are printed.
    Console.Error.WriteLine($"{command.Kind}: {result.Status} (version {result.SessionVersion})"
        + string.Concat(result.Diagnostics.Where(d => d.Severity == WorkflowDiagnosticSeverity.Error).Select(d => " " + d.Message)));
}

// Each envelope carries session.Version as read when it is built, which is after any earlier Run.
Run(WorkflowCommandEnvelope.Create(new SetWorkflowNameV1("ADT routing to lab"), session.Version));
if (activities.Length > 1)
{
    // Moves the last activity before the first and then disables the first; this needs at least
    // two activities.
    Run(WorkflowCommandEnvelope.Create(MoveActivityV1.Before(activities[^1].ChildSettingId, activities[0].ChildSettingId), session.Version));
    Run(WorkflowCommandEnvelope.Create(new SetActivityDisabledV1(activities[0].ChildSettingId, true), session.Version));
}
Run(WorkflowCommandEnvelope.Create(new SetWorkflowSaveNoteV1("Renamed and reordered"), session.Version));

var undone = session.Undo();
Console.Error.WriteLine($"undo: {undone.Status} ({undone.ChangeSet?.Description}); dirty: {session.IsDirty}");

Console.WriteLine(session.ExportJson());
// The HTML is built from the exported JSON, parsed again.
if (args.Length > 1) File.WriteAllText(args[1], WorkflowDocumentationHtmlRenderer.Render(WorkflowDocumentationGenerator.Build(Newtonsoft.Json.Linq.JObject.Parse(session.ExportJson())), new WorkflowDocumentationRenderOptions()));
return 0;
