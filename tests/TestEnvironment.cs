using System.Reflection;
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
        // On Linux GetFolderPath answers "" for a folder that does not exist yet.
        Directory.CreateDirectory(Path.Combine(root, "local"));
        Directory.CreateDirectory(Path.Combine(root, "roaming"));

        // WinRT's module object takes COM's MTA usage when first made and gives it back in its
        // finalizer; COM does not exist here, so the first WinRT call an app class makes would
        // crash the run at a later GC. An inert instance, set in advance, keeps those calls to a
        // plain exception.
        var module = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule")!;
        var inert = RuntimeHelpers.GetUninitializedObject(module);
        GC.SuppressFinalize(inert);
        module.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, inert);
    }
}
