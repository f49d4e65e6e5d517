/*
 * Gathers device details into a snapshot and posts them as JSON to the server's device upload
 * endpoint. GetInfoAndUploadAsync chains the steps: GetDeviceInfoAsync fetches the location from
 * the weather service and builds the snapshot. A payload is then filled from the snapshot plus the
 * caller's name, type and storage figures, and UploadDeviceInfoAsync sends it. An optional onLog
 * callback is passed through every step to report progress text. Network or serialization errors
 * during the upload come back as an UploadResult rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace MELLEBEX.Services
{
    /// <summary>
    /// 装置資訊收集與上傳服務。
    /// 位置來自天氣 API；磁碟空間由呼叫端量測後帶入。
    /// </summary>
    public sealed class DeviceUploadService
    {
        public static DeviceUploadService Instance { get; } = new();
        private DeviceUploadService() { }

        /// <summary>
        /// One HttpClient shared by every upload.
        /// </summary>
        private static readonly HttpClient _http = ApiHttp.Create();

        // ── 唯讀快照（不含磁碟空間，由呼叫端補充）────────────────────

        public sealed class DeviceInfoSnapshot
        {
            public string ComputerOs         { get; init; } = string.Empty;
            public string AppVersion         { get; init; } = string.Empty;
            public string Location           { get; init; } = string.Empty;
            /// <summary>
            /// Null when the device gave no firmware reply or no serial number was found.
            /// </summary>
            public string? FirmwareVersion   { get; init; }
            public string? SerialNumber      { get; init; }
            public int     WeatherFetchCount { get; init; }
        }

        // ── 上傳 payload ──────────────────────────────────────────────

        public sealed class DeviceUploadPayload
        {
            public string DeviceName         { get; set; } = string.Empty;
            public string ComputerType       { get; set; } = string.Empty;
            public string ComputerOs         { get; set; } = string.Empty;
            public string SerialNumber       { get; set; } = string.Empty;
            public string Location           { get; set; } = string.Empty;
            public string AppVersion         { get; set; } = string.Empty;
            public string FirmwareVersion    { get; set; } = string.Empty;

            // 磁碟由呼叫端量測後帶入
            public long StorageTotalBytes    { get; set; }
            /// <summary>
            /// Filled only from the caller's arguments; this service never measures the disk.
            /// </summary>
            public long StorageUsedBytes     { get; set; }

            public int  WeatherFetchCount    { get; set; }
        }

        /// <summary>
        /// A StatusCode of 0 with ErrorMessage set means the request threw before a response
        /// arrived.
        /// </summary>
        public sealed class UploadResult
        {
            public bool   IsSuccess    { get; init; }
            public int    StatusCode   { get; init; }
            public string ResponseBody { get; init; } = string.Empty;
            public string? ErrorMessage { get; init; }
        }

        // ── 收集裝置資訊（只讀，不含磁碟）───────────────────────────

        /// <summary>
        /// 收集裝置資訊（只讀）。位置先向天氣 API 取得。
        /// </summary>
        public async Task<DeviceInfoSnapshot> GetDeviceInfoAsync(Action<string>? onLog = null)
        {
            // Any exception from the location lookup is not caught here and reaches the caller.
            var location = await MELLEBEX.Services.WeatherService.Instance.GetRealLocalLocationAsync();
            return await BuildSnapshotAsync(location, onLog);
        }

        /// <summary>
        /// 收集裝置資訊（只讀），不觸發天氣 API。
        /// </summary>
        public Task<DeviceInfoSnapshot> GetDeviceInfoForFeedbackAsync(Action<string>? onLog = null)
            => BuildSnapshotAsync(null, onLog);

        /// <summary>
        /// Location is null on the feedback path and becomes an empty string in the snapshot.
        /// </summary>
        private static async Task<DeviceInfoSnapshot> BuildSnapshotAsync(
            string? location, Action<string>? onLog)
        {
            // 電腦基本資訊
            string os       = DeviceInfoProvider.GetWindowsVersion();
            string appVer   = DeviceInfoProvider.GetAppVersion();
            // The location appears in the log only when one was fetched.
            onLog?.Invoke(location == null
                ? $"OS: {os}  App: {appVer}"
                : $"OS: {os}  App: {appVer}  Location: {location}");

            // 韌體版本 + 設備序號
            var (fwVer, sn, wfCount) = await GetFirmwareSnAndWeatherCountAsync(onLog);

            return new DeviceInfoSnapshot
            {
                ComputerOs         = os,
                AppVersion         = appVer,
                Location           = location ?? string.Empty,
                FirmwareVersion    = fwVer,
                SerialNumber       = sn,
                WeatherFetchCount  = wfCount,
            };
        }

        // ── 上傳 ─────────────────────────────────────────────────────

        /// <summary>
        /// 上傳裝置資訊至 /api/devices/upload/。
        /// </summary>
        public async Task<UploadResult> UploadDeviceInfoAsync(
            string apiBaseUrl,
            string apiToken,
            DeviceUploadPayload payload,
            Action<string>? onLog = null)
        {
            // The base URL is joined as given, so the logged URL matches the one BuildRequest
            // builds.
            var apiUrl = $"{apiBaseUrl}/api/devices/upload/";
            onLog?.Invoke($"POST {apiUrl}");

            try
            {
                // Version, storage and weather count are nested under "configurations" rather
                // than sent at the top level.
                var configurations = new Dictionary<string, object>
                {
                    ["app_version"]              = payload.AppVersion,
                    ["device_firmware_version"]  = payload.FirmwareVersion,
                    ["storage_total_bytes"]      = payload.StorageTotalBytes,
                    ["storage_used_bytes"]       = payload.StorageUsedBytes,
                    ["weather_fetch_count"]      = payload.WeatherFetchCount,
                };

                // The server expects snake_case field names, with the serial number under "sn".
                var body = new Dictionary<string, object>
                {
                    ["device_name"]    = payload.DeviceName,
                    ["computer_type"]  = payload.ComputerType,
                    ["computer_os"]    = payload.ComputerOs,
                    ["sn"]             = payload.SerialNumber,
                    ["location"]       = payload.Location,
                    ["configurations"] = configurations,
                };

                // The Token header is added only when apiToken is not blank.
                var request = BuildRequest(HttpMethod.Post, apiBaseUrl, apiToken,
                    "/api/devices/upload/");
                request.Content = new StringContent(
                    JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

                using var resp = await _http.SendAsync(request);
                // The body is read and logged for every status, not only for success.
                var raw = await resp.Content.ReadAsStringAsync();
                onLog?.Invoke($"{(int)resp.StatusCode} {resp.ReasonPhrase}");
                onLog?.Invoke(PrettyJson(raw));

                // Non-2xx responses return normally with IsSuccess false and the raw body kept.
                return new UploadResult
                {
                    IsSuccess    = resp.IsSuccessStatusCode,
                    StatusCode   = (int)resp.StatusCode,
                    ResponseBody = raw,
                };
            }
            catch (Exception ex)
            {
                // The exception is logged and turned into a failed result instead of being
                // rethrown.
                onLog?.Invoke($"ERROR: {ex.Message}");
                return new UploadResult
                {
                    IsSuccess    = false,
                    StatusCode   = 0,
                    ResponseBody = string.Empty,
                    ErrorMessage = ex.Message,
                };
            }
        }

        // ── 便捷方法：取得資訊後直接上傳 ────────────────────────────

        /// <summary>
        /// 一步完成：取得裝置資訊 → 上傳至伺服器。
        /// 磁碟需由呼叫端先行量測，透過 <paramref name="storageTotalBytes"/> 與
        /// <paramref name="storageUsedBytes"/> 帶入。
        /// </summary>
        public async Task<(DeviceInfoSnapshot snapshot, UploadResult upload)> GetInfoAndUploadAsync(
            string apiBaseUrl,
            string apiToken,
            string deviceName,
            string computerType,
            long   storageTotalBytes = 0,
            long   storageUsedBytes  = 0,
            Action<string>? onLog     = null)
        {
            // 1. 收集資訊
            var snapshot = await GetDeviceInfoAsync(onLog);

            // 2. 組裝 payload
            var payload = new DeviceUploadPayload
            {
                DeviceName        = deviceName,
                ComputerType      = computerType,
                ComputerOs        = snapshot.ComputerOs,
                SerialNumber      = snapshot.SerialNumber ?? string.Empty,
                Location          = snapshot.Location,
                AppVersion        = snapshot.AppVersion,
                FirmwareVersion   = snapshot.FirmwareVersion ?? string.Empty,
                StorageTotalBytes = storageTotalBytes,
                StorageUsedBytes  = storageUsedBytes,
                WeatherFetchCount = snapshot.WeatherFetchCount,
            };

            // 3. 上傳
            var upload = await UploadDeviceInfoAsync(apiBaseUrl, apiToken, payload, onLog);
            // The snapshot is returned even when the upload failed, so callers can show what was
            // collected.
            return (snapshot, upload);
        }

        // ── Private helpers ───────────────────────────────────────────

        private static async Task<(string? fwVer, string? sn, int wfCount)> GetFirmwareSnAndWeatherCountAsync(
            Action<string>? onLog)
        {
            // Logged only when the firmware lookup will actually send a device request, matching
            // the checks in GetFirmwareVersionAsync.
            if (App.Hid.IsConnected && string.IsNullOrEmpty(App.Hid.DeviceFirmwareVersion))
                onLog?.Invoke("Requesting FW version (Cmd05)…");
            // Waits up to the default 3000 ms for the device to reply.
            string? fwVer = await MELLEBEX.Services.DeviceInfoProvider.GetFirmwareVersionAsync();
            onLog?.Invoke($"FW: {fwVer ?? "(not available)"}");

            // The HID serial lookup runs on a pool thread so the caller's thread is not held
            // during device enumeration.
            string? sn = await Task.Run(() => UsbDeviceManager.GetHidSerialNumber());
            onLog?.Invoke(string.IsNullOrEmpty(sn)
                ? "SN not found — device may not be connected."
                : $"SN: {sn}");

            // The counter is read as it stands at the time of this call.
            int wfCount = AppStats.WeatherFetchCount;
            onLog?.Invoke($"WeatherFetchCount: {wfCount}");
            return (fwVer, sn, wfCount);
        }

        /// <summary>
        /// Uses the "Token" authorization scheme.
        /// </summary>
        private static HttpRequestMessage BuildRequest(
            HttpMethod method, string baseUrl, string token, string path)
        {
            var req = new HttpRequestMessage(method, baseUrl + path);
            if (!string.IsNullOrWhiteSpace(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Token", token);
            return req;
        }

        /// <summary>
        /// An empty or whitespace body becomes "(empty body)"; a body that is not JSON is returned
        /// unchanged.
        /// </summary>
        private static string PrettyJson(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "(empty body)";
            try
            {
                using var doc = JsonDocument.Parse(raw);
                return JsonSerializer.Serialize(doc.RootElement,
                    new JsonSerializerOptions { WriteIndented = true });
            }
            catch { return raw; }
        }
    }
}
