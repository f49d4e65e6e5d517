/*
 * Keeps one HID link open to the first device with the TargetVid/TargetPid pair and exchanges
 * 33-byte reports with it. A background monitor reopens the handle every three seconds while it is
 * closed. A listener task reads replies and hands them to waiting callers by command byte. Cached
 * weather entries go out one report per entry, first as a five-send burst after the first data on
 * a connection and then on each full hour. Commands that wait for an ACK run one at a time under
 * _diskCmdLock and share a single pending-ACK slot. Every close path ends in CloseHidInternal,
 * which resets burst and duplicate state unless IsSwitchingToUsb is set.
 */
using HidSharp;
using MELLEBEX.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MELLEBEX;

public sealed partial class HidProtocolService : IDisposable
{
    /// <summary>
    /// Set together with _hidStream under _stateLock when the handle opens, and cleared together
    /// with it in CloseHidInternal; a non-null stream is what IsConnected and the monitor loop
    /// treat as an open link.
    /// </summary>
    private HidDevice _hidDevice;
    private HidStream _hidStream;
    /// <summary>
    /// Guards the handle, the cached entries, the burst and trigger flags, and the duplicate-check
    /// snapshot; CloseHidInternal expects its callers to already hold it.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// SendNowAsync takes this with a zero wait, so a weather push that starts while another is
    /// still writing is dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _txLock = new(1, 1);

    // Set when an active HID session is lost, requiring a fresh weather push on the next open.
    // Kept unchanged while switching to USB, so existing device data can be kept.
    private bool _needsFreshWeatherOnReconnect = true;

    // Set when the storage command is sent on non-V3 firmware; while set, closing the HID handle keeps the burst/trigger state.
    public bool IsSwitchingToUsb { get; set; }

