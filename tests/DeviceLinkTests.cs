using System.Diagnostics;
using DockDeviceStandIn;
using MELLEBEX.Services;
using Xunit;

using static MELLEBEX.Tests.TestWait;

namespace MELLEBEX.Tests;

/// <summary>
/// The HID link as the app runs it: App.Hid against the dock stand-in in DeviceList.Local.
/// </summary>
[Collection("server")]
public sealed class DeviceLinkTests : IDisposable
{
    private static readonly Lazy<DockDeviceList> s_list = new(DockDeviceList.Install);
    private readonly DockDevice _dock;

    public DeviceLinkTests(ServerFixture fixture)
    {
        _ = fixture;
        _dock = new DockDevice("SN-TEST-42", "V03.07");
    }

    public void Dispose()
    {
        App.Hid.StopMonitoring();
        s_list.Value.Unplug(_dock);
    }

    private async Task ConnectAsync()
    {
        s_list.Value.Plug(_dock);
        App.Hid.StartMonitoring();
        Assert.True(await WaitUntil(() => App.Hid.IsConnected && App.Hid.DeviceFirmwareVersion == _dock.FirmwareVersion));
    }

    [Fact]
    public async Task Connects_pairs_reports_version_and_runs_the_V3_disk_init()
    {
        byte[]? pairingReply = null;
        void OnData(byte[] d) { if (d[1] == 0x5A && d[3] == 0x01) pairingReply = d; }
        App.Hid.DataReceived += OnData;
        try
        {
            await ConnectAsync();
            await App.Hid.SendPairingAsync();
            Assert.True(await WaitUntil(() => pairingReply != null));
            Assert.Equal(0x01, pairingReply![4]);

            // The 16-byte version field is NUL-padded on the wire and reported trimmed.
            Assert.Equal("V03.07", await DeviceInfoProvider.GetFirmwareVersionAsync());

            // A V3 version starts the disk init once: 02, then 0A after its ACK.
            Assert.True(await WaitUntil(() => _dock.Commands.Contains((byte)0x0A)));
            var cmds = _dock.Commands.Where(c => c is 0x02 or 0x0A).Distinct().ToList();
            Assert.Equal(new byte[] { 0x02, 0x0A }, cmds);
            Assert.Equal("SN-TEST-42", UsbDeviceManager.GetHidSerialNumber());
        }
        finally { App.Hid.DataReceived -= OnData; }
    }

    [Fact]
    public async Task Home_type_is_read_switched_and_a_refusal_reported()
    {
        _dock.Slots = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray();
        await ConnectAsync();

        var info = await App.Hid.PollHomeTypeAsync(2000);
        Assert.NotNull(info);
        Assert.Equal((1, 3), (info!.HomeType, info.HomeTotal));
        Assert.Equal(_dock.Slots, info.Slots);

        Assert.True(await App.Hid.SwitchHomeTypeWithResultAsync(2));
        Assert.Equal(2, (await App.Hid.PollHomeTypeAsync(2000))!.HomeType);

        _dock.RefuseHomeTypeSwitch = true;
        Assert.False(await App.Hid.SwitchHomeTypeWithResultAsync(3));
        Assert.Equal(2, _dock.HomeType);
    }

    [Fact]
    public async Task Weather_groups_reach_the_device_as_framed()
    {
        await ConnectAsync();
        App.Hid.WeatherPacketDelayMs = 0;
        App.Hid.SetWeatherData(new List<WeatherEntry>
        {
            new() { LocationName = "Kolkata", LocationAbbr = "cc", TimeZoneId = "Asia/Kolkata", TempCelsius = -10 },
            new() { LocationName = "Marquesas Islands ÅÅ", LocationAbbr = null!, TimeZoneId = "Pacific/Marquesas" },
        });
        Assert.True(await WaitUntil(() => _dock.WeatherFrames.Count >= 2));
        var f = _dock.WeatherFrames;

        // Group 1: +5:30, -10 °C as two's complement, name zero-padded, abbreviation upper-cased
        // and space-padded, no end marker.
        Assert.Equal(new byte[] { 0x00, 0x5A, 0x20, 0x06, 0x01, 5, 30, 0xF6 }, f[0][..8]);
        Assert.Equal("Kolkata"u8.ToArray().Concat(new byte[9]).ToArray(), f[0][8..24]);
        Assert.Equal("CC "u8.ToArray(), f[0][24..27]);
        Assert.Equal(0x00, f[0][32]);
        AssertStamp(f[0], TimeSpan.FromMinutes(330));

        // Group 2: -9:30 carries the sign in the hours only; the name is cut at 16 bytes; a
        // missing abbreviation is "---"; the last group ends with A5.
        Assert.Equal(new byte[] { 0x02, 0xF7, 30, 0x00 }, f[1][4..8]);
        Assert.Equal("Marquesas Island"u8.ToArray(), f[1][8..24]);
        Assert.Equal("---"u8.ToArray(), f[1][24..27]);
        Assert.Equal(0xA5, f[1][32]);
        AssertStamp(f[1], TimeSpan.FromMinutes(-570));
    }

    private static void AssertStamp(byte[] frame, TimeSpan offset)
    {
        var expected = DateTime.UtcNow + offset;
        var stamp = new DateTime(2000 + frame[27], frame[28], frame[29], frame[30], frame[31], 0);
        Assert.InRange((expected - stamp).TotalMinutes, -1, 2);
    }

    [Fact]
    public async Task Disk_is_opened_and_closed_on_V3_only()
    {
        await ConnectAsync();
        Assert.True(await WaitUntil(() => _dock.Commands.Contains((byte)0x0A)));

        Assert.True(await App.Hid.SetDiskStateAsync(true));
        Assert.True(_dock.DiskOpen);
        Assert.True(await App.Hid.SetDiskStateAsync(false));
        Assert.False(_dock.DiskOpen);

        // A legacy version has no disk commands: nothing is sent.
        App.Hid.StopMonitoring();
        s_list.Value.Unplug(_dock);
        var legacy = new DockDevice("SN-OLD", "V02.05");
        s_list.Value.Plug(legacy);
        try
        {
            App.Hid.StartMonitoring();
            Assert.True(await WaitUntil(() => App.Hid.DeviceFirmwareVersion == "V02.05"));
            Assert.False(await App.Hid.SetDiskStateAsync(true));
            Assert.DoesNotContain((byte)0x09, legacy.Commands);
        }
        finally { s_list.Value.Unplug(legacy); }
    }

    [Fact]
    public async Task Reload_is_acknowledged_and_the_device_leaves_HID()
    {
        await ConnectAsync();
        Assert.True(await App.Hid.SendReloadFwAsync());
        Assert.True(await WaitUntil(() => !App.Hid.IsConnected));
        Assert.Null(UsbDeviceManager.GetHidSerialNumber());
    }

    [Theory]
    [InlineData("V03.01", 3, true, true)]
    [InlineData(" v12.3 ", 12, true, true)]
    [InlineData("V02.99", 2, false, true)]
    [InlineData("V01.05", 1, false, false)]
    [InlineData("3.0", -1, false, false)]
    [InlineData("V.2", -1, false, false)]
    [InlineData("V99999999999", -1, false, false)]
    [InlineData(null, -1, false, false)]
    public void Firmware_generation_rules(string? version, int major, bool v3, bool theme)
    {
        Assert.Equal(major, FirmwareProfile.GetMajor(version));
        Assert.Equal(v3, FirmwareProfile.IsV3OrAbove(version));
        Assert.Equal(theme, FirmwareProfile.IsThemeSupported(version));
    }
}
