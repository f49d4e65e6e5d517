using System;
using System.Linq;
using System.Reflection;
using MELLEBEX.Helpers;
using Windows.ApplicationModel;

namespace MELLEBEX.Services;

public static class AppVersion
{
    /// <summary>The running version, e.g. "1.2.0.0": the package's when installed as MSIX, else the assembly's.</summary>
    public static string Current { get; } = Read();

    private static string Read()
    {
        if (PackageHelper.IsMsix)
        {
            var v = Package.Current.Id.Version;
            return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
        }
        return typeof(AppVersion).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
    }

    /// <summary>
    /// Compares dotted versions segment by segment (&lt;0, 0, &gt;0). A leading "V" is ignored and
    /// missing segments count as 0, so "V1.2" equals "1.2.0.0".
    /// </summary>
    public static int Compare(string a, string b)
    {
        var x = Parse(a);
        var y = Parse(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    private static int[] Parse(string v) =>
        v.Trim().TrimStart('V', 'v').Split('.')
            .Select(s => int.TryParse(new string(s.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
            .ToArray();
}
