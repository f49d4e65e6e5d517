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
