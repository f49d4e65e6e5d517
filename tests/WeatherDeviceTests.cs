using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using DockDeviceStandIn;
using HidSharp;
using MELLEBEX.Models;
using MELLEBEX.Pages;
using MELLEBEX.ViewModels;
using Xunit;

using static MELLEBEX.Tests.TestWait;

namespace MELLEBEX.Tests;

/// <summary>
/// The saved cities reach the dock stand-in through the weather page's own push. The page and its
/// view model are WinRT-backed and cannot be built here, so they are taken uninitialised and
/// given only what the push reads: the view model's service, the page's view model.
/// </summary>
[Collection("server")]
public sealed class WeatherDeviceTests : IDisposable
{
    private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly DockDeviceList _list = DeviceList.Local as DockDeviceList ?? DockDeviceList.Install();
    private readonly DockDevice _dock = new("SN-WEATHER", "V03.01");

    public WeatherDeviceTests(ServerFixture fixture) => _ = fixture;

    public void Dispose()
    {
        App.Hid.StopMonitoring();
        _list.Unplug(_dock);
        // App.Hid keeps the last cities for the whole process and resends them on every connect;
        // later tests start as a fresh process would, with none.
        typeof(HidProtocolService).GetField("_pendingEntries", Instance)!.SetValue(App.Hid, null);
    }

    [Fact]
    public async Task TheCitiesReachTheDockAsTheProtocolsFrames()
    {
        _list.Plug(_dock);
        App.Hid.StartMonitoring();
        Assert.True(await WaitUntil(() => App.Hid.IsConnected));
        App.Hid.WeatherPacketDelayMs = 0;

        var service = await WeatherTests.StartServiceAsync();
        service.Cities.Add(new CityWeather { City = "紐約", CityEn = "New York", TimeZoneId = "America/New_York" });
        service.Cities.Add(new CityWeather { City = "東京", CityEn = "", TimeZoneId = "Asia/Tokyo" });
        service.Cities.Add(new CityWeather { City = "加德滿都", CityEn = "Kathmandu", TimeZoneId = "Asia/Kathmandu" });
        var vm = (WeatherViewModel)RuntimeHelpers.GetUninitializedObject(typeof(WeatherViewModel));
        typeof(WeatherViewModel).GetField("_service", Instance)!.SetValue(vm, service);
        var page = (WeatherPage)RuntimeHelpers.GetUninitializedObject(typeof(WeatherPage));
        GC.SuppressFinalize(page);
        typeof(WeatherPage).GetField("_vm", Instance)!.SetValue(page, vm);

        typeof(WeatherPage).GetMethod("PushWeatherToHid", Instance)!.Invoke(page, null);

        // A cache left by an earlier push may be resent on connect; this push starts at the group
        // 1 named New York.
        static string Name(byte[] f) => Encoding.UTF8.GetString(f, 8, 16).TrimEnd('\0');
        int start = -1;
        Assert.True(await WaitUntil(() =>
        {
            var all = _dock.WeatherFrames;
            start = Enumerable.Range(0, all.Count).FirstOrDefault(i => all[i][4] == 1 && Name(all[i]) == "New York", -1);
            return start >= 0 && all.Count >= start + 3;
        }));
        var f = _dock.WeatherFrames.Skip(start).Take(3).ToArray();

        var now = DateTimeOffset.UtcNow;
        sbyte nyHours = (sbyte)TimeZoneInfo.FindSystemTimeZoneById("America/New_York").GetUtcOffset(now).Hours;
        Assert.Equal(new byte[] { 0x00, 0x5A, 0x20, 0x06, 1, (byte)nyHours, 0 }, f[0][..7]);
        Assert.Equal(("New York", "NEW", (byte)0x00), (Name(f[0]), Encoding.ASCII.GetString(f[0], 24, 3), f[0][32]));
        // No English name: the local name goes out, with no letters for an abbreviation.
        Assert.Equal(new byte[] { 2, 9, 0 }, f[1][4..7]);
        Assert.Equal(("東京", "***"), (Name(f[1]), Encoding.ASCII.GetString(f[1], 24, 3)));
        // +5:45, the last group.
        Assert.Equal(new byte[] { 3, 5, 45 }, f[2][4..7]);
        Assert.Equal(("Kathmandu", "KAT", (byte)0xA5), (Name(f[2]), Encoding.ASCII.GetString(f[2], 24, 3), f[2][32]));
        var stamp = new DateTime(2000 + f[2][27], f[2][28], f[2][29], f[2][30], f[2][31], 0);
        Assert.InRange((now.UtcDateTime.AddMinutes(345) - stamp).TotalMinutes, -1, 2);
    }
}
