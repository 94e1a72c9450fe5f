using System.Text.Json;
using BlazorWebWorker;
using DravaZoWeb;
using DravaZoWeb.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.JSInterop;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

var settings = DravaZoWebSettings.FromConfiguration(builder.Configuration, builder.HostEnvironment.BaseAddress);
builder.Services.AddSingleton(settings);
// CommonFieldsManager reads its known-types files from the copy this app serves under data/.
DravaZo.MessageParsers.Helpers.StorageAddress = new Uri(new Uri(builder.HostEnvironment.BaseAddress), "data/").ToString();
builder.Services.AddSingleton<DravaZoFeedbackState>();
builder.Services.AddScoped(_ => new HttpClient { BaseAddress = new Uri(settings.ApiBaseAddress) });

var host = builder.Build();
_ = HandSettingsToDataTableWorkerAsync(host.Services.GetRequiredService<IJSRuntime>(), settings);
await host.RunAsync();

// The data-table worker gets the app's worker settings at start; its answer is the settings it rebuilt from them.
static async Task HandSettingsToDataTableWorkerAsync(IJSRuntime jsRuntime, DravaZoWebSettings settings)
{
    try
    {
        await using var worker = await WebWorkerClient.CreateAsync(jsRuntime);
        var answer = await worker.InvokeAsync<string>(
            DravaZoDataTableWorker.ConfigureMethod,
            [JsonSerializer.Serialize(settings.ToWorkerSettings())]);
        Console.WriteLine($"Data-table worker configured: {answer}");
    }
    catch (Exception exception)
    {
        Console.Error.WriteLine($"Data-table worker failed: {exception.Message}");
    }
}
