/*
 * Shows the connected device's firmware version and update state, and starts firmware update and
 * recovery runs through the parent MainPage's overlays and alerts. Each change to the view model
 * is queued onto the UI thread, where Refresh redraws the controls from it. On load, and whenever
 * HID becomes ready, the page reads the firmware version and may run a silent server check, then
 * stores the result on MainPage. Manual checks, updates and recovery all check for an internet
 * connection first. Failures are sorted into storage, verification, server, USB-disconnect,
 * copy-failure and generic cases, and each case sets a view-model error and picks an alert.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using MELLEBEX.Helpers;
using MELLEBEX.Services;
using MELLEBEX.ViewModels;

namespace MELLEBEX.Pages
{
    public sealed partial class DevicePage : Page
    {
        /// <summary>
        /// Set for the whole of RunUpdateAndMarkResolvedAsync and cleared in its finally block; the
        /// check and update-now click handlers return at once while it is true.
        /// </summary>
        private bool _isFirmwareFlowRunning = false;
        private readonly DeviceViewModel _vm = new();
        private readonly ResourceLoader _resourceLoader = new();

        public DevicePage()
        {
            this.InitializeComponent();

            // Every view-model change goes through this page's dispatcher queue before Refresh
            // touches any control, so the view model can raise changes from any thread.
            _vm.PropertyChanged += (_, _) => DispatcherQueue.TryEnqueue(Refresh);

            Loaded += DevicePage_Loaded;
            Unloaded += DevicePage_Unloaded;

            // Draws the initial state before Loaded fires, using whatever the view model holds at
            // construction.
            Refresh();
        }

        private void DevicePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps exactly one subscription even if Loaded fires more than
            // once.
            App.Hid.FirmwareVersionReceived -= Hid_FirmwareVersionReceived;
            App.Hid.FirmwareVersionReceived += Hid_FirmwareVersionReceived;

            // These MainPage events are static, so the Unloaded handler must remove them or the
            // events would keep this page alive.
            MainPage.HidReadyChanged       -= OnHidReadyChanged;
            MainPage.HidReadyChanged       += OnHidReadyChanged;
            MainPage.DeviceFirmwareUpdateAvailabilityChanged -= OnDeviceFirmwareUpdateAvailabilityChanged;
            MainPage.DeviceFirmwareUpdateAvailabilityChanged += OnDeviceFirmwareUpdateAvailabilityChanged;

            Refresh();

            if (MainPage.IsHidReady)
            {
                // A non-empty version means a reading arrived earlier, so the version request can
                // be skipped.
                bool versionAlreadyKnown = !string.IsNullOrEmpty(_vm.FirmwareVersion);
                // The availability flag is null either when no server check has settled it yet or
                // when no parent MainPage is found. In both cases a server check runs, first
                // fetching the version if it is not known yet.
                if (FindParentMainPage()?.DeviceFirmwareUpdateAvailable == null)
                {
                    DispatcherQueue.TryEnqueue(() => SafeFireAndForget(
                        versionAlreadyKnown
                            ? RefreshDeviceUpdateStatusFromServerAsync()
                            : RequestFirmwareVersionThenCheckUpdateAsync()));
                }
                else
                {
                    // Availability is already known from an earlier check, so there is no server
                    // call here; only a missing version is requested, and the UI is redrawn from
                    // the cached flag.
                    if (!versionAlreadyKnown)
                    {
                        // The task can be discarded because RequestFirmwareVersionAsync swallows
                        // every exception itself.
                        _ = RequestFirmwareVersionAsync();
                    }
                    RefreshFirmwareUpdateUI();
                }
            }
        }

        /// <summary>
        /// Mirrors the subscriptions made in DevicePage_Loaded.
        /// </summary>
        private void DevicePage_Unloaded(object sender, RoutedEventArgs e)
        {
            App.Hid.FirmwareVersionReceived                        -= Hid_FirmwareVersionReceived;
            MainPage.HidReadyChanged                               -= OnHidReadyChanged;
            MainPage.DeviceFirmwareUpdateAvailabilityChanged       -= OnDeviceFirmwareUpdateAvailabilityChanged;
        }

        /// <summary>
        /// The argument is not used; RefreshFirmwareUpdateUI reads the current flag from MainPage
        /// instead.
        /// </summary>
        private void OnDeviceFirmwareUpdateAvailabilityChanged(bool? available)
        {
            DispatcherQueue.TryEnqueue(RefreshFirmwareUpdateUI);
        }

        /// <summary>
        /// Only the change to ready does anything. When HID goes false, the page keeps its last
        /// state.
        /// </summary>
        private void OnHidReadyChanged(bool ready)
        {
            if (ready)
            {
                DispatcherQueue.TryEnqueue(() => SafeFireAndForget(RequestFirmwareVersionThenCheckUpdateAsync()));
            }
        }

        /// <summary>
        /// The version request must run first, because the server check returns early while
        /// _vm.FirmwareVersion is empty.
        /// </summary>
        private async Task RequestFirmwareVersionThenCheckUpdateAsync()
        {
            await RequestFirmwareVersionAsync();
            await RefreshDeviceUpdateStatusFromServerAsync();
        }

        /// <summary>
        /// The continuation runs only when the task faults. Reading Exception marks the fault as
        /// observed, so it is not raised later as an unobserved task exception. Tasks that succeed
        /// or are cancelled need nothing.
        /// </summary>
        private static void SafeFireAndForget(Task task)
        {
            _ = task.ContinueWith(
                static t => _ = t.Exception,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }

        private async Task RequestFirmwareVersionAsync()
        {
            try
            {
                // The returned value is not used here; the label is redrawn when the HID
                // firmware-version event fires and Refresh reads the view model.
                await DeviceInfoProvider.GetFirmwareVersionAsync(3000);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Silent background check that shows no alert. It returns quietly when there is no
        /// connection, no version, a view-model error or no MainPage. Only a clean result is
        /// written to MainPage, and every exception is swallowed.
        /// </summary>
        private async Task RefreshDeviceUpdateStatusFromServerAsync()
        {
            try
            {
                if (!await NetworkHelper.HasActiveInternetConnectionAsync(3000))
                {
                    return;
                }

                if (string.IsNullOrEmpty(_vm.FirmwareVersion))
                {
                    return;
                }

                await _vm.CheckForUpdateAsync();

                if (!string.IsNullOrEmpty(_vm.UpdateErrorMessage))
                {
                    return;
                }

                var mainPage = FindParentMainPage();
                if (mainPage is null)
                {
                    return;
                }

                // UpdateAvailable is nullable, and only true counts. A null or false result is
                // recorded as no update.
                mainPage.SetFirmwareUpdateAvailable(_vm.UpdateAvailable == true);
                RefreshFirmwareUpdateUI();
            }
            catch (Exception)
            {
            }
        }

        // ── HID event handlers ────────────────────────────────────────────────

        private void Hid_FirmwareVersionReceived(string version)
        {
            // The version string is ignored; Refresh reads the value from the view model.
            DispatcherQueue.TryEnqueue(Refresh);
        }

        // ── UI ────────────────────────────────────────────────────────────────

        private void Refresh()
        {
            // The info panel is always shown here, and the no-device and mounting panels are
            // always hidden.
            NoDevicePanel.Visibility    = Visibility.Collapsed;
            MountingPanel.Visibility    = Visibility.Collapsed;
            InfoPanel.Visibility        = Visibility.Visible;

            // A null version shows an em dash, while an empty string shows as blank.
            FirmwareVersionLabel.Text = _vm.FirmwareVersion ?? "—";
            // The check button stays disabled while either a check or an update is in progress.
            CheckUpdateBtn.IsEnabled = !_vm.IsCheckingUpdate && !_vm.IsUpdating;
            CheckUpdateSpinner.Visibility = _vm.IsCheckingUpdate ? Visibility.Visible : Visibility.Collapsed;
            CheckUpdateSpinner.IsActive   = _vm.IsCheckingUpdate;

            // An error message takes priority over a status message. Errors are drawn in opaque
            // red and status text in white, and the text block is hidden when both are empty.
            if (!string.IsNullOrEmpty(_vm.UpdateErrorMessage))
            {
                TxtError.Text = _vm.UpdateErrorMessage;
                TxtError.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(255, 255, 68, 68));
                TxtError.Visibility = Visibility.Visible;
            }
            else if (!string.IsNullOrEmpty(_vm.UpdateStatusText))
            {
                TxtError.Text = _vm.UpdateStatusText;
                TxtError.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(255, 255, 255, 255));
                TxtError.Visibility = Visibility.Visible;
            }
            else
            {
                TxtError.Visibility = Visibility.Collapsed;
            }

            // UpdateBtn is always collapsed; updates are offered through NewVersionPanel instead.
            UpdateBtn.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
            RefreshFirmwareUpdateUI();
        }

        private void RefreshFirmwareUpdateUI()
        {
            // Reads the availability shared on MainPage. Only true shows the new-version panel;
            // null, false or a missing parent all show the check button.
            var updateAvailable = FindParentMainPage()?.DeviceFirmwareUpdateAvailable == true;

            if (updateAvailable)
            {
                CheckUpdateBtn.Visibility = Visibility.Collapsed;
                NewVersionPanel.Visibility = Visibility.Visible;
                AlreadyLatestInlineLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                CheckUpdateBtn.Visibility = Visibility.Visible;
                NewVersionPanel.Visibility = Visibility.Collapsed;
                AlreadyLatestInlineLabel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// This is an async void handler, so exceptions raised inside the try are turned into
        /// alerts rather than escaping.
        /// </summary>
        private async void CheckUpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while an update run is in progress.
            if (_isFirmwareFlowRunning) return;

            var parentPage = FindParentMainPage();
            if (!await NetworkHelper.HasActiveInternetConnectionAsync(3000))
            {
                parentPage?.ShowInfoAlert(GetNetworkErrorMessage());
                return;
            }

            // The button stays disabled for the whole check, and the finally block turns it back
            // on after success, an alert or an early return.
            CheckUpdateBtn.IsEnabled = false;
            try
            {
                await _vm.CheckForUpdateAsync();
                // The parent is looked up again after the await, because the page may have been
                // moved out of the tree while the check ran.
                var mainPage = FindParentMainPage();
                if (mainPage is null)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(_vm.UpdateErrorMessage))
                {
                    mainPage.ShowInfoAlert(_vm.UpdateErrorMessage);
                    return;
                }
                var updateAvailable = _vm.UpdateAvailable == true;
                // Storing the result on MainPage lets later loads of this page skip the server
                // check, since DevicePage_Loaded only checks when the flag is null.
                mainPage.SetFirmwareUpdateAvailable(updateAvailable);
                RefreshFirmwareUpdateUI();
                if (updateAvailable)
                {
                    // A confirm dialog opens the update overlay, and the overlay's preAction runs
                    // the actual update.
                    mainPage.ShowFirmwareUpdateConfirm(
                        _resourceLoader.GetString("DevicePage_UpdateReadyMessage"),
                        () => mainPage.ShowFirmwareUpdateOverlay(preAction: () => RunUpdateAndMarkResolvedAsync(mainPage)));
                }
                else
                {
                    mainPage.ShowInfoAlert(_resourceLoader.GetString("DevicePage_AlreadyLatest"));
                }
            }
            catch (Exception ex) when (ServerErrorDescriber.IsServerSideFailure(ex) || Helpers.NetworkHelper.IsServerResponseException(ex))
            {
                // Server-side and server-response failures get a descriptive text; every other
                // exception shows its raw message below.
                FindParentMainPage()?.ShowInfoAlert(ServerErrorDescriber.Describe(ex));
            }
            catch (Exception ex)
            {
                FindParentMainPage()?.ShowInfoAlert(ex.Message);
            }
            finally
            {
                CheckUpdateBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the same confirm chain without checking the server again. The button lives in
        /// NewVersionPanel, which is only shown when MainPage reports an update.
        /// </summary>
        private async void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            if (_isFirmwareFlowRunning) return;

            var mainPage = FindParentMainPage();
            if (mainPage == null) return;

            if (!await NetworkHelper.HasActiveInternetConnectionAsync(3000))
            {
                mainPage.ShowInfoAlert(GetNetworkErrorMessage());
                return;
            }

            mainPage.ShowFirmwareUpdateConfirm(
                _resourceLoader.GetString("DevicePage_UpdateReadyMessage"),
                () => mainPage.ShowFirmwareUpdateOverlay(preAction: () => RunUpdateAndMarkResolvedAsync(mainPage)));
        }

        /// <summary>
        /// Falls back to the built-in message when the resource lookup returns an empty string.
        /// </summary>
        private string GetNetworkErrorMessage()
        {
            var networkError = _resourceLoader.GetString("NetworkErrorMessage");
            return !string.IsNullOrEmpty(networkError) ? networkError : NetworkHelper.DefaultNetworkErrorMessage;
        }

        private async Task RunUpdateAndMarkResolvedAsync(MainPage mainPage)
        {
            // The flag stays set through both delays and the update, and the finally block clears
            // it even if something throws.
            _isFirmwareFlowRunning = true;
            try
            {
                await Task.Delay(1500);
                await RunFirmwareUpdateFlowAsync(mainPage);
                // RunFirmwareUpdateFlowAsync catches its own exceptions and records them in
                // UpdateErrorMessage, so an empty error here means the run succeeded.
                if (string.IsNullOrEmpty(_vm.UpdateErrorMessage))
                {
                    // The device is marked up to date, and the 2000 ms wait keeps the success
                    // status on screen before it is cleared.
                    mainPage.MarkFirmwareUpToDate();
                    DispatcherQueue.TryEnqueue(RefreshFirmwareUpdateUI);
                    await Task.Delay(2000);
                }
                // Both message fields are cleared on the UI thread after success and after failure
                // alike, so the next Refresh starts clean.
                DispatcherQueue.TryEnqueue(() =>
                {
                    _vm.UpdateErrorMessage = string.Empty;
                    _vm.UpdateStatusText = string.Empty;
                });
            }
            finally
            {
                _isFirmwareFlowRunning = false;
            }
        }

        private async Task RunFirmwareUpdateFlowAsync(MainPage mainPage)
        {
            // A missing token becomes an empty string. Progress reports are queued onto the UI
            // thread, and each log entry is routed to the error or status field depending on
            // IsError.
            var token = AuthManager.Instance.Token ?? "";
            var cts = new CancellationTokenSource();
            var isV3Flow = FirmwareProfile.IsV3;
            // The reboot prompt is suppressed for V3 profiles and allowed otherwise, and this is
            // set again at the start of every run.
            mainPage.SuppressRebootPrompt = isV3Flow;

            var progress = new Progress<double>(pct =>
                DispatcherQueue.TryEnqueue(() => mainPage.SetFirmwareUpdateProgress(pct)));

            try
            {
                await FirmwareUpdateService.Instance.RunFirmwareUpdateAsync(
                    "MELLEBEX",
                    token,
                    progress,
                    entry =>
                    {
                        if (entry.IsError)
                        {
                            DispatcherQueue.TryEnqueue(() =>
                                _vm.UpdateErrorMessage = entry.Message);
                        }
                        else
                        {
                            DispatcherQueue.TryEnqueue(() =>
                                _vm.UpdateStatusText = entry.Message);
                        }
                    },
                    cts.Token);

                // Reached only when the service returns without throwing. The success text depends
                // on whether the profile is V3.
                DispatcherQueue.TryEnqueue(() =>
                    _vm.UpdateStatusText = _resourceLoader.GetString(isV3Flow ? "DevicePage_UpdateVerifiedSuccess" : "DevicePage_UpdateSuccess"));
            }
            catch (OperationCanceledException)
            {
                // A cancelled run did not update the device, so it is left as an error and
                // RunUpdateAndMarkResolvedAsync does not mark the firmware up to date.
                _vm.UpdateErrorMessage = _resourceLoader.GetString("DevicePage_UpdateCancelled");
            }
            catch (Exception ex)
            {
                // The order of these checks matters. Storage and verification errors come first,
                // then server-down, then USB disconnect, then server response errors. For example,
                // an IOException after the USB stage with no server signal gives a null
                // flowMessage, isServerDown false, isUsbDisconnected true and a null
                // serverMessage, so the disconnect text is used.
                var flowMessage = ex is FirmwareUpdateService.DeviceStorageInsufficientException
                    ? _resourceLoader.GetString("DevicePage_DeviceStorageInsufficient")
                    : ex is FirmwareUpdateService.FirmwareVersionVerifyException
                        ? _resourceLoader.GetString("DevicePage_VersionVerifyFailed")
                        : null;
                var isServerDown = ServerErrorDescriber.IsServerSideFailure(ex);
                // A storage or verification error is never treated as a disconnect, even if the
                // USB stage was reached.
                var isUsbDisconnected = !isServerDown && flowMessage == null && IsUsbDisconnectedException(ex);
                var isServerFailure = !isServerDown && !isUsbDisconnected
                                      && Helpers.NetworkHelper.IsServerResponseException(ex);
                var serverMessage = (isServerDown || isServerFailure)
                    ? ServerErrorDescriber.Describe(ex)
                    : null;
                // On disconnect the error is the disconnect text and the status is cleared; the
                // alert below carries the same message.
                if (isUsbDisconnected)
                {
                    _vm.UpdateErrorMessage = _resourceLoader.GetString("DevicePage_UsbDisconnectedMessage");
                    _vm.UpdateStatusText = string.Empty;
                }
                else
                {
                    // The error text uses the first non-null of flowMessage, serverMessage and the
                    // exception's own message.
                    _vm.UpdateErrorMessage = flowMessage ?? serverMessage ?? ex.Message;
                }
                // The reboot prompt is aborted on every failure, not only on a disconnect.
                mainPage.AbortRebootPrompt = true;
                if (isUsbDisconnected)
                {
                    mainPage.NotifyDeviceDisconnectedDuringFlow();
                }
                // The alert follows the same order as the error text, and every failure gets
                // exactly one warning alert after the overlays are hidden.
                DispatcherQueue.TryEnqueue(() =>
                {
                    mainPage.HideAllOverlays();
                    if (flowMessage != null)
                    {
                        mainPage.ShowWarningAlert(flowMessage);
                    }
                    else if (serverMessage != null)
                    {
                        mainPage.ShowWarningAlert(serverMessage);
                    }
                    else if (isUsbDisconnected)
                    {
                        mainPage.ShowWarningAlert(_resourceLoader.GetString("DevicePage_UsbDisconnectedMessage"));
                    }
                    else
                    {
                        mainPage.ShowWarningAlert(ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Recovery follows the update flow with some differences. Cancellation sets the status
        /// instead of the error, and a metadata-download timeout counts as server-down. A copy
        /// failure offers a retry, alerts are info alerts shown after a short pause, and a generic
        /// error gets no alert.
        /// </summary>
        private async Task RunRecoveryFlowAsync(MainPage mainPage)
        {
            var token = AuthManager.Instance.Token ?? "";
            var cts = new CancellationTokenSource();

            var isV3Flow = FirmwareProfile.IsV3;
            mainPage.SuppressRebootPrompt = isV3Flow;

            var progress = new Progress<double>(pct =>
                DispatcherQueue.TryEnqueue(() => mainPage.SetFirmwareUpdateProgress(pct)));

            try
            {
                await FirmwareUpdateService.Instance.RunRecoveryAsync(
                    "MELLEBEX",
                    token,
                    progress,
                    entry =>
                    {
                        if (entry.IsError)
                        {
                            DispatcherQueue.TryEnqueue(() =>
                                _vm.UpdateErrorMessage = entry.Message);
                        }
                        else
                        {
                            DispatcherQueue.TryEnqueue(() =>
                                _vm.UpdateStatusText = entry.Message);
                        }
                    },
                    cts.Token);

                DispatcherQueue.TryEnqueue(() =>
                    _vm.UpdateStatusText = _resourceLoader.GetString(isV3Flow ? "DevicePage_RecoverySuccessV3" : "DevicePage_RecoverySuccess"));
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves UpdateErrorMessage unchanged, so StartRecoveryOverlay treats
                // the run as clean unless an earlier error is still set.
                _vm.UpdateStatusText = _resourceLoader.GetString("DevicePage_RecoveryCancelled");
            }
            catch (Exception ex)
            {
                // This sentinel is matched exactly, on the exception or on its direct inner
                // exception only.
                var metadataTimeout = ex.Message == "METADATA_DOWNLOAD_TIMEOUT" ||
                                      ex.InnerException?.Message == "METADATA_DOWNLOAD_TIMEOUT";
                var isServerDown = ServerErrorDescriber.IsServerSideFailure(ex) || metadataTimeout;
                var isCopyFailure = ex is FirmwareUpdateService.RecoveryCopyException;
                // A copy failure is never treated as a disconnect, even when the USB stage was
                // reached.
                var isUsbDisconnected = !isServerDown && !isCopyFailure && IsUsbDisconnectedException(ex);
                var isServerFailure = !isServerDown && !isUsbDisconnected
                                      && Helpers.NetworkHelper.IsServerResponseException(ex);
                var serverMessage = (isServerDown || isServerFailure)
                    ? ServerErrorDescriber.Describe(ex)
                    : null;
                // The error text is chosen in this order: disconnect, server message, copy
                // failure, raw message. A disconnect and a server message cannot both be set,
                // because isUsbDisconnected requires that the server is not down.
                if (isUsbDisconnected)
                {
                    _vm.UpdateErrorMessage = _resourceLoader.GetString("DevicePage_UsbDisconnectedMessage");
                    _vm.UpdateStatusText = string.Empty;
                }
                else if (serverMessage != null)
                {
                    _vm.UpdateErrorMessage = serverMessage;
                    _vm.UpdateStatusText = string.Empty;
                }
                else if (isCopyFailure)
                {
                    _vm.UpdateErrorMessage = _resourceLoader.GetString("DevicePage_RecoveryCopyFailedRetry");
                    _vm.UpdateStatusText = string.Empty;
                }
                else
                {
                    _vm.UpdateErrorMessage = ex.Message;
                }
                // As with updates, every failure aborts the reboot prompt.
                mainPage.AbortRebootPrompt = true;
                if (isUsbDisconnected)
                {
                    mainPage.NotifyDeviceDisconnectedDuringFlow();
                }
                DispatcherQueue.TryEnqueue(async () =>
                {
                    mainPage.HideAllOverlays();
                    // The alert appears 150 ms after the overlays are hidden. A generic failure
                    // falls through every branch and shows no alert.
                    await Task.Delay(150);
                    if (serverMessage != null)
                    {
                        mainPage.ShowInfoAlert(serverMessage);
                    }
                    else if (isUsbDisconnected)
                    {
                        mainPage.ShowInfoAlert(_resourceLoader.GetString("DevicePage_UsbDisconnectedMessage"));
                    }
                    else if (isCopyFailure)
                    {
                        // Retry runs StartRecoveryOverlay again, so a copy failure can be retried
                        // any number of times.
                        mainPage.ShowFirmwareUpdateConfirm(
                            _resourceLoader.GetString("DevicePage_RecoveryCopyFailedRetry"),
                            onConfirm: () => StartRecoveryOverlay(mainPage),
                            confirmText: _resourceLoader.GetString("DevicePage_RetryBtn"));
                    }
                });
            }
        }

        private void StartRecoveryOverlay(MainPage mainPage)
        {
            // The preAction matches RunUpdateAndMarkResolvedAsync, except that it does not set
            // _isFirmwareFlowRunning and does not mark the firmware up to date.
            mainPage.ShowFirmwareUpdateOverlay(
                preAction: async () =>
                {
                    await Task.Delay(1500);
                    await RunRecoveryFlowAsync(mainPage);
                    if (string.IsNullOrEmpty(_vm.UpdateErrorMessage))
                    {
                        await Task.Delay(2000);
                    }
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        _vm.UpdateErrorMessage = string.Empty;
                        _vm.UpdateStatusText = string.Empty;
                    });
                },
                isRecovery: true);
        }

        private void UpdateBtn_Click(object sender, RoutedEventArgs e) { }

        // ── Recovery card pointer events ──────────────────────────────────────

        private void RecoveryCard_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // The hover and press states only change the alpha of a white fill: 38 at rest, 64 on
            // hover and 85 when pressed.
            if (sender is Border border)
                border.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(64, 255, 255, 255));
        }

        private void RecoveryCard_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is Border border)
                border.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(38, 255, 255, 255));
        }

        private void RecoveryCard_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is Border border)
                border.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(85, 255, 255, 255));
        }

        private void RecoveryCard_PointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Releasing goes back to the hover alpha, since the pointer is still over the card.
            if (sender is Border border)
                border.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(64, 255, 255, 255));
        }

        /// <summary>
        /// Unlike the update handlers, this one does not check _isFirmwareFlowRunning. It checks
        /// for a connection and then shows the recovery confirmation.
        /// </summary>
        private async void RecoveryCard_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            var mainPage = FindParentMainPage();
            if (mainPage == null) return;

            if (!await NetworkHelper.HasActiveInternetConnectionAsync(3000))
            {
                mainPage.ShowInfoAlert(GetNetworkErrorMessage());
                return;
            }

            mainPage.ShowRecoveryConfirmOverlay(
                onConfirm: () => StartRecoveryOverlay(mainPage));
        }

        private MainPage? FindParentMainPage()
        {
            // The walk starts from the logical Parent and then climbs the visual tree. It returns
            // null when the page is not hosted in a MainPage, and every caller handles that with
            // ?. or a null check.
            DependencyObject? element = this.Parent;
            while (element != null)
            {
                if (element is MainPage mainPage)
                    return mainPage;
                element = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element);
            }
            return null;
        }

        /// <summary>
        /// 判斷例外是否為「USB 斷線／碟片不可讀」造成的。
        /// </summary>
        private bool IsUsbDisconnectedException(Exception ex)
        {
            // The sentinel is checked before the stage gate, so an explicit disconnect counts even
            // before the USB stage.
            if (ex == null) return false;

            // 明確哨兵：明確表示 USB 已斷線，無需任何額外訊號。
            if (ex.Message == "USB_DISCONNECTED" ||
                ex.InnerException?.Message == "USB_DISCONNECTED")
            {
                return true;
            }

            // 流程尚未進到 USB 階段時，即便底層是 IO 類例外，
            // 也屬於一般伺服器端／流程性錯誤，不應被誤判成「USB 斷線」。
            if (!FirmwareUpdateService.Instance.ReachedUsbStage)
            {
                // ReachedUsbStage is read from the shared service instance, so its value comes
                // from the run that service last recorded.
                return false;
            }

            // 檢查 1：例外型別本身即為 IO／碟片遺失類。
            if (ex is System.IO.IOException ||
                ex is System.IO.DirectoryNotFoundException ||
                ex is System.IO.DriveNotFoundException ||
                ex is UnauthorizedAccessException)
            {
                return true;
            }

            // 檢查 2：訊息內容帶有 USB 掛載／重新掛載類語意關鍵字。
            if (ex.Message.Contains("USB did not mount") ||
                ex.Message.Contains("Device remount failed") ||
                ex.Message.Contains("format") ||
                ex.Message.Contains("Format"))
            {
                // Contains here is ordinal and case-sensitive, which is why both spellings of
                // format are listed. Any message containing either word matches, wherever it
                // appears.
                return true;
            }

            // 檢查 3：USB 磁碟本身已不存在。
            try
            {
                // A null disk-info result means the target USB disk can no longer be found.
                if (MELLEBEX.Services.UsbDeviceManager.GetTargetUsbDiskInfo() == null)
                {
                    return true;
                }
            }
            catch
            {
                // 查詢中拋出例外也視為裝置已不可用。
                return true;
            }

            // Reached only after the USB stage, when the exception is not IO-like, the message has
            // no keyword, and the disk query returned a non-null result.
            return false;
        }
    }
}
