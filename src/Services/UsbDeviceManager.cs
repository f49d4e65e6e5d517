using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using Microsoft.Win32.SafeHandles;

namespace MELLEBEX.Services;

/// <summary>The dock's USB disk as found by <see cref="UsbDeviceManager.GetTargetUsbDiskInfo"/>.</summary>
public sealed class UsbDiskInfo
{
    /// <summary>The volume's drive root with its trailing separator (e.g. "E:\"); null on a RAW disk.</summary>
    public string? DriveLetter { get; init; }

    /// <summary>The Windows disk number (as diskpart and Get-Disk count).</summary>
    public int? DiskNumber { get; init; }
}

/// <summary>
/// Tracks the dock's USB mass-storage side: whether its disk is present, where its volume is
/// mounted, and the disk's USB PID. The HID side is HidProtocolService. The disk is found through
/// SetupAPI (disk interfaces whose USB parent carries the dock's VID) and its volume through the
/// drive letters' storage device numbers; off Windows nothing is found. PropertyChanged may fire on
/// a background thread.
/// </summary>
public sealed class UsbDeviceManager : INotifyPropertyChanged
{
    private const int DockVid = 0x1B3F;
    private const int DockHidPid = 0x880F;
    private const string DockUsbIdPrefix = @"USB\VID_1B3F&PID_";
    private const int PollIntervalMs = 2000;

    public static UsbDeviceManager Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    private readonly object _refreshLock = new();
    private readonly Timer? _pollTimer;
    private volatile bool _isConnected;
    private volatile string? _mountPoint;
    private volatile string? _firmwareVersion;
    private volatile string? _diskPid;

    /// <summary>The dock's USB disk is present; its volume may still be mounting, or RAW.</summary>
    public bool IsConnected => _isConnected;

    /// <summary>The readable volume's root with its trailing separator (e.g. "E:\"); null when not mounted.</summary>
    public string? MountPoint => _mountPoint;

    /// <summary>The disk's firmware revision as the USB disk reports it, when it reads as a version ("V…").</summary>
    public string? FirmwareVersion => _firmwareVersion;

    /// <summary>The USB PID of the dock's disk in upper-case hex (e.g. "880F"); null when absent.</summary>
    public string? DiskPid => _diskPid;

    private UsbDeviceManager()
    {
        Refresh();
        // Plug, unplug and the volume's mount are seen by polling.
        if (OperatingSystem.IsWindows())
            _pollTimer = new Timer(_ => OnPollTick(), null, PollIntervalMs, Timeout.Infinite);
    }

    private void OnPollTick()
    {
        Refresh();
        _pollTimer?.Change(PollIntervalMs, Timeout.Infinite);
    }

