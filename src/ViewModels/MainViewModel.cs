using System.Windows.Input;
using MELLEBEX.Models;
using MELLEBEX.Services;

namespace MELLEBEX.ViewModels;

/// <summary>
/// MainPage's shell state: the signed-in user, the selected section, the "no device" banner and
/// log-out. Device events arrive off the UI thread; the banner change is posted back to the thread
/// that created the view model, because MainPage's handler touches its toasts directly.
/// </summary>
public sealed class MainViewModel : ViewModelBase
{
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private bool _bannerDismissed;
    private SidebarItem _selected;

    public MainViewModel()
    {
        LogoutCommand = new RelayCommand(() => AuthManager.Instance.Logout());
        DismissBannerCommand = new RelayCommand(() =>
        {
            _bannerDismissed = true;
            OnPropertyChanged(nameof(ShowDeviceWarning));
        });

        App.Hid.ConnectionChanged += _ => OnConnectionChanged();
        UsbDeviceManager.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UsbDeviceManager.IsConnected)) OnConnectionChanged();
        };
    }

    public string UserDisplayName => AuthManager.Instance.CurrentUser?.Email ?? string.Empty;

    /// <summary>Neither the HID link nor the USB disk is there, and the banner was not dismissed.</summary>
    public bool ShowDeviceWarning =>
        !_bannerDismissed && !App.Hid.IsConnected && !UsbDeviceManager.Instance.IsConnected;

    public SidebarItem Selected
    {
        get => _selected;
        set => SetField(ref _selected, value);
    }

    /// <summary>Signs out; MainWindow then shows the login page.</summary>
    public ICommand LogoutCommand { get; }

    /// <summary>Hides the banner until the next connection change.</summary>
    public ICommand DismissBannerCommand { get; }

    private void OnConnectionChanged()
    {
        _bannerDismissed = false;
        if (_uiContext == null || SynchronizationContext.Current == _uiContext)
            OnPropertyChanged(nameof(ShowDeviceWarning));
        else
            _uiContext.Post(_ => OnPropertyChanged(nameof(ShowDeviceWarning)), null);
    }
}
