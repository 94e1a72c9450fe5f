using DravaZoWeb;
using DravaZoWeb.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

var settings = DravaZoWebSettings.FromConfiguration(builder.Configuration, builder.HostEnvironment.BaseAddress);
builder.Services.AddSingleton(settings);
builder.Services.AddSingleton<DravaZoFeedbackState>();
builder.Services.AddScoped(_ => new HttpClient { BaseAddress = new Uri(settings.ApiBaseAddress) });

await builder.Build().RunAsync();