    /// <summary>
    /// Reports only whether a stream object is held; it does not probe the device, so a stale
    /// handle still reads as connected until a read or write fails.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            lock (_stateLock) { return _hidStream != null; }
        }
    }

    /// <summary>
    /// Reads and clears the flag in one locked step, so only the first caller after a lost session
    /// sees true.
    /// </summary>
    public bool ConsumeNeedsFreshWeatherAfterReconnect()
    {
        lock (_stateLock)
        {
            var v = _needsFreshWeatherOnReconnect;
            _needsFreshWeatherOnReconnect = false;
            return v;
        }
    }

    /// <summary>
    /// These events can be raised from the monitor, listener, timer or thread-pool threads, and
    /// some are raised while _stateLock is held, so handlers must not block on this service.
    /// </summary>
    public event Action<bool> ConnectionChanged;
    public event Action<string> LogMessage;
    public event Action<byte[]> DataReceived;
    public event Action<byte[]> DataSent;
    public event Action<string> SendError;
    public event Action<string> FirmwareVersionReceived;

    /// <summary>
    /// Keeps the listener loop and the ACK retry loop running; CloseHidInternal clears it before
    /// disposing the stream, so the read failure that follows is treated as an expected exit.
    /// </summary>
    private bool _isListening;
    private bool _disposed;
    private bool _isMonitoring;
    public const ushort TargetVid = 0x1B3F;
    public const ushort TargetPid = 0x880F;

    public HidProtocolService()
    {
    }

    // --- Delay (ms) between the weather groups of one push, clamped to 0..5000 ---
    private int _weatherPacketDelayMs = AppConfig.WeatherPacketDelayMs;
    /// <summary>
    /// The setter pins the value to the allowed range, e.g. 8000 becomes 5000 and -20 becomes 0;
    /// volatile access is used because timer and task threads read it during a push.
    /// </summary>
    public int WeatherPacketDelayMs
    {
        get => Volatile.Read(ref _weatherPacketDelayMs);
        set => Volatile.Write(ref _weatherPacketDelayMs, Math.Clamp(value, 0, 5000));
    }

    // --- Last firmware version reported by the device; null means unknown or just unplugged ---
    public string DeviceFirmwareVersion { get; private set; }

    // --- query-time hourly timer + burst-once data cache ---
    private Timer _hourlyTimer;
    /// <summary>
    /// Replaced as a whole under _stateLock and holds at most MaxWeatherEntries items; senders copy
    /// it under the lock before use.
    /// </summary>
    private List<WeatherEntry> _pendingEntries;
    public const int MaxWeatherEntries = 6;
    private const int InitialBurstSendCount = 5;
    /// <summary>
    /// Also used as the per-attempt ACK timeout for the OTA, recovery and reload flow commands.
    /// </summary>
    private const int InitialBurstIntervalMs = 1000;
    private Timer _burstTimer;
    /// <summary>
    /// Counts burst sends still due; the first send and each burst timer tick decrease it.
    /// </summary>
    private int _burstRemaining;
    /// <summary>
    /// False sends the next data trigger into the initial burst; CloseHidInternal sets it back to
    /// false unless a USB switch is in progress.
    /// </summary>
    private bool _initialBurstDone;
    private const int DuplicateTriggerWindowMs = 2000;
    private bool _needsMinuteSync;
    /// <summary>
    /// Set when an initial burst starts; the first caller gets true and clears it, and a normal HID
    /// close also clears it.
    /// </summary>
    public bool ConsumeNeedsMinuteSync()
    {
        lock (_stateLock)
        {
            var v = _needsMinuteSync;
            _needsMinuteSync = false;
            return v;
        }
    }
    private string _lastTriggerSignature;       // snapshot of last send target (for duplicate checking)
    private long _lastTriggerTimestamp;         // precise timestamp via GetTimestamp
    /// <summary>
    /// Single pending-ACK slot: ParseIncomingPacket completes _ackTcs only when a reply's command
    /// matches _ackCmd, so callers serialize through _diskCmdLock to keep one request per slot.
    /// </summary>
    private TaskCompletionSource<bool> _ackTcs;
    private volatile byte _ackCmd = 0xFF;       // 0xFF = no pending ACK
    /// <summary>
    /// 0 or 1, flipped with Interlocked.Exchange so the startup disk handshake runs at most once
    /// per connection; InitHidAsync sets it back to 0 on each open.
    /// </summary>
    private int _diskInitStarted;

    // --- write timeout detection ---
    private int _consecutiveWriteTimeouts;
    /// <summary>
    /// Two write timeouts in a row close the handle; any successful write resets the count.
    /// </summary>
    private const int MaxConsecutiveWriteTimeouts = 2;

    // Serializes the disk and flow commands that wait for an ACK.
    private readonly SemaphoreSlim _diskCmdLock = new(1, 1);
    /// <summary>
    /// Set by PollHomeTypeAsync and SwitchHomeTypeWithResultAsync and completed by
    /// ParseIncomingPacket when a 0x07 or 0x08 reply arrives.
    /// </summary>
    private TaskCompletionSource<HomeTypeInfo> _pollTcs;
    private TaskCompletionSource<bool> _switchTcs;

    /// <summary>
    /// Calling this again while monitoring, or after Dispose, does nothing. The loop runs on the
    /// thread pool, tries to open the handle only while it is closed, logs any failure and checks
    /// again after three seconds until StopMonitoring or Dispose ends it.
    /// </summary>
    public void StartMonitoring()
    {
        lock (_stateLock) { if (_isMonitoring || _disposed) return; _isMonitoring = true; }
        LogMessage?.Invoke("HID monitoring started.");
        _ = Task.Run(async () =>
        {
            while (_isMonitoring && !_disposed)
            {
                try { if (_hidStream == null) await InitHidAsync(); }
                catch (Exception ex) { LogMessage?.Invoke("Monitor Error: " + ex.Message); }
                await Task.Delay(3000);
            }
        });
    }

    /// <summary>
    /// Closes the handle under the lock but raises ConnectionChanged outside it. The background
    /// loop notices the cleared flag at its next check, after its current delay.
    /// </summary>
    public void StopMonitoring()
    {
        lock (_stateLock)
        {
            if (!_isMonitoring) return;
            _isMonitoring = false;
            CloseHidInternal();
        }

        ConnectionChanged?.Invoke(false);
        LogMessage?.Invoke("HID monitoring stopped.");
    }

    /// <summary>
    /// The whole open sequence runs on the thread pool under _stateLock, so it cannot interleave
    /// with a close. It returns at once when disposed or already open, and a missing device simply
    /// leaves the fields null for the next monitor pass.
    /// </summary>
    private async Task InitHidAsync()
    {
        await Task.Run(() =>
        {
            lock (_stateLock)
            {
                if (_disposed || _hidStream != null) return;
                try
                {
                    _hidDevice = DeviceList.Local
                        .GetHidDevices(TargetVid, TargetPid)
                        .FirstOrDefault();
                    if (_hidDevice == null) return;

                    // A failed TryOpen leaves both fields null so the monitor retries on its next
                    // pass.
                    if (_hidDevice.TryOpen(out _hidStream))
                    {
                        // An infinite read timeout makes the listener block until data arrives or
                        // the handle fails. The 3000 ms write timeout makes a stuck write throw
                        // TimeoutException, which TryWriteHidAsync reports as false.
                        _hidStream.ReadTimeout = -1;
                        _hidStream.WriteTimeout = 3000;
                        _isListening = true;
                        // A new HID link ends any earlier switch to USB storage.
                        IsSwitchingToUsb = false;

                        // Start listening at once so replies such as the firmware version (0x05) are received.
                        _ = Task.Run(StartListeningToDevice);

                        LogMessage?.Invoke("HID OPEN SUCCESS");
                        ConnectionChanged?.Invoke(true);

                        // Run the disk init handshake once per HID connection when the firmware is already known to be V3 or above.
                        _diskInitStarted = 0;
                        // The version can survive a close while the USB device stays connected, so
                        // V3 disk init may start right away; otherwise it starts when the 0x05
                        // reply is parsed.
                        var initVersion = DeviceFirmwareVersion;
                        if (FirmwareProfile.IsV3OrAbove(initVersion))
                            StartDiskInitOnce();
                        // Asks for the version up to three times, waiting up to 15 × 100 ms = 1.5
                        // s after each request, and stops early once a version is known or
                        // listening ends.
                        _ = Task.Run(async () =>
                        {
                            for (int attempt = 0; attempt < 3; attempt++)
                            {
                                if (!string.IsNullOrEmpty(DeviceFirmwareVersion) || !_isListening) break;
                                await SendGetVersionAsync();
                                // Wait for the reply, until success or timeout/disconnect.
                                for (int wait = 0; wait < 15 && string.IsNullOrEmpty(DeviceFirmwareVersion) && _isListening; wait++)
                                    await Task.Delay(100);
                            }
                        });

                        // Cached weather is pushed again on reopen only when the last close was a
                        // normal loss; after a USB switch the flag is left as it was, so nothing
                        // is resent here.
                        if (_pendingEntries?.Count > 0 && _needsFreshWeatherOnReconnect)
                            TriggerSendAfterDataReady();
                    }
                    else
                    {
                        _hidStream = null;
                        _hidDevice = null;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage?.Invoke("Init HID Error: " + ex.Message);
                }
            }
        });
    }

    /// <summary>
    /// Runs on its own task and blocks in Read. Each report is copied to its exact length before
    /// DataReceived and parsing. Any read exception while listening counts as a disconnect: the
    /// handle is closed and ConnectionChanged(false) is raised. If listening was already cleared by
    /// a close, the loop just exits.
    /// </summary>
    private void StartListeningToDevice()
    {
        if (_hidStream == null) return;

        var buffer = new byte[64];
        while (_isListening)
        {
            try
            {
                int count = _hidStream.Read(buffer, 0, buffer.Length);
                if (count > 0 && _isListening)
                {
                    // The copy is needed because the same 64-byte buffer is reused for the next
                    // read.
                    var receivedData = buffer.Take(count).ToArray();
                    DataReceived?.Invoke(receivedData);
                    ParseIncomingPacket(receivedData);
                }
            }
            catch
            {
                if (!_isListening) break;
                LogMessage?.Invoke("HID disconnected.");
                lock (_stateLock) { CloseHidInternal(); }
                ConnectionChanged?.Invoke(false);
                break;
            }
        }
    }

    /// <summary>
    /// Looks for the 0x5A header in the first three bytes and needs header, length, command and
    /// status after it. For example, 00 5A 0A 07 01 … gives start = 1, cmd 0x07 and status 0x01.
    /// The generic ACK check runs first, so a reply can both complete a pending ACK and reach its
    /// specific handler. Parse errors are logged and swallowed so the listener keeps running.
    /// </summary>
    private void ParseIncomingPacket(byte[] data)
    {
        try
        {
            int start = -1;
            for (int i = 0; i < Math.Min(data.Length, 3); i++)
                if (data[i] == 0x5A) { start = i; break; }
            if (start < 0 || data.Length < start + 4) return;

            byte unitLen = data[start + 1];
            byte cmd = data[start + 2];
            byte status = data[start + 3];

            if (status == 0x01 && cmd == _ackCmd)
                _ackTcs?.TrySetResult(true);

            // After the status come disk, home type and home total. The state bytes run from
            // start+7 up to start+unitLen, capped at the report length. For example, with start =
            // 1 and unitLen = 0x0A, state is data[8..11], three bytes; if unitLen ends before
            // start+7, state is empty.
            if (cmd == 0x07 && status == 0x01 && data.Length >= start + 7)
            {
                int stateStart = start + 7;
                int stateEnd = Math.Min(data.Length, start + unitLen);
                byte[] state = stateEnd > stateStart ? data[stateStart..stateEnd] : Array.Empty<byte>();
                var info = new HomeTypeInfo(data[start + 4], data[start + 5], data[start + 6], state);
                LogMessage?.Invoke($"Polling return: Disk={info.Disk}, HomeType={info.HomeType}, HomeTotal={info.HomeTotal}");
                _pollTcs?.TrySetResult(info);
            }
            else if (cmd == 0x08)
            {
                // Any status other than 0x01 completes the switch waiter with false.
                LogMessage?.Invoke($"Switch Home Type return: Status=0x{status:X2}");
                _switchTcs?.TrySetResult(status == 0x01);
            }
            else if (cmd == 0x05)
            {
                // Takes the 16 ASCII bytes after the status and trims trailing NULs and spaces;
                // shorter reports are ignored. A V3 or newer version starts the disk handshake,
                // which runs at most once per connection.
                int off = start + 4;
                if (data.Length >= off + 16)
                {
                    var ver = System.Text.Encoding.ASCII.GetString(data, off, 16).TrimEnd('\0', ' ');
                    DeviceFirmwareVersion = ver;
                    LogMessage?.Invoke("Firmware version received: " + ver);
                    FirmwareVersionReceived?.Invoke(ver);
                    if (FirmwareProfile.IsV3OrAbove(ver))
                        StartDiskInitOnce();
                }
            }
        }
        catch (Exception ex) { LogMessage?.Invoke("ParseIncomingPacket error: " + ex.Message); }
    }

    /// <summary>
    /// Takes the stream under the lock and quietly returns when there is none. The report is a zero
    /// report id, 0x5A, length 4, the command and the status byte, with the remaining 28 bytes left
    /// zero. A write timeout goes to HandleWriteTimeout; any other exception is only logged, so
    /// callers cannot tell the command failed.
    /// </summary>
    public async Task SendCommandAsync(byte cmd, byte status = 0x00)
    {
        HidStream local;
        lock (_stateLock) { local = _hidStream; }
        if (local == null) return;

        byte[] packet = new byte[33];
        packet[0] = 0x00; packet[1] = 0x5A; packet[2] = 0x04; packet[3] = cmd; packet[4] = status;

        try
        {
            if (!await TryWriteHidAsync(local, packet))
            {
                HandleWriteTimeout($"CMD 0x{cmd:X2}");
                return;
            }
            LogMessage?.Invoke($"TX CMD: {BitConverter.ToString(packet, 0, 33)}");
            DataSent?.Invoke(packet);
        }
        catch (Exception ex) { LogMessage?.Invoke("Send CMD Error: " + ex.Message); }
    }

    public Task SendPairingAsync() => SendCommandAsync(0x01);

    public Task SendStorageAsync()
    {
        // On non-V3 firmware the storage command switches the device to USB; mark it so the HID close keeps the weather state.
        if (!FirmwareProfile.IsV3) IsSwitchingToUsb = true;
        // The flag is set before the command is sent, so it is already in place when the device
        // drops the HID link to switch.
        return SendCommandAsync(0x02);
    }

    // --- Send a command and wait with timeout for 5A <len> <cmd> 01; retry up to retries times, returns false when still missing so the caller can degrade gracefully ---
    private async Task<bool> SendCmdWithAckAsync(byte cmd, int timeoutMs = 500, int retries = 3)
    {
        // Each attempt installs a fresh completion source before sending, so a fast reply cannot
        // arrive unmatched. The loop also stops when listening ends. With the defaults it waits at
        // most about 3 × 500 ms before returning false, and the slot is reset to 0xFF on both
        // outcomes.
        for (int attempt = 0; attempt < retries && _isListening; attempt++)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ackTcs = tcs; _ackCmd = cmd;
            await SendCommandAsync(cmd);
            if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) == tcs.Task)
            { _ackCmd = 0xFF; return true; }
        }
        _ackCmd = 0xFF;
        return false;
    }

    // --- Run the 0x02 / 0x0A disk init handshake at most once per HID connection, under the disk command lock ---
    private void StartDiskInitOnce()
    {
        // Exchange returns the previous value, so only the first caller after each open starts the
        // task.
        if (Interlocked.Exchange(ref _diskInitStarted, 1) == 1) return;
        _ = Task.Run(RunStartupDiskInitAsync);
    }

    /// <summary>
    /// Holds _diskCmdLock so its ACK waits cannot overlap other flow commands. 0x0A is sent only
    /// after 0x02 is acknowledged, and each gets up to five 500 ms attempts.
    /// </summary>
    private async Task RunStartupDiskInitAsync()
    {
        await _diskCmdLock.WaitAsync();
        try
        {
            // Send 0x02 and only after its ACK send 0x0A.
            if (!await SendCmdWithAckAsync(0x02, 500, 5)) return;
            await SendCmdWithAckAsync(0x0A, 500, 5);
        }
        finally { _diskCmdLock.Release(); }
    }

    // --- Manual disk open/close (open=true sends 0x09, false sends 0x0A); returns false on non-V3 firmware, when disconnected or timed out ---
    public async Task<bool> SetDiskStateAsync(bool open)
    {
        if (!FirmwareProfile.IsV3) return false;
        if (!IsConnected) return false;
        await _diskCmdLock.WaitAsync();
        // Returns true only when the device acknowledges 0x09 or 0x0A within three 500 ms
        // attempts.
        try { return await SendCmdWithAckAsync(open ? (byte)0x09 : (byte)0x0A, 500, 3); }
        finally { _diskCmdLock.Release(); }
    }

    // --- Blocking wait (up to timeoutMs) for the disk close command (0x0A) to be sent, e.g. before the app closes ---
    public void SendDiskCloseBlocking(int timeoutMs = 800)
    {
        if (!FirmwareProfile.IsV3) return;
        // Sends 0x0A without waiting for an ACK and without _diskCmdLock. It returns after
        // timeoutMs even if the send is still running.
        try { Task.Run(SendDiskCloseAsync).Wait(timeoutMs); }
        catch { /* app closing, swallow exception to never block UI */ }
    }

    // --- Flow command with ACK, serialized with the disk commands via _diskCmdLock ---
    private async Task<bool> SendFlowCmdWithAckAsync(byte cmd, int timeoutMs, int retries)
    {
        // Returns false at once when no handle is open; otherwise it waits its turn behind any
        // disk command before sending.
        if (!IsConnected) return false;
        await _diskCmdLock.WaitAsync();
        try { return await SendCmdWithAckAsync(cmd, timeoutMs, retries); }
        finally { _diskCmdLock.Release(); }
    }

    // --- Recovery end (0x0B) and firmware reload (0x0C) ---
    public Task<bool> SendRecoveryEndAsync() => SendFlowCmdWithAckAsync(0x0B, InitialBurstIntervalMs, 3);
    /// <summary>
    /// Recovery end and reload wait up to 1000 ms per attempt, three attempts.
    /// </summary>
    public Task<bool> SendReloadFwAsync() => SendFlowCmdWithAckAsync(0x0C, InitialBurstIntervalMs, 3);

    // --- Cancel firmware update (0x0D) ---
    public Task<bool> SendFwUpdateCancelAsync() => SendFlowCmdWithAckAsync(0x0D, 500, 3);

    // --- OTA start (0x03) / recovery (0x04) with ACK ---
    public Task<bool> SendOtaWithAckAsync() => SendFlowCmdWithAckAsync(0x03, InitialBurstIntervalMs, 3);
    public Task<bool> SendRecoveryWithAckAsync() => SendFlowCmdWithAckAsync(0x04, InitialBurstIntervalMs, 3);

    /// <summary>
    /// These fire-and-forget forms send the same commands as the ACK variants above without waiting
    /// for a reply.
    /// </summary>
    public Task SendOtaAsync() => SendCommandAsync(0x03);
    public Task SendRecoveryAsync() => SendCommandAsync(0x04);
    /// <summary>
    /// The reply is not awaited here; ParseIncomingPacket stores it in DeviceFirmwareVersion and
    /// raises FirmwareVersionReceived.
    /// </summary>
    public Task SendGetVersionAsync() => SendCommandAsync(0x05);

    // --- Request the firmware version (0x05) and wait with timeout for the reply; null when disconnected or timed out ---
    public async Task<string> QueryFirmwareVersionAsync(int timeoutMs = 2000)
    {
        // The temporary handler is attached before the request goes out, so a fast reply is not
        // missed. Any 0x05 reply in the window completes it, including one asked for elsewhere. It
        // returns null when disconnected or when nothing arrives within timeoutMs.
        if (!IsConnected) return null;
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(string v) => tcs.TrySetResult(v);
        FirmwareVersionReceived += Handler;
        try
        {
            await SendGetVersionAsync();
            return await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) == tcs.Task ? tcs.Task.Result : null;
        }
        finally { FirmwareVersionReceived -= Handler; }
    }

    /// <summary>
    /// Sends the same 0x09 command as SendDiskOpenAsync but without the firmware check.
    /// </summary>
    public Task SendUnmountAsync() => SendCommandAsync(0x09);

    // --- Disk open/close commands (V3 only): 09 = disk open, 0A = disk close. No-op on other firmware ---
    public Task SendDiskOpenAsync() => FirmwareProfile.IsV3 ? SendCommandAsync(0x09) : Task.CompletedTask;
    public Task SendDiskCloseAsync() => FirmwareProfile.IsV3 ? SendCommandAsync(0x0A) : Task.CompletedTask;

    /// <summary>
    /// Installing a new waiter replaces any earlier one, so an overlapping earlier poll can only
    /// time out. The finally step clears the slot only if it still holds this waiter, leaving a
    /// newer poll's waiter in place. The result is null on disconnect or timeout.
    /// </summary>
    public async Task<HomeTypeInfo> PollHomeTypeAsync(int timeoutMs = 2000)
    {
        if (!IsConnected) return null;
        var tcs = new TaskCompletionSource<HomeTypeInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref _pollTcs, tcs);
        try
        {
            await SendPollingAsync();
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
            if (completed != tcs.Task)
            {
                LogMessage?.Invoke("Polling return timeout.");
                return null;
            }
            return tcs.Task.Result;
        }
        finally { Interlocked.CompareExchange(ref _pollTcs, null, tcs); }
    }

    /// <summary>
    /// Returns null when disconnected or on timeout, true when the device answers with status 0x01,
    /// and false for any other status.
    /// </summary>
    public async Task<bool?> SwitchHomeTypeWithResultAsync(byte homeType, int timeoutMs = 3000)
    {
        if (!IsConnected) return null;
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref _switchTcs, tcs);
        try
        {
            await SendSwitchHomeTypeAsync(homeType);
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
            if (completed != tcs.Task)
            {
                LogMessage?.Invoke("Switch Home Type return timeout.");
                return null;
            }
            return tcs.Task.Result;
        }
        finally { Interlocked.CompareExchange(ref _switchTcs, null, tcs); }
    }

    public Task SendPollingAsync() => SendCommandAsync(0x07);
    /// <summary>
    /// The requested home type travels in the status byte of the command report.
    /// </summary>
    public Task SendSwitchHomeTypeAsync(byte homeType) => SendCommandAsync(0x08, homeType);

    // ===== Query-time hourly timer + burst-once data cache =====
    public void SetWeatherData(IList<WeatherEntry> entries)
    {
        // Null or empty input only stops the hourly timer and keeps the previous cache. Otherwise
        // the first six entries are cached. With no open handle they wait for the reconnect path
        // in InitHidAsync.
        if (entries == null || entries.Count == 0) { StopHourlyTimer(); return; }
        lock (_stateLock) { _pendingEntries = entries.Take(MaxWeatherEntries).ToList(); }
        HidStream local;
        lock (_stateLock) { local = _hidStream; }
        if (local != null) TriggerSendAfterDataReady();
    }

    /// <summary>
    /// The first trigger on a connection always starts the burst, even if it matches the last data;
    /// the duplicate check still records its signature. Later triggers with the same data inside 2
    /// s are skipped; any other trigger sends at once and re-arms the hourly timer from the current
    /// time.
    /// </summary>
    private void TriggerSendAfterDataReady()
    {
        // Take the duplicate check and burst state in one lock.
        bool firstTime, duplicate;
        lock (_stateLock)
        {
            duplicate = IsDuplicateTrigger_NoLock();
            firstTime = !_initialBurstDone;
            if (firstTime) { _initialBurstDone = true; _needsMinuteSync = true; }
        }

        if (firstTime) { StartInitialBurstSend(); return; }
        if (duplicate) { LogMessage?.Invoke("Duplicate weather push within 2s (same data) — skipped."); return; }
        _ = SendNowAsync();
        ArmHourlyTimer();
    }

    /// <summary>
    /// Must be called with _stateLock held. A trigger is a duplicate only if its signature matches
    /// and less than 2000 ms have passed. Skipped triggers do not move the timestamp, so the window
    /// counts from the last accepted push. For example, same data 1.5 s later is skipped, and 2.5 s
    /// later it is sent and becomes the new reference.
    /// </summary>
    private bool IsDuplicateTrigger_NoLock()
    {
        var sig = BuildEntriesSignature(_pendingEntries);
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        double elapsedMs = (now - _lastTriggerTimestamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        bool dup = _lastTriggerSignature != null && _lastTriggerSignature == sig && elapsedMs < DuplicateTriggerWindowMs;
        if (!dup) { _lastTriggerSignature = sig; _lastTriggerTimestamp = now; }
        return dup;
    }

    /// <summary>
    /// Called on each hourly send, so the same data pushed through SetWeatherData within 2 s
    /// afterwards counts as a duplicate.
    /// </summary>
    private void RecordTrigger()
    {
        lock (_stateLock)
        {
            _lastTriggerSignature = BuildEntriesSignature(_pendingEntries);
            _lastTriggerTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// TimeZoneId is not part of the key, so two lists that differ only in zone id match; an empty
    /// or missing list gives an empty string.
    /// </summary>
    private static string BuildEntriesSignature(List<WeatherEntry> entries)
    {
        if (entries == null || entries.Count == 0) return string.Empty;
        return string.Join("|", entries.Select(e => $"{e.UtcOffsetHours},{e.UtcOffsetMinutes},{e.TempCelsius},{e.TempFahrenheit},{e.LocationName},{e.LocationAbbr}"));
    }

    /// <summary>
    /// Trace: the count starts at 5 and the immediate send leaves 4. Ticks at 1, 2, 3 and 4 s send
    /// and bring it to 0, and the tick at 5 s stops the burst and arms the hourly timer. A tick
    /// whose send is skipped because _txLock is busy still uses up one count.
    /// </summary>
    private void StartInitialBurstSend()
    {
        StopBurstTimer();
        _burstRemaining = InitialBurstSendCount;
        LogMessage?.Invoke($"Initial weather data ready — sending cached data {InitialBurstSendCount}x @ {InitialBurstIntervalMs}ms, no re-fetch from API during this window.");

        _ = SendNowAsync(); // first immediate
        _burstRemaining--;

        _burstTimer = new Timer(async _ =>
        {
            if (_burstRemaining <= 0) { StopBurstTimer(); ArmHourlyTimer(); return; }
            await SendNowAsync();
            _burstRemaining--;
        }, null, InitialBurstIntervalMs, InitialBurstIntervalMs);
    }
    private void StopBurstTimer() { _burstTimer?.Dispose(); _burstTimer = null; }

    /// <summary>
    /// The blocking write runs on the thread pool. Only TimeoutException becomes false; other
    /// exceptions reach the caller. A successful write resets the consecutive-timeout count.
    /// </summary>
    private async Task<bool> TryWriteHidAsync(HidStream stream, byte[] packet)
    {
        bool ok = await Task.Run(() =>
        {
            try { stream.Write(packet, 0, 33); return true; }
            catch (TimeoutException) { return false; }
        });
        if (ok) Interlocked.Exchange(ref _consecutiveWriteTimeouts, 0);
        return ok;
    }

    // Counts consecutive write timeouts; after MaxConsecutiveWriteTimeouts the handle is closed so the monitor reopens it.
    private void HandleWriteTimeout(string what)
    {
        // Example: the first timeout logs Consecutive=1. A second one in a row reaches 2, resets
        // the count to 0, closes the handle and raises ConnectionChanged(false) so the monitor
        // reopens it.
        int n = Interlocked.Increment(ref _consecutiveWriteTimeouts);
        LogMessage?.Invoke($"{what}: HID write timed out (3000 ms), device did not accept data in time (busy / not ready). Consecutive={n}");
        if (n >= MaxConsecutiveWriteTimeouts)
        {
            Interlocked.Exchange(ref _consecutiveWriteTimeouts, 0);
            LogMessage?.Invoke("HID write timed out repeatedly, closing handle to reconnect.");
            lock (_stateLock) { CloseHidInternal(); }
            ConnectionChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Copies the entry list and takes the stream under the lock. ToList copies only the list, so
    /// the offset refresh below also updates the cached WeatherEntry objects. A push that cannot
    /// take _txLock at once is logged and dropped.
    /// </summary>
    public async Task SendNowAsync()
    {
        if (!_txLock.Wait(0)) { LogMessage?.Invoke("TX is busy, skipping overlapping request."); return; }
        try
        {
        List<WeatherEntry> entries;
        HidStream stream;
        lock (_stateLock) { entries = _pendingEntries?.ToList(); stream = _hidStream; }
        if (entries == null || entries.Count == 0 || stream == null) return;

        // Taken once so every group in the push gets its location time from the same moment.
        var localNow = DateTime.Now;

        // Recalculate UTC offsets from TimeZoneId using the current time (handles DST switches and timezone changes)
        RefreshUtcOffsets(entries, DateTimeOffset.UtcNow);

        for (int i = 0; i < entries.Count; i++)
        {
            bool isFirst = i == 0;
            bool isLast = i == entries.Count - 1;
            byte[] packet = BuildWeatherPacket(entries[i], (byte)(i + 1), isFirst, isLast, localNow);
            // The first failed write ends the push; the remaining groups are not sent.
            if (!await TryWriteHidAsync(stream, packet))
            {
                HandleWriteTimeout("Weather TX");
                SendError?.Invoke("Operation timed out (3000 ms).");
                return;
            }
            LogMessage?.Invoke($"TX WEATHER group{i + 1}: {BitConverter.ToString(packet, 0, 33)}");
            DataSent?.Invoke(packet);
            // The delay falls only between groups, never after the last one.
            if (!isLast) await Task.Delay(WeatherPacketDelayMs);
        }
        }
        catch (ObjectDisposedException)
        {
            // A stream disposed mid-push by another thread is handled like a lost link.
            LogMessage?.Invoke("HID stream disposed, will reconnect.");
            lock (_stateLock) { CloseHidInternal(); }
            ConnectionChanged?.Invoke(false);
        }
        catch (Exception ex) { LogMessage?.Invoke("Weather TX Error: " + ex.Message); SendError?.Invoke(ex.Message); }
        finally { _txLock.Release(); }
    }

    /// <summary>
    /// Entries whose zone id cannot be resolved keep their stored offset. Minutes are stored
    /// without sign, and the sign lives in the hours; for example, −03:30 becomes Hours = −3 and
    /// Minutes = 30.
    /// </summary>
    private static void RefreshUtcOffsets(List<WeatherEntry> entries, DateTimeOffset utcNow)
    {
        foreach (var entry in entries)
        {
            var tz = TimeService.TryGetTimeZone(entry.TimeZoneId);
            if (tz != null)
            {
                var offset = tz.GetUtcOffset(utcNow);
                entry.UtcOffsetHours = offset.Hours;
                entry.UtcOffsetMinutes = (byte)Math.Abs(offset.Minutes);
            }
        }
    }

    /// <summary>
    /// Layout: report id 0, header 0x5A, length 0x20, command 0x06, group id, signed UTC hours,
    /// offset minutes, signed Celsius, 16 name bytes at 8–23, 3 abbreviation bytes at 24–26,
    /// location year, month, day, hour and minute at 27–31, and the end marker at 32.
    /// </summary>
    private static byte[] BuildWeatherPacket(WeatherEntry entry, byte groupId, bool isFirst, bool isLast, DateTime localNow)
    {
        byte[] packet = new byte[33];
        packet[0] = 0x00; packet[1] = 0x5A; packet[2] = 0x20; packet[3] = 0x06; packet[4] = groupId;
        packet[5] = (byte)(sbyte)entry.UtcOffsetHours;
        packet[6] = (byte)Math.Clamp((int)entry.UtcOffsetMinutes, 0, 59);
        // Temperatures outside −128..127 are pinned to the nearest bound before being stored as a
        // signed byte.
        packet[7] = (byte)(sbyte)Math.Clamp(entry.TempCelsius, -128, 127);

        var nameBytes = System.Text.Encoding.UTF8.GetBytes(entry.LocationName ?? "");
        // The UTF-8 name is cut at 16 bytes, and shorter names are padded with zeros.
        for (int n = 0; n < 16; n++) packet[8 + n] = n < nameBytes.Length ? nameBytes[n] : (byte)0x00;

        // A null abbreviation becomes "---". Others are padded or cut to three characters and
        // upper-cased, e.g. "ny" becomes "NY ".
        var abbrBytes = System.Text.Encoding.ASCII.GetBytes((entry.LocationAbbr ?? "---").PadRight(3).Substring(0, 3).ToUpper());
        for (int a = 0; a < 3; a++) packet[24 + a] = abbrBytes[a];

        // The minutes take the sign of the hours, e.g. −3 h 30 m gives −210 and +5 h 45 m gives
        // 345. The location time is the current UTC time shifted by that offset.
        int totalOffsetMinutes = entry.UtcOffsetHours * 60 + (entry.UtcOffsetHours < 0 ? -entry.UtcOffsetMinutes : entry.UtcOffsetMinutes);
        var locationTime = localNow.ToUniversalTime().AddMinutes(totalOffsetMinutes);
        packet[27] = (byte)(locationTime.Year % 100);
        packet[28] = (byte)locationTime.Month;
        packet[29] = (byte)locationTime.Day;
        packet[30] = (byte)locationTime.Hour;
        packet[31] = (byte)locationTime.Minute;

        if (isLast) packet[32] = 0xA5; // end marker on the last group
        return packet;
    }

    // Hourly resend of the cached entries, aligned to the next full hour; UTC offsets are recalculated on each send.
    private void ArmHourlyTimer()
    {
        // Replaces any running timer. Example: armed at 14:37:20, the first tick comes after 22
        // min 40 s at 15:00, then every hour.
        StopHourlyTimer();
        var now = DateTime.Now;
        var nextHour = now.Date.AddHours(now.Hour + 1);
        var firstDelay = nextHour - now;
        _hourlyTimer = new Timer(async _ => await OnHourlyTickAsync(), null, (long)firstDelay.TotalMilliseconds, (long)TimeSpan.FromHours(1).TotalMilliseconds);
        LogMessage?.Invoke($"HID timer armed → next send {nextHour:HH:mm}");
    }
    private void StopHourlyTimer() { _hourlyTimer?.Dispose(); _hourlyTimer = null; }
    private async Task OnHourlyTickAsync()
    {
        LogMessage?.Invoke("Hourly tick — sending cached locations with recalculated time zone/time.");
        // Recording first makes a SetWeatherData call with the same data right after this tick
        // count as a duplicate.
        RecordTrigger();
        await SendNowAsync();
    }

    // Clears only the cached firmware version; the duplicate-trigger signature is kept.
    public void ClearFirmwareVersionCache()
    {
        // With the version cleared, the next open queries it again, and V3 disk init waits for
        // that reply.
        DeviceFirmwareVersion = null;
    }

    /// <summary>
    /// Callers must hold _stateLock. Listening is cleared before the stream is closed so the
    /// listener treats its read failure as an intended stop, and both timers are stopped so no send
    /// runs against a closed handle.
    /// </summary>
    private void CloseHidInternal()
    {
        _isListening = false;
        StopHourlyTimer();
        StopBurstTimer();
        // While switching to USB, keep the burst and trigger state.
        if (!IsSwitchingToUsb)
        {
            _initialBurstDone = false; // reset burst on HID disconnect
            _needsFreshWeatherOnReconnect = true; // normal HID losses require resending weather when connection is restored.
            _lastTriggerSignature = null;
            _needsMinuteSync = false;
        }
        // Close and dispose errors are ignored so the fields below are always cleared.
        try { _hidStream?.Close(); } catch { }
        try { _hidStream?.Dispose(); } catch { }
        _hidStream = null; _hidDevice = null;

        // Keep the firmware version while the USB device is connected.
        if (!UsbDeviceManager.Instance.IsConnected)
            DeviceFirmwareVersion = null;
    }

    /// <summary>
    /// Setting _disposed stops the monitor loop and blocks new opens; unlike StopMonitoring, this
    /// does not raise ConnectionChanged.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_stateLock) { CloseHidInternal(); }
    }
}
