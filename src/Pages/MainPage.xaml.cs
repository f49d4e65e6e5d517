/*
 * Hosts the main window shell, made of a sidebar of navigation items, one Frame per section shown
 * or hidden by visibility, and a set of overlays: toasts, alerts, confirm dialogs, firmware and
 * app update progress, and a converting spinner. Other code can reach these overlays through the
 * static Current instance. It tracks two device links, the HID channel and the USB storage device,
 * and turns their events into a readiness flag. After a reboot-type flow, a new HID connection is
 * held back by a pairing loop until the device replies, and only then are IsHidReady and
 * HidReadyChanged raised. Opening Photos, Videos or Background asks the device to expose storage,
 * either by a storage request with a 3 s acknowledgement wait or, on V3 firmware, by a disk-open
 * command. Firmware and app update checks run on a 4 hour timer, on window visibility and on link
 * changes, each spaced at least 60 s apart and guarded by a semaphore; most handlers marshal their
 * UI work through DispatcherQueue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using MELLEBEX.Models;
using MELLEBEX.Services;
using MELLEBEX.ViewModels;

namespace MELLEBEX.Pages
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Set to the most recently constructed MainPage, giving other code a static handle to its
        /// public overlay and status methods.
        /// </summary>
        internal static MainPage? Current { get; private set; }
        /// <summary>
        /// Replaced by ApplyLanguage after a language change, so later GetString calls return text
        /// in the new language.
        /// </summary>
        private ResourceLoader _resourceLoader = new();
        /// <summary>
        /// Starts as the XAML-declared AccountPageControl, but RebuildAccountPage swaps in a fresh
        /// instance, so go through this field rather than the named control.
        /// </summary>
        private AccountPage _accountPage;
        /// <summary>
        /// Stamped by OnDeviceConnected; RequestStorageMode waits until 1.5 s have passed since
        /// this moment before sending its request.
        /// </summary>
        private DateTime _hidConnectedTime = DateTime.MinValue;
        /// <summary>
        /// Used by RequestStorageMode to drop requests arriving within 2 s of the previous one.
        /// </summary>
        private DateTime _lastStorageRequestTime = DateTime.MinValue;
        /// <summary>
        /// Instance-side readiness: true only once the HID link may accept commands, which after a
        /// boot delay means after the pairing reply arrives. Combined with App.Hid.IsConnected to
        /// decide whether HID counts as linked.
        /// </summary>
        private bool _hidReadyForCommands;
        /// <summary>
        /// Owns the pairing loop of the current HID connection; cancelled on disconnect or on a new
        /// connection, so a stale loop never marks the link ready.
        /// </summary>
        private CancellationTokenSource? _hidBootDelayCts;

        // 下一次 HID 連線時，是否需先持續送 pairing、等裝置以正常模式回應後才放行指令（例如韌體更新後重啟）。
        private bool _needBootDelayAtNextHidConnection;

        /// <summary>
        /// Set when a firmware flow ends with the reboot prompt and cleared when HID becomes ready
        /// or the firmware state resets; while set, CheckBothForUpdatesIfDueAsync does nothing.
        /// Volatile because the pairing loop clears it from a thread-pool thread.
        /// </summary>
        private volatile bool _awaitingHidAfterFlow;
        /// <summary>
        /// Cancelled when the USB mount point appears, USB disconnects or HID reconnects, which
        /// stops RequestStorageMode and RequestDiskOpen from treating a late timeout or failure as
        /// a reason to fall back to Weather.
        /// </summary>
        private CancellationTokenSource? _storageAckCts;
        private const int StorageAckTimeoutMs = 3000;
        private readonly MainViewModel _vm = new();
        private readonly DeviceViewModel _deviceVm = new();
        /// <summary>
        /// Counts presses on the app icon; reaching DebugTapTarget enters debug mode.
        /// </summary>
        private int _debugTapCount;
        private const int DebugTapTarget = 6;
        private const double DisabledOpacity = 0.3;
        private Image? _deviceUpdateDot;
        /// <summary>
        /// Backing field for _firmwareUpdateInProgress; write through the property so
        /// ForceUpdateManager stays in step.
        /// </summary>
        private bool _fwInProgress;
        /// <summary>
        /// True while the push-screen alert opened by NavItem_Tapped is showing, which lets a HID
        /// reconnect close exactly that alert.
        /// </summary>
        private bool _mediaSyncBlockAlertVisible;
        private Image? _aboutUpdateDot;
        /// <summary>
        /// One-shot timer, re-armed after each scheduled update check.
        /// </summary>
        private Timer? _dailyCheckTimer;
        /// <summary>
        /// Periodic timer that triggers CheckAutoUploadDueAsync every 30 s, starting immediately.
        /// </summary>
        private Timer? _autoUploadCheckTimer;
        /// <summary>
        /// Callbacks of the open two-button dialog; ShowDoubleButtonOverlay replaces them, and each
        /// click clears them after running one.
        /// </summary>
        private Action? _doubleBtnConfirmCallback;
        private Action? _doubleBtnCancelCallback;
        /// <summary>
        /// Token source of the running firmware progress flow; cancelling it stops the watchdog and
        /// the final 800 ms pause.
        /// </summary>
        private CancellationTokenSource? _fwProgressCts;
        /// <summary>
        /// Last time the firmware progress fraction changed; RunProgressWatchdogAsync ends once
        /// this is more than 90 s old.
        /// </summary>
        private DateTime _fwLastProgressAt = DateTime.MinValue;
        /// <summary>
        /// Starting at -1 makes the first reported fraction, even 0, count as a change and refresh
        /// the timestamp.
        /// </summary>
        private double _fwLastProgressValue = -1;
        /// <summary>
        /// Orange-to-pink horizontal gradient shown behind the user account panel on hover; it is
        /// created once and reused.
        /// </summary>
        private readonly LinearGradientBrush _userAccountHoverBrush = new()
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 0.5),
            GradientStops =
            {
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 255, 106, 0), Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 255, 45, 120), Offset = 1 }
            }
        };
        /// <summary>
        /// Time of the last counted app-icon press; presses closer than 200 ms to it are ignored,
        /// and gaps over 1.5 s restart the count.
        /// </summary>
        private DateTime _lastPressedTime = DateTime.MinValue;
        /// <summary>
        /// Whether the Theme nav item is shown; left unchanged when no firmware version is known
        /// yet.
        /// </summary>
        private bool _themeSupported;
        /// <summary>
        /// Delays hiding the Theme item by ThemeRemovalConfirmDelay, so a short gap while switching
        /// between HID and USB does not make it flicker.
        /// </summary>
        private DispatcherTimer? _themeRemovalTimer;
        /// <summary>
        /// Sections whose frame has already been navigated; EnsureNavigated skips these, and
        /// OnDeviceConnected removes the media sections so they load again.
        /// </summary>
        private readonly HashSet<SidebarItem> _navigatedSections = new();
        /// <summary>
        /// Section whose frame is visible, or null before the first navigation and briefly while
        /// leaving debug mode; NavigateTo compares against it to skip a repeat navigation.
        /// </summary>
        private SidebarItem? _currentSection;
        /// <summary>
        /// While true, NavigateTo only records the section, and the debug frame stays in front.
        /// </summary>
        private bool _isDebugMode;
        /// <summary>
        /// Both gates have capacity 1 and are taken with WaitAsync(0), so a check that finds
        /// another one running returns false at once instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim _firmwareVersionCheckGate = new(1, 1);
        private DateTime _lastFirmwareCheckAttemptAt = DateTime.MinValue;
        private readonly SemaphoreSlim _appUpdateCheckGate = new(1, 1);

        /// <summary>
        /// Static mirror of _hidReadyForCommands for code without a MainPage reference.
        /// HidReadyChanged reports each change and is raised through the dispatcher, except when
        /// switching to USB.
        /// </summary>
        internal static bool IsHidReady { get; private set; } = false;

        internal static event Action<bool>? HidReadyChanged;
        /// <summary>
        /// Raised with true, false or null (unknown) whenever firmware availability is set, checked
        /// or reset.
        /// </summary>
        internal static event Action<bool?>? DeviceFirmwareUpdateAvailabilityChanged;
        /// <summary>
        /// Raised through the dispatcher by SetAppUpdateAvailable.
        /// </summary>
        internal static event Action<bool>? AppUpdateAvailabilityChanged;

        /// <summary>
        /// Setting this also publishes the flag to ForceUpdateManager. ShowFirmwareUpdateOverlay
        /// raises it; it is lowered both when the progress flow ends and by
        /// HideFirmwareUpdateOverlay.
        /// </summary>
        private bool _firmwareUpdateInProgress
        {
            get => _fwInProgress;
            set
            {
                _fwInProgress = value;
                ForceUpdateManager.Instance.FirmwareUiFlowActive = value;
            }
        }

        // 韌體更新流程進行中，或 HID 已連線但尚未就緒時，跳過 firmware version 查詢。
        private bool IsFirmwareVersionQueryBlocked =>
            _firmwareUpdateInProgress
            || (App.Hid.IsConnected && !_hidReadyForCommands);

        // each prop has three states: true (confirmed available), false (confirmed up-to-date), and null (unknown, as device not installed or check not yet completed)
        public bool? DeviceFirmwareUpdateAvailable { get; private set; }
        public bool? AppUpdateAvailable { get; private set; }

        /// <summary>
        /// Checked once the firmware pre-action completes; when true, the overlay closes without
        /// the success prompt. The watchdog path sets it, and ShowFirmwareUpdateOverlay clears it
        /// for each new flow.
        /// </summary>
        public bool AbortRebootPrompt { get; set; }

        /// <summary>
        /// Wires the page to device, language, update and debug events, picks the first section
        /// from the links present now, and starts the scheduled update check and the auto-upload
        /// timer. When a link already exists at construction, readiness starts true and no pairing
        /// wait applies to it.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
            Current = this;
            // 非 Loading 頁啟動：只要沒有已連線裝置就視為「期望重啟」
            _needBootDelayAtNextHidConnection =
                !App.Hid.IsConnected && !UsbDeviceManager.Instance.IsConnected;
            UserNameLabel.Text = _vm.UserDisplayName;
            BuildNavItems();
            // The XAML-declared account control becomes the initial _accountPage; its
            // CloseRequested subscription moves with it in RebuildAccountPage.
            _accountPage = AccountPageControl;
            _accountPage.CloseRequested += AccountPage_CloseRequested;

            // Loaded can fire more than once; removing the handler before adding keeps a single
            // LanguageChanged subscription, and Unloaded drops it.
            Loaded += (_, _) =>
            {
                LanguageService.Instance.LanguageChanged -= OnLanguageChanged;
                LanguageService.Instance.LanguageChanged += OnLanguageChanged;
            };
            Unloaded += (_, _) =>
            {
                LanguageService.Instance.LanguageChanged -= OnLanguageChanged;
            };

            // Any change in the device view model refreshes the sidebar storage widget; the
            // handler may run off the UI thread, hence the enqueue.
            _deviceVm.PropertyChanged += (_, _) =>
                DispatcherQueue.TryEnqueue(RefreshSidebarStorage);
            // A firmware version reply can change both the storage display and whether the Theme
            // item is supported.
            App.Hid.FirmwareVersionReceived += _ =>
                DispatcherQueue.TryEnqueue(() =>
                {
                    RefreshSidebarStorage();
                    RefreshThemeNavVisibility();
                });
            // The storage bar fill is a fraction of the host's ActualWidth, so it is recomputed on
            // resize.
            SidebarStorageBarHost.SizeChanged += (_, _) => RefreshSidebarStorage();
            RefreshSidebarStorage();

            // immediate: true hides the Theme item at once when nothing is linked, instead of
            // waiting out the removal delay at start-up.
            RefreshThemeNavVisibility(immediate: true);

            // Shows or hides the disconnect banner to match ShowDeviceWarning; while the warning
            // is on, any property change also dismisses the sync-done toasts.
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.ShowDeviceWarning))
                {
                    DispatcherQueue.TryEnqueue(() =>
                        DisconnectBanner.Visibility = _vm.ShowDeviceWarning
                            ? Visibility.Visible : Visibility.Collapsed);
                }

                if (_vm.ShowDeviceWarning) HideSyncDoneToast();
            };

            // USB storage events. Link or version changes re-evaluate the Theme item, a new mount
            // point ends the pending storage acknowledgement wait, losing the mount point hides
            // the converting overlay, and a disconnect tears down device-dependent UI.
            UsbDeviceManager.Instance.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(UsbDeviceManager.IsConnected)
                    || e.PropertyName == nameof(UsbDeviceManager.FirmwareVersion))
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        RefreshThemeNavVisibility();
                    });
                }
                if (e.PropertyName == nameof(UsbDeviceManager.MountPoint)
                    && UsbDeviceManager.Instance.MountPoint == null)
                {
                    DispatcherQueue.TryEnqueue(() =>
                        OverlayConverting.Visibility = Visibility.Collapsed);
                }
                if (e.PropertyName == nameof(UsbDeviceManager.MountPoint)
                    && UsbDeviceManager.Instance.MountPoint != null)
                {
                    _storageAckCts?.Cancel();
                }
                // On USB disconnect, the flow overlays close and the firmware state becomes
                // unknown. If HID is also gone, readiness drops and the next HID connection must
                // pass the pairing wait; a visible media section falls back to Weather.
                if (e.PropertyName == nameof(UsbDeviceManager.IsConnected)
                    && !UsbDeviceManager.Instance.IsConnected)
                {
                    _storageAckCts?.Cancel();
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        OverlayConverting.Visibility = Visibility.Collapsed;
                        HideSyncDoneToast();
                        HideRebootPrompt();
                        ResetFirmwareCheckState();
                        if (!App.Hid.IsConnected)
                        {
                            _hidBootDelayCts?.Cancel();
                            _hidReadyForCommands = false;
                            IsHidReady = false;
                            _needBootDelayAtNextHidConnection = true;
                            HidReadyChanged?.Invoke(false);
                        }
                        if (_currentSection is SidebarItem.Photos or SidebarItem.Videos or SidebarItem.Background)
                            NavigateTo(SidebarItem.Weather);
                        RefreshNavDeviceBlock();
                    });
                }
            };
            // HID connect or disconnect. A connect starts a fresh boot-delay token and closes
            // storage-related UI, then either marks the link ready at once or runs the pairing
            // loop first, depending on _needBootDelayAtNextHidConnection.
            App.Hid.ConnectionChanged += connected =>
            {
                DispatcherQueue.TryEnqueue(() => RefreshThemeNavVisibility());
                if (connected)
                {
                    // Cancelling the previous token stops any pairing loop left from an earlier
                    // connection. The local copy keeps this loop bound to its own token even if
                    // another connect replaces the field.
                    _hidBootDelayCts?.Cancel();
                    _hidBootDelayCts = new CancellationTokenSource();
                    var cts = _hidBootDelayCts;

                    _storageAckCts?.Cancel();
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        OverlayConverting.Visibility = Visibility.Collapsed;
                        // Without USB storage, IsMediaSyncBlocking is false, so the push-screen
                        // alert is closed and a visible media section moves to Weather.
                        if (!UsbDeviceManager.Instance.IsConnected && _mediaSyncBlockAlertVisible)
                        {
                            HideSingleButtonOverlay();
                        }
                        if (!UsbDeviceManager.Instance.IsConnected
                            && _currentSection is SidebarItem.Photos or SidebarItem.Videos or SidebarItem.Background)
                        {
                            NavigateTo(SidebarItem.Weather);
                        }
                    });

                    // 需要等待重啟確認時才延後放行；其他情況立即放行。
                    bool delay = _needBootDelayAtNextHidConnection;
                    // The flag is consumed here, so only the first connection after a reboot-type
                    // event waits for the pairing reply.
                    _needBootDelayAtNextHidConnection = false;

                    if (delay)
                    {
                        // Readiness is withheld during the loop, so RefreshNavDeviceBlock treats
                        // HID as not linked.
                        _hidReadyForCommands = false;
                        DispatcherQueue.TryEnqueue(RefreshNavDeviceBlock);

                        _ = Task.Run(async () =>
                        {   //持續送 pairing，等到收到回應，且碼必須是 正常模式才放行
                            var token = cts.Token;
                            var tcs = new TaskCompletionSource<bool>();
                            // Declared before assignment so the lambda can unsubscribe itself once
                            // the expected reply arrives. A reply matches when it is at least 5
                            // bytes long with fixed values at indexes 1, 3 and 4.
                            Action<byte[]>? onData = null;
                            onData = data =>
                            {
                                if (data.Length >= 5
                                    && data[1] == 0x5A && data[3] == 0x01 && data[4] == 0x01)
                                {
                                    App.Hid.DataReceived -= onData!;
                                    tcs.TrySetResult(true);
                                }
                            };
                            App.Hid.DataReceived += onData;
                            try
                            {
                                // Sends a pairing request, then waits up to 500 ms for the reply
                                // or cancellation before trying again. Task.WhenAny does not throw
                                // when the delay is cancelled, so the loop condition checks the
                                // token instead; the catch covers a cancellation thrown by the
                                // send.
                                while (!tcs.Task.IsCompleted && !token.IsCancellationRequested)
                                {
                                    await App.Hid.SendPairingAsync();
                                    await Task.WhenAny(tcs.Task, Task.Delay(500, token));
                                }
                            }
                            catch (TaskCanceledException)
                            {
                            }
                            finally
                            {
                                // Unsubscribing again does nothing when the handler already
                                // removed itself, and it covers the cancelled and failed paths.
                                App.Hid.DataReceived -= onData;
                            }

                            // A cancelled loop means the link dropped or was replaced, so this
                            // connection must not be marked ready.
                            if (token.IsCancellationRequested) return;

                            // These flags are written from the thread-pool task; only the UI
                            // refresh and the HidReadyChanged event go through the dispatcher.
                            _hidReadyForCommands = true;
                            IsHidReady = true;
                            _awaitingHidAfterFlow = false;
                            DispatcherQueue.TryEnqueue(() =>
                            {
                                RefreshNavDeviceBlock();
                                HidReadyChanged?.Invoke(true);
                            });
                        });
                    }
                    else
                    {
                        // No reboot was expected, so the link is usable immediately.
                        _hidReadyForCommands = true;
                        IsHidReady = true;
                        _awaitingHidAfterFlow = false;
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            RefreshNavDeviceBlock();
                            HidReadyChanged?.Invoke(true);
                        });
                    }
                }
                else
                {
                    // On disconnect, the next connection needs the pairing wait. While
                    // App.Hid.IsSwitchingToUsb is set, the firmware check state and nav block are
                    // left alone, and HidReadyChanged(false) is raised directly on the calling
                    // thread.
                    _hidBootDelayCts?.Cancel();
                    _hidReadyForCommands = false;
                    IsHidReady = false;
                    _needBootDelayAtNextHidConnection = true;
                    if (!App.Hid.IsSwitchingToUsb)
                    {
                        ResetFirmwareCheckState();
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            RefreshNavDeviceBlock();
                            HidReadyChanged?.Invoke(false);
                        });
                    }
                    else
                    {   // 切換至USB模式
                        HidReadyChanged?.Invoke(false);
                    }
                }
            };

            // Toggling the device check in the debug page changes whether nav items are blocked.
            DebugPage.DeviceCheckChanged += (_, _) =>
                DispatcherQueue.TryEnqueue(RefreshNavDeviceBlock);

            // A changed upload interval may make an upload due right away.
            AppConfig.AutoUploadIntervalChanged += () =>
                DispatcherQueue.TryEnqueue(async () => await CheckAutoUploadDueAsync());

            // Chooses the first section. With USB already connected, V3 firmware starts on Weather
            // and other firmware on Photos, which triggers the storage handling in NavigateTo;
            // with only HID, or with no link, it starts on Weather.
            if (UsbDeviceManager.Instance.IsConnected)
            {
                _hidReadyForCommands = true;
                IsHidReady = true;
                NavigateTo(FirmwareProfile.IsV3 ? SidebarItem.Weather : SidebarItem.Photos);
            }
            else if (App.Hid.IsConnected)
            {
                _hidReadyForCommands = true;
                IsHidReady = true;
                NavigateTo(SidebarItem.Weather);
            }
            else
                NavigateTo(SidebarItem.Weather);

            // Maps each AppUpdateManager state to the update UI. Available marks the About dot,
            // Downloading updates the percentage, Installing fixes the bar at full, Failed closes
            // the overlay and shows the message, and Idle closes it.
            AppUpdateManager.Instance.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(AppUpdateManager.State)) return;
                DispatcherQueue.TryEnqueue(() =>
                {
                    switch (AppUpdateManager.Instance.State)
                    {
                        case AppUpdateState.Available:
                            SetAppUpdateAvailable(true);
                            break;
                        case AppUpdateState.Downloading downloadState:
                            SetAppUpdateProgress(downloadState.Progress);
                            break;
                        case AppUpdateState.Installing:
                            SetAppUpdateInstalling();
                            break;
                        case AppUpdateState.Failed failState:
                            HideAppUpdateOverlay();
                            ShowInfoAlert(failState.Message);
                            break;
                        case AppUpdateState.Idle:
                            HideAppUpdateOverlay();
                            break;
                    }
                });
            };
            // An update found before this page subscribed would otherwise never set the dot.
            if (AppUpdateManager.Instance.State is AppUpdateState.Available)
                SetAppUpdateAvailable(true);

            RefreshNavDeviceBlock();

            // The first scheduled check runs on the dispatcher after construction and re-arms
            // itself every DailyCheckInterval afterwards.
            DispatcherQueue.TryEnqueue(async () =>
            {
                await RunDailyScheduledCheckAsync();   
            });

            // A due time of zero fires the first auto-upload check right away. Timer callbacks run
            // on the thread pool, so the work is enqueued to the UI thread.
            _autoUploadCheckTimer = new Timer(_ =>
            {
                DispatcherQueue.TryEnqueue(async () => await CheckAutoUploadDueAsync());
            }, null, TimeSpan.Zero, AutoUploadPollInterval);
        }
        /// <summary>
        /// Timing constants: auto-upload poll, firmware stall limit and watchdog poll, Theme
        /// removal delay, scheduled update check period, and the minimum spacing between automatic
        /// update checks.
        /// </summary>
        static readonly TimeSpan AutoUploadPollInterval = TimeSpan.FromSeconds(30);
        static readonly TimeSpan FwProgressStallTimeout = TimeSpan.FromSeconds(90);
        static readonly TimeSpan FwWatchdogPollInterval = TimeSpan.FromSeconds(2);
        static readonly TimeSpan ThemeRemovalConfirmDelay = TimeSpan.FromSeconds(2);
        static readonly TimeSpan DailyCheckInterval = TimeSpan.FromHours(4);
        static readonly TimeSpan MinAutoCheckInterval = TimeSpan.FromSeconds(60);
        // ── Sync done & center toast ──

        public void ShowSyncDoneToast(string? title = null, string? subtitle = null)
        {
            // Shows a small corner toast and a large centre toast. Subtitles and the centre image
            // appear only for legacy firmware, and a null title or subtitle falls back to the
            // resource strings.
            ToastTitleLabel.Text = title
                ?? _resourceLoader.GetString("ToastTitleLabel_Text");
            var isLegacy = FirmwareProfile.IsLegacy;
            ToastSubtitleLabel.Visibility = isLegacy ? Visibility.Visible : Visibility.Collapsed;
            CenterToastSubtitleLabel.Visibility = isLegacy ? Visibility.Visible : Visibility.Collapsed;

            CenterToastImage.Visibility = isLegacy ? Visibility.Visible : Visibility.Collapsed;

            if (isLegacy)
            {
                ToastSubtitleLabel.Text = subtitle
                    ?? _resourceLoader.GetString("CenterToastSubtitleLabel_Text");
            }
            CenterToastTitleLabel.Text = title
                ?? _resourceLoader.GetString("CenterToastTitleLabel_Text");
            if (isLegacy)
            {
                CenterToastSubtitleLabel.Text = subtitle
                    ?? _resourceLoader.GetString("CenterToastSubtitleLabel_Text");
            }

            // Running storyboards are stopped before the start values are reset, so an earlier
            // show or fly-out cannot keep animating over the new toast.
            ToastSlideOutStoryboard.Stop();
            CenterToastFlyOutStoryboard.Stop();
            CenterToastShowStoryboard.Stop();

            // Start state for the show animation: the corner toast is transparent and 40 px low,
            // and the centre toast is transparent, unshifted and at 70% scale.
            SyncDoneToast.Opacity = 0;
            SyncDoneToast.Visibility = Visibility.Visible;
            SyncDoneToastTransform.TranslateY = 40;
            CenterToastBigTransform.ScaleX = 0.7;
            CenterToastBigTransform.ScaleY = 0.7;
            CenterToastBigTransform.TranslateX = 0;
            CenterToastBigTransform.TranslateY = 0;
            CenterToastBig.Opacity = 0;

            OverlayCenterToast.Visibility = Visibility.Visible;
            // When this storyboard completes, CenterToastShowStoryboard_Completed starts the
            // delayed fly-out.
            CenterToastShowStoryboard.Begin();
        }

        void CenterToastShowStoryboard_Completed(object sender, object e)
        {
            // The delay is not awaited here, so the Completed handler returns immediately.
            _ = BeginCenterToastFlyOutAsync();
        }

        /// <summary>
        /// 等待 1.5 秒後，開始大彈窗往右上角縮小飛出並淡出的動畫 (由 ShowSyncDoneToast 觸發)。
        /// </summary>
        async Task BeginCenterToastFlyOutAsync()
        {
            await Task.Delay(1500);

            DispatcherQueue.TryEnqueue(() =>
    {
        if (OverlayCenterToast.Visibility == Visibility.Collapsed)
            return; // 已經被強制關閉
        CenterToastFlyOutStoryboard.Begin();
    });
        }

        void CenterToastFlyOutStoryboard_Completed(object sender, object e)
        {
            // BeginCenterToastFlyOutAsync and HideSyncDoneToast test this collapsed state to know
            // that the centre toast is gone.
            OverlayCenterToast.Visibility = Visibility.Collapsed;
        }

        public void HideSyncDoneToast()
        {
            // The centre toast is cut off without animation; the corner toast then slides out, but
            // only if it is still visible.
            if (OverlayCenterToast.Visibility == Visibility.Visible)
            {
                CenterToastShowStoryboard.Stop();
                CenterToastFlyOutStoryboard.Stop();
                OverlayCenterToast.Visibility = Visibility.Collapsed;
            }

            if (SyncDoneToast.Visibility == Visibility.Collapsed) return;
            ToastSlideOutStoryboard.Begin();
        }

        void ToastSlideOutStoryboard_Completed(object sender, object e)
        {
            SyncDoneToast.Visibility = Visibility.Collapsed;
            SyncDoneToast.Opacity = 0;
        }

        void BtnSyncDoneClose_Click(object sender, RoutedEventArgs e)
        {
            HideSyncDoneToast();
        }

        // ── Firmware update full-screen overlay ──

        public bool SuppressRebootPrompt { get; set; }

        /// <summary>
        /// Starts a firmware flow, or a recovery flow when isRecovery is set. It cancels any
        /// previous run, resets the abort and suppress flags, marks the update in progress, shows
        /// 0%, and runs RunFirmwareProgressAsync with preAction as the work. A caller wanting a
        /// quiet close must set SuppressRebootPrompt after this call, since it is reset here.
        /// </summary>
        public void ShowFirmwareUpdateOverlay(
            string? title = null, string? warning = null,
            Func<Task>? preAction = null, bool isRecovery = false)
        {
            _fwProgressCts?.Cancel();
            _fwProgressCts = new CancellationTokenSource();
            var token = _fwProgressCts.Token;

            AbortRebootPrompt = false;
            SuppressRebootPrompt = false;
            _firmwareUpdateInProgress = true;
            FwOverlayTitle.Text = title
                ?? _resourceLoader.GetString(
                    isRecovery ? "RecoveryOverlayTitle_Text" : "FwOverlayTitle_Text");
            FwWarningLabel.Text = warning
                ?? _resourceLoader.GetString(
                    isRecovery ? "RecoveryWarningLabel_Text" : "FwWarningLabel_Text");
            FwProgressLabel.Text = "0%";
            FwProgressBarFill.Width = 0;
            OverlayFirmwareUpdate.Visibility = Visibility.Visible;

            // The progress stamps restart here, so the 90 s stall window counts from the start of
            // this flow.
            _fwLastProgressValue = -1;
            _fwLastProgressAt = DateTime.UtcNow;
            _ = RunFirmwareProgressAsync(preAction, isRecovery, token);
        }

        /// <summary>
        /// Callable from any thread, because the display update is enqueued. The fraction is scaled
        /// to a whole percentage: 0.456 gives 45% and a 162 px fill of the 360 px bar, and values
        /// outside 0..1 clamp to 0% or 100%. Only a changed value refreshes the stall timestamp, so
        /// repeating the same fraction still counts toward a stall.
        /// </summary>
        public void SetFirmwareUpdateProgress(double fraction)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                int target = Math.Clamp((int)(fraction * 100), 0, 100);
                FwProgressLabel.Text = $"{target}%";
                FwProgressBarFill.Width = 360.0 * target / 100.0;
            });
            if (fraction != _fwLastProgressValue)
            {
                _fwLastProgressValue = fraction;
                _fwLastProgressAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Races the pre-action against the stall watchdog. If the watchdog finishes first, the
        /// overlay closes, AbortRebootPrompt is set and a warning shows. Otherwise the bar jumps to
        /// 100% and holds for 800 ms, then the reboot prompt appears unless SuppressRebootPrompt is
        /// set. The in-progress flag is lowered on every exit.
        /// </summary>
        async Task RunFirmwareProgressAsync(
            Func<Task>? preAction, bool isRecovery, CancellationToken token)
        {
            try
            {
                if (preAction != null)
                {
                    var preActionTask = preAction();
                    // The watchdog shares the flow's token, so it also completes, without error,
                    // when the flow is cancelled.
                    var watchdogTask = RunProgressWatchdogAsync(token);
                    var completed = await Task.WhenAny(preActionTask, watchdogTask);
                    if (completed == watchdogTask)
                    {
                        // Reading the abandoned task's Exception marks any later failure as
                        // observed, so it is not reported as an unobserved task exception.
                        _ = preActionTask.ContinueWith(t => _ = t.Exception?.Flatten().InnerException,
                            TaskScheduler.Default);
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            HideFirmwareUpdateOverlay();
                            AbortRebootPrompt = true;
                            var msg = _resourceLoader.GetString("DevicePage_UsbDisconnectedMessage");
                            // A built-in message is used when the resource string is empty.
                            ShowWarningAlert(string.IsNullOrEmpty(msg)
                                ? "裝置沒有回應，請確認裝置連線狀態後再試一次。" : msg);
                        });
                        return;
                    }

                    // Rethrows the pre-action's exception. A TaskCanceledException is ignored; any
                    // other closes the overlay and shows its message.
                    await preActionTask;
                }
                // Other code may set AbortRebootPrompt while the pre-action runs; the overlay then
                // closes with no success prompt.
                if (AbortRebootPrompt)
                {
                    DispatcherQueue.TryEnqueue(() => HideFirmwareUpdateOverlay());
                    return;
                }

                DispatcherQueue.TryEnqueue(() =>
                {
                    FwProgressLabel.Text = "100%";
                    FwProgressBarFill.Width = 360;
                });
                // A cancel during this pause throws TaskCanceledException, which is caught below,
                // so no prompt appears for a flow that was replaced or hidden.
                await Task.Delay(800, token);

                DispatcherQueue.TryEnqueue(() =>
                {
                    HideFirmwareUpdateOverlay();
                    if (SuppressRebootPrompt) return;

                    // After a successful flow the device is expected to restart. Commands are held
                    // until the next HID connection passes the pairing wait, and automatic update
                    // checks stay off until then.
                    _hidReadyForCommands = false;
                    _needBootDelayAtNextHidConnection = true;
                    _awaitingHidAfterFlow = true;
                    RefreshNavDeviceBlock();

                    var successMsg = isRecovery
                        ? _resourceLoader.GetString("DevicePage_RecoverySuccess")
                        : _resourceLoader.GetString("DevicePage_UpdateSuccess");
                    // Built-in text is used when the resource lookup returns an empty string.
                    if (string.IsNullOrEmpty(successMsg))
                    {
                        successMsg = isRecovery
                            ? "裝置初始化完成，請至裝置按壓螢幕結束"
                            : "更新成功，請至裝置按壓螢幕結束";
                    }
                    ShowRebootPrompt(null, null, successMsg);                   
                });
            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    HideFirmwareUpdateOverlay();
                    ShowWarningAlert(ex.Message);
                });
            }
            finally
            {
                // Runs even on early return and on cancellation, so the in-progress flag never
                // outlives the flow.
                _firmwareUpdateInProgress = false;
            }
        }

        /// <summary>
        /// The do-while waits a full poll before the first check. With the last change at t = 0 s,
        /// the checks at 2, 4, ... 90 s continue because 90 is not over the limit, and the check at
        /// 92 s ends the watchdog.
        /// </summary>
        async Task RunProgressWatchdogAsync(CancellationToken token)
        {
            try
            {
                do
                {
                    await Task.Delay(FwWatchdogPollInterval, token);
                }
                while (DateTime.UtcNow - _fwLastProgressAt <= FwProgressStallTimeout);
            }
            catch (TaskCanceledException) { }
        }

        public void HideFirmwareUpdateOverlay()
        {
            // Cancelling first stops the watchdog and any pending 100% pause of the running flow.
            _fwProgressCts?.Cancel();
            OverlayFirmwareUpdate.Visibility = Visibility.Collapsed;
            _firmwareUpdateInProgress = false;
        }

        // ── Reboot (power off/on) confirm prompt ──

        void ShowRebootPrompt(string? imagePath = null, string? title = null, string? message = null)
        {
            // The image and message are replaced only when given; otherwise the prompt keeps its
            // previous content.
            if (imagePath != null)
            {
                RebootPromptImage.Source =
                    new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(imagePath));
            }
            if (message != null)
            {
                RebootPromptMessage.Text = message;
            }
            OverlayRebootPrompt.Visibility = Visibility.Visible;
        }

        void HideRebootPrompt()
        {
            OverlayRebootPrompt.Visibility = Visibility.Collapsed;
        }

        // ── Single Button Alert Overlay ──

        public void ShowSingleButtonOverlay(string imagePath, string message, string confirmText)
        {
            // Enqueued so callers on any thread can show it. A second call before confirmation
            // just replaces the image, text and button label.
            DispatcherQueue.TryEnqueue(() =>
            {
                SingleBtnImage.Source =
                    new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(imagePath));
                SingleBtnMessage.Text = message;
                SingleBtnConfirm.Content = confirmText;
                OverlaySingleButton.Visibility = Visibility.Visible;
            });
        }

        public void HideSingleButtonOverlay()
        {
            // The flag is cleared immediately, while the collapse itself is enqueued.
            _mediaSyncBlockAlertVisible = false;
            DispatcherQueue.TryEnqueue(() => OverlaySingleButton.Visibility = Visibility.Collapsed);
        }

        void SingleBtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            HideSingleButtonOverlay();
        }

        // ── Double Button Dialog Overlay ──

        public void ShowDoubleButtonOverlay(
            string imagePath, string message,
            string cancelText, string confirmText,
            Action onConfirm, Action? onCancel = null)
        {
            // The callbacks are stored inside the enqueued action, so they match the dialog
            // actually shown; opening another dialog before a click replaces them.
            DispatcherQueue.TryEnqueue(() =>
            {
                _doubleBtnConfirmCallback = onConfirm;
                _doubleBtnCancelCallback = onCancel;
                DoubleBtnImage.Source =
                    new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(imagePath));
                DoubleBtnMessage.Text = message;
                DoubleBtnCancel.Content = cancelText;
                DoubleBtnConfirm.Content = confirmText;
                OverlayDoubleButton.Visibility = Visibility.Visible;
            });
        }

        public void HideDoubleButtonOverlay()
        {
            DispatcherQueue.TryEnqueue(() => OverlayDoubleButton.Visibility = Visibility.Collapsed);
        }

        void DoubleBtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Each click hides the dialog, runs its callback once and clears both, so a later
            // click cannot run a stale action.
            HideDoubleButtonOverlay();
            _doubleBtnCancelCallback?.Invoke();
            ClearDoubleButtonCallbacks();
        }

        void DoubleBtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            HideDoubleButtonOverlay();
            _doubleBtnConfirmCallback?.Invoke();
            ClearDoubleButtonCallbacks();
        }

        void ClearDoubleButtonCallbacks()
        {
            _doubleBtnConfirmCallback = null;
            _doubleBtnCancelCallback = null;
        }

        /// <summary>
        /// ShowInfoAlert, ShowWarningAlert and ShowPushScreenAlert differ only in their default
        /// image and text. Each falls back per argument and shows the single-button overlay.
        /// </summary>
        public void ShowInfoAlert(string? message = null, string? imagePath = null, string? confirmText = null)
        {
            var img = imagePath ?? "ms-appx:///Assets/alert_information.png";
            var msg = message ?? _resourceLoader.GetString("InfoAlertMessage_Text");
            var conf = confirmText ?? _resourceLoader.GetString("InfoAlertConfirmBtn_Content");
            ShowSingleButtonOverlay(img, msg, conf);
        }

        public void ShowWarningAlert(string? message = null, string? imagePath = null, string? confirmText = null)
        {
            var img = imagePath ?? "ms-appx:///Assets/alert_warning.png";
            var msg = message ?? _resourceLoader.GetString("InfoAlertMessage_Text");
            var conf = confirmText ?? _resourceLoader.GetString("InfoAlertConfirmBtn_Content");
            ShowSingleButtonOverlay(img, msg, conf);
        }

        public void ShowPushScreenAlert(string? message = null, string? imagePath = null, string? confirmText = null)
        {
            var img = imagePath ?? "ms-appx:///Assets/pushscreen.png";
            var msg = message ?? _resourceLoader.GetString("ToastSubtitleLabel_Text");
            var conf = confirmText ?? _resourceLoader.GetString("InfoAlertConfirmBtn_Content");
            ShowSingleButtonOverlay(img, msg, conf);
        }

        public void ShowRecoveryConfirmOverlay(
            string? imagePath = null, string? message = null,
            string? cancelText = null, string? confirmText = null,
            Action? onConfirm = null)
        {
            var img = imagePath ?? "ms-appx:///Assets/alert_warning.png";
            // Resource keys here use both the slash and underscore forms; an empty confirm label
            // falls back to the firmware-update confirm text.
            var msg = message ?? _resourceLoader.GetString("RecoveryConfirmMessage/Text");
            var cancel = cancelText ?? _resourceLoader.GetString("RecoveryCancelBtn_Content");
            var confirm = confirmText ?? _resourceLoader.GetString("RecoveryConfirmBtn/Content");
            if (string.IsNullOrEmpty(confirm))
            {
                confirm = _resourceLoader.GetString("FirmwareUpdateConfirmBtn_Content");
            }

            // Without onConfirm, confirming opens the firmware overlay in recovery mode. Its
            // pre-action waits 1.5 s before sending the recovery command and then completes
            // through RunFirmwareProgressAsync.
            ShowDoubleButtonOverlay(
                img, msg, cancel, confirm,
                onConfirm ?? (() => ShowFirmwareUpdateOverlay(
                    null, null,
                    async () =>
                    {
                        await Task.Delay(1500);
                        await App.Hid.SendRecoveryAsync();
                    },
                    isRecovery: true)));
        }

        public void ShowFirmwareUpdateConfirm(
            string message, Action onConfirm,
            string? imagePath = null, string? cancelText = null,
            string? confirmText = null)
        {
            // The confirm label defaults to the firmware-update text, and no cancel callback is
            // passed, so cancelling only closes the dialog.
            var img = imagePath ?? "ms-appx:///Assets/alert_warning.png";
            var cancel = cancelText ?? _resourceLoader.GetString("RecoveryCancelBtn_Content");
            var confirm = confirmText ?? _resourceLoader.GetString("FirmwareUpdateConfirmBtn_Content");
            ShowDoubleButtonOverlay(img, message, cancel, confirm, onConfirm);
        }

        // ── User account panel ──

        void UserAccountPanel_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // The icon border gets a newly created white brush on enter and a transparent one on
            // exit.
            if (sender is Grid g) g.Background = _userAccountHoverBrush;
            AppIconBorder.BorderBrush = new SolidColorBrush(Colors.White);
        }

        void UserAccountPanel_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Grid g) g.Background = new SolidColorBrush(Colors.Transparent);
            AppIconBorder.BorderBrush = new SolidColorBrush(Colors.Transparent);
        }

        void UserAccountPanel_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Walks up the visual tree from the tapped element. A tap inside AppIconBorder belongs
            // to the debug-tap gesture and does not open the account overlay.
            var source = e.OriginalSource as DependencyObject;
            while (source != null)
            {
                if (source == AppIconBorder) return;
                source = VisualTreeHelper.GetParent(source);
            }
            // The account page reloads the user before the overlay becomes visible.
            _accountPage.LoadCurrentUser();
            OverlayAccount.Visibility = Visibility.Visible;
        }

        void AppIcon_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Marked handled so parent PointerPressed handlers do not receive it.
            e.Handled = true;
            var now = DateTime.Now;
            // Presses under 200 ms apart are ignored without moving the timestamp, and a gap over
            // 1.5 s restarts the count. Presses at 0, 0.5, 1.0, 1.5, 2.0 and 2.5 s reach six and
            // open debug mode, while a press at 0.1 s would be skipped.
            if ((now - _lastPressedTime).TotalMilliseconds < 200) return;
            if ((now - _lastPressedTime).TotalSeconds > 1.5) _debugTapCount = 0;
            _lastPressedTime = now;
            _debugTapCount++;
            if (_debugTapCount >= DebugTapTarget)
            {
                _debugTapCount = 0;
                // Entering debug mode shows the Feedback item and puts the debug frame in front of
                // the current section's frame. DebugPage is navigated only the first time, so its
                // close handler is attached once.
                DispatcherQueue.TryEnqueue(() =>
                {
                    _isDebugMode = true;
                    ShowFeedbackNavItem();
                    if (_currentSection is SidebarItem section)
                        FrameForSection(section).Visibility = Visibility.Collapsed;
                    FrameDebug.Visibility = Visibility.Visible;
                    if (FrameDebug.Content == null)
                    {
                        FrameDebug.Navigate(typeof(DebugPage));
                        if (FrameDebug.Content is DebugPage debugPage)
                            debugPage.CloseRequested += (_, _) =>
                            {
                                // Closing clears _currentSection before NavigateTo, so the
                                // equality check there does not skip restoring the previous
                                // section's frame.
                                _isDebugMode = false;
                                FrameDebug.Visibility = Visibility.Collapsed;
                                var prev = _currentSection.GetValueOrDefault();
                                _currentSection = null;
                                NavigateTo(prev);
                            };
                    }
                });
            }
        }

        void AccountPage_CloseRequested(object? sender, EventArgs e)
        {
            OverlayAccount.Visibility = Visibility.Collapsed;
        }

        void OnLanguageChanged()
        {
            // Language events may arrive off the UI thread.
            DispatcherQueue.TryEnqueue(ApplyLanguage);
        }

        void ApplyLanguage()
        {
            try
            {
                // Reloads the resource loader, relabels the fixed texts and nav items, then
                // rebuilds the account page and renavigates visited frames so they show the new
                // language. Any exception is swallowed, leaving the UI partly relabelled.
                _resourceLoader = new ResourceLoader();

                LogoutText.Content = _resourceLoader.GetString("LogoutToolTip/Content");
                SidebarStorageLabel.Text = _resourceLoader.GetString("SidebarStorageLabel/Text");
                DisconnectBannerTitle.Text = _resourceLoader.GetString("DisconnectBannerTitle/Text");
                DisconnectBannerSubtitle.Text = _resourceLoader.GetString("DisconnectBannerSubtitle/Text");

                foreach (var child in NavPanel.Children)
                {
                    if (child is not Grid g) continue;
                    if (g.Tag is not SidebarItem item) continue;
                    // Relies on the layout built by BuildNavItems: the Grid's first child is the
                    // StackPanel, and that panel's second child is the label TextBlock.
                    if (g.Children.Count > 0
                        && g.Children[0] is StackPanel sp
                        && sp.Children.Count > 1
                        && sp.Children[1] is TextBlock label)
                    {
                        label.Text = item.GetDisplayName(_resourceLoader);
                    }
                }

                RefreshSidebarStorage();

                RebuildAccountPage();
                ReloadNavigatedFrames();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Replaces the account page at the same index in OverlayAccount and moves the close
        /// subscription to the new instance; does nothing if the current page is not a child there.
        /// </summary>
        void RebuildAccountPage()
        {
            int idx = OverlayAccount.Children.IndexOf(_accountPage);
            if (idx < 0) return;

            _accountPage.CloseRequested -= AccountPage_CloseRequested;
            OverlayAccount.Children.RemoveAt(idx);

            _accountPage = new AccountPage
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _accountPage.CloseRequested += AccountPage_CloseRequested;
            OverlayAccount.Children.Insert(idx, _accountPage);
        }

        /// <summary>
        /// Renavigates every frame visited so far to a fresh page. Clearing the back and forward
        /// stacks leaves only the new page in each frame's history.
        /// </summary>
        void ReloadNavigatedFrames()
        {
            foreach (var section in _navigatedSections)
            {
                var frame = FrameForSection(section);
                // Emptying the frame's page cache makes a cached MediaBrowserPage build anew.
                int cacheSize = frame.CacheSize;
                frame.CacheSize = 0;
                frame.CacheSize = cacheSize;
                NavigateFrame(frame, section);
                frame.BackStack.Clear();
                frame.ForwardStack.Clear();
            }
        }

        /// <summary>
        /// Builds one nav Grid per section, in this fixed order. Each Grid carries its SidebarItem
        /// in Tag and holds a StackPanel of icon then label, plus a red update dot for Device and
        /// About; ApplyLanguage, HighlightNav and the hover handlers index children by that layout.
        /// </summary>
        void BuildNavItems()
        {
            foreach (var item in new[]
            {
                SidebarItem.Weather, SidebarItem.Photos, SidebarItem.Videos,
                SidebarItem.Background, SidebarItem.Theme, SidebarItem.Device,
                SidebarItem.Feedback, SidebarItem.About
            })
            {
                var innerGrid = new Grid { Tag = item };
                // Feedback stays hidden until debug mode shows it (ShowFeedbackNavItem).
                if (item == SidebarItem.Feedback) innerGrid.Visibility = Visibility.Collapsed;
                // A transparent background, unlike a null one, keeps the whole Grid hit-testable.
                // The inner StackPanel is not hit-testable, so hits land on the Grid itself.
                innerGrid.Background = new SolidColorBrush(Colors.Transparent);
                innerGrid.CornerRadius = new(8);

                var sp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 16,
                    Margin = new(16, 10, 16, 10),
                    IsHitTestVisible = false
                };

                string? imagePath = item switch
                {
                    SidebarItem.Weather => "ms-appx:///Assets/weather.png",
                    SidebarItem.Photos => "ms-appx:///Assets/photo.png",
                    SidebarItem.Videos => "ms-appx:///Assets/video.png",
                    SidebarItem.Background => "ms-appx:///Assets/background.png",
                    SidebarItem.Theme => "ms-appx:///Assets/theme.png",
                    SidebarItem.Device => "ms-appx:///Assets/setting.png",
                    SidebarItem.Feedback => "ms-appx:///Assets/feedback.png",
                    SidebarItem.About => "ms-appx:///Assets/about.png",
                    _ => null
                };

                FrameworkElement iconElement;
                if (imagePath != null)
                {
                    // Monochrome bitmap icons take their colour from Foreground, which the
                    // highlight and hover code change.
                    iconElement = new BitmapIcon
                    {
                        UriSource = new Uri(imagePath),
                        ShowAsMonochrome = true,
                        Foreground = new SolidColorBrush(Colors.White),
                        Width = 20,
                        Height = 20
                    };
                }
                else
                {
                    iconElement = new FontIcon
                    {
                        Glyph = item.GetIcon(),
                        FontSize = 16,
                        Foreground = new SolidColorBrush(Colors.White),
                        Width = 20,
                        Height = 20,
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                }

                var label = new TextBlock
                {
                    Text = item.GetDisplayName(_resourceLoader),
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Colors.White),
                    VerticalAlignment = VerticalAlignment.Center
                };

                sp.Children.Add(iconElement);
                sp.Children.Add(label);
                innerGrid.Children.Add(sp);

                // The red dots start collapsed and are shown by RefreshDeviceUpdateDot and
                // RefreshAboutUpdateDot.
                if (item == SidebarItem.Device)
                {
                    _deviceUpdateDot = new Image
                    {
                        Width = 8,
                        Height = 8,
                        Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                            new Uri("ms-appx:///Assets/reddot.png")),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new(33, 8, 0, 0),
                        IsHitTestVisible = false,
                        Visibility = Visibility.Collapsed,
                    };
                    innerGrid.Children.Add(_deviceUpdateDot);
                }
                else if (item == SidebarItem.About)
                {
                    _aboutUpdateDot = new Image
                    {
                        Width = 8,
                        Height = 8,
                        Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                            new Uri("ms-appx:///Assets/reddot.png")),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new(33, 8, 0, 0),
                        IsHitTestVisible = false,
                        Visibility = Visibility.Collapsed,
                    };
                    innerGrid.Children.Add(_aboutUpdateDot);
                }

                innerGrid.Tapped += NavItem_Tapped;
                innerGrid.PointerEntered += NavItem_PointerEntered;
                innerGrid.PointerExited += NavItem_PointerExited;

                NavPanel.Children.Add(innerGrid);
            }
        }

        // 支援最低韌體版本
        static bool IsThemeSupportedFirmware(string? version)
        {
            // Accepts a 'V' or 'v' prefix followed by a major number of 2 or more, ignoring
            // anything after the digits. For example, 'V2.1' and ' v10 ' pass, while 'V1.9',
            // '2.0', 'V' and 'Vx' fail.
            if (string.IsNullOrWhiteSpace(version)) return false;
            var v = version.Trim();
            if (v.Length < 2 || char.ToUpperInvariant(v[0]) != 'V') return false;
            int i = 1;
            while (i < v.Length && char.IsDigit(v[i])) i++;
            return i > 1 && int.TryParse(v.AsSpan(1, i - 1), out int majorVersion) && majorVersion >= 2;
        }

        /// <summary>
        /// True only when neither HID nor USB is connected, regardless of HID readiness.
        /// </summary>
        static bool HasNoDeviceLink()
        {
            return !App.Hid.IsConnected && !UsbDeviceManager.Instance.IsConnected;
        }

        /// <summary>
        /// With no link, the Theme item is hidden at once when immediate is set, otherwise after
        /// the confirm delay. With a link, a pending removal is cancelled and support is taken from
        /// the HID firmware version, else from the USB one; if neither is known yet, the previous
        /// decision stands.
        /// </summary>
        void RefreshThemeNavVisibility(bool immediate = false)
        {
            if (HasNoDeviceLink())
            {
                if (immediate)
                {
                    _themeSupported = false;
                    ApplyThemeNavVisibility();
                    return;
                }

                // 跨 HID↔USB 切換有短暫空窗，延後確認後才隱藏主題tab
                StartThemeRemovalConfirm();
                return;
            }

            _themeRemovalTimer?.Stop();

            string? version = App.Hid.DeviceFirmwareVersion;
            if (string.IsNullOrWhiteSpace(version))
                version = UsbDeviceManager.Instance.FirmwareVersion;
            if (!string.IsNullOrWhiteSpace(version))
                _themeSupported = IsThemeSupportedFirmware(version);

            ApplyThemeNavVisibility();
        }

        void StartThemeRemovalConfirm()
        {
            // Created on first use. Removing the handler before adding keeps a single Tick
            // subscription, and Stop before Start restarts the full delay on each call.
            _themeRemovalTimer ??= new DispatcherTimer
            {
                Interval = ThemeRemovalConfirmDelay
            };

            _themeRemovalTimer.Stop();
            _themeRemovalTimer.Tick -= ThemeRemovalTimer_Tick;
            _themeRemovalTimer.Tick += ThemeRemovalTimer_Tick;
            _themeRemovalTimer.Start();
        }

        void ThemeRemovalTimer_Tick(object? sender, object e)
        {
            // Single-shot: the timer is stopped first. A restored link cancels removal, a switch
            // to USB in progress waits another full delay, and only otherwise is the Theme item
            // hidden.
            _themeRemovalTimer?.Stop();
            if (!HasNoDeviceLink()) return;

            if (App.Hid.IsSwitchingToUsb)
            {
                // 切換至 USB 流程中：視為暫態，重新等待
                StartThemeRemovalConfirm();
                return;
            }

            _themeSupported = false;
            ApplyThemeNavVisibility();
        }

        void ApplyThemeNavVisibility()
        {
            // Stops at the Theme Grid; if Theme is hidden while it is the current section, the
            // page moves to Weather.
            foreach (var child in NavPanel.Children)
            {
                if (child is not Grid g) continue;
                if (g.Tag is not SidebarItem item) continue;

                if (item == SidebarItem.Theme)
                {
                    g.Visibility = _themeSupported ? Visibility.Visible : Visibility.Collapsed;
                    break;
                }
            }

            if (!_themeSupported && _currentSection == SidebarItem.Theme)
            {
                NavigateTo(SidebarItem.Weather);
            }
        }

        // 連續點擊 App icon 進入 debug 模式時顯示 FeedbackNav。
        void ShowFeedbackNavItem()
        {
            foreach (var child in NavPanel.Children)
            {
                if (child is not Grid g) continue;
                if (g.Tag is not SidebarItem item) continue;

                if (item == SidebarItem.Feedback)
                {
                    g.Visibility = Visibility.Visible;
                    break;
                }
            }
        }

        void NavItem_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // On legacy firmware, tapping Weather or Device while IsMediaSyncBlocking holds shows
            // the push-screen alert instead of navigating. The pattern 'Weather or Device' is
            // complete before the surrounding && operators apply.
            if (sender is Grid g && g.Tag is SidebarItem item)
            {
                var isLegacy = FirmwareProfile.IsLegacy;
                if (isLegacy && item is SidebarItem.Weather or SidebarItem.Device && IsMediaSyncBlocking())
                {
                    _mediaSyncBlockAlertVisible = true;
                    ShowPushScreenAlert();
                    return;
                }
                NavigateTo(item);
            }
        }

        /// <summary>
        /// Holds only while the debug device check is on and USB storage is connected.
        /// </summary>
        bool IsMediaSyncBlocking()
            => DebugPage.DeviceCheckEnabled
               && UsbDeviceManager.Instance.IsConnected;

        void NavItem_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // The selected item keeps its highlight, so the hover handlers skip it. Hover adds a
            // translucent orange background, while the text and icon stay white in both states.
            if (sender is not Grid g || g.Children.Count < 1) return;
            if (g.Tag is SidebarItem item && item == _vm.Selected) return;
            if (g.Children[0] is not StackPanel sp) return;

            var icon = sp.Children[0];
            var label = (TextBlock)sp.Children[1];

            var hoverBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(64, 255, 140, 0));
            var activeColor = new SolidColorBrush(Colors.White);

            g.Background = hoverBrush;
            if (icon is BitmapIcon bmpIcon) bmpIcon.Foreground = activeColor;
            if (icon is FontIcon fontIcon) fontIcon.Foreground = activeColor;
            label.Foreground = activeColor;
        }

        void NavItem_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not Grid g || g.Children.Count < 1) return;
            if (g.Tag is SidebarItem item && item == _vm.Selected) return;
            if (g.Children[0] is not StackPanel sp) return;

            var icon = sp.Children[0];
            var label = (TextBlock)sp.Children[1];

            var inactiveColor = new SolidColorBrush(Colors.White);

            g.Background = new SolidColorBrush(Colors.Transparent);
            if (icon is BitmapIcon bmpIcon) bmpIcon.Foreground = inactiveColor;
            if (icon is FontIcon fontIcon) fontIcon.Foreground = inactiveColor;
            label.Foreground = inactiveColor;
        }

        /// <summary>
        /// Sets every nav Grid's hit testing and opacity; the except item, when given, stays
        /// enabled at full opacity. Later RefreshNavDeviceBlock calls overwrite these values.
        /// </summary>
        public void SetNavEnabled(bool enabled, SidebarItem? except = null)
        {
            foreach (var child in NavPanel.Children)
            {
                if (child is not Grid g) continue;
                if (except.HasValue && g.Tag is SidebarItem item && item == except.Value)
                {
                    g.IsHitTestVisible = true;
                    g.Opacity = 1.0;
                    continue;
                }
                g.IsHitTestVisible = enabled;
                g.Opacity = enabled ? 1.0 : DisabledOpacity;
            }
        }

        /// <summary>
        /// Media sections leave the visited set, so their next visit navigates the cached
        /// MediaBrowserPage again and it reloads its list. The timestamp paces RequestStorageMode.
        /// </summary>
        public void OnDeviceConnected()
        {
            _hidConnectedTime = DateTime.Now;
            _navigatedSections.Remove(SidebarItem.Photos);
            _navigatedSections.Remove(SidebarItem.Videos);
            _navigatedSections.Remove(SidebarItem.Background);
        }

        /// <summary>
        /// Asks the HID device to switch to storage mode and waits for its acknowledgement. It is
        /// skipped when USB is already connected or within 2 s of the last request. It waits until
        /// 1.5 s have passed since OnDeviceConnected, otherwise 200 ms: a connection made 400 ms
        /// ago gives a 1100 ms wait.
        /// </summary>
        async void RequestStorageMode()
        {
            if (UsbDeviceManager.Instance.IsConnected) return;

            if ((DateTime.Now - _lastStorageRequestTime).TotalSeconds < 2) return;
            _lastStorageRequestTime = DateTime.Now;

            var elapsed = DateTime.Now - _hidConnectedTime;
            if (elapsed.TotalMilliseconds < 1500)
                await Task.Delay(1500 - (int)elapsed.TotalMilliseconds);
            else
                await Task.Delay(200);

            // Cancelling the older wait before replacing the field means only the newest request
            // can trigger the fallback.
            _storageAckCts?.Cancel();
            var cts = new CancellationTokenSource();
            _storageAckCts = cts;
            var token = cts.Token;

            var ackTcs = new TaskCompletionSource<bool>();
            // The acknowledgement is a reply of at least 5 bytes with fixed values at indexes 1, 3
            // and 4.
            Action<byte[]> onStorageAck = data =>
            {
                if (data.Length >= 5 && data[1] == 0x5A && data[3] == 0x02 && data[4] == 0x01)
                    ackTcs.TrySetResult(true);
            };
            App.Hid.DataReceived += onStorageAck;
            try
            {
                await App.Hid.SendStorageAsync();
                // If no acknowledgement arrives within 3 s and the wait was not cancelled by a
                // mount, USB disconnect or HID reconnect, the converting overlay closes and a
                // visible media section falls back to Weather.
                var completed = await Task.WhenAny(ackTcs.Task, Task.Delay(StorageAckTimeoutMs, token));
                if (completed != ackTcs.Task && !token.IsCancellationRequested
                    && !UsbDeviceManager.Instance.IsConnected)
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        OverlayConverting.Visibility = Visibility.Collapsed;
                        if (_currentSection is SidebarItem.Photos or SidebarItem.Videos or SidebarItem.Background)
                        {
                            NavigateTo(SidebarItem.Weather);
                        }
                    });
                }
            }
            finally
            {
                App.Hid.DataReceived -= onStorageAck;
            }
        }

        /// <summary>
        /// V3 path: asks the device to open its disk. When the call returns false, it falls back
        /// like RequestStorageMode unless the wait was cancelled or USB is already connected.
        /// </summary>
        async void RequestDiskOpen()
        {
            _storageAckCts?.Cancel();
            var cts = new CancellationTokenSource();
            _storageAckCts = cts;
            var token = cts.Token;

            if (!await App.Hid.SetDiskStateAsync(true) && !token.IsCancellationRequested
                && !UsbDeviceManager.Instance.IsConnected)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    OverlayConverting.Visibility = Visibility.Collapsed;
                    if (_currentSection is SidebarItem.Photos or SidebarItem.Videos or SidebarItem.Background)
                    {
                        NavigateTo(SidebarItem.Weather);
                    }
                });
            }
        }

        /// <summary>
        /// Unlisted values map to FrameWeather.
        /// </summary>
        Frame FrameForSection(SidebarItem section) => section switch
        {
            SidebarItem.Weather => FrameWeather,
            SidebarItem.Photos => FramePhotos,
            SidebarItem.Videos => FrameVideos,
            SidebarItem.Background => FrameBackground,
            SidebarItem.Theme => FrameTheme,
            SidebarItem.Device => FrameDevice,
            SidebarItem.Feedback => FrameFeedback,
            SidebarItem.About => FrameAbout,
            _ => FrameWeather
        };

        /// <summary>
        /// Highlights the section and hides the converting overlay on every call, even for the
        /// current section. Otherwise it hides the old frame, shows and lazily navigates the new
        /// one, and manages storage mode for the media sections.
        /// </summary>
        void NavigateTo(SidebarItem section)
        {
            _vm.Selected = section;
            HighlightNav(section);
            OverlayConverting.Visibility = Visibility.Collapsed;

            // 在調試模式裡，只記錄目標區段並確保已導覽，框架維持隱藏。
            if (_isDebugMode)
            {
                _currentSection = section;
                EnsureNavigated(section);
                return;
            }

            // Repeat navigation to the visible section stops here, so the storage request below is
            // not sent again.
            if (_currentSection == section) return;

            bool previousNeededStorageMode = _currentSection is SidebarItem.Photos
                or SidebarItem.Videos or SidebarItem.Background;
            if (_currentSection is not (null))
            FrameForSection(_currentSection.Value).Visibility = Visibility.Collapsed;
            _currentSection = section;

            FrameForSection(section).Visibility = Visibility.Visible;
            EnsureNavigated(section);

            bool needsStorageMode = section is SidebarItem.Photos or SidebarItem.Videos or SidebarItem.Background;
            if (needsStorageMode)
            {
                // The mounting overlay appears only while USB storage is not connected or not
                // mounted. It is hidden again when the mount point is lost, when HID connects, or
                // when the request fails.
                if (!UsbDeviceManager.Instance.IsConnected || UsbDeviceManager.Instance.MountPoint == null)
                {
                    ShowConvertingOverlay(_resourceLoader.GetString("MountingUsbLabel"));
                }
                if (FirmwareProfile.IsV3)
                    RequestDiskOpen();
                else
                    RequestStorageMode();
            }
            else if (previousNeededStorageMode && FirmwareProfile.IsV3)
            {
                // On V3 firmware, leaving a media section for any other closes the disk again; the
                // result is not awaited.
                _ = App.Hid.SetDiskStateAsync(false);
            }
        }

        /// <summary>
        /// Each frame is navigated once; afterwards sections switch by visibility, so a page keeps
        /// its state between visits.
        /// </summary>
        void EnsureNavigated(SidebarItem section)
        {
            if (_navigatedSections.Contains(section)) return;
            _navigatedSections.Add(section);
            NavigateFrame(FrameForSection(section), section);
        }

        static void NavigateFrame(Frame frame, SidebarItem section)
        {
            switch (section)
            {
                case SidebarItem.Weather: frame.Navigate(typeof(WeatherPage)); break;
                case SidebarItem.Theme: frame.Navigate(typeof(ThemePage)); break;
                case SidebarItem.Device: frame.Navigate(typeof(DevicePage)); break;
                case SidebarItem.Feedback: frame.Navigate(typeof(FeedbackPage)); break;
                case SidebarItem.About: frame.Navigate(typeof(AboutPage)); break;
                // Photos, Videos and Background share MediaBrowserPage, with the section passed as
                // its parameter.
                default: frame.Navigate(typeof(MediaBrowserPage), section); break;
            }
        }

        /// <summary>
        /// The active item gets a translucent orange background with a solid orange icon and label;
        /// all others get a transparent background and a white icon and label.
        /// </summary>
        void HighlightNav(SidebarItem selected)
        {
            foreach (var child in NavPanel.Children)
            {
                if (child is not Grid g) continue;
                if (g.Children.Count < 1) continue;
                if (g.Children[0] is not StackPanel sp) continue;

                var isActive = g.Tag is SidebarItem item && item == selected;
                var icon = sp.Children[0];
                var label = (TextBlock)sp.Children[1];

                var inactiveColor = new SolidColorBrush(Colors.White);

                if (isActive)
                {
                    var activeBg = new SolidColorBrush(
                        Windows.UI.Color.FromArgb(64, 255, 140, 0));
                    var activeColor = new SolidColorBrush(
                        Windows.UI.Color.FromArgb(255, 255, 140, 0));
                    g.Background = activeBg;
                    if (icon is BitmapIcon bmpIcon) bmpIcon.Foreground = activeColor;
                    if (icon is FontIcon fontIcon) fontIcon.Foreground = activeColor;
                    label.Foreground = activeColor;
                }
                else
                {
                    g.Background = new SolidColorBrush(Colors.Transparent);
                    if (icon is BitmapIcon bmpIcon) bmpIcon.Foreground = inactiveColor;
                    if (icon is FontIcon fontIcon) fontIcon.Foreground = inactiveColor;
                    label.Foreground = inactiveColor;
                }
            }
        }

        /// <summary>
        /// A link counts only for USB or for ready HID. With the debug device check on and no link,
        /// every item except Weather and About is dimmed and not hit-testable; otherwise all are
        /// enabled. A linked state also triggers the spaced-out update check, and both red dots are
        /// refreshed.
        /// </summary>
        void RefreshNavDeviceBlock()
        {
            var device = UsbDeviceManager.Instance.IsConnected;
            var hid = App.Hid.IsConnected && _hidReadyForCommands;
            var deviceLinked = device || hid;

            bool checkEnabled = DebugPage.DeviceCheckEnabled;

            bool shouldBlock = checkEnabled && !deviceLinked;

            if (deviceLinked)
                _ = CheckBothForUpdatesIfDueAsync();

            RefreshDeviceUpdateDot();
            RefreshAboutUpdateDot();

            foreach (var child in NavPanel.Children)
            {
                if (child is not Grid g) continue;
                if (g.Tag is not SidebarItem item) continue;

                if (item is SidebarItem.Weather or SidebarItem.About)
                {
                    g.IsHitTestVisible = true;
                    g.Opacity = 1.0;
                    continue;
                }

                g.IsHitTestVisible = !shouldBlock;
                g.Opacity = shouldBlock ? DisabledOpacity : 1.0;
            }
            // A blocked section in view moves to Weather; otherwise the current highlight is
            // reapplied.
            if (shouldBlock && _currentSection is SidebarItem.Theme or SidebarItem.Photos
                or SidebarItem.Videos or SidebarItem.Background or SidebarItem.Device or SidebarItem.Feedback)
            {
                NavigateTo(SidebarItem.Weather);
            }
            else if (shouldBlock)
            {
                HighlightNav(_currentSection.GetValueOrDefault());
            }
        }

        /// <summary>
        /// One-shot timer with an infinite period, replaced after each check, so the next check
        /// starts DailyCheckInterval after the previous one finished.
        /// </summary>
        void ScheduleNextDailyCheck()
        {
            _dailyCheckTimer?.Dispose();
            _dailyCheckTimer = new Timer(_ =>
            {
                DispatcherQueue.TryEnqueue(async () => await RunDailyScheduledCheckAsync());
            }, null, DailyCheckInterval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Returns false without checking when queries are blocked, when another check holds the
        /// gate, or when no firmware version can be read within the wait. The attempt time is
        /// stamped only once a version exists, and an unknown UpdateAvailable counts as false.
        /// </summary>
        async Task<bool> RunFirmwareVersionCheckCoreAsync()
        {
            if (IsFirmwareVersionQueryBlocked) return false;
            if (!await _firmwareVersionCheckGate.WaitAsync(0)) return false;
            try
            {
                if (string.IsNullOrEmpty(App.Hid.DeviceFirmwareVersion))
                {
                    await WaitForFirmwareVersionAsync();
                }
                if (string.IsNullOrEmpty(App.Hid.DeviceFirmwareVersion))
                {
                    return false;
                }
                _lastFirmwareCheckAttemptAt = DateTime.UtcNow;
                await _deviceVm.CheckForUpdateAsync();
                DeviceFirmwareUpdateAvailable = _deviceVm.UpdateAvailable.GetValueOrDefault();
                return true;
            }
            finally { _firmwareVersionCheckGate.Release(); }
        }

        /// <summary>
        /// Errors are swallowed and the next run is always scheduled, so one failure does not stop
        /// the periodic checks.
        /// </summary>
        async Task RunDailyScheduledCheckAsync()
        {
            try
            {
                await CheckBothForUpdatesIfDueAsync();
            }
            catch (Exception)
            {
            }
            finally
            {
                ScheduleNextDailyCheck();
            }
        }

        /// <summary>
        /// Uses the same non-blocking gate as the firmware check. The dot follows whether the
        /// manager's state ends as Available.
        /// </summary>
        async Task<bool> RunAppUpdateCheckCoreAsync()
        {
            if (!await _appUpdateCheckGate.WaitAsync(0)) return false;
            try
            {
                await AppUpdateManager.Instance.CheckForUpdateAsync();
                SetAppUpdateAvailable(AppUpdateManager.Instance.State is AppUpdateState.Available);
                return true;
            }
            finally { _appUpdateCheckGate.Release(); }
        }

        /// <summary>
        /// Resets the overlay to 0% with an enabled cancel button; 'Cancel' is used when the label
        /// resource is empty.
        /// </summary>
        public void ShowAppUpdateOverlay()
        {
            AppUpdateOverlayTitle.Text = _resourceLoader.GetString("AppUpdateOverlayTitle_Text");
            AppUpdateWarningLabel.Text = _resourceLoader.GetString("AppUpdateWarningLabel_Text");
            AppUpdateProgressLabel.Text = "0%";
            AppUpdateProgressBarFill.Width = 0;
            AppUpdateCancelBtn.Visibility = Visibility.Visible;
            AppUpdateCancelBtn.IsEnabled = true;
            var cancelText = _resourceLoader.GetString("LogoutCancelBtn/Content");
            AppUpdateCancelBtn.Content = string.IsNullOrEmpty(cancelText) ? "Cancel" : cancelText;
            OverlayAppUpdate.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Uses the same scaling as the firmware bar: 0.5 gives 50% and a 180 px fill.
        /// </summary>
        public void SetAppUpdateProgress(double fraction)
        {
            int pct = Math.Clamp((int)(fraction * 100), 0, 100);
            AppUpdateProgressLabel.Text = $"{pct}%";
            AppUpdateProgressBarFill.Width = 360.0 * pct / 100.0;
        }

        /// <summary>
        /// Installing hides the cancel button, and the bar stays full with a text label instead of
        /// a percentage.
        /// </summary>
        public void SetAppUpdateInstalling()
        {
            AppUpdateProgressLabel.Text = _resourceLoader.GetString("AppUpdateInstallingLabel_Text");
            AppUpdateProgressBarFill.Width = 360;
            AppUpdateCancelBtn.Visibility = Visibility.Collapsed;
        }

        void AppUpdateCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabled at once so repeated clicks do not cancel again. The overlay itself closes
            // through the state handler when the manager reaches Idle or Failed.
            AppUpdateCancelBtn.IsEnabled = false;
            AppUpdateManager.Instance.CancelDownload();
        }

        public void HideAppUpdateOverlay()
        {
            OverlayAppUpdate.Visibility = Visibility.Collapsed;
        }

        async Task CheckAutoUploadDueAsync()
        {
            // Runs only with a usable link, and only when no upload is recorded or the interval
            // has elapsed since the last one. Any exception is swallowed, leaving the next poll to
            // try again.
            try
            {
                var usbConnected = UsbDeviceManager.Instance.IsConnected;
                var hidConnected = App.Hid.IsConnected && _hidReadyForCommands;
                if (!usbConnected && !hidConnected) return;

                var interval = AppConfig.AutoUploadInterval;
                var last = AppConfig.LastAutoUploadUtc;
                if (last.HasValue && DateTime.UtcNow - last.Value < interval) return;

                // A missing auth token is sent as an empty string, and the progress callback
                // ignores its argument.
                var (_, upload) = await DeviceUploadService.Instance.GetInfoAndUploadAsync(
                    AppConfig.UploadApiBaseUrl,
                    AuthManager.Instance.Token ?? string.Empty,
                    "MELLEBEX",
                    "windows",
                    0, 0,
                    _ => { });

                // Marked done only when the upload succeeded, so a failure retries on the next
                // 30 s poll.
                if (upload.IsSuccess) AppConfig.MarkAutoUploadDone();
            }
            catch (Exception)
            {
            }
        }

        async Task CheckBothForUpdatesIfDueAsync()
        {
            // Skipped while the main window is hidden or _awaitingHidAfterFlow is set. The
            // firmware check needs a link, an availability not already true, and 60 s since the
            // last attempt, so an attempt 45 s ago means no check. The app check only needs 60 s
            // since AppUpdateManager's last attempt.
            if (!App.IsMainWindowVisible) return;
            if (_awaitingHidAfterFlow) return;

            var usbConnected = UsbDeviceManager.Instance.IsConnected;
            var hidConnected = App.Hid.IsConnected && _hidReadyForCommands;
            var needDevice = usbConnected || hidConnected;
            if (needDevice && DeviceFirmwareUpdateAvailable != true
                            && DateTime.UtcNow - _lastFirmwareCheckAttemptAt >= MinAutoCheckInterval)
            {
                try
                {
                    var completed = await RunFirmwareVersionCheckCoreAsync();
                    if (completed)
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            RefreshDeviceUpdateDot();
                            DeviceFirmwareUpdateAvailabilityChanged?.Invoke(DeviceFirmwareUpdateAvailable);
                        });
                    }
                }
                catch (Exception)
                {
                    // A failed check is reported as false, not as unknown.
                    DeviceFirmwareUpdateAvailable = false;
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        RefreshDeviceUpdateDot();
                        DeviceFirmwareUpdateAvailabilityChanged?.Invoke(DeviceFirmwareUpdateAvailable);
                    });
                }
            }

            if (DateTime.UtcNow - AppUpdateManager.Instance.LastCheckAttemptUtc >= MinAutoCheckInterval)
            {
                try { await RunAppUpdateCheckCoreAsync(); }
                catch (Exception)
                {
                }
            }
        }

        public void OnWindowBecameVisible()
        {
            // Runs the usual spaced-out update check; the same window, link and 60 s conditions
            // apply.
            _ = CheckBothForUpdatesIfDueAsync();
        }

        async Task WaitForFirmwareVersionAsync(int timeoutMs = 3000)
        {
            // Subscribes before requesting the version so a fast reply is not missed, then waits
            // up to timeoutMs for any FirmwareVersionReceived. It returns at once if a version is
            // known or queries are blocked; a timeout raises no error, and the caller rechecks the
            // version.
            if (!string.IsNullOrEmpty(App.Hid.DeviceFirmwareVersion)) return;
            if (IsFirmwareVersionQueryBlocked) return;
            var tcs = new TaskCompletionSource<bool>();
            Action<string> onFw = _ => tcs.TrySetResult(true);
            App.Hid.FirmwareVersionReceived += onFw;
            try
            {
                await DeviceInfoProvider.GetFirmwareVersionAsync();
                await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
            }
            finally { App.Hid.FirmwareVersionReceived -= onFw; }
        }

        public void SetFirmwareUpdateAvailable(bool available)
        {
            // Records a state given from outside and raises the change on the UI thread.
            DeviceFirmwareUpdateAvailable = available;
            DispatcherQueue.TryEnqueue(() =>
            {
                RefreshDeviceUpdateDot();
                DeviceFirmwareUpdateAvailabilityChanged?.Invoke(DeviceFirmwareUpdateAvailable);
            });
        }

        public void MarkFirmwareUpToDate() => SetFirmwareUpdateAvailable(false);

        void ResetFirmwareCheckState()
        {
            // Sets availability back to unknown and clears _awaitingHidAfterFlow, so the next link
            // starts checks from scratch.
            _awaitingHidAfterFlow = false;
            DeviceFirmwareUpdateAvailable = null;
            DispatcherQueue.TryEnqueue(() =>
            {
                RefreshDeviceUpdateDot();
                DeviceFirmwareUpdateAvailabilityChanged?.Invoke(DeviceFirmwareUpdateAvailable);
            });
        }

        public void NotifyDeviceDisconnectedDuringFlow() => ResetFirmwareCheckState();

        void RefreshDeviceUpdateDot()
        {
            // Visible only for a confirmed update while USB or ready HID is linked.
            if (_deviceUpdateDot == null) return;
            var device = UsbDeviceManager.Instance.IsConnected;
            var hid = App.Hid.IsConnected && _hidReadyForCommands;
            _deviceUpdateDot.Visibility =
                (DeviceFirmwareUpdateAvailable == true && (device || hid))
                ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetAppUpdateAvailable(bool available)
        {
            // Both enqueues run in order, so the dot is updated before listeners hear of the
            // change.
            AppUpdateAvailable = available;
            DispatcherQueue.TryEnqueue(RefreshAboutUpdateDot);
            DispatcherQueue.TryEnqueue(() => AppUpdateAvailabilityChanged?.Invoke(available));
        }

        void RefreshAboutUpdateDot()
        {
            // The app update dot also stays hidden while no device is linked.
            if (_aboutUpdateDot == null) return;
            var device = UsbDeviceManager.Instance.IsConnected;
            var hid = App.Hid.IsConnected && _hidReadyForCommands;
            _aboutUpdateDot.Visibility =
                (AppUpdateAvailable == true && (device || hid))
                ? Visibility.Visible : Visibility.Collapsed;
        }

        void RefreshSidebarStorage()
        {
            // Shown only when the device view model reports a connection and a mount point. Bar
            // width is ActualWidth × UsedFraction, so 200 px at 0.95 gives 190 px in red, while a
            // fraction of 0.9 or below is orange; a width of 0 or less becomes 0.
            var show = _deviceVm.IsConnected && _deviceVm.HasMountPoint;
            SidebarStorageWidget.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) return;

            // The format resource takes the available value, then the total; without it, an
            // English fallback is built.
            var fmt = _resourceLoader.GetString("SidebarTotalFormat");
            SidebarTotalLabel.Text = string.IsNullOrEmpty(fmt)
                ? _deviceVm.AvailableFormatted + " free of " + _deviceVm.TotalFormatted
                : string.Format(fmt, _deviceVm.AvailableFormatted, _deviceVm.TotalFormatted);

            var barW = SidebarStorageBarHost.ActualWidth * _deviceVm.UsedFraction;
            SidebarStorageBarFill.Width = barW > 0 ? barW : 0;
            SidebarStorageBarFill.Background = _deviceVm.UsedFraction > 0.9
                ? new SolidColorBrush(Colors.Red)
                : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 140, 0));
        }

        void LogoutPanel_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Empty resource strings fall back to English text, and confirming runs the logout
            // command.
            var imagePath = "ms-appx:///Assets/alert_warning.png";
            var message = _resourceLoader.GetString("LogoutConfirmMessage/Text");
            if (string.IsNullOrEmpty(message)) message = "Are you sure you want to log out?";
            var cancelText = _resourceLoader.GetString("LogoutCancelBtn/Content");
            if (string.IsNullOrEmpty(cancelText)) cancelText = "Cancel";
            var confirmText = _resourceLoader.GetString("LogoutConfirmBtn/Content");
            if (string.IsNullOrEmpty(confirmText)) confirmText = "Confirm";
            ShowDoubleButtonOverlay(imagePath, message, cancelText, confirmText, () =>
            {
                _vm.LogoutCommand.Execute(null);
            });
        }

        void LogoutPanel_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // Colours every icon and content child of the logout panel red on hover and white on
            // exit.
            if (sender is StackPanel sp)
            {
                var redBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 68, 68));
                foreach (var child in sp.Children)
                {
                    if (child is BitmapIcon bmpIcon) bmpIcon.Foreground = redBrush;
                    if (child is FontIcon fontIcon) fontIcon.Foreground = redBrush;
                    if (child is ContentControl content) content.Foreground = redBrush;
                }
            }
        }

        void LogoutPanel_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is StackPanel sp)
            {
                var whiteBrush = new SolidColorBrush(Colors.White);
                foreach (var child in sp.Children)
                {
                    if (child is BitmapIcon bmpIcon) bmpIcon.Foreground = whiteBrush;
                    if (child is FontIcon fontIcon) fontIcon.Foreground = whiteBrush;
                    if (child is ContentControl content) content.Foreground = whiteBrush;
                }
            }
        }

        void DismissBannerBtn_Click(object sender, RoutedEventArgs e)
        {
            // Collapses the banner directly as well as through the view model.
            _vm.DismissBannerCommand.Execute(null);
            DisconnectBanner.Visibility = Visibility.Collapsed;
        }

        public void ShowConvertingOverlay(string? text = null)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // A null text uses the default converting label.
                ConvertingLabel.Text = text
                    ?? _resourceLoader.GetString("ConvertingLabel_Text");
                OverlayConverting.Visibility = Visibility.Visible;
            });
        }

        public void UpdateConvertingProgress(int percent)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // The format resource receives the percent as its first argument; an English
                // fallback is used when it is empty.
                var fmt = _resourceLoader.GetString("ConvertingProgressLabel_Text");
                if (!string.IsNullOrEmpty(fmt))
                {
                    ConvertingLabel.Text = string.Format(fmt, percent);
                }
                else
                {
                    ConvertingLabel.Text = $"Converting... {percent}%";
                }
            });
        }

        public void HideConvertingOverlay()
        {
            DispatcherQueue.TryEnqueue(() => OverlayConverting.Visibility = Visibility.Collapsed);
        }

        public void HideAllOverlays()
        {
            // Only changes visibility. Unlike HideFirmwareUpdateOverlay, it leaves the firmware
            // progress flow and its flags untouched, and it does not touch the toast, alert or
            // dialog overlays.
            if (OverlayFirmwareUpdate != null) OverlayFirmwareUpdate.Visibility = Visibility.Collapsed;
            if (OverlayAppUpdate != null) OverlayAppUpdate.Visibility = Visibility.Collapsed;
            if (OverlayRebootPrompt != null) OverlayRebootPrompt.Visibility = Visibility.Collapsed;
            if (OverlayConverting != null) OverlayConverting.Visibility = Visibility.Collapsed;
        }
    }
}
