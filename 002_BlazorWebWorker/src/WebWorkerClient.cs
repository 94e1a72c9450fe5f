using Microsoft.JSInterop;

namespace BlazorWebWorker;

/// <summary>
/// A client for the .NET Web Worker
/// </summary>
public sealed class WebWorkerClient : IAsyncDisposable
{
    private const string ModulePath = "./_content/BlazorWebWorker/dotnet-web-worker-client.js";

    private readonly IJSObjectReference module;
    private readonly IJSObjectReference client;

    private WebWorkerClient(IJSObjectReference module, IJSObjectReference client)
    {
        this.module = module;
        this.client = client;
    }

    /// <summary>
    /// Asynchronously create a worker client
    /// </summary>
    /// <param name="jsRuntime">The JavaScript runtime</param>
    public static async Task<WebWorkerClient> CreateAsync(IJSRuntime jsRuntime, CancellationToken cancellationToken = default)
    {
        // The module must be imported before "createWorkerClient" can be called on it.
        var module = await jsRuntime.InvokeAsync<IJSObjectReference>("import", cancellationToken, ModulePath);
        var client = await module.InvokeAsync<IJSObjectReference>("createWorkerClient", cancellationToken);

        return new WebWorkerClient(module, client);
    }
    /// <summary>
    /// Invoke a method in the remote .NET runtime
    /// </summary>
    public async Task<TResult> InvokeAsync<TResult>(string method, object?[]? args, CancellationToken cancellationToken = default)
    {
        // A null args array is passed through to the script as is.
        return await client.InvokeAsync<TResult>("invoke", cancellationToken, method, args);
    }

    /// <summary>
    /// Disposes the <see cref="WebWorkerClient"/>
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Each step is wrapped on its own so a failure in the worker-side "dispose" call still
        // lets the client reference and then the module be released. Failures in these two steps
        // are swallowed.
        try
        {
            await client.InvokeVoidAsync("dispose");
        }
        catch
        {
            // NOP
        }
        try
        {
            await client.DisposeAsync();
        }
        catch
        {
            // NOP
        }

        // Runs last because the client object was created through this module. A failure here is
        // not caught and reaches the caller.
        await module.DisposeAsync();
    }
}
