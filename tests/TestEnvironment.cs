using System.Runtime.CompilerServices;

namespace MELLEBEX.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points the app's per-user folders (settings, logs, history) at a fresh temporary folder
    /// before any app class loads, so tests never touch the real profile.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "mellebex-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
        Directory.CreateDirectory(root);
    }
}
