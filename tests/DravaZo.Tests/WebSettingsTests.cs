/*
 * Tests DravaZoWebSettings.FromConfiguration by feeding key/value pairs and a base address through
 * an in-memory configuration. The first test sets every value and checks how each is normalised.
 * The host mode is parsed ignoring case and the base address gains a trailing slash. The API
 * address is cut to the root, paths are trimmed, booleans ignore case and the gateway URL loses
 * its trailing slash. The second test gives unknown or malformed values and checks the default
 * each one falls back to.
 */
using DravaZoWeb.Services;
using MessageEditor;
using Microsoft.Extensions.Configuration;

namespace DravaZo.Tests;

public class WebSettingsTests
{
    /// <summary>
    /// Builds a configuration from the given pairs, with null values allowed, so each test lists
    /// only the keys it cares about.
    /// </summary>
    private static DravaZoWebSettings Read(string baseAddress, params (string Key, string? Value)[] values)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value)))
            .Build();
        return DravaZoWebSettings.FromConfiguration(configuration, baseAddress);
    }

    [Fact]
    public void Start_reads_the_app_settings_from_configuration()
    {
        var settings = Read("http://127.0.0.1:5080/app",
            ("DravaZoWebHostMode", "server"),
            ("DravaZoWebDataTableStaticRoot", " \\tables\\v2/ "),
            ("DravaZoWebDataTableRepository", " a/ /b\\"),
            ("HideEditorInlinePopup", "TRUE"),
            ("EditorInlinePopupSide", "left"),
            ("DravaZoWebLicensingGatewayBaseUrl", "https://gateway.example:8443/api/"));

        Assert.Equal(DravaZoWebHostMode.Server, settings.DravaZoWebHostMode);
        Assert.Equal("http://127.0.0.1:5080/app/", settings.BaseAddress);
        // ApiBaseAddress drops the app path and keeps scheme, host and port, so GetApiUrl below
        // joins a leading-slash path onto that root.
        Assert.Equal("http://127.0.0.1:5080/", settings.ApiBaseAddress);
        Assert.Equal("tables/v2", settings.DravaZoWebDataTableStaticRoot);
        // From " a/ /b\" the blank segment is dropped and the parts are joined with a backslash.
        // The static root above is instead joined with forward slashes: " \tables\v2/ " becomes
        // tables/v2.
        Assert.Equal("a\\b", settings.DravaZoWebDataTableRepository);
        Assert.True(settings.HideEditorInlinePopup);
        Assert.Equal(EditorHoverAdornerPlacementMode.Left, settings.EditorInlinePopupSide);
        Assert.Equal("https://gateway.example:8443/api", settings.DravaZoWebLicensingGatewayBaseUrl);
        Assert.True(settings.IsLocalHost);
        Assert.Equal("http://127.0.0.1:5080/api/tables", settings.GetApiUrl("/api/tables"));
    }

    [Fact]
    public void Missing_or_malformed_values_fall_back_to_defaults()
    {
        // Every value here is unusable: an unknown host mode, "yes" as a boolean, an unknown popup
        // side, a blank cache version and a gateway URL whose scheme is not HTTP.
        var settings = Read("http://dravazo.example",
            ("DravaZoWebHostMode", "cloud"),
            ("HideDataTablePopup", "yes"),
            ("EditorInlinePopupSide", "top"),
            ("DravaZoWebDataTableCacheVersion", "  "),
            ("DravaZoWebLicensingGatewayBaseUrl", "ftp://gateway.example"));

        Assert.Equal(DravaZoWebHostMode.ClientOnly, settings.DravaZoWebHostMode);
        // With no path in the base address, the API address is the base address plus its trailing
        // slash.
        Assert.Equal("http://dravazo.example/", settings.ApiBaseAddress);
        Assert.False(settings.HideDataTablePopup);
        Assert.Equal(EditorHoverAdornerPlacementMode.AuthoritativeOrderSegmentFocus, settings.EditorInlinePopupSide);
        Assert.Equal("data/tables", settings.DravaZoWebDataTableStaticRoot);
        Assert.Equal("1", settings.DravaZoWebDataTableCacheVersion);
        Assert.Equal(string.Empty, settings.DravaZoWebLicensingGatewayBaseUrl);
        // Unlike the loopback address in the first test, this host does not count as local.
        Assert.False(settings.IsLocalHost);
    }
}
