/*
 * A diagnostic page that shows the traffic of the shared App.Hid device as a timestamped text log,
 * sends device commands and parses their return frames, edits persisted settings, and calls server
 * API endpoints whose downloads are copied or extracted onto the USB mount point. The constructor
 * builds one forwarder delegate per HID or stats event. DebugPage_HidEventsLoaded subscribes these
 * forwarders and DebugPage_HidEventsUnloaded removes them, and each forwarder moves its work onto
 * the page's dispatcher before touching controls. On every Loaded a password dialog decides
 * whether the device-command and server-API tabs stay usable. The Get buttons fill the id
 * TextBoxes that the single Download buttons and the looping Test Download read later, and the
 * last language-pack Get also sets _langPackIsV2, which decides whether the language-pack download
 * runs at all.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using MELLEBEX.Services;

namespace MELLEBEX.Pages;

public sealed partial class DebugPage : Page
{
    /// <summary>
    /// Incremented by AppendLog and reset to zero by Clear Log; within this page it is only
    /// written, never read.
    /// </summary>
    private int _logCount;
    /// <summary>
    /// Created fresh at the start of each Test Download run, cancelled by a second click on the
    /// Test Download button, and disposed and set back to null in that run's finally block, so it
    /// is non-null only while a run is in progress.
    /// </summary>
    private CancellationTokenSource? _testDownloadCts;
    /// <summary>
    /// True from just before the first download step until the run's finally block;
    /// BtnTestDownload_Click reads it to decide whether a click starts a run or stops the current
    /// one.
    /// </summary>
    private bool _testDownloadRunning;

    // Forwarders stored as fields so we can unsubscribe in Unloaded.
    // App.Hid outlives the page, so instance-method handlers would otherwise
    // keep the page (and its visual tree) alive after the user navigates elsewhere.
    private Action<bool>?   _onHidConnectionForBadge;
    private Action<string>? _onHidLogForDebug;
    private Action<byte[]>? _onHidDataReceivedForDebug;
    private Action<byte[]>? _onHidDataSentForDebug;
    private Action<string>? _onHidSendErrorForDebug;
    private Action<string>? _onHidFirmwareVersionForDebug;
    /// <summary>
    /// Weather-count forwarder kept as a field for the same reason as the HID forwarders:
    /// AppStats.WeatherFetchCountChanged is static, so a handler left attached would keep this page
    /// reachable after it is unloaded.
    /// </summary>
    private Action? _onWeatherFetchCountChanged;

    // Debug page password (該需求需先輸入密碼才可進入 Debug 頁面).
    private const string DebugPagePassword = "<DEBUG_PAGE_PASSWORD>";

    /// <summary>
    /// Event raised when the device mode button toggles <see cref="DeviceCheckEnabled"/>.
    /// </summary>
    public static event EventHandler? DeviceCheckChanged;
    /// <summary>
    /// Static, so the toggled value is shared by every DebugPage instance and survives navigating
    /// away; it starts true, and only BtnDeviceMode_Click flips it and then raises
    /// DeviceCheckChanged with a null sender.
    /// </summary>
    public static bool DeviceCheckEnabled { get; private set; } = true;

    /// <summary>
    /// When true, AppendLog queues a scroll to the bottom after each entry; BtnAutoScroll_Click
    /// flips it and updates the icon and label.
    /// </summary>
    private bool _autoScroll = true;

    // Debug tab selection ("裝置指令" / "通用" / "server API 測試")
    private enum DebugTab
    {
        DeviceCommands,
        General,
        ServerApiTest,
    }
    /// <summary>
    /// Updated by SwitchDebugTab; the visible panel is decided there directly from the argument
    /// rather than from this field.
    /// </summary>
    private DebugTab _currentDebugTab = DebugTab.DeviceCommands;

    // ---- Protocol command tester (5A 04 07/08/05) ----
    private const byte ProtoHead = 0x5A;
    /// <summary>
    /// Type byte found at data[3] of a frame whose header byte is ProtoHead: 0x07 is a Polling
    /// return and 0x08 is a Switch Home Type return, both handled by ParseProtocolReturn.
    /// </summary>
    private const byte ProtoTypePolling = 0x07;
    private const byte ProtoTypeSwitchHome = 0x08;

    /// <summary>
    /// The result grid has 13 columns, which is these 10 slot columns plus the three fixed Disk,
    /// HomeType and HomeTotal columns.
    /// </summary>
    private const int ProtoPollSlotCount = 10;     // Polling return 固定 10 個 slot（Key1–Key10）
    /// <summary>
    /// Value cells created by BuildProtocolResultGrid in the constructor and written by
    /// ParseProtocolReturn; the HID subscriptions are only made on Loaded, so the cells exist
    /// before any return frame can reach them.
    /// </summary>
    private TextBlock? _txtPollDisk, _txtPollHomeType, _txtPollHomeTotal;
    private readonly TextBlock?[] _txtPollSlots = new TextBlock?[ProtoPollSlotCount];

    /// <summary>
    /// The order of steps matters. The forwarders are built first, then the named Loaded/Unloaded
    /// handlers are attached, then the controls are seeded from current device state and persisted
    /// settings, and DebugPage_Loaded is attached last so the password check runs after the HID
    /// subscriptions.
    /// </summary>
    public DebugPage()
    {
        InitializeComponent();

        // 這些 handler 透過 App.Hid (singleton) 掛勾。若用成員 Lambda (instance method) 直接訂閱，
        // App.Hid 會持有 DebugPage 的引用 → 離開 Debug 頁面後 DebugPage（及其 UI 樹）
        // 無法被 GC。Loaded/Unloaded 改為可對稱解除訂閱的 named 方法。
        _onHidConnectionForBadge = connected => DispatcherQueue.TryEnqueue(() => UpdateConnectionBadge(connected));
        // Every forwarder only calls TryEnqueue, so the event can be raised on any thread and the
        // control updates still run on the page's dispatcher thread.
        _onHidLogForDebug = msg => DispatcherQueue.TryEnqueue(() => AppendLog("LOG", msg));
        _onHidDataReceivedForDebug = data =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // The raw bytes are logged as hyphen-separated hex, e.g. "5A-04-07-01". Both
                // parsers then see the same frame; their type sets do not overlap (0x01–0x05 and
                // 0x09–0x0D versus 0x07 and 0x08), so a frame gets at most one parsed line.
                AppendLog("RX", BitConverter.ToString(data));
                ParseAndLogCmdReturn(data);
                ParseProtocolReturn(data);
            });
        };
        _onHidDataSentForDebug = data => DispatcherQueue.TryEnqueue(() => AppendLog("TX", BitConverter.ToString(data)));
        _onHidSendErrorForDebug = err => DispatcherQueue.TryEnqueue(() => AppendLog("ERR", err));
        _onHidFirmwareVersionForDebug = ver =>
        {
            // Firmware version replies only update the header label; UpdateConnectionBadge resets
            // it to "FW: —" on disconnect.
            DispatcherQueue.TryEnqueue(() => TxtFirmwareVersion.Text = $"FW: {ver}");
        };

        // Named methods rather than lambdas, so Unloaded can remove exactly the delegates that
        // Loaded added.
        Loaded += DebugPage_HidEventsLoaded;
        Unloaded += DebugPage_HidEventsUnloaded;

        // Initialize with current HID state
        var connected = App.Hid.IsConnected;
        // No ConnectionChanged subscription exists until Loaded, so the badge is seeded from the
        // current state here. When connected with no version known, UpdateConnectionBadge also
        // sends a GetVersion command.
        UpdateConnectionBadge(connected);
        if (connected)
        {
            // A known version is shown at once. Otherwise a DeviceInfoProvider query is started
            // only when MainPage reports HID ready; the not-ready case is covered later by
            // OnHidReadyChanged once the ready flag turns true.
            if (App.Hid.DeviceFirmwareVersion is not null)
                TxtFirmwareVersion.Text = $"FW: {App.Hid.DeviceFirmwareVersion}";
            else if (MainPage.IsHidReady)
                _ = RequestFirmwareVersionAsync();
        }

        // Prefills the API token box with the current AuthManager token so API tests are
        // authorized by default; the box stays editable and ApiToken reads it again on every
        // request.
        var existingToken = AuthManager.Instance.Token;
        if (!string.IsNullOrEmpty(existingToken))
            TxtApiToken.Text = existingToken;

        // Debug 寫入天氣資料次數（僅供 Debug 頁面查看與手動重置）
        RefreshWeatherFetchCountDisplay();
        // Created after the first refresh but only subscribed in DebugPage_HidEventsLoaded, so
        // count changes that occur before Loaded are reflected only by this initial refresh.
        _onWeatherFetchCountChanged = () =>
            DispatcherQueue.TryEnqueue(RefreshWeatherFetchCountDisplay);

        // The slider, toggle, picker and text boxes are seeded from the stored settings, and their
        // change handlers write back to the same settings, so seeding with stored values leaves
        // those settings unchanged.
        SliderMjpegQuality.Value = AppConfig.OutputMjpegQuality;
        TxtMjpegQuality.Text = AppConfig.OutputMjpegQuality.ToString();
        ToggleWriteFlowLog.IsOn = AppFileLogger.Enabled;
        UpdateFlowLogPathDisplay();
        TimePickerDailyCheck.Time = AppConfig.DailyCheckTime;
        TxtAutoUploadIntervalDays.Text = AppConfig.AutoUploadIntervalDays.ToString();
        TxtAutoUploadIntervalMinutes.Text = AppConfig.AutoUploadIntervalMinutes.ToString();
        RefreshLastAutoUploadInfo();
        // The delay box shows the value App.Hid is currently using rather than a config value;
        // edits to it are applied live by TxtWeatherDelayMs_TextChanged.
        TxtWeatherDelayMs.Text = App.Hid.WeatherPacketDelayMs.ToString();

        // 建立 Polling 結果表格（header 1 行 + 資料 1 行，13 欄）
        BuildProtocolResultGrid();
        // Starts on Device Commands; if the password check fails, VerifyDebugPasswordAsync moves
        // the page to General before restricting it.
        SwitchDebugTab(DebugTab.DeviceCommands);

        // Restore API Base URL selection
        if (AppConfig.ApiBaseUrl == "https://account.dock-cloud.example")
            ComboApiBaseUrl.SelectedIndex = 1;
        else
            ComboApiBaseUrl.SelectedIndex = 0;

        // Attached after DebugPage_HidEventsLoaded, and multicast handlers run in the order they
        // were added, so the HID events are already subscribed when the password dialog starts
        // waiting.
        Loaded += DebugPage_Loaded;
    }

    // 訂閱/解除訂閱 DebugPage 自己關心的 App.Hid 與 MainPage 事件。
    // 與 DebugPage_Loaded 一樣為 named 方法（非匿名 delegate），
    // 才能對稱地 -=，避免再次掛上匿名 lambda 而失去解除訂閱的控制權。
    private void DebugPage_HidEventsLoaded(object sender, RoutedEventArgs e)
    {
        // 重入 Loaded（同一實例重掛）前先確保未重複訂閱
        App.Hid.ConnectionChanged -= _onHidConnectionForBadge!;
        // Removing first and then adding keeps exactly one subscription even when Loaded fires
        // again on the same instance, because removing a delegate that is not attached does
        // nothing. The null-forgiving operator is used because every forwarder is assigned in the
        // constructor.
        App.Hid.ConnectionChanged += _onHidConnectionForBadge!;

        App.Hid.LogMessage -= _onHidLogForDebug!;
        App.Hid.LogMessage += _onHidLogForDebug!;

        App.Hid.DataReceived -= _onHidDataReceivedForDebug!;
        App.Hid.DataReceived += _onHidDataReceivedForDebug!;

        App.Hid.DataSent -= _onHidDataSentForDebug!;
        App.Hid.DataSent += _onHidDataSentForDebug!;

        App.Hid.SendError -= _onHidSendErrorForDebug!;
        App.Hid.SendError += _onHidSendErrorForDebug!;

        App.Hid.FirmwareVersionReceived -= _onHidFirmwareVersionForDebug!;
        App.Hid.FirmwareVersionReceived += _onHidFirmwareVersionForDebug!;

        // MainPage.HidReadyChanged is static too, so it follows the same remove-then-add pattern
        // with the method group; equal method-group delegates on this instance compare equal, so
        // removal works.
        MainPage.HidReadyChanged -= OnHidReadyChanged;
        MainPage.HidReadyChanged += OnHidReadyChanged;

        AppStats.WeatherFetchCountChanged -= _onWeatherFetchCountChanged;
        AppStats.WeatherFetchCountChanged += _onWeatherFetchCountChanged;
    }

    /// <summary>
    /// Mirrors DebugPage_HidEventsLoaded event by event; any new subscription added there needs a
    /// matching removal here, or the static event source keeps the page alive.
    /// </summary>
    private void DebugPage_HidEventsUnloaded(object sender, RoutedEventArgs e)
    {
        // 解除訂閱 App.Hid 事件 —— 否則 App.Hid (singleton) 會一直持有本實例的引用，
        // DebugPage 即便離開也無法被 GC。
        App.Hid.ConnectionChanged -= _onHidConnectionForBadge!;
        App.Hid.LogMessage -= _onHidLogForDebug!;
        App.Hid.DataReceived -= _onHidDataReceivedForDebug!;
        App.Hid.DataSent -= _onHidDataSentForDebug!;
        App.Hid.SendError -= _onHidSendErrorForDebug!;
        App.Hid.FirmwareVersionReceived -= _onHidFirmwareVersionForDebug!;
        MainPage.HidReadyChanged -= OnHidReadyChanged;
        AppStats.WeatherFetchCountChanged -= _onWeatherFetchCountChanged;
    }

    /// <summary>
    /// Runs on every Loaded, so the password is asked again each time the page is shown again. As
    /// an async void event handler, any exception from the dialog is not observed by a caller.
    /// </summary>
    private async void DebugPage_Loaded(object sender, RoutedEventArgs e)
    {
        await VerifyDebugPasswordAsync();
    }

    /// <summary>進入 Debug 頁面先驗證密碼，密碼正確才可使用 Debug 功能（不正確則限制 Debug 區域）。</summary>
    private async Task VerifyDebugPasswordAsync()
    {
        // The PasswordBox is the dialog's only content and is read after ShowAsync returns.
        var passwordBox = new PasswordBox
        {
            PlaceholderText = "請輸入密碼",
        };
        var dialog = new ContentDialog
        {
            Title = "Debug 密碼驗證",
            Content = passwordBox,
            PrimaryButtonText = "確定",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        // Only the primary button grants access. Dismissing the dialog in any other way, such as
        // with Escape, returns a non-Primary result and is treated like a wrong password.
        var result = await dialog.ShowAsync();
        var isCorrect = result == ContentDialogResult.Primary
            && passwordBox.Password == DebugPagePassword;

        // 正確才可使用 Debug 功能；不正確時限制 Debug 區域（停留於通用分頁）。
        if (isCorrect)
        {
            // A correct password keeps whichever tab is current, which is Device Commands the
            // first time, and clears any restriction left from an earlier failed attempt.
            SetDebugAccessRestricted(false);
        }
        else
        {
            // Switching to General happens before restricting, because restriction disables the
            // other tab buttons and dims their panels, and General is the only tab that stays
            // reachable.
            SwitchDebugTab(DebugTab.General);
            SetDebugAccessRestricted(true);
        }

        // The content is shown here after either outcome, so a user with a wrong password still
        // sees the General tab with its Debug-only controls disabled.
        RootGrid.Visibility = Visibility.Visible;
    }

    /// <summary>限制 Debug 區域存取（密碼輸入錯誤或關閉密碼視窗時）。</summary>
    private void SetDebugAccessRestricted(bool restricted)
    {
        // Restriction disables the Device Commands and Server API tab buttons and makes their
        // panels non-interactive. In General it disables only the MJPEG slider, the daily-check
        // picker and reset button, and the auto-upload interval fields and Apply button; the
        // flow-log, weather-delay and fetch-count controls stay usable.
        var enabled = !restricted;
        BtnTabDeviceCommands.IsEnabled = enabled;
        BtnTabServerApiTest.IsEnabled = enabled;

        PanelTabDeviceCommands.IsHitTestVisible = enabled;
        // Dimmed to 35% opacity while restricted and fully opaque otherwise; the panels are also
        // hidden unless their tab is selected.
        PanelTabDeviceCommands.Opacity = enabled ? 1.0 : 0.35;
        PanelTabServerApiTest.IsHitTestVisible = enabled;
        PanelTabServerApiTest.Opacity = enabled ? 1.0 : 0.35;

        // 通用分頁內的 Debug 專用項目（密碼不正確時不可操作）
        SliderMjpegQuality.IsEnabled = enabled;
        TimePickerDailyCheck.IsEnabled = enabled;
        BtnResetDailyCheckTime.IsEnabled = enabled;
        TxtAutoUploadIntervalDays.IsEnabled = enabled;
        TxtAutoUploadIntervalMinutes.IsEnabled = enabled;
        BtnApplyAutoUploadInterval.IsEnabled = enabled;
    }

    /// <summary>
    /// Shows exactly one of the three panels and highlights only its tab button; the other two
    /// panels are collapsed and their buttons drawn inactive.
    /// </summary>
    private void SwitchDebugTab(DebugTab tab)
    {
        _currentDebugTab = tab;
        PanelTabDeviceCommands.Visibility = tab == DebugTab.DeviceCommands ? Visibility.Visible : Visibility.Collapsed;
        PanelTabGeneral.Visibility = tab == DebugTab.General ? Visibility.Visible : Visibility.Collapsed;
        PanelTabServerApiTest.Visibility = tab == DebugTab.ServerApiTest ? Visibility.Visible : Visibility.Collapsed;

        UpdateTabButtonStyle(BtnTabDeviceCommands, IcoTabDeviceCommands, TxtTabDeviceCommands, tab == DebugTab.DeviceCommands);
        UpdateTabButtonStyle(BtnTabGeneral, IcoTabGeneral, TxtTabGeneral, tab == DebugTab.General);
        UpdateTabButtonStyle(BtnTabServerApiTest, IcoTabServerApiTest, TxtTabServerApiTest, tab == DebugTab.ServerApiTest);
    }

    /// <summary>
    /// The active tab uses one opaque accent brush for icon and label and the same color at alpha
    /// 26/255 (about 10%) behind the button. Inactive tabs use a transparent background with white
    /// at alpha 153/255 (60%).
    /// </summary>
    private static void UpdateTabButtonStyle(Button button, FontIcon icon, TextBlock label, bool active)
    {
        if (active)
        {
            var orange = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 214, 10));
            button.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 255, 214, 10));
            icon.Foreground = orange;
            label.Foreground = orange;
        }
        else
        {
            var white153 = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 255, 255, 255));
            button.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            icon.Foreground = white153;
            label.Foreground = white153;
        }
    }

    private void BtnTabDeviceCommands_Click(object sender, RoutedEventArgs e) => SwitchDebugTab(DebugTab.DeviceCommands);
    private void BtnTabGeneral_Click(object sender, RoutedEventArgs e) => SwitchDebugTab(DebugTab.General);
    private void BtnTabServerApiTest_Click(object sender, RoutedEventArgs e) => SwitchDebugTab(DebugTab.ServerApiTest);

    // ========================================================================
    // Protocol command tester (5A 04 07/08/05)
    // ========================================================================

    /// <summary>
    /// 以 Grid 動態建立 Polling 結果表格：第 0 row 為欄位標題色帶，
    /// 第 1 row 顯示對應的 return struct 值。欄寬刻意偏小。
    /// </summary>
    private void BuildProtocolResultGrid()
    {
        // Row 0 holds the colored header cells and row 1 the value cells; both rows size to their
        // content.
        GridPollResult.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        GridPollResult.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // 13 欄：Disk / HomeType / HomeTotal / 10 個 slot
        for (int c = 0; c < 13; c++)
            GridPollResult.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c < 3 ? 100.0 : 64.0) });

        // 13 欄標題：前 3 欄為系統欄位（Disk/HomeType/HomeTotal），
        // 後 10 欄為 slot 編號 1–10
        string[] headers =
        [
            "Disk", "HomeType", "HomeTotal",
            ..Enumerable.Range(1, ProtoPollSlotCount).Select(n => n.ToString())
        ];
        // headers holds "Disk", "HomeType", "HomeTotal" and then "1" through "10", so headers[i]
        // lines up with column i for all 13 columns.
        for (int i = 0; i < 13; i++)
        {
            var headerCell = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 174, 239)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 255, 255, 255)),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(6, 4, 6, 4),
                Child = new TextBlock
                {
                    Text = headers[i],
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            };
            Grid.SetRow(headerCell, 0);
            Grid.SetColumn(headerCell, i);
            GridPollResult.Children.Add(headerCell);

            // Each value cell starts as an em dash until the first successful Polling return
            // overwrites it.
            var valueCell = new TextBlock
            {
                Text = "—",
                FontSize = 14,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            var valueBg = new Border
            {
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 255, 255, 255)),
                BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(6, 4, 6, 4),
                Child = valueCell,
            };
            Grid.SetRow(valueBg, 1);
            Grid.SetColumn(valueBg, i);
            GridPollResult.Children.Add(valueBg);

            // Maps column indexes to the fields ParseProtocolReturn writes: columns 0–2 are the
            // fixed fields, and column i ≥ 3 becomes slot i − 3, so column 5 (header "3") is
            // _txtPollSlots[2].
            if (i == 0) _txtPollDisk = valueCell;
            else if (i == 1) _txtPollHomeType = valueCell;
            else if (i == 2) _txtPollHomeTotal = valueCell;
            else _txtPollSlots[i - 3] = valueCell;
        }
    }

    /// <summary>
    /// Only sends the ask and sets a gray waiting status; the reply arrives later through the
    /// DataReceived forwarder, and ParseProtocolReturn then colors the status and fills the grid.
    /// </summary>
    private async void BtnProtocolPolling_Click(object sender, RoutedEventArgs e)
    {
        if (!App.Hid.IsConnected)
        {
            AppendLog("ERR", "Polling：裝置未連線");
            return;
        }
        TxtPollStatus.Text = "已送出 ask，等待 return…";
        TxtPollStatus.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x88, 0x88, 0x88));
        // The logged bytes are descriptive text only; the actual report is built inside
        // SendPollingAsync.
        AppendLog("CMD", $"Polling (0x07) ask → 5A 04 {ProtoTypePolling:X2} 00");
        await App.Hid.SendPollingAsync();
    }

    private async void BtnProtocolSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (!App.Hid.IsConnected)
        {
            AppendLog("ERR", "Switch Home Type：裝置未連線");
            return;
        }
        // The home type sent is the combo index plus one, so the first item sends 1. With no
        // selection the index is −1 and the value sent is 0.
        byte homeType = (byte)((ComboSwitchHomeType.SelectedIndex) + 1);
        TxtSwitchStatus.Text = $"已送出 ask（Home Type = {homeType}），等待 return…";
        TxtSwitchStatus.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x88, 0x88, 0x88));
        AppendLog("CMD", $"Switch Home Type (0x{ProtoTypeSwitchHome:X2}) ask → 5A 04 {ProtoTypeSwitchHome:X2} {homeType:X2}");
        await App.Hid.SendSwitchHomeTypeAsync(homeType);
    }

    /// <summary>
    /// 解析 InputReport 中 Polling / Switch Home Type 回傳的結構化資料（data[1] 為 5A header）。
    /// Polling: 5A [Len] 07 01 Disk HomeType HomeTotal Key1 … Key10
    /// Switch:  5A [Len] 08 01
    /// </summary>
    private void ParseProtocolReturn(byte[] data)
    {
        // The header is checked at index 1, the length byte at 2, the type at 3 and the status at
        // 4, so frames shorter than 5 bytes or with another header are ignored; data[0] is not
        // examined.
        if (data.Length < 5 || data[1] != ProtoHead) return;
        byte len = data[2];
        byte type = data[3];
        byte status = data[4];

        if (type == ProtoTypePolling)
        {
            // A Polling status other than 0x01 turns the status red and returns early, so the grid
            // keeps the values from the last successful return.
            if (status != 0x01)
            {
                SetProtocolStatus(TxtPollStatus, $"Polling return 失敗：Status=0x{status:X2}", ok: false);
                AppendLog("CMD", $"Polling return → Status=0x{status:X2} (失敗)");
                return;
            }
            // 5A Len 07 Status Disk HomeType HomeTotal Key1..Key10
            _txtPollDisk!.Text = data.Length > 5 ? data[5].ToString() : "n/a";
            _txtPollHomeType!.Text = data.Length > 6 ? data[6].ToString() : "n/a";
            _txtPollHomeTotal!.Text = data.Length > 7 ? data[7].ToString() : "n/a";
            for (int i = 0; i < ProtoPollSlotCount; i++)
            {
                // Slot i is at offset 8 + i, so Key10 sits at offset 17 and a frame needs 18 bytes
                // to fill every slot. Slot values are shown as two-digit hex, while the fixed
                // fields are shown in decimal.
                int off = 8 + i;
                _txtPollSlots[i]!.Text = off < data.Length ? $"0x{data[off]:X2}" : "n/a";
            }
            SetProtocolStatus(TxtPollStatus, $"Polling return OK（Len=0x{len:X2}）", ok: true);
            AppendLog("CMD",
                $"Polling return → Status=0x{status:X2}, Disk={(data.Length > 5 ? data[5].ToString() : "n/a")}, " +
                $"HomeType={(data.Length > 6 ? data[6].ToString() : "n/a")}, " +
                $"HomeTotal={(data.Length > 7 ? data[7].ToString() : "n/a")}, Len=0x{len:X2}");
            return;
        }

        // A Switch Home Type return carries no payload here; only its status decides the green or
        // red message.
        if (type == ProtoTypeSwitchHome)
        {
            bool ok = status == 0x01;
            SetProtocolStatus(TxtSwitchStatus, ok ? $"Switch return OK（Status=0x01）" : $"Switch return 失敗：Status=0x{status:X2}", ok);
            AppendLog("CMD", $"Switch Home Type return → Status=0x{status:X2} ({(ok ? "成功" : "失敗")})");
        }
    }

    /// <summary>
    /// Green (30 D1 58) marks success and red (FF 3B 30) failure, the same pair the connection
    /// badge uses.
    /// </summary>
    private static void SetProtocolStatus(TextBlock target, string text, bool ok)
    {
        target.Text = text;
        target.Foreground = new SolidColorBrush(ok
            ? Windows.UI.Color.FromArgb(255, 0x30, 0xD1, 0x58)
            : Windows.UI.Color.FromArgb(255, 0xFF, 0x3B, 0x30));
    }

    // ================================================================
    // HID connection badge (syncs with MainPage)
    // ================================================================

    private void UpdateConnectionBadge(bool connected)
    {
        // Connected turns the dot green and, when no firmware version is known yet, sends a
        // GetVersion command without waiting; the version text arrives through the
        // FirmwareVersionReceived forwarder.
        if (connected)
        {
            TxtHidStatus.Text = "Connected";
            BrushDotFill.Color = Windows.UI.Color.FromArgb(255, 0x30, 0xD1, 0x58);
            BrushBadgeBg.Color = Windows.UI.Color.FromArgb(51, 0x30, 0xD1, 0x58);
            // Query firmware version if not yet known
            if (string.IsNullOrEmpty(App.Hid.DeviceFirmwareVersion))
                _ = App.Hid.SendGetVersionAsync();
        }
        else
        {
            TxtHidStatus.Text = "Disconnected";
            BrushDotFill.Color = Windows.UI.Color.FromArgb(255, 0xFF, 0x3B, 0x30);
            BrushBadgeBg.Color = Windows.UI.Color.FromArgb(51, 0xFF, 0x3B, 0x30);
            // Clearing the label on disconnect keeps a stale version from showing for a device
            // that may be different when it reconnects.
            TxtFirmwareVersion.Text = "FW: —";
        }
    }

    /// <summary>
    /// Only a change to ready matters. The check is queued on the dispatcher and reads the version
    /// at that moment, so a version that arrived in the meantime prevents a second query.
    /// </summary>
    private void OnHidReadyChanged(bool ready)
    {
        if (!ready)
            return;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (string.IsNullOrEmpty(App.Hid.DeviceFirmwareVersion))
                _ = RequestFirmwareVersionAsync();
        });
    }

    /// <summary>
    /// Fire-and-forget callers never observe this task, so every exception is swallowed here and a
    /// failed or unsupported query leaves the label unchanged.
    /// </summary>
    private async Task RequestFirmwareVersionAsync()
    {
        try
        {
            await DeviceInfoProvider.GetFirmwareVersionAsync(3000);
        }
        catch (Exception)
        {
            // HID command not supported or device disconnected — no big deal
        }
    }

    // ================================================================
    // Log helper
    // ================================================================

    private void AppendLog(string tag, string message)
    {
        // Guards calls that happen before the log TextBox exists; such messages are dropped
        // without being counted.
        if (TxtLogOutput is null) return;

        _logCount++;

        // Entries look like "14:03:07.125 [RX] 5A-04-07-01" and end with a newline. The text keeps
        // growing until Clear Log empties it.
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        var entry = $"{timestamp} [{tag}] {message}{Environment.NewLine}";

        TxtLogOutput.Text += entry;

        if (_autoScroll)
        {
            // The scroll is queued rather than done inline so it runs after the new text has been
            // laid out; passing double.MaxValue as the vertical offset clamps to the bottom.
            DispatcherQueue.TryEnqueue(() =>
            {
                var sv = GetLogScrollViewer();
                sv?.ChangeView(null, double.MaxValue, null);
            });
        }
    }

    // ================================================================
    // Button handlers
    // ================================================================

    private async void BtnSendNow_Click(object sender, RoutedEventArgs e)
    {
        // Applies and persists the delay box before sending, so the logged delay is the one used;
        // invalid text leaves the previous delay in place.
        ApplyWeatherDelayFromTextBox(persist: true);
        AppendLog("CMD", $"Sending weather data… (delay {App.Hid.WeatherPacketDelayMs} ms)");
        await App.Hid.SendNowAsync();
    }

    /// <summary>Applies WeatherPacketDelayMs from the TextBox if valid (0 .. ∞).</summary>
    private bool ApplyWeatherDelayFromTextBox(bool persist = false)
    {
        var text = TxtWeatherDelayMs.Text.Trim();
        if (!int.TryParse(text, out var value) || value < 0)
            return false;
        App.Hid.WeatherPacketDelayMs = value;
        if (persist)
            AppConfig.SetWeatherPacketDelayMs(App.Hid.WeatherPacketDelayMs);
        return true;
    }

    /// <summary>
    /// Applies each valid keystroke to App.Hid without persisting it; persistence happens on
    /// LostFocus or Send Now.
    /// </summary>
    private void TxtWeatherDelayMs_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Live-update while the user types; silently ignore invalid input.
        ApplyWeatherDelayFromTextBox();
    }

    /// <summary>
    /// Writing the applied value back replaces invalid text: typing "-5" and leaving the box
    /// restores the last valid delay.
    /// </summary>
    private void TxtWeatherDelayMs_LostFocus(object sender, RoutedEventArgs e)
    {
        // Persist a valid value, then show the last applied value.
        ApplyWeatherDelayFromTextBox(persist: true);
        TxtWeatherDelayMs.Text = App.Hid.WeatherPacketDelayMs.ToString();
    }

    /// <summary>
    /// The device command handlers only log and send; any reply shows up through the RX forwarder
    /// and ParseAndLogCmdReturn.
    /// </summary>
    private async void BtnPairing_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("CMD", "Pairing (0x01)");
        await App.Hid.SendPairingAsync();
    }

    private async void BtnStorage_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("CMD", "Storage (0x02)");
        await App.Hid.SendStorageAsync();
    }

    private async void BtnOta_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("CMD", "OTA (0x03)");
        await App.Hid.SendOtaAsync();
    }

    private async void BtnRecovery_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("CMD", "Recovery (0x04)");
        await App.Hid.SendRecoveryAsync();
    }

    private async void BtnGetVersion_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("CMD", "GetVersion (0x05)");
        await App.Hid.SendGetVersionAsync();
    }

    /// <summary>
    /// Disk Open is sent only when FirmwareProfile.IsV3 is true; otherwise the click is logged as
    /// skipped and nothing is sent.
    /// </summary>
    private async void BtnDiskOpen_Click(object sender, RoutedEventArgs e)
    {
        // V2 以下韌體不支援 Disk Open（尚未取得版本時亦視為 V2 以下）
        if (!FirmwareProfile.IsV3)
        {
            AppendLog("CMD", "Disk Open (0x09) 略過：韌體 V2 以下不支援（版本未知視為 V2 以下）");
            return;
        }
        AppendLog("CMD", "Disk Open (0x09)");
        await App.Hid.SendDiskOpenAsync();
    }

    private async void BtnDiskClose_Click(object sender, RoutedEventArgs e)
    {
        // V2 以下韌體不支援 Disk Close（尚未取得版本時亦視為 V2 以下）
        if (!FirmwareProfile.IsV3)
        {
            AppendLog("CMD", "Disk Close (0x0A) 略過：韌體 V2 以下不支援（版本未知視為 V2 以下）");
            return;
        }
        AppendLog("CMD", "Disk Close (0x0A)");
        await App.Hid.SendDiskCloseAsync();
    }

    // ---- V3 Flow Control (Recovery End / Reload FW / FW Update Cancel) ---

    private async void BtnRecoveryEnd_Click(object sender, RoutedEventArgs e)
    {
        await RunFlowCmdAsync("Recovery End (0x0B)", () => App.Hid.SendRecoveryEndAsync());
    }

    private async void BtnReloadFw_Click(object sender, RoutedEventArgs e)
    {
        await RunFlowCmdAsync("Reload FW (0x0C)", () => App.Hid.SendReloadFwAsync());
    }

    private async void BtnFwUpdateCancel_Click(object sender, RoutedEventArgs e)
    {
        await RunFlowCmdAsync("FW Update Cancel (0x0D)", () => App.Hid.SendFwUpdateCancelAsync());
    }

    /// <summary>
    /// Shared by the three V3 flow-control buttons. It applies the same IsV3 gate as Disk Open,
    /// awaits the send delegate, and logs its bool result as ACK received or not received.
    /// </summary>
    private async System.Threading.Tasks.Task RunFlowCmdAsync(string name, Func<System.Threading.Tasks.Task<bool>> send)
    {
        // V2 以下韌體不支援 Flow Control 指令（尚未取得版本時亦視為 V2 以下）
        if (!FirmwareProfile.IsV3)
        {
            AppendLog("CMD", $"{name} 略過：韌體 V2 以下不支援（版本未知視為 V2 以下）");
            return;
        }
        AppendLog("CMD", name);
        var ok = await send();
        AppendLog("CMD", ok ? $"{name} ACK 收到" : $"{name} 未收到 ACK（逾時或未連線）");
    }

    /// <summary>
    /// Equal old and new times are ignored, so setting the picker to its current value neither
    /// rewrites the config nor adds a log line.
    /// </summary>
    private void TimePickerDailyCheck_TimeChanged(object sender, TimePickerValueChangedEventArgs e)
    {
        if (e.NewTime == e.OldTime)
            return;
        AppConfig.SetDailyCheckTime(e.NewTime);
        // The config value is logged after saving, so the line shows what AppConfig holds, e.g.
        // "12:00".
        AppendLog("CMD", $"Daily auto check time set to {AppConfig.DailyCheckTime:hh\\:mm}");
    }

    private void BtnResetDailyCheckTime_Click(object sender, RoutedEventArgs e)
    {
        // Only sets the picker; if the time actually changes, TimePickerDailyCheck_TimeChanged
        // saves it and logs it.
        TimePickerDailyCheck.Time = new TimeSpan(12, 0, 0);
    }

    private void BtnApplyAutoUploadInterval_Click(object sender, RoutedEventArgs e)
    {
        // Both fields must parse as non-negative integers and must not both be zero. For example,
        // days "1" with minutes "0" is accepted, while "0" and "0" or any negative value is
        // rejected.
        var daysOk = int.TryParse(TxtAutoUploadIntervalDays.Text.Trim(), out var days) && days >= 0;
        var minutesOk = int.TryParse(TxtAutoUploadIntervalMinutes.Text.Trim(), out var minutes) && minutes >= 0;
        if (!daysOk || !minutesOk || (days == 0 && minutes == 0))
        {
            AppendLog("CFG", "Auto upload interval 輸入無效，天數/分鐘需為 0 以上的整數，且不能同時為 0。");
            // On rejection both boxes are reset to the stored values, so the screen never shows a
            // value that was not saved.
            TxtAutoUploadIntervalDays.Text = AppConfig.AutoUploadIntervalDays.ToString();
            TxtAutoUploadIntervalMinutes.Text = AppConfig.AutoUploadIntervalMinutes.ToString();
            return;
        }

        AppConfig.SetAutoUploadInterval(days, minutes);
        // The boxes are refilled from AppConfig after saving, so they show exactly what it stored.
        TxtAutoUploadIntervalDays.Text = AppConfig.AutoUploadIntervalDays.ToString();
        TxtAutoUploadIntervalMinutes.Text = AppConfig.AutoUploadIntervalMinutes.ToString();
        AppendLog("CFG", $"Auto upload interval set to {AppConfig.AutoUploadIntervalDays} day(s) {AppConfig.AutoUploadIntervalMinutes} minute(s).");
    }

    /// <summary>
    /// The stored UTC time is shown in local time, and a missing value shows that no automatic
    /// upload has happened yet. Within this page it is only called from the constructor.
    /// </summary>
    private void RefreshLastAutoUploadInfo()
    {
        var lastUpload = AppConfig.LastAutoUploadUtc;
        TxtLastAutoUploadInfo.Text = lastUpload.HasValue
            ? $"上次自動上傳：{lastUpload.Value.ToLocalTime():yyyy-MM-dd HH:mm}"
            : "尚未自動上傳過";
    }

    /// <summary>
    /// Flips the shared static flag, restyles the button (blue for on, white for off), and then
    /// raises the static DeviceCheckChanged with a null sender so listeners elsewhere can read the
    /// new DeviceCheckEnabled.
    /// </summary>
    private void BtnDeviceMode_Click(object sender, RoutedEventArgs e)
    {
        DeviceCheckEnabled = !DeviceCheckEnabled;
        if (DeviceCheckEnabled)
        {
            TxtDeviceMode.Text = "Device mode (1)";
            TxtDeviceMode.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 122, 255));
            IcoDeviceMode.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 122, 255));
            BtnDeviceMode.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 0, 122, 255));
            AppendLog("CMD", "Device mode on");
        }
        else
        {
            TxtDeviceMode.Text = "Device mode (0)";
            TxtDeviceMode.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
            IcoDeviceMode.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
            BtnDeviceMode.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 255, 255, 255));
            AppendLog("CMD", "Device mode off");
        }
        DeviceCheckChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// The slider value is rounded to an integer before it is stored, e.g. 84.6 becomes 85, and the
    /// label shows the stored value. The null check on the label guards a ValueChanged raised
    /// before that control exists.
    /// </summary>
    private void SliderMjpegQuality_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        AppConfig.OutputMjpegQuality = (int)Math.Round(e.NewValue);
        if (TxtMjpegQuality is not null)
            TxtMjpegQuality.Text = AppConfig.OutputMjpegQuality.ToString();
        AppendLog("CFG", $"MJPEG quality set to {AppConfig.OutputMjpegQuality}");
    }

    /// <summary>
    /// Shows the logger's effective directory both as text and as a tooltip on the change-path
    /// button.
    /// </summary>
    private void UpdateFlowLogPathDisplay()
    {
        if (TxtFlowLogPath is null)
            return;
        var path = AppFileLogger.EffectiveDirectory;
        TxtFlowLogPath.Text = path;
        ToolTipService.SetToolTip(BtnChangeFlowLogPath, path);
    }

    /// <summary>
    /// The path display is refreshed after the toggle so it matches the logger's effective
    /// directory in its new state.
    /// </summary>
    private void ToggleWriteFlowLog_Toggled(object sender, RoutedEventArgs e)
    {
        AppFileLogger.Enabled = ToggleWriteFlowLog.IsOn;
        UpdateFlowLogPathDisplay();
        AppendLog("CFG", AppFileLogger.Enabled
            ? $"Flow log 寫入檔案：開啟（路徑：{AppFileLogger.EffectiveDirectory}）"
            : "Flow log 寫入檔案：關閉");
    }

    /// <summary>
    /// The native folder picker needs the main window's handle. A null result means the user
    /// cancelled and changes nothing, and any exception from the picker is logged rather than
    /// thrown.
    /// </summary>
    private void BtnChangeFlowLogPath_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
            var selected = NativeFolderPickerHelper.PickFolder(hWnd, AppFileLogger.EffectiveDirectory);
            if (selected is null) return;
            AppFileLogger.CustomDirectory = selected;
            UpdateFlowLogPathDisplay();
            AppendLog("CFG", $"Flow log 路徑已變更為：{selected}");
        }
        catch (Exception ex)
        {
            AppendLog("ERR", $"選取 Flow log 路徑失敗：{ex.Message}");
        }
    }

    private async void BtnOpenLocationPrivacySettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the Windows location privacy page through the ms-settings URI scheme; the bool
            // from LaunchUriAsync is not checked, so the success line is logged whenever no
            // exception occurs.
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-location"));
            AppendLog("CFG", "Opened Windows location privacy settings");
        }
        catch (Exception ex)
        {
            AppendLog("ERR", $"Failed to open location privacy settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the current count from AppStats; it is called once from the constructor and then
    /// through the WeatherFetchCountChanged forwarder.
    /// </summary>
    private void RefreshWeatherFetchCountDisplay()
    {
        TxtUploadWeatherFetchCount.Text = $"{AppStats.WeatherFetchCount}";
    }

    /// <summary>
    /// The count label is not updated here; it relies on the WeatherFetchCountChanged subscription
    /// made on Loaded. The log line records the Windows user name with the reset.
    /// </summary>
    private void BtnClearWeatherFetchCount_Click(object sender, RoutedEventArgs e)
    {
        AppStats.ResetWeatherFetchCount();
        AppendLog("STAT", $"weather_fetch_count reset to 0 (user: {Environment.UserName})");
    }

    /// <summary>
    /// Clears the log text and its counter and resets the last-event label to an em dash.
    /// </summary>
    private void BtnClearLog_Click(object sender, RoutedEventArgs e)
    {
        TxtLogOutput.Text = string.Empty;
        _logCount = 0;
        TxtLastEvent.Text = "—";
    }

    /// <summary>
    /// Turning auto-scroll on also scrolls to the bottom at once, so entries added while it was off
    /// do not leave the view stranded mid-log.
    /// </summary>
    private void BtnAutoScroll_Click(object sender, RoutedEventArgs e)
    {
        _autoScroll = !_autoScroll;

        if (_autoScroll)
        {
            IcoAutoScroll.Glyph = "\uE96E"; // Eye
            TxtAutoScroll.Text = "Auto-scroll ON";
            TxtAutoScroll.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x30, 0xD1, 0x58));
            IcoAutoScroll.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x30, 0xD1, 0x58));

            // Force-scroll to bottom immediately
            var sv = GetLogScrollViewer();
            sv?.ChangeView(null, double.MaxValue, null);
        }
        else
        {
            IcoAutoScroll.Glyph = "\uE96F"; // EyeOff
            TxtAutoScroll.Text = "Auto-scroll OFF";
            TxtAutoScroll.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
            IcoAutoScroll.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        }
    }

    /// <summary>
    /// Raised with this page as sender when Close is clicked; the page does not navigate or close
    /// itself.
    /// </summary>
    public event EventHandler? CloseRequested;

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Finds the parent ScrollViewer of the log TextBox.</summary>
    private ScrollViewer? GetLogScrollViewer()
    {
        // Only a successful lookup is cached. A null result is looked up again on the next call,
        // since the TextBox's inner ScrollViewer exists only once its template has been applied.
        if (_logScrollViewer != null) return _logScrollViewer;
        _logScrollViewer = FindScrollViewer(TxtLogOutput);
        return _logScrollViewer;
    }

    private ScrollViewer? _logScrollViewer;

    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer found, including
    /// the starting element itself, or null when there is none.
    /// </summary>
    private ScrollViewer? FindScrollViewer(DependencyObject d)
    {
        if (d is ScrollViewer sv) return sv;

        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(d, i);
            var result = FindScrollViewer(child);
            if (result is not null) return result;
        }
        return null;
    }

    /// <summary>
    /// Parses the InputReport for structured command return frames and logs
    /// the parsed success status (<c>App.Hid.DataReceived</c>
    /// already logs raw bytes, this adds readable semantics).
    /// </summary>
    private void ParseAndLogCmdReturn(byte[] data)
    {
        // Needs the same 5 bytes as ParseProtocolReturn: header at index 1, type at 3 and status
        // at 4. Only frames with a 0x01 status and a known type produce a line.
        if (data.Length < 5) return;

        byte head = data[1];
        byte type = data[3];
        byte status = data[4];

        if (head != ProtoHead) return;
        if (status != 0x01) return; // not 成功

        // Maps the generic command type codes to names; 0x07 and 0x08 map to null here because
        // ParseProtocolReturn handles them.
        string? cmdName = type switch
        {
            0x01 => "Pairing",
            0x02 => "Disk",
            0x03 => "OTA",
            0x04 => "Recovery",
            0x05 => "GetVersion",
            0x09 => "Disk Open",
            0x0A => "Disk Close",
            0x0B => "Recovery End",
            0x0C => "Reload FW",
            0x0D => "FW Update Cancel",
            _ => null
        };

        if (cmdName is null) return;

        // The raw frame was already logged as RX, so this line only adds the decoded command name
        // for a successful return.
        AppendLog("CMD", $"{cmdName} return → Status=0x{status:X2} (切換成功)");
    }

    // ================================================================
    // API Test Page
    // ================================================================

    private static readonly HttpClient _http = ApiHttp.Create();

    /// <summary>
    /// Read from AppConfig on every request, so a base URL changed in the combo box applies to the
    /// next call.
    /// </summary>
    private string ApiBaseUrl => AppConfig.ApiBaseUrl;

    /// <summary>
    /// Read from the TextBox on every request, so editing the token takes effect without any apply
    /// step.
    /// </summary>
    private string ApiToken => TxtApiToken.Text.Trim();

    /// <summary>
    /// Only a ComboBoxItem whose content is a string is saved; any other selection leaves the
    /// stored base URL unchanged.
    /// </summary>
    private void ComboApiBaseUrl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ComboApiBaseUrl.SelectedItem is ComboBoxItem item && item.Content is string url)
        {
            AppConfig.SetApiBaseUrl(url);
            AppendLog("CFG", $"API Base URL changed to {url}");
        }
    }

    /// <summary>
    /// The path is appended to the base URL as plain text, so every caller passes a path that
    /// starts with "/". A blank token omits the Authorization header, and otherwise the header uses
    /// the "Token" scheme.
    /// </summary>
    private HttpRequestMessage BuildRequest(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, $"{ApiBaseUrl}{path}");
        if (!string.IsNullOrWhiteSpace(ApiToken))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Token", ApiToken);
        return req;
    }

    /// <summary>
    /// The firmware field is cleared first so an old value is not left on screen; null firmware or
    /// serial values from the service become empty strings.
    /// </summary>
    private async void BtnFillDeviceInfo_Click(object sender, RoutedEventArgs e)
    {
        // 目前韌體版本須待裝置回 0x05 GetVersion 才會取得，先清空避免顯示舊值
        TxtUploadFwVersion.Text = "";

        var info = await DeviceUploadService.Instance.GetDeviceInfoAsync(msg => AppendLog("CMD", msg));
        TxtUploadComputerOs.Text   = info.ComputerOs;
        TxtUploadAppVersion.Text   = info.AppVersion;
        TxtUploadLocation.Text     = info.Location;
        TxtUploadFwVersion.Text    = info.FirmwareVersion ?? "";
        TxtUploadSn.Text           = info.SerialNumber ?? "";
        TxtUploadWeatherFetchCount.Text = info.WeatherFetchCount.ToString();
    }

    private async void BtnApiUploadDevice_Click(object sender, RoutedEventArgs e)
    {
        // The payload is built from whatever the text boxes hold at click time; a non-numeric
        // weather count becomes 0.
        var payload = new DeviceUploadService.DeviceUploadPayload
        {
            DeviceName = TxtUploadDeviceName.Text.Trim(),
            ComputerType = TxtUploadComputerType.Text.Trim(),
            ComputerOs = TxtUploadComputerOs.Text.Trim(),
            SerialNumber = TxtUploadSn.Text.Trim(),
            Location = TxtUploadLocation.Text.Trim(),
            AppVersion = TxtUploadAppVersion.Text.Trim(),
            FirmwareVersion = TxtUploadFwVersion.Text.Trim(),
            WeatherFetchCount = int.TryParse(TxtUploadWeatherFetchCount.Text.Trim(), out var wc) ? wc : 0,
        };
        await DeviceUploadService.Instance.UploadDeviceInfoAsync(ApiBaseUrl, ApiToken, payload, msg => AppendLog("API", msg));
    }

    /// <summary>
    /// The current_version parameter is added only when the device has reported a version; both
    /// values are URL-escaped. On success, a numeric "id" fills the firmware download box used by
    /// Download Firmware and Test Download.
    /// </summary>
    private async void BtnApiGetFirmware_Click(object sender, RoutedEventArgs e)
    {
        var deviceType = TxtFwDeviceType.Text.Trim();
        var currentVersion = App.Hid.DeviceFirmwareVersion; // 由裝置 0x05 GetVersion 取得
        var path = $"/api/firmware/latest/?device_type={Uri.EscapeDataString(deviceType)}";
        if (!string.IsNullOrWhiteSpace(currentVersion))
            path += $"&current_version={Uri.EscapeDataString(currentVersion)}";

        AppendLog("API", $"current_version={currentVersion ?? "(unknown — server will treat as legacy V00.x hardware)"}");
        AppendLog("API", $"GET {ApiBaseUrl}{path}");
        try
        {
            using var req = BuildRequest(HttpMethod.Get, path);
            using var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            AppendLog("API", $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            if (resp.IsSuccessStatusCode)
            {
                // Parsing or GetInt32 failures on a success body go to the catch below and are
                // logged with their inner exceptions, and the raw body is then not logged.
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("id", out var idEl))
                {
                    TxtFwDownloadId.Text = idEl.GetInt32().ToString();
                    AppendLog("API", $"firmware id auto-filled → {TxtFwDownloadId.Text}");
                }
            }
            AppendLog("API", PrettyJson(body));
        }
        catch (Exception ex)
        {
            AppendLog("API-ERR", FormatExceptionChain(ex));
        }
    }

    /// <summary>
    /// Fire-and-forget; GetLangPackAsync catches the exceptions from its own HTTP calls and logs
    /// them.
    /// </summary>
    private void BtnApiGetLangPack_Click(object sender, RoutedEventArgs e)
        => _ = GetLangPackAsync(buttonWantsV2: false);

    private void BtnApiGetLangPackV2_Click(object sender, RoutedEventArgs e)
        => _ = GetLangPackAsync(buttonWantsV2: true);

    // hidden flag：本次 Get 所選用的語言包 API 是否為 V2 端點（供 Download 判斷）
    private bool _langPackIsV2;

    /// <summary>
    /// 依「語系包韌體版本」決定使用 V1 或 V2 語系包 API 端點：
    ///   本次語系包韌體版本 = 已連接裝置 ? App.Hid.DeviceFirmwareVersion : /api/firmware/latest/ 取得的預估最新版本
    /// 兩個 Get 按鈕固定一個端點（無 magic number）：Get Language Pack(V2) → V2，Get Language Pack(V1) → V1。
    /// 未連接裝置時，依「按下哪個按鈕」決定本次要 Get 的端點；已連接裝置時依韌體版本判斷。
    /// </summary>
    private async Task GetLangPackAsync(bool buttonWantsV2)
    {
        // Both language-pack buttons land here. The result sets _langPackIsV2, which stays set
        // until the next Get and makes DownloadLangPackOnceAsync refuse to download when it is
        // true.
        var deviceType     = TxtFwDeviceType.Text.Trim();
        var currentVersion = App.Hid.DeviceFirmwareVersion;
        AppendLog("API", $"current_version={currentVersion ?? "(unknown — server will treat as legacy V00.x hardware)"}");

        // 決定「語系包韌體版本」：已連接裝置 → 該裝置韌體版本；未連接裝置但按 V2 按鈕 → 直接用 V2 端點。
        // 不在未連接時呼叫 /api/firmware/latest/：伺服器看不到裝置 → 視為舊硬體回 V00.x，
        // 會讓 IsLangPackV2 誤判回 V1，反而查不到 V2 語言包。
        var deviceConnected = App.Hid.IsConnected && !string.IsNullOrEmpty(App.Hid.DeviceFirmwareVersion);
        // Three cases follow. A connected device looks up the version and chooses V1 or V2 from
        // it. With no device, the V1 button still looks it up but uses V1. With no device, the V2
        // button skips the lookup and uses the fixed version below.
        var skipFwLookup = !deviceConnected && buttonWantsV2;
        // 未連接且按 V2 按鈕 → 直接用 V2 端點，略過 #1 firmware/latest
        var langPackFwVersion = "V03.01";

        if (skipFwLookup)
            AppendLog("API", "未連接裝置 + V2 按鈕 → 直接以 V03.01 查詢（不呼叫 firmware/latest，避免伺服器因 current_version 未知回傳舊版 V00.x）");
        else
        {
            // 先向 /api/firmware/latest/?device_type=&current_version= 取得
            // fw_version（語言包 v1/v2 判斷），並順便帶入 firmware id。
            AppendLog("API", "Resolving fw_version from /api/firmware/latest/ first…");
            try
            {
                var fwPath = $"/api/firmware/latest/?device_type={Uri.EscapeDataString(deviceType)}";
                if (!string.IsNullOrWhiteSpace(currentVersion))
                    fwPath += $"&current_version={Uri.EscapeDataString(currentVersion)}";
                using var fwReq  = BuildRequest(HttpMethod.Get, fwPath);
                using var fwResp = await _http.SendAsync(fwReq);
                var fwBody = await fwResp.Content.ReadAsStringAsync();
                if (!fwResp.IsSuccessStatusCode)
                {
                    AppendLog("API-ERR", $"firmware/latest failed: {(int)fwResp.StatusCode} {fwBody}");
                    return;
                }
                using var fwDoc = JsonDocument.Parse(fwBody);
                if (fwDoc.RootElement.TryGetProperty("id", out var fwIdEl))
                    TxtFwDownloadId.Text = fwIdEl.GetInt32().ToString();
                // GetProperty throws when "version" is missing, and the catch below then logs the
                // error and aborts without choosing an endpoint; a JSON null becomes an empty
                // string.
                langPackFwVersion = fwDoc.RootElement.GetProperty("version").GetString() ?? "";
                AppendLog("API", $"fw_version resolved → {langPackFwVersion}");
            }
            catch (Exception ex)
            {
                AppendLog("API-ERR", FormatExceptionChain(ex));
                return;
            }
        }

        // With a device, FirmwareUpdateService.IsLangPackV2 decides from the resolved version;
        // without one, the pressed button decides even if the lookup ran.
        _langPackIsV2 = deviceConnected
            ? FirmwareUpdateService.IsLangPackV2(langPackFwVersion)   // 已連接：依韌體版本判斷
            : buttonWantsV2;                                           // 未連接：依按下的按鈕
        AppendLog("API", deviceConnected
            ? $"已連接裝置（{App.Hid.DeviceFirmwareVersion}）→ 依韌體版本 {langPackFwVersion} 選擇語言包 API"
            : $"未連接裝置 → 依按下的按鈕選擇語言包 API（{(buttonWantsV2 ? "V2" : "V1")}）");
        // The V2 endpoint is the "latest" route and the V1 endpoint is the list route; both get
        // the same URL-escaped product and fw_version parameters.
        var langPath = _langPackIsV2
            ? $"/api/language-packs-v2/latest/?product={Uri.EscapeDataString(deviceType)}&fw_version={Uri.EscapeDataString(langPackFwVersion)}"
            : $"/api/language-packs/?product={Uri.EscapeDataString(deviceType)}&fw_version={Uri.EscapeDataString(langPackFwVersion)}";
        AppendLog("API", $"language pack API = {(_langPackIsV2 ? "V2" : "V1")}（fw_version={langPackFwVersion}）");
        AppendLog("API", $"GET {ApiBaseUrl}{langPath}");
        try
        {
            using var req  = BuildRequest(HttpMethod.Get, langPath);
            using var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            AppendLog("API", $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            if (resp.IsSuccessStatusCode)
            {
                // The response may be a list OR a single-record object.
                // Normalize to one record and pick its id.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // An array gives its first element, an object is used as-is, and an empty array or
                // any other JSON kind gives no record, so the id box is left unchanged.
                JsonElement? record = root.ValueKind switch
                {
                    JsonValueKind.Array when root.GetArrayLength() > 0 => root[0],
                    JsonValueKind.Object => root,
                    _ => null,
                };
                if (record is JsonElement rec && rec.TryGetProperty("id", out var idEl))
                {
                    TxtLangPackDownloadId.Text = idEl.GetInt32().ToString();
                    AppendLog("API", $"lang pack id auto-filled → {TxtLangPackDownloadId.Text}");
                }
            }
            AppendLog("API", PrettyJson(body));
        }
        catch (Exception ex)
        {
            AppendLog("API-ERR", FormatExceptionChain(ex));
        }
    }

    /// <summary>
    /// Both the id and the USB mount point are checked before anything is sent. The button is
    /// disabled during the download and re-enabled in finally; the bool result is discarded because
    /// the outcome is already logged.
    /// </summary>
    private async void BtnApiDownloadFirmware_Click(object sender, RoutedEventArgs e)
    {
        var idText = TxtFwDownloadId.Text.Trim();
        if (string.IsNullOrEmpty(idText)) { AppendLog("API-ERR", "請先填入 firmware id（可由 Get Latest Firmware 取得）"); return; }

        var mountPoint = UsbDeviceManager.Instance.MountPoint;
        if (string.IsNullOrEmpty(mountPoint)) { AppendLog("API-ERR", "USB device not mounted — cannot copy to device."); return; }

        BtnApiDownloadFirmware.IsEnabled = false;
        try { _ = await DownloadFirmwareOnceAsync(idText, mountPoint); }
        finally { BtnApiDownloadFirmware.IsEnabled = true; }
    }

    /// <summary>Runs the firmware download + copy-to-device pipeline once. Returns false when stopped by a server error / no response.</summary>
    private async Task<bool> DownloadFirmwareOnceAsync(string idText, string mountPoint, CancellationToken cancellationToken = default)
    {
        // The id text is URL-escaped into the path, so any text is sent as typed and the server
        // decides whether it is valid.
        var path = $"/api/firmware/{Uri.EscapeDataString(idText)}/download/";
        AppendLog("API", $"GET {ApiBaseUrl}{path}");
        try
        {
            using var req  = BuildRequest(HttpMethod.Get, path);
            // ResponseHeadersRead + token so a long download can be cancelled.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            AppendLog("API", $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            if (!resp.IsSuccessStatusCode)
            {
                AppendLog("API-ERR", PrettyJson(await resp.Content.ReadAsStringAsync(cancellationToken)));
                return false;
            }
            // ContentLength may be absent, in which case the size is reported as unknown.
            // Otherwise the MB figure divides by 1024 twice, e.g. 3,145,728 bytes is logged as
            // 3.00 MB.
            var contentLength = resp.Content.Headers.ContentLength;
            AppendLog("API", contentLength is not null
                ? $"Downloading Firmware {contentLength.Value:N0} bytes ({contentLength.Value / 1024.0 / 1024.0:F2} MB)…"
                : "Downloading Firmware… (size unknown)");
            // The whole body is buffered in memory before anything is written to the device.
            byte[] fwBytes = await resp.Content.ReadAsByteArrayAsync(cancellationToken);
            AppendLog("API", $"Download complete — {fwBytes.Length:N0} bytes received.");

            AppendLog("API", $"Copying update.bin to {mountPoint} …");
            // The write runs on the thread pool and overwrites update.bin at the root of the mount
            // point. Its token only stops the task from starting once cancelled and does not
            // interrupt a write in progress.
            await Task.Run(() =>
            {
                var destPath = Path.Combine(mountPoint, "update.bin");
                File.WriteAllBytes(destPath, fwBytes);
                DispatcherQueue.TryEnqueue(() =>
                    AppendLog("API", $"  ✓ {destPath} (100%)"));
            }, cancellationToken);

            AppendLog("API", "✅ Firmware copied to device successfully.");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed up so RunTestDownloadAsync can report a user stop; any other
            // exception is logged and turned into false, which makes a Test Download stop.
            throw; // let the caller finish its cancellation handling
        }
        catch (Exception ex)
        {
            // 伺服器內部錯誤 / 無回應 — 視為異常並停下 test。
            AppendLog("API-ERR", $"Server error / no response: {FormatExceptionChain(ex)}");
            return false;
        }
    }

    /// <summary>
    /// Same checks and button handling as the firmware download, but with the language-pack id box
    /// and the language-pack button.
    /// </summary>
    private async void BtnApiDownloadLangPack_Click(object sender, RoutedEventArgs e)
    {
        var idText = TxtLangPackDownloadId.Text.Trim();
        if (string.IsNullOrEmpty(idText)) { AppendLog("API-ERR", "請先填入 lang pack id（可由 Get Language Pack 取得）"); return; }

        var mountPoint = UsbDeviceManager.Instance.MountPoint;
        if (string.IsNullOrEmpty(mountPoint)) { AppendLog("API-ERR", "USB device not mounted — cannot extract to device."); return; }

        BtnApiDownloadLangPack.IsEnabled = false;
        try { _ = await DownloadLangPackOnceAsync(idText, mountPoint); }
        finally { BtnApiDownloadLangPack.IsEnabled = true; }
    }

    private async Task<bool> DownloadLangPackOnceAsync(string idText, string mountPoint, CancellationToken cancellationToken = default)
    {
        // 上次 Get 選用 V2 端點時，Debug 頁的下載端點不支援 v2 → 直接回報，避免誤下到 v1 檔。
        if (_langPackIsV2)
        {
            AppendLog("API-ERR", "目前查到的是 V2 語系包（/api/language-packs-v2/），Debug 頁的 Download Lang Pack 只支援 V1。請用「韌體更新 / 裝置初始化」流程驗證 V2 下載與安裝。");
            return false;
        }

        var path = $"/api/language-packs/{Uri.EscapeDataString(idText)}/download/";
        AppendLog("API", $"GET {ApiBaseUrl}{path}");
        try
        {
            using var req  = BuildRequest(HttpMethod.Get, path);
            // ResponseHeadersRead + token so a long download can be cancelled.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            AppendLog("API", $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            if (!resp.IsSuccessStatusCode)
            {
                AppendLog("API-ERR", PrettyJson(await resp.Content.ReadAsStringAsync(cancellationToken)));
                return false;
            }

            var contentLength = resp.Content.Headers.ContentLength;
            AppendLog("API", contentLength is not null
                ? $"Downloading Lang Pack {contentLength.Value:N0} bytes ({contentLength.Value / 1024.0 / 1024.0:F2} MB)…"
                : "Downloading Lang Pack… (size unknown)");
            byte[] zipBytes = await resp.Content.ReadAsByteArrayAsync(cancellationToken);
            AppendLog("API", $"Download complete — {zipBytes.Length:N0} bytes received.");

            AppendLog("API", $"Extracting Lang Pack to {mountPoint} …");
            await Task.Run(() =>
            {
                using var ms = new MemoryStream(zipBytes);
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
                // The total includes directory entries, which are skipped without counting, so
                // percentages are relative to every entry. For example, three files and one folder
                // log 25%, 50% and 75%.
                var entryCount = zip.Entries.Count;
                int done = 0;
                foreach (var entry in zip.Entries)
                {
                    // Entries with an empty Name are directory entries; their folders are created
                    // as needed when the files inside them are extracted.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    // Zip entry names use "/" and are converted to the platform separator before
                    // being combined with the mount point.
                    var destPath = Path.Combine(mountPoint, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                    // Any entry whose resolved path leaves the mount point, such as one containing
                    // "../", is logged and skipped instead of being written.
                    if (!IsInsideFolder(mountPoint, destPath))
                    {
                        DispatcherQueue.TryEnqueue(() =>
                            AppendLog("API-ERR", $"  ✗ skipped entry outside target folder: {entry.FullName}"));
                        continue;
                    }
                    // Parent folders are created first and existing files are overwritten, so
                    // extracting the same pack twice leaves one copy of each file.
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                    entry.ExtractToFile(destPath, overwrite: true);
                    done++;
                    var progress = 100.0 * done / entryCount;
                    // The foreach variable is a fresh variable on each iteration, so every queued
                    // log line shows its own entry and progress value.
                    DispatcherQueue.TryEnqueue(() =>
                        AppendLog("API", $"  ✓ [{progress:F0}%] {entry.FullName}"));
                }
            }, cancellationToken);

            AppendLog("API", "✅ Lang Pack extraction complete.");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw; // let the caller finish its cancellation handling
        }
        catch (Exception ex)
        {
            // 伺服器內部錯誤 / 無回應 — 視為異常並停下 test。
            AppendLog("API-ERR", $"Server error / no response: {FormatExceptionChain(ex)}");
            return false;
        }
    }

    /// <summary>
    /// On success, a numeric "id" fills the metadata download box, and "filename" and "version" are
    /// logged when present; the full body is then logged.
    /// </summary>
    private async void BtnApiGetMetadata_Click(object sender, RoutedEventArgs e)
    {
        var deviceType = TxtMetaDeviceType.Text.Trim();
        var path = $"/api/metadata/latest/?device_type={Uri.EscapeDataString(deviceType)}";

        AppendLog("API", $"GET {ApiBaseUrl}{path}");
        try
        {
            using var req = BuildRequest(HttpMethod.Get, path);
            using var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            AppendLog("API", $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("id", out var idEl))
                {
                    TxtMetaDownloadId.Text = idEl.GetInt32().ToString();
                    AppendLog("API", $"metadata id auto-filled → {TxtMetaDownloadId.Text}");
                }
                if (doc.RootElement.TryGetProperty("filename", out var fnEl))
                    AppendLog("API", $"filename: {fnEl.GetString()}");
                if (doc.RootElement.TryGetProperty("version", out var verEl))
                    AppendLog("API", $"version: {verEl.GetString()}");
            }
            AppendLog("API", PrettyJson(body));
        }
        catch (Exception ex)
        {
            AppendLog("API-ERR", FormatExceptionChain(ex));
        }
    }

    private async void BtnApiDownloadMetadata_Click(object sender, RoutedEventArgs e)
    {
        var idText = TxtMetaDownloadId.Text.Trim();
        if (string.IsNullOrEmpty(idText)) { AppendLog("API-ERR", "請先填入 metadata id（可由 Get Latest Metadata 取得）"); return; }

        var mountPoint = UsbDeviceManager.Instance.MountPoint;
        if (string.IsNullOrEmpty(mountPoint)) { AppendLog("API-ERR", "USB device not mounted — cannot extract to device."); return; }

        BtnApiDownloadMetadata.IsEnabled = false;
        try { _ = await DownloadMetadataOnceAsync(idText, mountPoint); }
        finally { BtnApiDownloadMetadata.IsEnabled = true; }
    }

    /// <summary>
    /// Same download path as the language pack, but without the V2 guard and with its own rules for
    /// which entries to skip and how to rewrite paths inside the zip.
    /// </summary>
    private async Task<bool> DownloadMetadataOnceAsync(string idText, string mountPoint, CancellationToken cancellationToken = default)
    {
        var path = $"/api/metadata/{Uri.EscapeDataString(idText)}/download/";
        AppendLog("API", $"GET {ApiBaseUrl}{path}");
        try
        {
            using var req = BuildRequest(HttpMethod.Get, path);
            // ResponseHeadersRead + token so a long download can be cancelled.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            AppendLog("API", $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            if (!resp.IsSuccessStatusCode)
            {
                AppendLog("API-ERR", PrettyJson(await resp.Content.ReadAsStringAsync(cancellationToken)));
                return false;
            }

            var contentLength = resp.Content.Headers.ContentLength;
            AppendLog("API", contentLength is not null
                ? $"Downloading {contentLength.Value:N0} bytes ({contentLength.Value / 1024.0 / 1024.0:F2} MB)…"
                : "Downloading… (size unknown)");
            byte[] zipBytes = await resp.Content.ReadAsByteArrayAsync(cancellationToken);
            AppendLog("API", $"Download complete — {zipBytes.Length:N0} bytes received.");

            AppendLog("API", $"Extracting to {mountPoint} …");
            await Task.Run(() =>
            {
                using var ms = new MemoryStream(zipBytes);
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
                foreach (var entry in zip.Entries)
                {
                    // Skip directory entries and macOS AppleDouble resource-fork files.
                    if (string.IsNullOrEmpty(entry.Name) ||
                        entry.FullName.StartsWith("__MACOSX") ||
                        entry.Name.StartsWith("._") ||
                        entry.Name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Zip 內檔名若帶一層外包目錄名，會疊成 mountPoint\外包目錄\...；
                    // 只保留已知根目錄起始的路徑，否則去掉第一層目錄名，直接放到 mountPoint。
                    var relativePath = entry.FullName.Replace('\\', '/');
                    var i = relativePath.IndexOf('/');
                    if (i >= 0)
                    {
                        var head = relativePath[..i];
                        if (head != "video" && head != "photo" && head != "Ani_bg" && head != "Ani_J5" && head != "Lang")
                            relativePath = relativePath[(i + 1)..];
                    }

                    // Skips names that end up empty or end in "/" after the first folder has been
                    // stripped.
                    if (string.IsNullOrEmpty(relativePath) || relativePath.EndsWith("/")) continue;

                    var destPath = Path.Combine(mountPoint,
                        relativePath.Replace('/', Path.DirectorySeparatorChar));
                    if (!IsInsideFolder(mountPoint, destPath))
                    {
                        DispatcherQueue.TryEnqueue(() =>
                            AppendLog("API-ERR", $"  ✗ skipped entry outside target folder: {entry.FullName}"));
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                    entry.ExtractToFile(destPath, overwrite: true);
                    // The log shows the rewritten relative path rather than the original zip name.
                    DispatcherQueue.TryEnqueue(() =>
                        AppendLog("API", $"  ✓ {relativePath}"));
                }
            }, cancellationToken);

            AppendLog("API", "✅ Extraction complete.");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw; // let the caller finish its cancellation handling
        }
        catch (Exception ex)
        {
            // 伺服器內部錯誤 / 無回應 — 視為異常並停下 test。
            AppendLog("API-ERR", $"Server error / no response: {FormatExceptionChain(ex)}");
            return false;
        }
    }

    /// <summary>
    /// device_type is required. The local app version is read from the entry assembly and written
    /// into its box; a missing assembly or version shows "0".
    /// </summary>
    private async void BtnApiGetAppUpdate_Click(object sender, RoutedEventArgs e)
    {
        // 版號比較與「下載最新更新檔案」共用同一個 device_type（Update device 欄位）
        var deviceType = TxtUpdateDeviceType.Text.Trim();
        if (string.IsNullOrEmpty(deviceType))
        {
            AppendLog("API-ERR", "請先填入 device_type");
            return;
        }

        // local app version 取自 entry assembly 版本，帶入對應欄位
        var localVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0";
        TxtUpdateLocalVersion.Text = localVersion;

        var path = $"/api/update/windows/{Uri.EscapeDataString(deviceType)}/";
        AppendLog("API", $"GET {ApiBaseUrl}{path}");
        try
        {
            using var req = BuildRequest(HttpMethod.Get, path);
            using var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            AppendLog("API", $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            // A 404 only adds an explanatory line; it is not a success code, so parsing is
            // skipped, but the body is still logged below.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                AppendLog("API", "尚未有任何 update 被註冊（依文件，這是正常情況，非錯誤）。");
            if (resp.IsSuccessStatusCode)
            {
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;

                    // 自動帶入 latest version 欄位。
                    if (TryGetProperty(root, "version") is { } verEl)
                    {
                        TxtUpdateLatestVersion.Text = verEl.GetString() ?? "";
                        AppendLog("API", $"latest version 自動帶入 → {TxtUpdateLatestVersion.Text}");
                    }
                }
                catch (JsonException) { /* ignore — still log the raw body below */ }
            }
            AppendLog("API", PrettyJson(body));
        }
        catch (Exception ex)
        {
            AppendLog("API-ERR", FormatExceptionChain(ex));
        }
    }

    /// <summary>Returns true when <paramref name="path"/> resolves to a location under <paramref name="baseDir"/>.</summary>
    private static bool IsInsideFolder(string baseDir, string path)
    {
        var root = Path.GetFullPath(baseDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar))
            root += Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Returns the first matching property (tries each name in order).</summary>
    private static JsonElement? TryGetProperty(JsonElement root, params string[] names)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        foreach (var name in names)
            if (root.TryGetProperty(name, out var el))
                return el;
        return null;
    }

    /// <summary>
    /// Unlike the other downloads, no mount point is needed because the package is saved to the
    /// temp folder and only inspected.
    /// </summary>
    private async void BtnApiDownloadAppUpdate_Click(object sender, RoutedEventArgs e)
    {
        // 下載端點為 /api/update/windows/{device_type}/download/
        var deviceType = TxtUpdateDeviceType.Text.Trim();
        if (string.IsNullOrEmpty(deviceType)) { AppendLog("API-ERR", "請先填入 device_type"); return; }

        BtnApiDownloadAppUpdate.IsEnabled = false;
        try { _ = await DownloadAppUpdateOnceAsync(deviceType); }
        finally { BtnApiDownloadAppUpdate.IsEnabled = true; }
    }

    private async Task<bool> DownloadAppUpdateOnceAsync(string deviceType, CancellationToken cancellationToken = default)
    {
        var path = $"/api/update/windows/{Uri.EscapeDataString(deviceType)}/download/";
        AppendLog("API", $"GET {ApiBaseUrl}{path}");
        try
        {
            using var req = BuildRequest(HttpMethod.Get, path);
            // ResponseHeadersRead + token so a long download can be cancelled.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            AppendLog("API", $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            if (!resp.IsSuccessStatusCode)
            {
                AppendLog("API-ERR", PrettyJson(await resp.Content.ReadAsStringAsync(cancellationToken)));
                return false;
            }

            var contentLength = resp.Content.Headers.ContentLength;
            AppendLog("API", contentLength is not null
                ? $"Downloading update package {contentLength.Value:N0} bytes ({contentLength.Value / 1024.0 / 1024.0:F2} MB)…"
                : "Downloading update package… (size unknown)");

            // Buffer the full payload (useful for inspection; this is a test action).
            byte[] zipBytes = await resp.Content.ReadAsByteArrayAsync(cancellationToken);
            AppendLog("API", $"Download complete — {zipBytes.Length:N0} bytes received.");

            // ---------------------------------------------------------------
            // 更新檔檢查（僅存檔與列出內容，不套用）
            // ---------------------------------------------------------------
            // 1) 把收到的 zip 存到暫存目錄（timestamp 檔名，方便事後查看）
            var tempDir = Path.Combine(
                Path.GetTempPath(),
                "mellebex_update_test");
            // Each download is saved under the user temp folder with a timestamp to the second, so
            // two downloads within the same second write to the same file name.
            Directory.CreateDirectory(tempDir);
            var savedZipPath = Path.Combine(
                tempDir,
                $"update_{DateTime.Now:yyyyMMdd_HHmmss}.zip");

            await File.WriteAllBytesAsync(savedZipPath, zipBytes, cancellationToken);
            AppendLog("API", $"Saved zip → {savedZipPath}");

            // 2) 確認是合法 zip（PK signature）
            var isZip = zipBytes.Length >= 4
                && zipBytes[0] == 0x50 && zipBytes[1] == 0x4B
                && (zipBytes[2] == 0x03 || zipBytes[2] == 0x05 || zipBytes[2] == 0x07);
            // Compared against the zip signatures: "PK" followed by 0x03 (local file header), 0x05
            // (end record of an empty archive) or 0x07 (spanning marker). The file is saved before
            // this check, so non-zip responses are kept on disk as well.
            if (!isZip)
            {
                // 非 zip — 多半是伺服器回 HTML/JSON。印出原始內容以利診斷。
                var contentType = resp.Content.Headers.ContentType?.ToString() ?? "(unknown)";
                AppendLog("API-ERR", $"回應不是合法的 zip 檔案（開頭不是 PK signature，Content-Type: {contentType}）。原始內容如下：");
                // At most the first 2000 bytes are decoded as UTF-8; if that cut leaves invalid
                // JSON, PrettyJson logs the text as-is.
                var snippet = Encoding.UTF8.GetString(zipBytes, 0, Math.Min(zipBytes.Length, 2000));
                AppendLog("API-ERR", PrettyJson(snippet));
                return false;
            }

            // 3) 列出 zip 內所有檔名，用背景緒做 zip 解析，
            //    即便檔案數量很多，log 也能逐筆即時呈現。
            AppendLog("API", "── 檔案清單 (zip 內容) ──");
            // Only lists entries and extracts nothing. The total is the sum of each entry's
            // uncompressed Length, and the summary is queued after all per-entry lines.
            await Task.Run(() =>
            {
                using var ms = new MemoryStream(zipBytes);
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
                var fileCount = 0;
                long totalUncompressed = 0;
                foreach (var entry in zip.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name)) continue; // directory entry
                    fileCount++;
                    totalUncompressed += entry.Length;
                    DispatcherQueue.TryEnqueue(() =>
                        AppendLog("API", $"  • {entry.FullName}  ({entry.Length:N0} bytes)"));
                }
                DispatcherQueue.TryEnqueue(() =>
                    AppendLog("API", $"共 {fileCount} 個檔案，解壓後約 {totalUncompressed / 1024.0 / 1024.0:F2} MB"));
            }, cancellationToken);
            AppendLog("API", "✅ Update package downloaded & inspected (未套用到安裝目錄).");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw; // let the caller finish its cancellation handling
        }
        catch (Exception ex)
        {
            // 伺服器內部錯誤 / 無回應 — 視為異常並停下 test。
            AppendLog("API-ERR", $"Server error / no response: {FormatExceptionChain(ex)}");
            return false;
        }
    }

    /// <summary>
    /// The same button starts and stops. A click during a run cancels the token and disables the
    /// button until the run's finally block re-enables it through SetTestDownloadButtonState.
    /// </summary>
    private void BtnTestDownload_Click(object sender, RoutedEventArgs e)
    {
        if (_testDownloadRunning)
        {
            // 執行中再按一次 → 終止下載 test（會 cancel 正在進行的 HTTP 下載）
            _testDownloadCts?.Cancel();
            BtnTestDownload.IsEnabled = false; // 再按無效；loop 會在目前步驟結束後停下
            AppendLog("API", "⏹ Stop requested — 將於目前步驟結束後停止…");
            return;
        }

        _ = RunTestDownloadAsync();
    }

    /// <summary>
    /// Runs firmware, language-pack and metadata downloads in that order, for the requested number
    /// of rounds. It stops at the first step that returns false or when the user cancels.
    /// </summary>
    private async Task RunTestDownloadAsync()
    {
        // 一次執行三個步驟（與三個各別 Download 按鈕一致）：
        // 1. Download Firmware   2. Download Lang Pack   3. Download Metadata
        var fwId   = TxtFwDownloadId.Text.Trim();
        var langId = TxtLangPackDownloadId.Text.Trim();
        var metaId = TxtMetaDownloadId.Text.Trim();
        if (string.IsNullOrEmpty(fwId) || string.IsNullOrEmpty(langId) || string.IsNullOrEmpty(metaId))
        {
            AppendLog("API-ERR", "Test Download 需要先填入 firmware id、lang pack id、metadata id。");
            return;
        }

        var mountPoint = UsbDeviceManager.Instance.MountPoint;
        if (string.IsNullOrEmpty(mountPoint))
        {
            AppendLog("API-ERR", "USB device not mounted — cannot copy/extract to device.");
            return;
        }

        // Loop count from the test-download loop TextBox; default to 1 if empty/invalid.
        var loopText = TxtTestDownloadLoop.Text.Trim();
        int loopCount = 1;
        // Empty, non-numeric, zero or negative text runs one round; "3" runs three.
        if (!string.IsNullOrEmpty(loopText) && int.TryParse(loopText, out var parsed) && parsed > 0)
            loopCount = parsed;

        // 持有該 test 的 cancellation token —— 終止 test 時 cancel 正在進行的 HTTP 下載。
        _testDownloadCts = new CancellationTokenSource();
        // The token is taken once and passed to every step, so a single Cancel reaches whichever
        // download is running.
        var token = _testDownloadCts.Token;

        // The running flag is set before the first await, so a click after this point stops this
        // run instead of starting a second one. The single Download buttons are disabled so they
        // cannot overlap with the loop.
        _testDownloadRunning = true;
        SetTestDownloadButtonState(running: true);
        BtnApiDownloadFirmware.IsEnabled = false;
        BtnApiDownloadLangPack.IsEnabled = false;
        BtnApiDownloadMetadata.IsEnabled = false;

        bool stoppedByUser = false;
        bool stoppedByError = false; // 伺服器內部錯誤 / 無回應 → 自動停下整個 test
        try
        {
            for (int i = 1; i <= loopCount; i++)
            {
                // Cancellation is checked before each step. A step already running stops only
                // where it observes the token, during the HTTP request and read or before the file
                // work starts.
                if (token.IsCancellationRequested) { stoppedByUser = true; break; }

                if (loopCount > 1)
                    AppendLog("API", $"===== Test Download: round {i}/{loopCount} =====");

                AppendLog("API", "--- Step 1/3: Download Firmware ---");
                // A false result from any step ends every remaining round; for example, a failed
                // language pack in round 2 of 3 skips that round's metadata and all of round 3.
                if (!await DownloadFirmwareOnceAsync(fwId, mountPoint, token)) { stoppedByError = true; break; }

                if (token.IsCancellationRequested) { stoppedByUser = true; break; }
                AppendLog("API", "--- Step 2/3: Download Lang Pack ---");
                if (!await DownloadLangPackOnceAsync(langId, mountPoint, token)) { stoppedByError = true; break; }

                if (token.IsCancellationRequested) { stoppedByUser = true; break; }
                AppendLog("API", "--- Step 3/3: Download Metadata ---");
                if (!await DownloadMetadataOnceAsync(metaId, mountPoint, token)) { stoppedByError = true; break; }

                AppendLog("API", loopCount > 1 ? $"✅ Test Download round {i}/{loopCount} finished." : "✅ Test Download finished.");
            }

            // The summary prefers the error message, then the user stop, then the all-rounds
            // message; a single successful round only keeps its per-round line.
            if (stoppedByError)
            {
                AppendLog("API-ERR", "⏹ Server 錯誤或無回應，已自動停止 Test Download。");
            }
            else if (stoppedByUser)
                AppendLog("API", "⏹ Test Download stopped by user.");
            else if (loopCount > 1)
                AppendLog("API", $"✅ All {loopCount} rounds finished.");
        }
        catch (OperationCanceledException)
        {
            // A cancellation thrown from inside a step ends up here rather than setting
            // stoppedByUser.
            AppendLog("API", "⏹ Test Download stopped by user.");
        }
        finally
        {
            // Resets everything whatever the outcome. The token source is disposed and set to
            // null, so the next click starts a fresh run.
            _testDownloadRunning = false;
            SetTestDownloadButtonState(running: false);
            BtnApiDownloadFirmware.IsEnabled = true;
            BtnApiDownloadLangPack.IsEnabled = true;
            BtnApiDownloadMetadata.IsEnabled = true;
            _testDownloadCts?.Dispose();
            _testDownloadCts = null;
        }
    }

    /// <summary>
    /// Re-enabling here undoes the disable done by a stop request. The running state shows a red
    /// Stop label and icon, and the idle state an orange Test Download label.
    /// </summary>
    private void SetTestDownloadButtonState(bool running)
    {
        // 按鈕一直保持可按（執行中再按 = 終止）。
        BtnTestDownload.IsEnabled = true;
        if (running)
        {
            TxtBtnTestDownload.Text = "Stop Test";
            IcoTestDownload.Glyph = "\uE71A"; // Stop
            TxtBtnTestDownload.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0x3B, 0x30)); // #FF3B30 red
            IcoTestDownload.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0x3B, 0x30));
            BtnTestDownload.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 0xFF, 0x3B, 0x30));
        }
        else
        {
            TxtBtnTestDownload.Text = "Test Download";
            IcoTestDownload.Glyph = "\uE895"; // cloud-download icon
            TxtBtnTestDownload.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0x95, 0x00)); // #FF9500 orange
            IcoTestDownload.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0x95, 0x00));
            BtnTestDownload.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 0xFF, 0x95, 0x00));
        }
    }

    /// <summary>Pretty-prints JSON for the log; falls back to the raw text if it isn't valid JSON.</summary>
    private static string PrettyJson(string raw)
    {
        // Empty or whitespace bodies are logged as "(empty body)", valid JSON is re-indented, and
        // anything that does not parse is returned unchanged.
        if (string.IsNullOrWhiteSpace(raw)) return "(empty body)";
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return JsonSerializer.Serialize(doc.RootElement,
                new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return raw;
        }
    }

    /// <summary>Walks an exception's InnerException chain so deep-cause errors are visible.</summary>
    private static string FormatExceptionChain(Exception ex)
    {
        // Joins each exception in the inner chain as "Type: message" with " ---> " between them,
        // e.g. "HttpRequestException: … ---> SocketException: …".
        var sb = new StringBuilder();
        var current = ex;
        int depth = 0;
        while (current is not null)
        {
            if (depth > 0)
                sb.Append(" ---> ");
            sb.Append($"{current.GetType().Name}: {current.Message}");
            current = current.InnerException;
            depth++;
        }
        return sb.ToString();
    }
}
