/*
 * Hosts two in-process ASP.NET Core apps on loopback: the backend app over one Store loaded from
 * seed.json, and a byte-array file server per instance. The _app field guards backend start and
 * stop, so a restart builds a new host over the same Store.
 */
using System.Collections.Concurrent;
using Jalnetia.Network.LegendPlatform.Backend;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnetia.Network.LegendPlatform.Tests;

/// <summary>
/// The backend stand-in, in process on the loopback address that backend-url.txt gives BackendApi.
/// </summary>
internal static class TestBackend
{
    private static WebApplication? _app;

    /// <summary>
    /// Built once at type initialization, so data changed before a restart is still there after it.
    /// </summary>
    public static BackendStore Store { get; } = BackendStore.FromSeedFile(Path.Combine(AppContext.BaseDirectory, "seed.json"));

    public static async Task StartAsync()
    {
        if (_app is not null)
            return;
        _app = BackendApp.Create(
            ["--urls", BackendApi.BaseAddress.GetLeftPart(UriPartial.Authority), "--Logging:LogLevel:Default=Warning"], Store);
        await _app.StartAsync();
    }

    public static async Task StopAsync()
    {
        if (_app is null)
            return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Clearing the field lets a later StartAsync build a new host rather than return early.
        _app = null;
    }
}

/// <summary>
/// Serves byte arrays on a free loopback port and counts the requests for each.
/// </summary>
internal sealed class LoopbackFiles : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, byte[]> _files = new();

    private LoopbackFiles(WebApplication app) => _app = app;

    public ConcurrentDictionary<string, int> Requests { get; } = new();

    public static async Task<LoopbackFiles> StartAsync()
    {
        // Port 0 lets the OS pick a free port, read back later from Urls.
        var app = WebApplication.CreateBuilder(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]).Build();
        var files = new LoopbackFiles(app);
        app.MapGet("files/{name}", (string name) =>
        {
            // Requests for unknown names are counted too, before the 404.
            files.Requests.AddOrUpdate(name, 1, (_, count) => count + 1);
            return files._files.TryGetValue(name, out var content)
                ? Results.Bytes(content, "application/octet-stream")
                : Results.NotFound();
        });
        await app.StartAsync();
        return files;
    }

    public string Add(string name, byte[] content)
    {
        _files[name] = content;
        // Re-adding a name replaces its content; the URL stays the same.
        return $"{_app.Urls.First()}/files/{name}";
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
