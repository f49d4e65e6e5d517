using System.Runtime.InteropServices;

namespace MELLEBEX.Helpers;

public static class PackageHelper
{
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    private static readonly Lazy<bool> s_isMsix = new(() =>
    {
        try
        {
            int length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch
        {
            return false;
        }
    });

    /// <summary>True when the process runs with package identity (installed as MSIX).</summary>
    public static bool IsMsix => s_isMsix.Value;
}
