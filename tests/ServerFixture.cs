using DockServerStandIn;
using MELLEBEX.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELLEBEX.Tests;

/// <summary>One server stand-in for the whole run; the app is pointed at it as its own settings do.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public DockServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Server = await DockServer.StartAsync();
        AppConfig.SetApiBaseUrl(Server.BaseUrl);
    }

    public async Task DisposeAsync() => await Server.DisposeAsync();
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }

internal static class TestWait
{
    /// <summary>Polls until the condition holds; false after the timeout.</summary>
    public static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            await Task.Delay(20);
        }
        return true;
    }
}
