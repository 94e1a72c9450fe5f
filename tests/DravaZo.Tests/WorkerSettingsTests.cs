/*
 * Checks that settings survive the trip into the data-table worker. The app's settings are reduced
 * to a worker settings object, serialised to JSON and passed to DravaZoDataTableWorker.Configure.
 * The JSON it answers is then read back property by property. The second test builds worker
 * settings directly with bad values and requires ToSettings to normalise them the way
 * FromConfiguration does.
 */
using System.Text.Json;
using DravaZoWeb.Services;
using Microsoft.Extensions.Configuration;

namespace DravaZo.Tests;

#pragma warning disable CA1416 // DravaZoDataTableWorker runs in the browser's web worker; its logic is plain .NET.
public class WorkerSettingsTests
{
    [Fact]
    public void Worker_rebuilds_the_settings_the_app_hands_it()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DravaZoWebHostMode"] = "Server",
            ["DravaZoWebDataTableGroup"] = "lab/ results",
            ["HideDataTablePopup"] = "true",
            ["WebsiteServerEnabled"] = "true"
        }).Build();
        var settings = DravaZoWebSettings.FromConfiguration(configuration, "https://dravazo.example/app/");

        // Configure both takes and returns JSON text, so the worker settings are serialised first
        // and the answer is parsed as a JsonElement.
        var answer = DravaZoDataTableWorker.Configure(JsonSerializer.Serialize(settings.ToWorkerSettings()));
        var rebuilt = JsonSerializer.Deserialize<JsonElement>(answer);

        Assert.Equal("https://dravazo.example/", rebuilt.GetProperty("ApiBaseAddress").GetString());
        // "lab/ results" is split on its separator, trimmed, and joined again with a backslash.
        Assert.Equal("lab\\results", rebuilt.GetProperty("DravaZoWebDataTableGroup").GetString());
        Assert.True(rebuilt.GetProperty("HideDataTablePopup").GetBoolean());
        // The worker gets no host switches: they stay with the app.
        Assert.False(rebuilt.GetProperty("WebsiteServerEnabled").GetBoolean());
    }

    [Fact]
    public void Worker_settings_set_from_outside_are_normalised_again()
    {
        // These values bypass FromConfiguration, so ToSettings is expected to apply the same
        // trimming and defaults itself.
        var rebuilt = new DravaZoDataTableWorkerSettings
        {
            DravaZoWebHostMode = DravaZoWebHostMode.Server,
            BaseAddress = " http://127.0.0.1:5080/app ",
            ApiBaseAddress = "not a url",
            DravaZoWebDataTableStaticRoot = "/",
            DravaZoWebDataTableCacheVersion = "",
            DravaZoWebLicensingPurchaseUrl = null!,
            DravaZoWebLicensingGatewayBaseUrl = "https://gateway.example/"
        }.ToSettings();

        Assert.Equal("http://127.0.0.1:5080/app/", rebuilt.BaseAddress);
        // An API address that does not parse is replaced by the root of the base address.
        Assert.Equal("http://127.0.0.1:5080/", rebuilt.ApiBaseAddress);
        // A lone slash trims to nothing and falls back to the default static root, as a blank
        // cache version falls back to "1".
        Assert.Equal("data/tables", rebuilt.DravaZoWebDataTableStaticRoot);
        Assert.Equal("1", rebuilt.DravaZoWebDataTableCacheVersion);
        // A null purchase URL comes back non-empty, so ToSettings supplies a default instead of
        // keeping null.
        Assert.False(string.IsNullOrEmpty(rebuilt.DravaZoWebLicensingPurchaseUrl));
        Assert.Equal("https://gateway.example", rebuilt.DravaZoWebLicensingGatewayBaseUrl);
    }
}
