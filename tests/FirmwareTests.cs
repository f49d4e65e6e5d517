using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using DockDeviceStandIn;
using HidSharp;
using MELLEBEX.Services;
using MELLEBEX.ViewModels;
using Xunit;

using static MELLEBEX.Tests.TestWait;

namespace MELLEBEX.Tests;

/// <summary>
/// Firmware check, update and recovery as the device page runs them: App.Hid against the dock
/// stand-in, the downloads against the server stand-in. Off Windows no USB disk ever mounts, so the
/// flows are followed up to their wait for the disk, where the test stops them.
/// </summary>
[Collection("server")]
public sealed class FirmwareTests : IDisposable
{
    private const string Product = "MELLEBEX";
    private readonly ServerFixture _fx;
    private readonly List<int> _published = new();
    private DockDevice? _dock;

    public FirmwareTests(ServerFixture fixture) => _fx = fixture;

    public void Dispose()
    {
        App.Hid.StopMonitoring();
        if (_dock != null) (DeviceList.Local as DockDeviceList)?.Unplug(_dock);
        foreach (var id in _published) _fx.Server.Withdraw(id);
    }

    // ── Helpers ──────────────────────────────────────────────────

    private int Publish(int id) { _published.Add(id); return id; }

    private async Task<DockDevice> ConnectAsync(string version)
    {
        _dock = new DockDevice("SN-FW-1", version);
        var list = DeviceList.Local as DockDeviceList ?? DockDeviceList.Install();
        list.Plug(_dock);
        App.Hid.StartMonitoring();
        Assert.True(await WaitUntil(() => App.Hid.IsConnected && App.Hid.DeviceFirmwareVersion == version));
        return _dock;
    }

