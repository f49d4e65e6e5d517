using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MELLEBEX.Services;

/// <summary>
/// The app's persisted settings. They live in the same settings.json as AuthManager's keys, and
/// like those every value is stored as a string. Each read goes to the file, so a value set by
/// another process is seen at once.
/// </summary>
public static class AppConfig
{
    private const string DefaultApiBaseUrl = "https://account.example";

    private static readonly object s_lock = new();
    private static readonly string SettingsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELLEBEX");
    private static readonly string SettingsFile = Path.Combine(SettingsFolder, "settings.json");

    /// <summary>Raised after SetApiBaseUrl persisted a new value; may fire off the UI thread.</summary>
    public static event Action? ApiBaseUrlChanged;

    /// <summary>Raised after SetAutoUploadInterval persisted a new interval.</summary>
    public static event Action? AutoUploadIntervalChanged;

    // ── Server ───────────────────────────────────────────────────────
    /// <summary>The account and firmware server, without a trailing slash.</summary>
    public static string ApiBaseUrl => Get("api_base_url") ?? DefaultApiBaseUrl;

    public static void SetApiBaseUrl(string url)
    {
        Set("api_base_url", url.TrimEnd('/'));
        ApiBaseUrlChanged?.Invoke();
    }

    /// <summary>Base of the periodic device-info upload: the same server as the API.</summary>
    public static string UploadApiBaseUrl => ApiBaseUrl;

    // ── Video conversion ─────────────────────────────────────────────
    public static int OutputMjpegQuality
    {
        get => Math.Clamp(GetInt("output_mjpeg_quality") ?? 80, 1, 100);
        set => Set("output_mjpeg_quality", Math.Clamp(value, 1, 100).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The ffmpeg arguments that encode the device's MJPEG video. The quality slider (1..100,
    /// higher is better) maps onto ffmpeg's -q:v scale (31..2, lower is better).
    /// </summary>
    public static string SharedCodecArgs
    {
        get
        {
            int qscale = 31 - (int)Math.Round((OutputMjpegQuality - 1) * 29 / 99.0);
            return $"-vcodec mjpeg -pix_fmt yuvj420p -q:v {qscale} -an";
        }
    }

    // ── Schedules ────────────────────────────────────────────────────
    public static TimeSpan DailyCheckTime =>
        TimeSpan.TryParse(Get("daily_check_time"), CultureInfo.InvariantCulture, out var t) ? t : new TimeSpan(12, 0, 0);

    public static void SetDailyCheckTime(TimeSpan time) =>
        Set("daily_check_time", time.ToString("c", CultureInfo.InvariantCulture));

    public static int AutoUploadIntervalDays => GetInt("auto_upload_interval_days") ?? 1;

    public static int AutoUploadIntervalMinutes => GetInt("auto_upload_interval_minutes") ?? 0;

    public static TimeSpan AutoUploadInterval =>
        TimeSpan.FromDays(AutoUploadIntervalDays) + TimeSpan.FromMinutes(AutoUploadIntervalMinutes);

    public static void SetAutoUploadInterval(int days, int minutes)
    {
        Set("auto_upload_interval_days", days.ToString(CultureInfo.InvariantCulture));
        Set("auto_upload_interval_minutes", minutes.ToString(CultureInfo.InvariantCulture));
        AutoUploadIntervalChanged?.Invoke();
    }

    /// <summary>null = never uploaded.</summary>
    public static DateTime? LastAutoUploadUtc =>
        DateTime.TryParse(Get("last_auto_upload_utc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
            ? t : null;

    public static void MarkAutoUploadDone() =>
        Set("last_auto_upload_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

    // ── Device ───────────────────────────────────────────────────────
    public static int WeatherPacketDelayMs => GetInt("weather_packet_delay_ms") ?? 200;

    public static void SetWeatherPacketDelayMs(int ms) =>
        Set("weather_packet_delay_ms", ms.ToString(CultureInfo.InvariantCulture));

    // ── Store ────────────────────────────────────────────────────────
    internal static string? Get(string key)
    {
        lock (s_lock)
        {
            try
            {
                if (!File.Exists(SettingsFile)) return null;
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsFile));
                return dict != null && dict.TryGetValue(key, out var value) ? value : null;
            }
            catch { return null; }
        }
    }

    private static int? GetInt(string key) =>
        int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>Read-modify-write of the whole file, keeping AuthManager's keys; null removes the key.</summary>
    internal static void Set(string key, string? value)
    {
        lock (s_lock)
        {
            try
            {
                Directory.CreateDirectory(SettingsFolder);
                var dict = File.Exists(SettingsFile)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsFile)) ?? new()
                    : new Dictionary<string, string>();
                if (value == null) dict.Remove(key);
                else dict[key] = value;
                File.WriteAllText(SettingsFile, JsonSerializer.Serialize(dict));
            }
            catch { /* a settings write never stops the app */ }
        }
    }
}
