using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MELLEBEX.Services;

/// <summary>Volume-level operations on the dock's USB disk.</summary>
public static class UsbVolumeHelper
{
    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ_WRITE = 0x1 | 0x2;
    private const uint OPEN_EXISTING = 3;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle handle);

    /// <summary>
    /// Writes the volume's cached data out to the device (FlushFileBuffers on the volume handle
    /// \\.\X:). Returns false with the reason in <paramref name="log"/> when it could not.
    /// </summary>
    public static bool FlushVolume(string mountPoint, out string? log)
    {
        log = null;
        var root = Path.GetPathRoot(mountPoint);
        if (string.IsNullOrEmpty(root))
        {
            log = $"FlushVolume: no volume in \"{mountPoint}\"";
            return false;
        }
        var volumePath = @"\\.\" + root.TrimEnd('\\', '/');
        using var h = CreateFileW(volumePath, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        if (h.IsInvalid)
        {
            log = $"FlushVolume: CreateFile({volumePath}) failed, error {Marshal.GetLastWin32Error()}";
            return false;
        }
        if (!FlushFileBuffers(h))
        {
            log = $"FlushVolume: FlushFileBuffers({volumePath}) failed, error {Marshal.GetLastWin32Error()}";
            return false;
        }
        return true;
    }
}
