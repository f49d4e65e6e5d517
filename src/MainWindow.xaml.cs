/*
 * Sets up the main window: a native subclass enforces a DPI-scaled 1024 x 710 minimum size, a
 * custom dark title bar is applied, and the window is sized and centered on its display. Closing
 * hides the window to the tray unless ExitApplication has started, which tears down the HID
 * device, the tray icon and the app, with a 3-second forced-exit fallback. Changes to
 * authentication route the frame between the login page and the main page, and start or stop HID
 * monitoring. Visibility and device-connect events reach the main page only while it is shown.
 * Launch at login is stored as a value under the current user's Run registry key, and it is forced
 * on once on an upgrade that crosses a version threshold.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Input;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using H.NotifyIcon;
using Microsoft.Win32;
using Microsoft.Windows.Globalization;

namespace MELLEBEX
{
    public sealed partial class MainWindow : Window
    {
        // ── Window references ──
        private AppWindow? _appWindow;

        // ── Window subclass (WM_GETMINMAXINFO for min size) ──
        private SUBCLASSPROC? _subClassDelegate;

        // ── Exit state ──
        private volatile bool _isExiting;
        /// <summary>
        /// Set to 1 by Interlocked.Exchange in ExitApplication, so only the first caller proceeds,
        /// even when exit is requested from two threads at once.
        /// </summary>
        private int _exitStarted;

        // ── Win32 P/Invoke ──
        private const int WM_GETMINMAXINFO = 0x0024;

        /// <summary>
        /// Installs WindowSubClass on the native window; the chain continues to the previous
        /// procedure through DefSubclassProc.
        /// </summary>
        [DllImport("comctl32.dll")]
        private static extern bool SetWindowSubclass(nint hWnd, SUBCLASSPROC pfnSubclass, nuint uIdSubclass, nint dwRefData);

        [DllImport("comctl32.dll")]
        private static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);

        /// <summary>
        /// Returns the window's DPI, which is 96 at 100 % scaling; it is used to scale the minimum
        /// track size.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetDpiForWindow(nint hwnd);

        /// <summary>
        /// Reports true when there is no AppWindow, so callers treat the window as visible in that
        /// case.
        /// </summary>
        internal bool IsWindowVisible => _appWindow?.IsVisible ?? true;

        // ── Tray commands ──
        public ICommand ShowWindowCommand { get; }
        public ICommand ToggleStartupCommand { get; }
        public ICommand ExitCommand { get; }

        public MainWindow()
        {
            this.InitializeComponent();

            // Disables the whole page frame while the overlay is shown, so input can't reach the
            // pages under it.
            ForceOverlay.ShownChanged += shown => RootFrame.IsEnabled = !shown;

            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (ver != null) { _ = $"v{ver.Major}.{ver.Minor}.{ver.Build}"; }

            // ── Set window title (hidden by default) ──
            this.Title = "DDockCompanion";

            // ── Get HWND + subclass for min size ──
            var hwnd = WindowNative.GetWindowHandle(this);
            // Kept in a field so the garbage collector can't collect the delegate while native
            // code still holds its function pointer; a local would become collectable once the
            // constructor returns.
            _subClassDelegate = WindowSubClass;
            // Uses subclass id 1 and no reference data; WindowSubClass sees every message for this
            // window from here on, including messages sent before it is first shown.
            SetWindowSubclass(hwnd, _subClassDelegate, 1, nint.Zero);
            Services.GoogleSignIn.SetWindow(hwnd);
            Services.AppleSignIn.SetWindow(hwnd);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            _appWindow = AppWindow.GetFromWindowId(windowId);

            if (_appWindow != null)
            {
                _appWindow.SetIcon("Assets/AppIcon.ico");
                // Closing is intercepted so the window hides to the tray, and Changed tracks
                // visibility transitions.
                _appWindow.Closing += AppWindow_Closing;
                _appWindow.Changed += AppWindow_Changed;
                // Seeds the tracked visibility so the first Changed event compares against the
                // real state rather than the field's default of true.
                _lastKnownVisible = _appWindow.IsVisible;

                // ── Extend content into title bar (custom title bar) ──
                ExtendsContentIntoTitleBar = true;
                // AppTitleBar becomes the drag region; it has to be set again whenever
                // ExtendsContentIntoTitleBar is cycled in ShowAndActivate.
                SetTitleBar(AppTitleBar);

                // ── Title bar colors ──
                _appWindow.TitleBar.BackgroundColor = Windows.UI.Color.FromArgb(255, 39, 39, 42);
                _appWindow.TitleBar.InactiveBackgroundColor = Windows.UI.Color.FromArgb(255, 39, 39, 42);
                // Caption buttons are transparent so the custom bar's color shows behind them;
                // only the hover and pressed states get a lighter gray.
                _appWindow.TitleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
                _appWindow.TitleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
                _appWindow.TitleBar.ButtonForegroundColor = Microsoft.UI.Colors.White;
                _appWindow.TitleBar.ButtonInactiveForegroundColor = Microsoft.UI.Colors.Gray;
                _appWindow.TitleBar.ButtonHoverForegroundColor = Microsoft.UI.Colors.White;
                _appWindow.TitleBar.ButtonPressedForegroundColor = Microsoft.UI.Colors.White;
                _appWindow.TitleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 63, 63, 70);
                _appWindow.TitleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(255, 63, 63, 70);

                // ── Allow resizing ──
                if (_appWindow.Presenter is OverlappedPresenter presenter)
                {
                    presenter.IsResizable = true;
                }

                // ── Set default window size ──
                var size = new Windows.Graphics.SizeInt32(1024, 710);
                // Size is in physical pixels, so at 125 % the subclass minimum of 1280 x 887 is
                // larger than this.
                _appWindow.Resize(size);

                // ── Center on the display ──
                var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                // With the primary-display fallback this is null only if no display is found; the
                // window then keeps its default position.
                if (displayArea != null)
                {
                    // Centers the window's actual size, which the DPI-scaled minimum may have
                    // enlarged, within the work area, which excludes the taskbar. For a 1920 x
                    // 1040 work area at 0,0 and 100 %: x = (1920 - 1024) / 2 = 448 and
                    // y = (1040 - 710) / 2 = 165.
                    var x = displayArea.WorkArea.X + (displayArea.WorkArea.Width - _appWindow.Size.Width) / 2;
                    var y = displayArea.WorkArea.Y + (displayArea.WorkArea.Height - _appWindow.Size.Height) / 2;
                    _appWindow.Move(new Windows.Graphics.PointInt32(x, y));
                }
            }

            // ── Staging environment banner ──
            UpdateStagingBanner();
            // The handler may run off the UI thread, so the banner update is marshalled through
            // the dispatcher queue.
            Services.AppConfig.ApiBaseUrlChanged += () =>
                DispatcherQueue.TryEnqueue(UpdateStagingBanner);

            // ── Device connection changed → auto-refresh ──
            App.Hid.ConnectionChanged += connected =>
                DispatcherQueue.TryEnqueue(() => OnHidConnectionChanged(connected));

            // HID log messages are not shown in the app
            App.Hid.LogMessage += msg => DispatcherQueue.TryEnqueue(() => { });

            // ── Wire up tray icon ──
            ShowWindowCommand = new RelayCommand(_ =>
                DispatcherQueue.TryEnqueue(() => ShowAndActivate()));

            // Queued on the UI dispatcher so that ExitApplication, which disposes the tray icon,
            // runs on the UI thread.
            ExitCommand = new RelayCommand(_ =>
                DispatcherQueue.TryEnqueue(ExitApplication));

            // Runs directly rather than through the dispatcher: it flips the menu check mark, then
            // writes the same state to the Run key.
            ToggleStartupCommand = new RelayCommand(_ =>
            {
                // Inverts the current check mark, so an unchecked item turns startup on.
                var newState = !StartupToggle.IsChecked;
                StartupToggle.IsChecked = newState;
                ToggleStartup(newState);
            });

            // Must run before the check state is read, because on an upgrade it may have just
            // written the Run value.
            EnsureStartupDefaultOnFirstRun();
            StartupToggle.IsChecked = IsStartupEnabled();

            // ── Sync tray menu state ──
            TrayMenu.Opening += (s, e) =>
            {
                // Reads the registry again each time the menu opens, so the check mark matches the
                // Run key even if it was changed elsewhere.
                StartupToggle.IsChecked = IsStartupEnabled();
            };

            // ── React to language changes ──
            Services.LanguageService.Instance.LanguageChanged += () =>
                DispatcherQueue.TryEnqueue(ApplyLanguage);

            // Picks the first page from the current authentication state; the handler below
            // repeats this whenever IsAuthenticated changes.
            RouteToStartPage();

            // React to login state changes
            Services.AuthManager.Instance.PropertyChanged += (s, e) =>
            {
                // Other property changes are ignored; only a login or a logout re-routes.
                if (e.PropertyName == nameof(Services.AuthManager.IsAuthenticated))
                    DispatcherQueue.TryEnqueue(RouteToStartPage);
            };
        }

        private void UpdateStagingBanner()
        {
            // Exact match ignoring case only, so any other value, including the same URL with a
            // trailing slash, hides the banner.
            var isStg = string.Equals(Services.AppConfig.ApiBaseUrl,
                "https://staging-account.almevik.com", StringComparison.OrdinalIgnoreCase);
            StagingBanner.Visibility = isStg ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ExitApplication()
        {
            // Second and later calls return at once, so the watchdog thread and the disposals run
            // only once.
            if (Interlocked.Exchange(ref _exitStarted, 1) == 1) return;
            // Set before anything is torn down, so any Closing event from here on lets the window
            // close instead of cancelling it.
            _isExiting = true;

            // Safety net: if any dispose blocks too long, force-exit after 3 s.
            new Thread(() => { Thread.Sleep(3000); Environment.Exit(0); }) { IsBackground = true }.Start();

            // Each teardown step is isolated so that a failure still lets the next one run; a
            // blocking close is sent to the device before its object is disposed.
            try { App.Hid.SendDiskCloseBlocking(800); } catch (Exception) { }
            try { App.Hid.Dispose(); } catch (Exception) { }
            try { TrayIcon.Dispose(); } catch (Exception) { }
            // If the framework exit throws, the process is ended directly.
            try { Microsoft.UI.Xaml.Application.Current.Exit(); }
            catch (Exception) { Environment.Exit(0); }
        }

        private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            // During exit the close goes ahead normally.
            if (_isExiting) return;

            // Cancel close and hide to tray instead
            args.Cancel = true;
            // The window is hidden rather than destroyed, so ShowWindowCommand or a second launch
            // can bring it back.
            _appWindow?.Hide();
        }

        // ── Window visibility change tracking ──
        private bool _lastKnownVisible = true;

        private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
        {
            // Size, position and other changes are ignored.
            if (!args.DidVisibilityChange) return;

            bool nowVisible = sender.IsVisible;
            bool wasVisible = _lastKnownVisible;
            _lastKnownVisible = nowVisible;

            // Continues only when the window was hidden and is now visible; hiding, and repeated
            // visible events, return here.
            if (!(nowVisible && !wasVisible)) return;
            Services.ForceUpdateManager.Instance.OnWindowBecameVisible();

            // Notify the currently-displayed page.
            DispatcherQueue.TryEnqueue(() =>
            {
                // Only MainPage is notified; any other page in the frame gets nothing.
                if (RootFrame.Content is Pages.MainPage mainPage)
                    mainPage.OnWindowBecameVisible();
            });
        }

        // ── Language re-apply ──
        private void ApplyLanguage()
        {
            // A missing resource or a failure aborts the rest silently, and any texts already set
            // before the failure keep their new values.
            try
            {
                var loader = new Microsoft.Windows.ApplicationModel.Resources.ResourceLoader();
                MenuOpenAppItem.Text = loader.GetString("Menu_OpenApp/Text");
                StartupToggle.Text = loader.GetString("Menu_Startup/Text");
                MenuExitItem.Text = loader.GetString("Menu_Exit/Text");
                ForceOverlay.ApplyLanguage();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Entry point for another launch of the app to bring this window forward.
        /// </summary>
        public void ShowFromAnotherInstance() => ShowAndActivate();

        private void ShowAndActivate()
        {
            if (_appWindow == null) return;

            _appWindow.Show();

            // Restores only when minimized, so a maximized window keeps its state.
            if (_appWindow.Presenter is OverlappedPresenter presenter &&
                presenter.State == OverlappedPresenterState.Minimized)
            {
                presenter.Restore();
            }

            // When Hide() is called, the TitleBar's inner canvas moves off-screen
            // and WM_NCCALCSIZE re-expands the client area to cover our header.
            // Simply calling Activate() does NOT re-trigger WM_NCCALCSIZE,
            // so we must cycle ExtendsContentIntoTitleBar to force a proper
            // re-layout that gives us back our custom client area.
            Activate();

            // Low priority lets Activate and the show's own layout finish before the title bar is
            // cycled.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                ExtendsContentIntoTitleBar = false;
                ExtendsContentIntoTitleBar = true;
                SetTitleBar(AppTitleBar);
            });
        }

        private static bool IsStartupEnabled()
        {
            try
            {
                // Opened read-only; startup counts as enabled if the value exists, whatever path
                // it holds, and any registry error reads as disabled.
                using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
                return key?.GetValue("MELLEBEX") != null;
            }
            catch { return false; }
        }

        // When upgrading from a version below this to one at or above it, Startup is forced ON once.
        private static readonly Version StartupForceBelowVersion = new(1, 0, 22, 1);

        /// <summary>
        /// Forces Startup ON once when the last run version was below StartupForceBelowVersion
        /// and the current version is at or above it, then records the current version.
        /// </summary>
        private static void EnsureStartupDefaultOnFirstRun()
        {
            try
            {
                var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

                using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\MELLEBEX", true);
                if (key == null) return;

                Version? last = null;
                // A missing or unparsable value counts as no previous run, as on a fresh install.
                if (key.GetValue("LastRunVersion") is string s && Version.TryParse(s, out var parsed))
                    last = parsed;

                if (current >= StartupForceBelowVersion && (last == null || last < StartupForceBelowVersion))
                    ToggleStartup(true);

                // Written on every run, so the force happens once per crossing of the threshold.
                key.SetValue("LastRunVersion", current.ToString());
            }
            catch (Exception) { }
        }

        private static void ToggleStartup(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (key == null) return;
                if (enable)
                {
                    var exePath = Environment.ProcessPath;
                    // Without a process path nothing is written, and startup stays as it was.
                    if (string.IsNullOrEmpty(exePath)) return;
                    // Quoted so that a path containing spaces is read as one executable path.
                    key.SetValue("MELLEBEX", $"\"{exePath}\"");
                }
                else
                {
                    // Passing false avoids an exception when the value is absent, so disabling
                    // twice is harmless.
                    key.DeleteValue("MELLEBEX", false);
                }
            }
            catch (Exception) { }
        }

        // ── Device connection handler ──
        private void OnHidConnectionChanged(bool connected)
        {
            // Disconnects are not forwarded; only a connect refreshes, and only when MainPage is
            // shown.
            if (connected)
            {
                if (RootFrame.Content is Pages.MainPage mainPage)
                    mainPage.OnDeviceConnected();
            }
        }

        private void RouteToStartPage()
        {
            if (Services.AuthManager.Instance.IsAuthenticated)
            {
                RootFrame.Navigate(typeof(Pages.MainPage));
                // Device monitoring runs only while signed in and stops on logout.
                App.Hid.StartMonitoring();
            }
            else
            {
                RootFrame.Navigate(typeof(Pages.LoginPage));
                App.Hid.StopMonitoring();
            }
        }

        /// <summary>
        /// WM_GETMINMAXINFO — sets minimum window size from anywhere (even tray launch)
        /// </summary>

        private nint WindowSubClass(nint hWnd, uint uMsg, nint wParam, nint lParam, nuint uIdSubclass, nint dwRefData)
        {
            // All other messages pass straight through to DefSubclassProc.
            if (uMsg == WM_GETMINMAXINFO)
            {
                // Example: 144 DPI gives a scale of 1.5, so the minimum becomes 1536 x 1065.
                float scale = (float)GetDpiForWindow(hWnd) / 96.0f;
                // lParam points to a system-owned MINMAXINFO, which is copied out, edited and
                // written back in place.
                var minMaxInfo = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                minMaxInfo.ptMinTrackSize.x = (int)(1024 * scale);
                minMaxInfo.ptMinTrackSize.y = (int)(710 * scale);
                Marshal.StructureToPtr(minMaxInfo, lParam, true);
            }

            // Every message, including the edited one, returns the result of the next handler in
            // the chain.
            return DefSubclassProc(hWnd, uMsg, wParam, lParam);
        }

        /// <summary>
        /// Marshalled from lParam by position, so the five points must keep the Win32 field order.
        /// </summary>
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        private struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Matches the comctl32 subclass procedure signature that SetWindowSubclass expects.
        /// </summary>
        private delegate nint SUBCLASSPROC(nint hWnd, uint uMsg, nint wParam, nint lParam, nuint uIdSubclass, nint dwRefData);
    }
}
