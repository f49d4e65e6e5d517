/*
 * Holds a weather fetch counter for each Windows user. It is read once from that user's registry
 * subkey when the class is first used, and a reset writes zero back before raising
 * WeatherFetchCountChanged.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MELLEBEX.Services;

public static class AppStats {
    const string RegBaseKey = @"SOFTWARE\MELLEBEX\Stats";
    const string RegValueName = "WeatherFetchCount";

    /// <summary>
    /// Slashes become underscores so a name like a\b stays a single subkey instead of nesting one.
    /// </summary>
    static string CurrentUser => Environment.UserName.Replace("\\", "_").Replace("/", "_");

    public static event Action? WeatherFetchCountChanged;

    static int _weatherFetchCount = LoadFromRegistry();
    public static int WeatherFetchCount => _weatherFetchCount;

    public static void ResetWeatherFetchCount() {
        Interlocked.Exchange(ref _weatherFetchCount, 0);
        SaveToRegistry(0);
        WeatherFetchCountChanged?.Invoke();
    }

    static int LoadFromRegistry() {
        try {
            var subKey = RegBaseKey + "\\" + CurrentUser;
            using var key = Registry.CurrentUser.OpenSubKey(subKey);
            var val = key?.GetValue(RegValueName);
            // Only a DWORD value comes back as int; any other value type, a missing key or an
            // exception gives 0.
            return val is int i ? i : 0;
        } catch { }
        return 0;
    }

    static void SaveToRegistry(int value) {
        try {
            var subKey = RegBaseKey + "\\" + CurrentUser;
            using var key = Registry.CurrentUser.CreateSubKey(subKey);
            key?.SetValue(RegValueName, value, RegistryValueKind.DWord);
        } catch { }
    }
}
