using IntegrationHost.WorkflowDesigner.Core;
using Newtonsoft.Json.Linq;

namespace DravaZo.Tests.WorkflowActivities;

/// <summary>
/// The test workflow (Data/workflow-activities.json): an MLLP receiver whose activities are one of
/// each sender kind and a Custom Activity, plus a Timer, a Directory Scan and a Database receiver.
/// </summary>
internal static class ActivityWorkflow
{
    internal static readonly Guid Receiver = Id(1), MllpSender = Id(2), HttpSender = Id(3), WebServiceSender = Id(4),
        DatabaseSender = Id(5), DicomSender = Id(6), ServiceBusSender = Id(7), CodeSender = Id(8), CustomActivity = Id(9),
        FileWriter = Id(10), TimerReceiver = Id(11), DirectoryReceiver = Id(12), DatabaseReceiver = Id(13), NewHost = Id(100);

    internal static Guid Id(int number) => Guid.Parse($"5a1d0000-0000-4000-8000-{number:x12}");

    internal static WorkflowDocumentSession Load()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            var path = Path.Combine(directory.FullName, "tests", "DravaZo.Tests", "Data", "workflow-activities.json");
            if (File.Exists(path)) return WorkflowDocumentSession.Load(File.ReadAllText(path));
        }

        throw new FileNotFoundException("tests/DravaZo.Tests/Data/workflow-activities.json");
    }

    internal static JObject Setting(JObject document, Guid id) =>
        document["WorkflowPattern"]!.OfType<JObject>().Single(setting => Guid.Parse(setting["Id"]!.ToString()) == id);

    internal static JObject Setting(WorkflowDocumentSession session, Guid id) => Setting(session.GetSnapshot().GetDocumentClone(), id);

    /// <summary>
    /// Executes the command, hands the document after it to <paramref name="check"/>, then undoes
    /// it and requires the document and editor state from before.
    /// </summary>
    internal static void ExecuteThenUndo(WorkflowDocumentSession session, Func<long, WorkflowCommandEnvelope> command, Action<JObject> check)
    {
        var before = session.GetSnapshot();
        var result = session.Execute(command(session.Version));
        Assert.True(result.Status == WorkflowOperationStatus.Applied, string.Join("; ", result.Diagnostics.Select(d => d.Code + ": " + d.Message)));
        check(session.GetSnapshot().GetDocumentClone());

        Assert.Equal(WorkflowOperationStatus.Applied, session.Undo().Status);
        var after = session.GetSnapshot();
        Assert.True(JToken.DeepEquals(before.GetDocumentClone(), after.GetDocumentClone()));
        Assert.True(JToken.DeepEquals(before.GetEditorStateClone(), after.GetEditorStateClone()));
    }

    /// <summary>The status of a command that is expected not to apply, with nothing changed.</summary>
    internal static WorkflowOperationStatus Refused(WorkflowDocumentSession session, WorkflowCommandEnvelope envelope)
    {
        var before = session.GetSnapshot().DocumentJson;
        var result = session.Execute(envelope);
        Assert.Equal(before, session.GetSnapshot().DocumentJson);
        return result.Status;
    }
}
