using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using MELLEBEX.Services;

namespace MELLEBEX.ViewModels;

/// <summary>
/// The device page's state: the firmware version, the update check and the texts of the update
/// and recovery flows, plus the storage of the dock's USB volume shown in the sidebar.
/// PropertyChanged may be raised on any thread; the pages marshal.
/// </summary>
public class DeviceViewModel : ViewModelBase
{
    private bool _isCheckingUpdate;
    private string _updateErrorMessage = "";
    private string _updateStatusText = "";
    private bool? _updateAvailable;
    private bool _isConnected;
    private bool _hasMountPoint;
    private string _availableFormatted = "";
    private string _totalFormatted = "";
    private double _usedFraction;

    public DeviceViewModel()
    {
        App.Hid.FirmwareVersionReceived += _ => OnPropertyChanged(nameof(FirmwareVersion));
        FirmwareUpdateService.FlowFinished += () => OnPropertyChanged(nameof(IsUpdating));
        UsbDeviceManager.Instance.PropertyChanged += OnUsbPropertyChanged;
        RefreshStorage();
    }

    /// <summary>The device firmware version: from HID, else from the USB side; null = unknown.</summary>
    public string? FirmwareVersion => FirmwareProfile.CurrentVersion;

    public bool IsCheckingUpdate
    {
        get => _isCheckingUpdate;
        private set => SetField(ref _isCheckingUpdate, value);
    }

    /// <summary>True while a firmware update or recovery flow runs.</summary>
    public bool IsUpdating => FirmwareUpdateService.IsFlowRunning;

    /// <summary>Empty = no error.</summary>
    public string UpdateErrorMessage
    {
        get => _updateErrorMessage;
        set => SetField(ref _updateErrorMessage, value);
    }

    public string UpdateStatusText
    {
        get => _updateStatusText;
        set => SetField(ref _updateStatusText, value);
    }

    /// <summary>Result of the last successful check; null = not known yet.</summary>
    public bool? UpdateAvailable
    {
        get => _updateAvailable;
        private set => SetField(ref _updateAvailable, value);
    }

    /// <summary>
    /// Asks the server whether a newer firmware exists for the device's version. Never throws:
    /// a failure is left in UpdateErrorMessage.
    /// </summary>
    public async Task CheckForUpdateAsync()
    {
        UpdateErrorMessage = "";
        IsCheckingUpdate = true;
        try
        {
            var result = await FirmwareUpdateService.Instance.CheckForUpdateAsync(FirmwareVersion, AuthManager.Instance.Token);
            switch (result.Status)
            {
                case FirmwareUpdateService.CheckResult.UpdateAvailable:
                    UpdateAvailable = true;
                    break;
                case FirmwareUpdateService.CheckResult.UpToDate:
                    UpdateAvailable = false;
                    break;
                case FirmwareUpdateService.CheckResult.NetworkError:
                    UpdateErrorMessage = result.ErrorMessage ?? "";
                    break;
            }
        }
        catch (Exception ex)
        {
            UpdateErrorMessage = ex.Message;
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    // ── Storage of the mounted USB volume ─────────────────────────────

    public bool IsConnected
    {
        get => _isConnected;
        private set => SetField(ref _isConnected, value);
    }

    public bool HasMountPoint
    {
        get => _hasMountPoint;
        private set => SetField(ref _hasMountPoint, value);
    }

    public string AvailableFormatted
    {
        get => _availableFormatted;
        private set => SetField(ref _availableFormatted, value);
    }

    public string TotalFormatted
    {
        get => _totalFormatted;
        private set => SetField(ref _totalFormatted, value);
    }

    /// <summary>Used / total, 0..1.</summary>
    public double UsedFraction
    {
        get => _usedFraction;
        private set => SetField(ref _usedFraction, value);
    }

    private void OnUsbPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UsbDeviceManager.FirmwareVersion))
            OnPropertyChanged(nameof(FirmwareVersion));
        RefreshStorage();
    }

    private void RefreshStorage()
    {
        var usb = UsbDeviceManager.Instance;
        var mp = usb.MountPoint;
        IsConnected = usb.IsConnected;
        HasMountPoint = mp != null;

        long total = 0, free = 0;
        if (mp != null)
        {
            try
            {
                var drive = new DriveInfo(mp);
                if (drive.IsReady)
                {
                    total = drive.TotalSize;
                    free = drive.AvailableFreeSpace;
                }
            }
            catch (Exception)
            {
                // The volume went away while it was read; it shows as empty until the next change.
            }
        }
        AvailableFormatted = FormatBytes(free);
        TotalFormatted = FormatBytes(total);
        UsedFraction = total > 0 ? Math.Clamp((double)(total - free) / total, 0, 1) : 0;
    }

    /// <summary>1536 → "1.5 KB"; 3 * 1024^3 → "3.0 GB".</summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int unit = 0;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return unit == 0
            ? bytes.ToString(CultureInfo.InvariantCulture) + " B"
            : value.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }
}
