// Stand-in for the app's own HTTP server (accounts, firmware, metadata, language packs,
// feedback, device-info upload, app update), which cannot be reached from here. A small working
// replacement on 127.0.0.1: it keeps its own state in memory and serves the files put in its data
// folder. Tests start it in-process and point AppConfig.ApiBaseUrl at BaseUrl; for a try by hand,
// `dotnet run --project stubs/Server -- [port] [dataDir]`.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DockServerStandIn;

public sealed partial class DockServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    /// <summary>http://127.0.0.1:port, without a trailing slash.</summary>
    public string BaseUrl { get; private set; } = "";

    /// <summary>The folder the server's files (firmware, packages, uploads) live in.</summary>
    public string DataDir { get; }

    private DockServer(string dataDir, int port)
    {
        DataDir = dataDir;
        Directory.CreateDirectory(dataDir);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        MapAppUpdate(_app);
        MapFirmware(_app);
        MapAccount(_app);
    }

    public static async Task<DockServer> StartAsync(string? dataDir = null, int port = 0)
    {
        var server = new DockServer(dataDir ?? Path.Combine(Path.GetTempPath(), "dockserver-" + Guid.NewGuid().ToString("N")), port);
        await server._app.StartAsync();
        var addresses = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!;
        server.BaseUrl = addresses.Addresses.First().TrimEnd('/');
        return server;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    partial void MapAppUpdate(WebApplication app);
    partial void MapFirmware(WebApplication app);
    partial void MapAccount(WebApplication app);

    public static async Task Main(string[] args)
    {
        await using var server = await StartAsync(args.Length > 1 ? args[1] : null, args.Length > 0 ? int.Parse(args[0]) : 8080);
        Console.WriteLine($"Listening on {server.BaseUrl}, data in {server.DataDir}");
        await server._app.WaitForShutdownAsync();
    }
}