    /// <summary>Rescans at once and raises PropertyChanged for what changed.</summary>
    public void Refresh()
    {
        var changed = new List<string>();
        lock (_refreshLock)
        {
            var disk = FindDockDisk();
            string? mount = disk?.Letter != null && new DriveInfo(disk.Letter).IsReady ? disk.Letter : null;
            string? version = disk?.Revision is string rev && rev.StartsWith("V", StringComparison.OrdinalIgnoreCase) ? rev : null;

            _diskPid = disk?.Pid;
            if (_isConnected != (disk != null)) { _isConnected = disk != null; changed.Add(nameof(IsConnected)); }
            if (_mountPoint != mount) { _mountPoint = mount; changed.Add(nameof(MountPoint)); }
            if (_firmwareVersion != version) { _firmwareVersion = version; changed.Add(nameof(FirmwareVersion)); }
        }
        foreach (var name in changed)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// The free space on the volume changed. Raised as PropertyChanged with an empty name ("all
    /// properties"), so listeners that filter on IsConnected or MountPoint do not reload.
    /// </summary>
    public void NotifyStorageChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// Full paths of the files directly in &lt;MountPoint&gt;\&lt;deviceFolder&gt;, by name. Dot-files
    /// and unfinished "*.tmp" files are left out; a missing folder gives an empty list.
    /// </summary>
    public IReadOnlyList<string> ListFiles(string deviceFolder)
    {
        var mp = MountPoint;
        if (mp == null) return Array.Empty<string>();
        var folder = Path.Combine(mp, deviceFolder);
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        return Directory.EnumerateFiles(folder)
            .Where(p =>
            {
                var name = Path.GetFileName(p);
                return !name.StartsWith('.') && !name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
            })
            .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Deletes "._*" and ".DS_Store" junk anywhere on the volume; never throws.</summary>
    public void CleanDotFiles()
    {
        try
        {
            var mp = MountPoint;
            if (mp == null) return;
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            foreach (var path in Directory.EnumerateFiles(mp, "*", options))
            {
                var name = Path.GetFileName(path);
                if (!name.StartsWith("._") && !name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Formats the dock's disk as FAT32 (elevated). A RAW disk first gets one partition and a drive
    /// letter from diskpart; the volume is then formatted by format.com, which is not bound to the
    /// 32 GB FAT32 limit of Explorer's format. Throws on failure.
    /// </summary>
    public async Task FormatToFAT32Async()
    {
        var disk = await Task.Run(FindDockDisk) ?? throw new IOException("The dock's USB disk was not found.");
        var letter = disk.Letter;
        if (letter == null)
        {
            var script = Path.Combine(Path.GetTempPath(), "MELLEBEX_diskpart.txt");
            await File.WriteAllTextAsync(script,
                $"select disk {disk.DiskNumber}\r\nclean\r\ncreate partition primary\r\nassign\r\nexit\r\n");
            try { await RunElevatedAsync("diskpart.exe", $"/s \"{script}\""); }
            finally { try { File.Delete(script); } catch { } }

            // The new volume's letter shows up shortly after diskpart returns.
            for (int i = 0; i < 20 && letter == null; i++)
            {
                await Task.Delay(500);
                letter = (await Task.Run(FindDockDisk))?.Letter;
            }
            if (letter == null) throw new IOException("The dock's disk got no drive letter after partitioning.");
        }

        // /X dismounts the volume first, /Y skips the confirmation and /V: the label prompt.
        await RunElevatedAsync("format.com", $"{letter.TrimEnd('\\')} /FS:FAT32 /Q /X /Y /V:");

        // The formatted volume takes a moment to be readable again.
        for (int i = 0; i < 20; i++)
        {
            Refresh();
            if (MountPoint != null) break;
            await Task.Delay(500);
        }
    }

    private static async Task RunElevatedAsync(string file, string arguments)
    {
        var psi = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        using var p = Process.Start(psi) ?? throw new IOException(file + " did not start.");
        await p.WaitForExitAsync();
        if (p.ExitCode != 0)
            throw new IOException($"{file} {arguments} failed with exit code {p.ExitCode}.");
    }

    /// <summary>The dock's disk, or null when it is gone (always null off Windows).</summary>
    public static UsbDiskInfo? GetTargetUsbDiskInfo()
    {
        var disk = FindDockDisk();
        return disk == null ? null : new UsbDiskInfo { DriveLetter = disk.Letter, DiskNumber = disk.DiskNumber };
    }

    /// <summary>Serial number of the dock's HID interface (VID 0x1B3F, PID 0x880F); null when absent.</summary>
    public static string? GetHidSerialNumber()
    {
        try
        {
            var dev = DeviceList.Local.GetHidDevices(DockVid, DockHidPid).FirstOrDefault();
            return dev?.GetSerialNumber();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The storage-mode PIDs accepted after "VID_1B3F&amp;PID_": any PID under the dock's VID.</summary>
    public static string DescribeUsbModePids() => "*";

    /// <summary>A dump for the log: the manager's state and every USB device node under the dock's VID.</summary>
    public static string DescribeUsbState()
    {
        var m = Instance;
        var sb = new StringBuilder();
        sb.Append($"USB state: IsConnected={m.IsConnected}, MountPoint={m.MountPoint ?? "null"}, DiskPid={m.DiskPid ?? "null"}, FirmwareVersion={m.FirmwareVersion ?? "null"}");
        var disk = FindDockDisk();
        sb.Append(disk == null
            ? "; target disk: none"
            : $"; target disk: #{disk.DiskNumber} PID_{disk.Pid} letter={disk.Letter ?? "none"} rev={disk.Revision ?? "none"}");
        var nodes = OperatingSystem.IsWindows() ? Native.ListPresentDeviceIds(DockUsbIdPrefix) : new List<string>();
        sb.Append(nodes.Count == 0 ? "; no USB device nodes under VID_1B3F" : "; nodes: " + string.Join(", ", nodes));
        return sb.ToString();
    }

    // ── Disk lookup ─────────────────────────────────────────────────

    private sealed record DockDisk(int DiskNumber, string? Letter, string Pid, string? Revision);

    /// <summary>
    /// Walks the present disk interfaces, takes the first whose device node has a USB ancestor
    /// under the dock's VID, and matches it to a drive letter by storage device number.
    /// </summary>
    private static DockDisk? FindDockDisk()
    {
        if (!OperatingSystem.IsWindows()) return null;
        foreach (var (path, devInst) in Native.EnumerateDiskInterfaces())
        {
            string? pid = null;
            uint node = devInst;
            for (int depth = 0; depth < 4 && pid == null; depth++)
            {
                if (Native.CM_Get_Parent(out uint parent, node, 0) != 0) break;
                node = parent;
                var id = Native.GetDeviceId(node);
                if (id != null && id.StartsWith(DockUsbIdPrefix, StringComparison.OrdinalIgnoreCase) && id.Length >= DockUsbIdPrefix.Length + 4)
                    pid = id.Substring(DockUsbIdPrefix.Length, 4).ToUpperInvariant();
            }
            if (pid == null) continue;

            var number = Native.GetStorageDeviceNumber(path);
            if (number == null) continue;

            string? letter = null;
            foreach (var root in Environment.GetLogicalDrives())
            {
                var vol = Native.GetStorageDeviceNumber(@"\\.\" + root.TrimEnd('\\'));
                if (vol == number) { letter = root; break; }
            }

            // The disk's own id is USBSTOR\DISK&VEN_…&PROD_…&REV_xxxx\…: the revision is the
            // firmware revision the disk reports.
            string? revision = null;
            var diskId = Native.GetDeviceId(devInst);
            int r = diskId?.IndexOf("&REV_", StringComparison.OrdinalIgnoreCase) ?? -1;
            if (r >= 0)
            {
                int end = diskId!.IndexOf('\\', r);
                revision = (end < 0 ? diskId[(r + 5)..] : diskId[(r + 5)..end]).Trim('_', ' ');
                if (revision.Length == 0) revision = null;
            }
            return new DockDisk(number.Value, letter, pid, revision);
        }
        return null;
    }

    private static class Native
    {
        private static readonly Guid DiskInterfaceGuid = new("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
        private const uint DIGCF_PRESENT = 0x2;
        private const uint DIGCF_ALLCLASSES = 0x4;
        private const uint DIGCF_DEVICEINTERFACE = 0x10;
        private const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x2D1080;
        private const uint FILE_DEVICE_DISK = 0x7;

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVICE_INTERFACE_DATA
        {
            public int cbSize;
            public Guid InterfaceClassGuid;
            public uint Flags;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_DEVICE_NUMBER
        {
            public uint DeviceType;
            public uint DeviceNumber;
            public uint PartitionNumber;
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, IntPtr enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr devInfo, IntPtr devInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref SP_DEVICE_INTERFACE_DATA interfaceData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr devInfo, ref SP_DEVICE_INTERFACE_DATA interfaceData, IntPtr detail, int detailSize, out int requiredSize, ref SP_DEVINFO_DATA devInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr devInfo, uint memberIndex, ref SP_DEVINFO_DATA devInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr devInfo);

        [DllImport("cfgmgr32.dll")]
        public static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_IDW(uint devInst, char[] buffer, int bufferLen, uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr inBuffer, int inSize, out STORAGE_DEVICE_NUMBER outBuffer, int outSize, out int returned, IntPtr overlapped);

        /// <summary>Device path and device node of every present disk interface.</summary>
        public static List<(string Path, uint DevInst)> EnumerateDiskInterfaces()
        {
            var result = new List<(string, uint)>();
            var guid = DiskInterfaceGuid;
            IntPtr set = SetupDiGetClassDevsW(ref guid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            if (set == new IntPtr(-1)) return result;
            try
            {
                for (uint i = 0; ; i++)
                {
                    var ifData = new SP_DEVICE_INTERFACE_DATA { cbSize = Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
                    if (!SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref guid, i, ref ifData)) break;

                    var devData = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
                    SetupDiGetDeviceInterfaceDetailW(set, ref ifData, IntPtr.Zero, 0, out int size, ref devData);
                    if (size <= 0) continue;
                    IntPtr detail = Marshal.AllocHGlobal(size);
                    try
                    {
                        // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W: 8 on 64-bit, 6 on 32-bit.
                        Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                        if (!SetupDiGetDeviceInterfaceDetailW(set, ref ifData, detail, size, out _, ref devData)) continue;
                        var path = Marshal.PtrToStringUni(detail + 4);
                        if (path != null) result.Add((path, devData.DevInst));
                    }
                    finally { Marshal.FreeHGlobal(detail); }
                }
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
            return result;
        }

        /// <summary>Instance ids of the present device nodes that start with the prefix.</summary>
        public static List<string> ListPresentDeviceIds(string prefix)
        {
            var result = new List<string>();
            IntPtr set = SetupDiGetClassDevsW(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            if (set == new IntPtr(-1)) return result;
            try
            {
                for (uint i = 0; ; i++)
                {
                    var devData = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
                    if (!SetupDiEnumDeviceInfo(set, i, ref devData)) break;
                    var id = GetDeviceId(devData.DevInst);
                    if (id != null && id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) result.Add(id);
                }
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
            return result;
        }

        public static string? GetDeviceId(uint devInst)
        {
            var buffer = new char[400];
            if (CM_Get_Device_IDW(devInst, buffer, buffer.Length, 0) != 0) return null;
            int len = Array.IndexOf(buffer, '\0');
            return new string(buffer, 0, len < 0 ? buffer.Length : len);
        }

        /// <summary>The disk number behind a disk or volume path; null when it is no disk or can't be opened.</summary>
        public static int? GetStorageDeviceNumber(string path)
        {
            // No access rights are needed for this query, so it works without elevation.
            using var h = CreateFileW(path, 0, 0x1 | 0x2, IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero);
            if (h.IsInvalid) return null;
            if (!DeviceIoControl(h, IOCTL_STORAGE_GET_DEVICE_NUMBER, IntPtr.Zero, 0, out var n, Marshal.SizeOf<STORAGE_DEVICE_NUMBER>(), out _, IntPtr.Zero))
                return null;
            return n.DeviceType == FILE_DEVICE_DISK ? (int)n.DeviceNumber : null;
        }
    }
}
