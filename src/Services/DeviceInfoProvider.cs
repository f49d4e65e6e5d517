/*
 * Static helpers that gather text about the Windows version, the app version, the connected
 * device's firmware and the first saved weather city. The OS and location lookups return fallbacks
 * instead of throwing. The firmware lookup reads a cached value or asks the device and waits for
 * its reply event, up to a timeout.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MELLEBEX.Services
{
    /// <summary>
    /// 電腦/應用 metadata 提供器（Windows 版本）。
    /// </summary>
    public static class DeviceInfoProvider
    {
        public static string GetWindowsVersion()
        {
            try
            {
                // The product name, display version, build and update revision are read from the
                // standard Windows NT CurrentVersion registry key.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (key != null)
                {
                    var productName   = key.GetValue("ProductName")?.ToString()   ?? "Windows";
                    var displayVersion = key.GetValue("DisplayVersion")?.ToString() ?? "";
                    var build          = key.GetValue("CurrentBuild")?.ToString()  ?? "";
                    var ubr            = key.GetValue("UBR")?.ToString()           ?? "";
                    // For example, values "Windows 10 Pro", "22H2", "19045" and "1234" give
                    // "Windows 10 Pro 22H2 (Build 19045.1234)".
                    return $"{productName} {displayVersion} (Build {build}.{ubr})".Trim();
                }
            }
            catch { }

            // Used when the registry key is absent or reading it throws.
            return Environment.OSVersion.VersionString;
        }

        public static string GetAppVersion() => AppVersion.Current;

        /// <summary>
        /// 取得設備韌體版本。優先用快取值，否則發 Cmd05 等回覆。
        /// </summary>
        public static async Task<string?> GetFirmwareVersionAsync(int timeoutMs = 3000)
        {
            // A version already received from the device is returned without a new request.
            if (!string.IsNullOrEmpty(App.Hid.DeviceFirmwareVersion))
                return App.Hid.DeviceFirmwareVersion;

            if (!App.Hid.IsConnected) return null;

            // Continuations run asynchronously, so the awaiting code does not run inline on the
            // thread that raises the HID event.
            var tcs = new TaskCompletionSource<string?>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // Declared before it is assigned, so the lambda can unsubscribe itself after the first
            // reply.
            Action<string>? handler = null;
            handler = ver =>
            {
                App.Hid.FirmwareVersionReceived -= handler;
                tcs.TrySetResult(ver);
            };
            // Subscribing before sending the request means a fast reply is not missed.
            App.Hid.FirmwareVersionReceived += handler;

            await App.Hid.SendGetVersionAsync();

            var timeout = Task.Delay(timeoutMs);
            // With the default 3000 ms, no reply in three seconds removes the handler and returns
            // null.
            if (await Task.WhenAny(tcs.Task, timeout) != tcs.Task)
            {
                App.Hid.FirmwareVersionReceived -= handler;
                return null;
            }

            // The task is already complete here, so Result does not block.
            return tcs.Task.Result;
        }

        /// <summary>
        /// 位置用主要城市名稱。
        /// 若讀不到天氣收藏，退回空字串。
        /// </summary>
        public static string GetPrimaryLocation()
        {
            try
            {
                var cities = MELLEBEX.Services.WeatherService.Instance.Cities;
                // The first saved city's English name, or an empty string if there are no cities
                // or the lookup throws.
                return cities.FirstOrDefault()?.CityEn ?? "";
            }
            catch { return ""; }
        }
    }
}
