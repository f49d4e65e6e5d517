/*
 * Parses firmware versions of the form V plus a major number to decide feature generations, and
 * reads the connected device's version from the HID connection first, then the USB device manager.
 */
namespace MELLEBEX.Services;

/// <summary>
/// 夥伴 App 端對主機韌體世代的集中判斷；各處的版本判斷都集中到這裡，新世代只動本檔。
/// </summary>
public static class FirmwareProfile
{
    /// <summary>
    /// For example, " v3.10" trims to "v3.10", the digits after V stop at index 2, and 3 is
    /// returned; blank input, "V", "Vx" or a number too large for int gives -1.
    /// </summary>
    public static int GetMajor(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return -1;
        string s = version.Trim();
        if (s.Length < 2 || char.ToUpperInvariant(s[0]) != 'V') return -1;
        int i = 1;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        if (i == 1) return -1;
        return int.TryParse(s.AsSpan(1, i - 1), out int m) ? m : -1;
    }

    public static bool IsV3OrAbove(string? version) => GetMajor(version) >= 3;

    public static bool IsThemeSupported(string? version) => GetMajor(version) >= 2;
    public static string? CurrentVersion
    {
        get
        {
            string? v = App.Hid?.DeviceFirmwareVersion;
            if (string.IsNullOrWhiteSpace(v))
                v = UsbDeviceManager.Instance?.FirmwareVersion;

            // A whitespace-only version from either source counts as unknown.
            if (!string.IsNullOrWhiteSpace(v))
                return v;
            return null;
        }
    }

    public static bool IsKnown => CurrentVersion != null;
    public static bool IsV3
    {
        get
        {
            string? v = CurrentVersion;
            if (v != null) return IsV3OrAbove(v);
            // When no version is known, the decision falls back to the USB disk PID.
            return UsbDeviceManager.Instance?.DiskPid == "880F";
        }
    }
    public static bool IsLegacy => !IsV3;
}
