using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using MELLEBEX.Services;
using Xunit;

using static MELLEBEX.Tests.TestWait;

namespace MELLEBEX.Tests;

[Collection("server")]
public class AppUpdateTests
{
    private readonly ServerFixture _fixture;

    public AppUpdateTests(ServerFixture fixture) => _fixture = fixture;

    private static byte[] Zip()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("MELLEBEX.dll").Open()))
            w.Write("new build");
        return ms.ToArray();
    }

    [Fact]
    public async Task CheckGivesAvailableOrIdleAndSetsOrClearsTheForcedUpdate()
    {
        _fixture.Server.PublishAppUpdate("99.0.0.0", "Fixes", forceUpdate: true, minimumVersion: "98.0", Zip());
        await AppUpdateManager.Instance.CheckForUpdateOrThrowAsync();
        var available = Assert.IsType<AppUpdateState.Available>(AppUpdateManager.Instance.State);
        Assert.Equal(("99.0.0.0", "Fixes"), (available.Version, available.Notes));
        Assert.True(ForceUpdateManager.Instance.IsRequired);
        Assert.Equal("98.0", ForceUpdateManager.Instance.MinimumVersion);

        _fixture.Server.PublishAppUpdate("99.0.0.0", null, forceUpdate: true, minimumVersion: null, Zip());
        await AppUpdateManager.Instance.CheckForUpdateOrThrowAsync();
        Assert.Equal("99.0.0.0", ForceUpdateManager.Instance.MinimumVersion);

        // A forced release the app already has does not lock it.
        _fixture.Server.PublishAppUpdate(AppVersion.Current, null, forceUpdate: true, minimumVersion: AppVersion.Current, Zip());
        await AppUpdateManager.Instance.CheckForUpdateAsync();
        Assert.IsType<AppUpdateState.Idle>(AppUpdateManager.Instance.State);
        Assert.False(ForceUpdateManager.Instance.IsRequired);

        _fixture.Server.WithdrawAppUpdate();
        await AppUpdateManager.Instance.CheckForUpdateOrThrowAsync();
        Assert.IsType<AppUpdateState.Idle>(AppUpdateManager.Instance.State);
    }

    [Fact]
    public async Task DownloadGoesThroughDownloadingToInstalling()
    {
        _fixture.Server.PublishAppUpdate("99.0.0.0", null, forceUpdate: false, minimumVersion: null, Zip());
        await AppUpdateManager.Instance.CheckForUpdateOrThrowAsync();
        var states = new List<AppUpdateState>();
        var done = new TaskCompletionSource();
        PropertyChangedEventHandler onChange = (_, _) =>
        {
            var s = AppUpdateManager.Instance.State;
            lock (states) states.Add(s);
            if (s is AppUpdateState.Failed or AppUpdateState.Idle) done.TrySetResult();
        };
        AppUpdateManager.Instance.PropertyChanged += onChange;
        try
        {
            AppUpdateManager.Instance.DownloadAndInstall();
            await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally { AppUpdateManager.Instance.PropertyChanged -= onChange; }

        Assert.IsType<AppUpdateState.Downloading>(states[0]);
        Assert.Equal(1.0, states.OfType<AppUpdateState.Downloading>().Last().Progress);
        int installing = states.FindIndex(s => s is AppUpdateState.Installing);
        Assert.True(installing > 0);
        // The hand-off to Windows' cmd.exe cannot start here, so the run ends in Failed after Installing.
        Assert.IsType<AppUpdateState.Failed>(states[^1]);
        _fixture.Server.WithdrawAppUpdate();
    }

    [Fact]
    public async Task CheckOrThrowReportsServerErrors()
    {
        var previous = AppConfig.ApiBaseUrl;
        AppConfig.SetApiBaseUrl("http://127.0.0.1:9");
        try { await Assert.ThrowsAnyAsync<HttpRequestException>(AppUpdateManager.Instance.CheckForUpdateOrThrowAsync); }
        finally { AppConfig.SetApiBaseUrl(previous); }
    }

    [Fact]
    public async Task UpgradeRequiredFromTheServerLeadsToAForcedUpdate()
    {
        _fixture.Server.WithdrawAppUpdate();
        await AppUpdateManager.Instance.CheckForUpdateAsync();
        Assert.False(ForceUpdateManager.Instance.IsRequired);

        _fixture.Server.RequireMinimumAppVersion("99.1");
        try
        {
            using var http = ApiHttp.Create();
            using var resp = await http.GetAsync($"{AppConfig.ApiBaseUrl}/api/firmware/latest/?device_type=MELLEBEX");
            Assert.Equal(426, (int)resp.StatusCode);
            Assert.True(await WaitUntil(() => ForceUpdateManager.Instance.IsRequired));
            Assert.Equal("99.1", ForceUpdateManager.Instance.MinimumVersion);
        }
        finally { _fixture.Server.RequireMinimumAppVersion(null); }
    }
}
