using System;
using System.Globalization;
using System.IO;

namespace MELLEBEX.Services;

/// <summary>
/// Writes time-stamped flow lines to a daily file when enabled. Thread-safe; never throws.
/// </summary>
public static class AppFileLogger
{
    private static readonly object s_lock = new();

    private static readonly string DefaultDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELLEBEX", "logs");

    public static bool Enabled
    {
        get => AppConfig.Get("file_log_enabled") == "true";
        set => AppConfig.Set("file_log_enabled", value ? "true" : "false");
    }

    /// <summary>A folder the user chose; null or empty = the default folder.</summary>
    public static string? CustomDirectory
    {
        get => AppConfig.Get("file_log_directory");
        set => AppConfig.Set("file_log_directory", string.IsNullOrWhiteSpace(value) ? null : value);
    }

    public static string EffectiveDirectory =>
        string.IsNullOrWhiteSpace(CustomDirectory) ? DefaultDirectory : CustomDirectory!;

    public static void Write(string tag, string message)
    {
        try
        {
            if (!Enabled) return;
            var now = DateTime.Now;
            var dir = EffectiveDirectory;
            var line = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{tag}] {message}{Environment.NewLine}";
            lock (s_lock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, $"flow_{now:yyyyMMdd}.log"), line);
            }
        }
        catch { /* logging never breaks a flow */ }
    }
}