    private static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 31 + seed)).ToArray();

    private static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, data) in entries)
            {
                using var s = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
                s.Write(data);
            }
        return ms.ToArray();
    }

    private byte[] LangPackV2() => Zip(("en/strings.bin", Bytes(2000, 1)), ("ja/strings.bin", Bytes(2000, 2)));

    private void PublishMetadata() =>
        Publish(_fx.Server.PublishMetadata(Product, "1.0", Zip(("pkg/photo/a.jpg", Bytes(300, 3)), ("pkg/__MACOSX/._a.jpg", Bytes(10, 4)))));

    /// <summary>
    /// Runs a flow with a log that stops it (through its token) when it starts waiting for the
    /// USB disk. Returns the flow's exception and the log lines.
    /// </summary>
    private static async Task<(Exception? Error, List<string> Log)> RunUntilUsbWaitAsync(
        Func<FirmwareUpdateService.LogHandler, CancellationToken, Task> flow)
    {
        var log = new List<string>();
        using var cts = new CancellationTokenSource();
        Exception? error = null;
        try
        {
            await flow(e =>
            {
                lock (log) log.Add(e.Message);
                if (e.Message.Contains("Poll USB mount")) cts.Cancel();
            }, cts.Token);
        }
        catch (Exception ex) { error = ex; }
        return (error, log);
    }

    private sealed class MaxProgress : IProgress<double>
    {
        public double Max { get; private set; }
        public void Report(double value) => Max = Math.Max(Max, value);
    }

    // ── Update check ─────────────────────────────────────────────

    [Theory]
    [InlineData("V03.01", false, true)]
    [InlineData("V03.05", false, false)]
    [InlineData("V03.01", true, null)]
    public async Task Update_check_says_available_up_to_date_or_network_error(string deviceVersion, bool serverDown, bool? expected)
    {
        Publish(_fx.Server.PublishFirmware(Product, "V03.05", Bytes(500, 9)));
        await ConnectAsync(deviceVersion);
        var vm = new DeviceViewModel();
        Assert.Equal(deviceVersion, vm.FirmwareVersion);

        if (serverDown)
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            AppConfig.SetApiBaseUrl($"http://127.0.0.1:{port}");
        }
        try { await vm.CheckForUpdateAsync(); }
        finally { AppConfig.SetApiBaseUrl(_fx.Server.BaseUrl); }

        Assert.False(vm.IsCheckingUpdate);
        Assert.Equal(expected, vm.UpdateAvailable);
        Assert.Equal(serverDown, vm.UpdateErrorMessage.Length > 0);
    }

    // ── Update flow ──────────────────────────────────────────────

    [Fact]
    public async Task V3_update_starts_OTA_downloads_and_verifies_all_then_cancels_OTA_when_no_disk_mounts()
    {
        var dock = await ConnectAsync("V03.01");
        Publish(_fx.Server.PublishFirmware(Product, "V03.05", Bytes(4000, 5)));
        PublishMetadata();
        Publish(_fx.Server.PublishLangPackV2(Product, "V03.05", "7", LangPackV2()));
        var progress = new MaxProgress();

        var (error, log) = await RunUntilUsbWaitAsync((l, ct) =>
            FirmwareUpdateService.Instance.RunFirmwareUpdateAsync(Product, "", progress, l, ct));

        Assert.Equal("USB_DISCONNECTED", error?.Message);
        Assert.Contains(log, m => m.Contains("Checksum OK"));
        Assert.Contains(log, m => m.Contains("Recovery data 驗證通過：1 個檔案"));
        Assert.Contains(log, m => m.Contains("[70%] Lang pack V2 downloaded, verified and extracted"));
        Assert.Equal(0.70, progress.Max, 2);
        // OTA start before the downloads; the cancel (0D, resent when its ACK is slow) after the failed disk wait.
        Assert.Equal(new byte[] { 0x03, 0x0D }, dock.Commands.Where(c => c is 0x03 or 0x0D or 0x0C).Distinct());
        Assert.False(FirmwareUpdateService.IsFlowRunning);
    }

    [Fact]
    public async Task A_firmware_file_that_no_longer_matches_its_checksum_stops_the_update_before_the_disk()
    {
        var dock = await ConnectAsync("V03.01");
        var id = Publish(_fx.Server.PublishFirmware(Product, "V03.05", Bytes(4000, 5), "fw.bin"));
        var stored = Path.Combine(_fx.Server.DataDir, "firmware", id.ToString(), "fw.bin");
        var bytes = File.ReadAllBytes(stored);
        bytes[3000]++;
        File.WriteAllBytes(stored, bytes);

        var (error, log) = await RunUntilUsbWaitAsync((l, ct) =>
            FirmwareUpdateService.Instance.RunFirmwareUpdateAsync(Product, "", null, l, ct));

        Assert.StartsWith("Checksum mismatch!", error?.Message);
        Assert.DoesNotContain(log, m => m.Contains("Poll USB mount"));
        Assert.Equal(new byte[] { 0x03, 0x0D }, dock.Commands.Where(c => c is 0x03 or 0x0D).Distinct());
    }

    [Fact]
    public async Task Missing_recovery_data_is_a_server_side_failure_with_the_servers_detail()
    {
        await ConnectAsync("V03.01");
        Publish(_fx.Server.PublishFirmware(Product, "V03.05", Bytes(4000, 5)));

        var (error, _) = await RunUntilUsbWaitAsync((l, ct) =>
            FirmwareUpdateService.Instance.RunFirmwareUpdateAsync(Product, "", null, l, ct));

        Assert.Equal("METADATA_INFO_ERROR: No recovery data has been published.", error?.Message);
        Assert.True(ServerErrorDescriber.IsServerSideFailure(error!));
        Assert.EndsWith("\nNo recovery data has been published.", ServerErrorDescriber.Describe(error));
    }

    // ── Recovery flow ────────────────────────────────────────────

    [Fact]
    public async Task Legacy_recovery_fetches_the_V1_language_pack_for_the_device_version_then_switches_to_recovery()
    {
        var dock = await ConnectAsync("V01.02");
        Publish(_fx.Server.PublishLangPack(Product, "V01.02", Zip(("lang/en.bin", Bytes(200, 6)), ("lang/readme.txt", Bytes(5, 7)), ("lang/ja.bin", Bytes(200, 8)))));
        PublishMetadata();

        var (error, log) = await RunUntilUsbWaitAsync((l, ct) =>
            FirmwareUpdateService.Instance.RunRecoveryAsync(Product, "", null, l, ct));

        Assert.Equal("USB_DISCONNECTED", error?.Message);
        Assert.Contains(log, m => m.Contains("語系包已解壓：2 個 .bin，略過 1 個非 .bin 項目"));
        Assert.Contains((byte)0x04, dock.Commands);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task V3_recovery_gets_the_V2_language_pack_through_broken_transfers_and_a_replaced_pack(bool replaced)
    {
        var dock = await ConnectAsync("V03.01");
        PublishMetadata();
        var first = Publish(_fx.Server.PublishLangPackV2(Product, "V03.01", "1", LangPackV2()));
        void Replace(int served)
        {
            // The pack the client was just told about is replaced before it downloads it.
            if (served != first) return;
            _fx.Server.Withdraw(first);
            Publish(_fx.Server.PublishLangPackV2(Product, "V03.01", "2", LangPackV2()));
        }
        if (replaced) _fx.Server.LangPackV2LatestServed += Replace;
        // Each try breaks off after 1000 bytes: only resuming where it stopped gets the zip.
        else _fx.Server.DropDownloadsAfter(first, 1000, 10);
        try
        {
            var (error, log) = await RunUntilUsbWaitAsync((l, ct) =>
                FirmwareUpdateService.Instance.RunRecoveryAsync(Product, "", null, l, ct));

            Assert.Equal("USB_DISCONNECTED", error?.Message);
            Assert.Contains(log, m => m.Contains("[20%] Lang pack V2 downloaded, verified and extracted"));
            Assert.Contains(log, m => m.Contains(replaced ? "pack_version=2" : "Resuming language pack download"));
            Assert.Equal(new byte[] { 0x04, 0x0B }, dock.Commands.Where(c => c is 0x04 or 0x0B).Distinct());
        }
        finally
        {
            _fx.Server.LangPackV2LatestServed -= Replace;
            _fx.Server.DropDownloadsAfter(first, 0, 0);
        }
    }
}
