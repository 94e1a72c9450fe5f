using System.Runtime.InteropServices.JavaScript;
using System.Runtime.Versioning;
using System.Text.Json;

namespace DravaZoWeb.Services;

/// <summary>
/// The data-table web worker's side: the app hands its <see cref="DravaZoDataTableWorkerSettings"/> over at start,
/// and the worker rebuilds them with <see cref="DravaZoDataTableWorkerSettings.ToSettings"/>.
/// </summary>
[SupportedOSPlatform("browser")]
public static partial class DravaZoDataTableWorker
{
    public const string ConfigureMethod = "DravaZoWeb.Services.DravaZoDataTableWorker.Configure";

    /// <summary>Returns the settings the worker now holds, as JSON.</summary>
    [JSExport]
    public static string Configure(string workerSettingsJson)
    {
        var workerSettings = JsonSerializer.Deserialize<DravaZoDataTableWorkerSettings>(workerSettingsJson)
            ?? new DravaZoDataTableWorkerSettings();
        return JsonSerializer.Serialize(workerSettings.ToSettings());
    }
}
