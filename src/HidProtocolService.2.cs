namespace MELLEBEX;

public sealed partial class HidProtocolService
{
    public bool IsConnected => _proto.IsOpen;

    public HidProtocolService()
    {
    }

    /// <summary>
    /// Does nothing when no device is open, so exit paths may call it unconditionally.
    /// </summary>
    public void SendDiskCloseBlocking(int timeoutMs = 500)
    {
        if (IsConnected)
            _proto.SendDiskCloseBlocking(timeoutMs);
    }
}
