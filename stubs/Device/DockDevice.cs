// Stand-in for the dock's HID interface (VID 0x1B3F, PID 0x880F), which is not attached here. It
// works at HidSharp's own level: a HidDevice whose HidStream answers the frames the app's
// HidProtocolService writes (report id 0, then 5A LEN CMD ARG…) with replies that carry the frame
// at index 1 (00 5A LEN CMD STATUS…), from its own state: firmware version, home type, disk state
// and the weather groups it received. DockDeviceList puts it in DeviceList.Local.
using System.Collections.Concurrent;
using System.Text;
using HidSharp;

namespace DockDeviceStandIn;

public sealed class DockDevice : HidDevice
{
    private const int ReportLength = 33;
    private readonly object _lock = new();
    private readonly List<DockStream> _streams = new();
    private readonly List<byte> _commands = new();
    private readonly List<byte[]> _weatherFrames = new();

    public DockDevice(string serialNumber = "DOCK-0001", string firmwareVersion = "V03.01")
    {
        Serial = serialNumber;
        FirmwareVersion = firmwareVersion;
    }

    private string Serial { get; }

    /// <summary>Reported by CMD 05 as 16 NUL-padded ASCII bytes.</summary>
    public string FirmwareVersion { get; set; }

    /// <summary>1 Light, 2 Dark, 3 Retro; set by CMD 08, reported by CMD 07.</summary>
    public byte HomeType { get; set; } = 1;

    public byte HomeTotal { get; set; } = 3;

    /// <summary>The slot bytes after HomeTotal in the CMD 07 reply.</summary>
    public byte[] Slots { get; set; } = new byte[10];

    /// <summary>When set, CMD 08 is answered with status 00.</summary>
    public bool RefuseHomeTypeSwitch { get; set; }

    /// <summary>Opened by CMD 09, closed by CMD 0A; reported as the Disk byte of CMD 07.</summary>
    public bool DiskOpen { get; private set; }

    /// <summary>The list it is plugged into, if any.</summary>
    internal DockDeviceList? Owner { get; set; }

    /// <summary>Every command byte received except weather groups (06), in order.</summary>
    public IReadOnlyList<byte> Commands { get { lock (_lock) return _commands.ToArray(); } }

    /// <summary>Each weather group (CMD 06) as written: all 33 bytes, report id first.</summary>
    public IReadOnlyList<byte[]> WeatherFrames { get { lock (_lock) return _weatherFrames.ToArray(); } }

    public override int VendorID => 0x1B3F;
    public override int ProductID => 0x880F;
    public override int ReleaseNumberBcd => 0x0100;
    public override string DevicePath => "standin://dock/" + Serial;
    public override string GetFileSystemName() => DevicePath;
    public override string GetSerialNumber(GetStringFlags flags) => Serial;
    public override int GetMaxInputReportLength() => ReportLength;
    public override int GetMaxOutputReportLength() => ReportLength;
    public override int GetMaxFeatureReportLength() => 0;

    protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
    {
        var stream = new DockStream(this);
        lock (_lock) _streams.Add(stream);
        return stream;
    }

    /// <summary>Ends every open stream: reads throw once the queued replies are taken.</summary>
    internal void CloseStreams()
    {
        DockStream[] open;
        lock (_lock) { open = _streams.ToArray(); _streams.Clear(); }
        foreach (var s in open) s.EndOfDevice();
    }

    /// <summary>One output report from the host; returns the reply frame, or null for none.</summary>
    private byte[]? Handle(byte[] report, out bool dropAfterReply)
    {
        dropAfterReply = false;
        // report[0] is the report id; the frame starts at 1.
        if (report.Length < 5 || report[1] != 0x5A) return null;
        byte cmd = report[3], arg = report[4];
        lock (_lock)
        {
            if (cmd == 0x06)
            {
                _weatherFrames.Add(report);
                return null;
            }
            _commands.Add(cmd);
            switch (cmd)
            {
                case 0x01: // pairing
                case 0x03: // OTA start
                case 0x04: // recovery start
                case 0x0B: // recovery end
                case 0x0D: // cancel update
                    return Reply(cmd, 0x01);
                case 0x02: // storage: legacy firmware leaves HID for USB mass storage
                    dropAfterReply = Major(FirmwareVersion) < 3;
                    return Reply(cmd, 0x01);
                case 0x05:
                {
                    var version = new byte[16];
                    Encoding.ASCII.GetBytes(FirmwareVersion, 0, Math.Min(16, FirmwareVersion.Length), version, 0);
                    return Reply(cmd, 0x01, version);
                }
                case 0x07:
                    return Reply(cmd, 0x01, new[] { (byte)(DiskOpen ? 1 : 0), HomeType, HomeTotal }.Concat(Slots).ToArray());
                case 0x08:
                    if (RefuseHomeTypeSwitch || arg < 1 || arg > HomeTotal) return Reply(cmd, 0x00);
                    HomeType = arg;
                    return Reply(cmd, 0x01);
                case 0x09:
                case 0x0A:
                    DiskOpen = cmd == 0x09;
                    return Reply(cmd, 0x01);
                case 0x0C: // reload firmware: the device restarts and leaves the HID list
                    dropAfterReply = true;
                    return Reply(cmd, 0x01);
                default:
                    return null;
            }
        }
    }

    /// <summary>00 5A LEN CMD STATUS payload…, LEN counting the frame from 5A on.</summary>
    private static byte[] Reply(byte cmd, byte status, byte[]? payload = null)
    {
        payload ??= Array.Empty<byte>();
        var r = new byte[Math.Max(ReportLength, 5 + payload.Length)];
        r[1] = 0x5A; r[2] = (byte)(4 + payload.Length); r[3] = cmd; r[4] = status;
        payload.CopyTo(r, 5);
        return r;
    }

    private static int Major(string version)
    {
        var digits = new string(version.Skip(1).TakeWhile(char.IsDigit).ToArray());
        return version.StartsWith('V') && int.TryParse(digits, out int m) ? m : -1;
    }

    private sealed class DockStream : HidStream
    {
        private readonly DockDevice _device;
        private readonly BlockingCollection<byte[]> _replies = new();

        public DockStream(DockDevice device) : base(device) => _device = device;

        public override int ReadTimeout { get; set; } = -1;
        public override int WriteTimeout { get; set; } = -1;

        internal void EndOfDevice() => _replies.CompleteAdding();

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Replies queued before the device went away are still read; then reads throw.
            if (!_replies.TryTake(out var reply, ReadTimeout))
                throw _replies.IsCompleted ? new IOException("The device is gone.") : new TimeoutException();
            int n = Math.Min(count, reply.Length);
            Array.Copy(reply, 0, buffer, offset, n);
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_replies.IsAddingCompleted) throw new IOException("The device is gone.");
            var report = buffer.Skip(offset).Take(count).ToArray();
            var reply = _device.Handle(report, out bool drop);
            try
            {
                if (reply != null) _replies.Add(reply);
            }
            catch (InvalidOperationException) { throw new IOException("The device is gone."); }
            if (drop) _device.Owner?.Unplug(_device);
        }

        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            _replies.CompleteAdding();
            base.Dispose(disposing);
        }
    }
}
