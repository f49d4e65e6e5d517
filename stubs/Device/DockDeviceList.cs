// Stand-in for the system's device list (HidSharp's DeviceList.Local), holding only the dock
// stand-ins plugged into it. Install() puts it in DeviceList.Local, whose setter is non-public,
// so that the app's own DeviceList.Local.GetHidDevices(...) finds them.
using System.Reflection;
using HidSharp;

namespace DockDeviceStandIn;

public sealed class DockDeviceList : DeviceList
{
    private readonly object _lock = new();
    private readonly List<DockDevice> _devices = new();

    /// <summary>Creates a list and makes it DeviceList.Local.</summary>
    public static DockDeviceList Install()
    {
        var list = new DockDeviceList();
        typeof(DeviceList).GetProperty(nameof(Local), BindingFlags.Public | BindingFlags.Static)!.SetValue(null, list);
        return list;
    }

    public void Plug(DockDevice device)
    {
        lock (_lock)
        {
            if (_devices.Contains(device)) return;
            _devices.Add(device);
            device.Owner = this;
        }
        RaiseChanged();
    }

    /// <summary>Takes the device off the list; its open streams end.</summary>
    public void Unplug(DockDevice device)
    {
        lock (_lock)
        {
            if (!_devices.Remove(device)) return;
            device.Owner = null;
        }
        device.CloseStreams();
        RaiseChanged();
    }

    public override IEnumerable<Device> GetAllDevices()
    {
        lock (_lock) return _devices.ToArray();
    }

    public override bool AreDriversBeingInstalled => false;
}
