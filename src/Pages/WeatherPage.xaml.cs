/*
 * Drives a weather page that keeps a list of cities, shows the first one as a featured card with
 * its local time and date, and sends up to six cities' names, abbreviations and UTC offsets to a
 * HID device through App.Hid.SetWeatherData. Event handlers are stored in fields, attached on
 * Loaded and detached on Unloaded. Each handler re-enters the UI thread through DispatcherQueue,
 * and most end in RefreshFeaturedAndEmpty, which picks one of four panel states: device-only, no
 * location permission, offline or normal. Loaded must finish the view model's InitialiseAsync and
 * a first push before _initialPushDone turns true; until then, Featured changes, drag reorders and
 * HID ready events do not push. Three DispatcherTimers run on the page: a 1 s clock that updates
 * local times and may push on the minute, a 1 s search debounce, and a 3 s location permission
 * poll.
 */
using H.NotifyIcon;
using HidSharp;
using MELLEBEX.Helpers;
using MELLEBEX.Models;
using MELLEBEX.Services;
using MELLEBEX.ViewModels;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Globalization.DateTimeFormatting;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace MELLEBEX.Pages
{
    public sealed partial class WeatherPage : Page
    {
        /// <summary>
        /// The page owns one view model for its whole lifetime, so city data and flags held there
        /// stay with the page across an Unloaded and Loaded cycle.
        /// </summary>
        public WeatherViewModel ViewModel => _vm;
        private readonly WeatherViewModel _vm = new();

        private readonly ResourceLoader _resourceLoader = new();

        /// <summary>
        /// Restarted on every keystroke, so the search text reaches the view model only after 1000
        /// ms with no further typing.
        /// </summary>
        private DispatcherTimer _debounceTimer;
        private DispatcherTimer _clockTimer;
        private DispatcherTimer _locationPermissionTimer;

        // 拖曳排序
        private int _dragStartIndex = -1;
        private int _dragTargetIndex = -1;
        private bool _hasLocationPermission = true;
        /// <summary>
        /// Seeded once at construction, then updated by HandleNetworkStatusChangedAsync and
        /// BtnRetryNetwork_Click, so only an offline-to-online edge counts as a recovery.
        /// </summary>
        private bool _wasOffline = !NetworkHelper.HasInternetConnection();
        /// <summary>
        /// Checked before pushing on HID ready, on Featured changes and after drag reorders, so
        /// none of those push while Loaded is still awaiting initialisation.
        /// </summary>
        private bool _initialPushDone = false;
        /// <summary>
        /// Set on a false-to-true connection edge from the HID service's reconnect flag, and
        /// cleared by the ready handler when it pushes.
        /// </summary>
        private bool _isRealReconnectPending = false; // 標記是否為設備實際重插
        /// <summary>
        /// Handlers are kept in fields so the exact delegate added in Loaded can be removed in
        /// Unloaded; a new lambda written at the -= site would not match and would stay subscribed.
        /// </summary>
        private Action<bool> _onHidConnection;
        private Action<bool> _onHidReadyChanged;
        private Action<string> _onHidLog;
        private Action<byte[]> _onHidDataReceived;
        private Action<byte[]> _onHidDataSent;
        private Action<string> _onHidSendError;
        private NotifyCollectionChangedEventHandler _onCitiesChanged;
        private NotifyCollectionChangedEventHandler _onSuggestionsChanged;
        private PropertyChangedEventHandler _onVmPropertyChanged;
        private System.EventHandler _onDeviceCheckChanged;
        private Windows.Networking.Connectivity.NetworkStatusChangedEventHandler _onNetworkStatusChanged;
        /// <summary>
        /// Drag state is valid between PointerPressed and FinishDrag. It holds the row being
        /// dragged, its city, the pointer origin in CityListView coordinates, and the step height
        /// that turns pixel travel into index travel.
        /// </summary>
        private Border _dragBorder;
        private CityWeather _dragCity;
        private Point _dragStartPointerPos;
        private double _dragRowHeight;
        private bool _isDragging;
        /// <summary>
        /// Pixels of vertical movement needed before a press turns into a drag, so a plain click on
        /// a row never reorders.
        /// </summary>
        private const double DragThreshold = 6;

        /// <summary>
        /// Static, so the first positive width measured by any WeatherPage instance caps the
        /// background image width for all later instances.
        /// </summary>
        private static double _cardBgBaseWidth;
        /// <summary>
        /// True between Loaded and Unloaded; CheckLocationPermissionAsync returns at once while it
        /// is false, so a poll after Unloaded does nothing.
        /// </summary>
        private bool _isPageActive;
        /// <summary>
        /// Formatters are cached together with the language code they were built for, and are
        /// rebuilt only when LanguageService reports a different code.
        /// </summary>
        private DateTimeFormatter _dateFormatter;
        private DateTimeFormatter _weekdayFormatter;
        private string _dateFormatterLang;
        /// <summary>
        /// Created lazily on the first card size change; later calls only resize it.
        /// </summary>
        private CompositionRoundedRectangleGeometry _cardClipGeometry;

        public WeatherPage()
        {
            InitializeComponent();

            _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            _debounceTimer.Tick += DebounceTimer_Tick;

            // 每秒刷新時間
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += ClockTimer_Tick;

            // 每3秒檢查一次位置權限
            _locationPermissionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _locationPermissionTimer.Tick += LocationPermissionTimer_Tick;

            // Each HID, view model and network handler only enqueues work on the page's
            // DispatcherQueue, so UI updates run on the UI thread whichever thread raised the
            // event.
            _onHidConnection = (connected) =>
                DispatcherQueue.TryEnqueue(() => OnHidConnectionChanged(connected));

            // HID ready 變更時：刷新 UI。
            // 只有首次推送完成後、且為實際重插（pending）時，ready=true 才推送資料。
            _onHidReadyChanged = (ready) =>
                DispatcherQueue.TryEnqueue(() =>
                {
                    RefreshFeaturedAndEmpty();
                    if (ready && _initialPushDone && _isRealReconnectPending)
                    {
                        // Cleared before pushing, so later ready events do not push again until
                        // the next real reconnect sets it.
                        _isRealReconnectPending = false;
                        PushWeatherToHid();
                    }
                });
            // 此頁不記錄 HID 訊息
            _onHidLog = (_) => { };

            // Received, sent and error data are formatted as hyphenated hex before going to
            // AppendHidLog, so bytes 0x01, 0xAB become "01-AB".
            _onHidDataReceived = (data) =>
                DispatcherQueue.TryEnqueue(() => AppendHidLog("RX: " + BitConverter.ToString(data)));

            _onHidDataSent = (data) =>
                DispatcherQueue.TryEnqueue(() => AppendHidLog("TX: " + BitConverter.ToString(data)));

            _onHidSendError = (err) =>
                DispatcherQueue.TryEnqueue(() => AppendHidLog("⚠ Send error: " + err));

            _onCitiesChanged = (_, _) =>
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, RefreshCityListButtons);

            _onSuggestionsChanged = (_, _) =>
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, RebuildSuggestions);

            // Only these property names lead to UI work; any other property change raised by the
            // view model is ignored here.
            _onVmPropertyChanged = (_, e) =>
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
                {
                    switch (e.PropertyName)
                    {
                        // The progress ring and the search icon are mutually exclusive: the ring
                        // shows while a search runs and the icon shows otherwise.
                        case nameof(WeatherViewModel.IsSearching):
                            RingSearch.Visibility = _vm.IsSearching ? Visibility.Visible : Visibility.Collapsed;
                            IcoSearch.Visibility = _vm.IsSearching ? Visibility.Collapsed : Visibility.Visible;
                            break;
                        case nameof(WeatherViewModel.ImportError):
                            // A null error becomes empty text and the block collapses; any
                            // non-empty message makes it visible.
                            TxtImportError.Text = _vm.ImportError ?? string.Empty;
                            TxtImportError.Visibility = string.IsNullOrEmpty(_vm.ImportError)
                                ? Visibility.Collapsed : Visibility.Visible;
                            break;
                        case nameof(WeatherViewModel.Featured):
                        case nameof(WeatherViewModel.HasCities):
                        case nameof(WeatherViewModel.CanAddMore):
                            RefreshFeaturedAndEmpty();
                            RefreshCityListButtons();
                            // Featured 變更（如第一號城市被刪）時，立刻推送到硬體
                            if (e.PropertyName == nameof(WeatherViewModel.Featured) && _initialPushDone)
                                PushWeatherToHid();
                            break;
                    }
                });

            // DeviceCheck 變更時直接刷新 UI
            _onDeviceCheckChanged = (_, _) =>
                DispatcherQueue.TryEnqueue(() => RefreshFeaturedAndEmpty());

            _onNetworkStatusChanged = (_) =>
                DispatcherQueue.TryEnqueue(async () => await HandleNetworkStatusChangedAsync());

            // ── 生命週期 ─────────────────────────────────────────────────

            // Loaded：必須先完成 InitialiseAsync 才推送。
            // _initialPushDone 由這裡設定，供 onReady 辨別「首次 ready」還是「後續 ready」。
            Loaded += async (_, _) =>
            {
                // Reset first so a reload starts with pushes blocked until the steps below finish.
                // _isPageActive must be true before CheckLocationPermissionAsync runs, or that
                // call returns without checking.
                _initialPushDone = false;
                _isPageActive = true;

                // ── 事件訂閱（全部用具名欄位，不用匿名 lambda 直接 +=）────────
                // Made here rather than in the constructor, so a page loaded again after Unloaded
                // resubscribes.
                App.Hid.ConnectionChanged += _onHidConnection;
                App.Hid.LogMessage += _onHidLog;
                App.Hid.DataReceived += _onHidDataReceived;
                App.Hid.DataSent += _onHidDataSent;
                App.Hid.SendError += _onHidSendError;
                MainPage.HidReadyChanged += _onHidReadyChanged;
                _vm.Cities.CollectionChanged += _onCitiesChanged;
                _vm.Suggestions.CollectionChanged += _onSuggestionsChanged;
                _vm.PropertyChanged += _onVmPropertyChanged;
                DebugPage.DeviceCheckChanged += _onDeviceCheckChanged;
                Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += _onNetworkStatusChanged;

                // Order matters here. Cities load before the permission check and the first
                // refresh, and the clock starts after that. The flag flips only after the first
                // push, so the ready handler cannot push ahead of the initial data.
                await _vm.InitialiseAsync();
                await CheckLocationPermissionAsync();
                RefreshFeaturedAndEmpty();
                _clockTimer.Start();
                _locationPermissionTimer.Start();
                AppendHidLog("Weather page loaded, pushing data to HID...");
                PushWeatherToHid();
                _initialPushDone = true;
            };

            // Unloaded：注銷所有訂閱，防止頁面被快取後繼續接收事件或殘留連線
            Unloaded += (_, _) =>
            {
                // Timers are stopped so no tick touches the page or pushes to the device while it
                // is not loaded.
                _initialPushDone = false;
                _isPageActive = false;
                _clockTimer.Stop();
                _debounceTimer.Stop();
                _locationPermissionTimer.Stop();

                App.Hid.ConnectionChanged -= _onHidConnection;
                App.Hid.LogMessage -= _onHidLog;
                App.Hid.DataReceived -= _onHidDataReceived;
                App.Hid.DataSent -= _onHidDataSent;
                App.Hid.SendError -= _onHidSendError;
                MainPage.HidReadyChanged -= _onHidReadyChanged;

                _vm.Cities.CollectionChanged -= _onCitiesChanged;
                _vm.Suggestions.CollectionChanged -= _onSuggestionsChanged;
                _vm.PropertyChanged -= _onVmPropertyChanged;

                DebugPage.DeviceCheckChanged -= _onDeviceCheckChanged;

                if (_onNetworkStatusChanged is not null)
                    Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged -= _onNetworkStatusChanged;
            };
        }

        // ================================================================
        // Push weather data to HID
        // ================================================================
        private void PushWeatherToHid()
        {
            // With no cities, the device still receives a payload, an empty list, instead of
            // nothing.
            if (_vm.Cities.Count == 0)
            {
                AppendHidLog("No cities saved — sending empty payload.");
                App.Hid.SetWeatherData(new List<WeatherEntry>());
                return;
            }

            // One UTC instant is taken for all cities, so every offset refers to the same moment
            // even when a zone is switching daylight saving time.
            var utcNow = DateTimeOffset.UtcNow;
            // Only the first six cities are sent, in list order, so with more than six cities a
            // drag reorder changes which ones reach the device.
            var entries = _vm.Cities.Take(6).Select(c =>
            {
                // 使用當前 UTC offset（TimeSpan.Zero 表示 UTC 本身）
                var offset = TimeService.TryGetTimeZone(c.TimeZoneId)?.GetUtcOffset(utcNow) ?? TimeSpan.Zero;
                // Hours keep the sign and minutes are sent unsigned: +5:30 gives Hours 5 and
                // Minutes 30, while -9:30 gives Hours -9 and Minutes 30 after Math.Abs. A zone
                // that TimeService cannot resolve is sent as offset 0.
                byte absOffsetMinutes = (byte)Math.Abs(offset.Minutes);
                // The name falls back from CityEn to City to "***", and the abbreviation is built
                // from the same preference through BuildAbbr.
                return new WeatherEntry
                {
                    TimeZoneId = c.TimeZoneId,
                    UtcOffsetHours = offset.Hours,
                    UtcOffsetMinutes = absOffsetMinutes,
                    LocationName = !string.IsNullOrWhiteSpace(c.CityEn) ? c.CityEn : (!string.IsNullOrWhiteSpace(c.City) ? c.City : "***"),
                    LocationAbbr = BuildAbbr(!string.IsNullOrWhiteSpace(c.CityEn) ? c.CityEn : c.City)
                };
            }).ToList();

            App.Hid.SetWeatherData(entries);
        }

        // ================================================================
        // HID connection state
        // ================================================================
        private void OnHidConnectionChanged(bool connected)
        {
            AppendHidLog(connected
                ? $"HID connected (VID:{HidProtocolService.TargetVid:X4} PID:{HidProtocolService.TargetPid:X4})"
                : "HID disconnected");

            // wasConnected is read before the new value is stored, which lets the code below see a
            // false-to-true edge; a repeated true event does not set the pending flag again.
            bool wasConnected = _vm.IsDeviceConnected;
            _vm.IsDeviceConnected = connected;

            // 只有真正的實際重插 (false → true) 才標記旗標，交給 _onHidReadyChanged 的 onReady 推送
            if (!wasConnected && connected)
            {
                // The HID service decides whether this reconnect needs fresh weather. When it
                // does, the view model refresh is started here and the push waits for the next
                // ready=true event.
                _isRealReconnectPending = App.Hid.ConsumeNeedsFreshWeatherAfterReconnect();
                if (_isRealReconnectPending) _vm.EnsureAndRefreshAsync();
            }

            RefreshFeaturedAndEmpty();
        }

        // ================================================================
        // Log appender
        // ================================================================
        private void AppendHidLog(string msg)
        {
            // 此頁不記錄 HID 訊息
        }
        #region [ Helpers ]

        /// <summary>
        /// Takes the first three ASCII letters in order, uppercased, and pads with '*' to three
        /// characters. "New York" gives "NEW" and "Li" gives "LI*"; a blank name, or one with no
        /// ASCII letters, gives "***".
        /// </summary>
        private static string BuildAbbr(string city)
        {
            if (string.IsNullOrWhiteSpace(city)) return "***";
            var letters = city.Where(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')).Take(3).ToArray();
            if (letters.Length == 0) return "***";
            return new string(letters).ToUpper().PadRight(3, '*');
        }

        // ================================================================
        // Clock
        // ================================================================
        private void ClockTimer_Tick(object sender, object e)
        {
            // Each tick recomputes every city's LocalTime from its zone; a city whose zone
            // TimeService cannot resolve keeps its previous value.
            DateTime now = DateTime.Now;
            foreach (var c in _vm.Cities)
                if (TimeService.GetLocalNow(c.TimeZoneId) is DateTimeOffset local)
                    c.LocalTime = local;

            // The featured card's texts are refreshed from the LocalTime just set above.
            if (_vm.Featured is CityWeather featured)
                UpdateFeaturedTimeTexts(featured);

            // A minute sync push happens only on a tick whose local second is 0, and only when the
            // HID service reports that one is needed; ticks at other seconds never push.
            if (now.Second == 0 && App.Hid.ConsumeNeedsMinuteSync())
                PushWeatherToHid();
        }
        #endregion

        #region [ Search ]

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stopping before restarting is what resets the one-second wait on every keystroke.
            _debounceTimer.Stop();
            // 清空時立刻執行取消並清空下拉，不等 debounce
            if (string.IsNullOrWhiteSpace(TxtSearch.Text))
            {
                _vm.ClearSearchCommand.Execute(null);
                _vm.SearchText = string.Empty;
                PanelSuggestions.Visibility = Visibility.Collapsed;
                SuggestionsList.Children.Clear();
                return;
            }
            _debounceTimer.Start();
        }

        private void DebounceTimer_Tick(object sender, object e)
        {
            // The timer stops itself, so each pause in typing leads to exactly one hand-off.
            _debounceTimer.Stop();
            var text = TxtSearch.Text;

            // debounce 期間使用者可能已刪空，若仍觸發 SearchCityAsync 會讓 IsSearching 卡 true
            if (string.IsNullOrWhiteSpace(text))
            {
                _vm.ClearSearchCommand.Execute(null);
                _vm.SearchText = string.Empty;
                PanelSuggestions.Visibility = Visibility.Collapsed;
                SuggestionsList.Children.Clear();
                return;
            }

            // The text is passed untrimmed, as typed, and any import error is cleared along with
            // it.
            _vm.SearchText = text;
            _vm.ClearImportError();
        }

        private void TxtSearch_KeyDown(object sender, KeyRoutedEventArgs e)
        {
        
            // Enter skips the debounce: the pending tick is stopped and the trimmed text goes
            // straight to SearchText. Blank text is ignored, but the key is still marked handled.
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            var text = TxtSearch.Text.Trim();
            if (string.IsNullOrEmpty(text)) return;

            _debounceTimer.Stop();
            _vm.ClearImportError();
            _vm.SearchText = text;
        }
        #endregion

        // ================================================================
        // Refresh UI
        // ================================================================
        private void RefreshFeaturedAndEmpty()
        {
            // displayOnly is true when the debug device check is on and the HID device is not
            // ready. The checks below run in priority order and each earlier one returns:
            // device-only display comes before missing location permission, which comes before
            // being offline, and only then is the normal layout shown.
            bool displayOnly = DebugPage.DeviceCheckEnabled && !MainPage.IsHidReady;
            bool limitReached = !_vm.CanAddMore;

            bool isOffline = !NetworkHelper.HasInternetConnection();

            // Device Check 啟用且 HID 未 ready 時隱藏 attribution
            PanelAttribution.Visibility = displayOnly ? Visibility.Collapsed : Visibility.Visible;

            // displayOnly 時：只顯示 empty
            if (displayOnly)
            {
                PanelLocationPermission.Visibility = Visibility.Collapsed;
                PanelNoInternet.Visibility = Visibility.Collapsed;
                PanelFeatured.Visibility = Visibility.Collapsed;
                CityListView.Visibility = Visibility.Collapsed;
                PanelEmpty.Visibility = Visibility.Visible;
                // In each blocked state, the search box hands focus to the page, and the search
                // panel stays visible but ignores input.
                if (TxtSearch.FocusState != FocusState.Unfocused) Focus(FocusState.Programmatic);
                PanelSearch.Visibility = Visibility.Visible;
                PanelSearch.IsHitTestVisible = false;
                return;
            }

            // 如果沒有位置權限
            if (!_hasLocationPermission)
            {
                PanelFeatured.Visibility = Visibility.Collapsed;
                CityListView.Visibility = Visibility.Collapsed;
                PanelEmpty.Visibility = Visibility.Collapsed;
                PanelNoInternet.Visibility = Visibility.Collapsed;
                PanelLocationPermission.Visibility = Visibility.Visible;
                if (TxtSearch.FocusState != FocusState.Unfocused) Focus(FocusState.Programmatic);
                PanelSearch.Visibility = Visibility.Visible;
                PanelSearch.IsHitTestVisible = false;
                return;
            }

            // 非 displayOnly 的實際離線（無網路）
            PanelLocationPermission.Visibility = Visibility.Collapsed;
            if (isOffline)
            {
                PanelFeatured.Visibility = Visibility.Collapsed;
                CityListView.Visibility = Visibility.Collapsed;
                PanelEmpty.Visibility = Visibility.Collapsed;
                PanelNoInternet.Visibility = Visibility.Visible;
                if (TxtSearch.FocusState != FocusState.Unfocused) Focus(FocusState.Programmatic);
                PanelSearch.Visibility = Visibility.Visible;
                PanelSearch.IsHitTestVisible = false;
                return;
            }

            PanelNoInternet.Visibility = Visibility.Collapsed;
            CityListView.Visibility = Visibility.Visible;
            // The empty panel shows only when there is no featured city and no search is running.
            PanelEmpty.Visibility = _vm.Featured == null && !_vm.IsSearching
                ? Visibility.Visible : Visibility.Collapsed;

            PanelSearch.Visibility = Visibility.Visible;
            PanelSearch.IsHitTestVisible = true;

            // 輸入欄常駐；到達城市數上限時只關閉輸入受理
            BorderSearch.IsHitTestVisible = !limitReached;
            // 到達上限時若搜尋框仍有焦點，將焦點移回頁面
            if (limitReached && TxtSearch.FocusState != FocusState.Unfocused) Focus(FocusState.Programmatic);
            // The box stays enabled; only its border's hit testing and the placeholder text change
            // with the city limit.
            TxtSearch.IsEnabled = true;
            TxtSearch.PlaceholderText = _vm.CanAddMore
                ? _resourceLoader.GetString("TxtSearch_PlaceholderText")
                : _resourceLoader.GetString("TxtSearchLimitReached_PlaceholderText");

            // 置頂城市卡片
            var featured = _vm.Featured;
            // Card fields are filled only when a featured city exists; otherwise the panel
            // collapses and keeps its old texts.
            PanelFeatured.Visibility = featured is not null ? Visibility.Visible : Visibility.Collapsed;
            if (featured is not null)
            {
                TxtFeaturedCity.Text = featured.City;

                // The English name appears as a second line only when it is present and differs
                // from City.
                if (!string.IsNullOrWhiteSpace(featured.CityEn) && featured.CityEn != featured.City)
                {
                    TxtFeaturedCityEn.Text = featured.CityEn;
                    TxtFeaturedCityEn.Visibility = Visibility.Visible;
                }
                else
                    TxtFeaturedCityEn.Visibility = Visibility.Collapsed;

                TxtFeaturedCurrentLocation.Visibility = featured.IsCurrentLocation
                    ? Visibility.Visible : Visibility.Collapsed;

                UpdateFeaturedTimeTexts(featured);
            }
        }

        private void UpdateFeaturedTimeTexts(CityWeather city)
        {
            // DateTimeOffset.MinValue means no local time is known yet, so all three time elements
            // are hidden instead of showing the minimum date.
            if (city.LocalTime == DateTimeOffset.MinValue)
            {
                TxtFeaturedLocalTime.Visibility = Visibility.Collapsed;
                TxtFeaturedDate.Visibility = Visibility.Collapsed;
                BadgeFeaturedUtc.Visibility = Visibility.Collapsed;
                return;
            }
            TxtFeaturedLocalTime.Text = $"{city.LocalTime:HH:mm}";
            TxtFeaturedLocalTime.Visibility = Visibility.Visible;
            TxtFeaturedDate.Text = FormatFeaturedDate(city.LocalTime);
            TxtFeaturedDate.Visibility = Visibility.Visible;
            TxtFeaturedUtc.Text = GetUtcOffsetText(city.LocalTime);
            BadgeFeaturedUtc.Visibility = Visibility.Visible;
        }

        private void RefreshCityListButtons()
        {
            // 目前只需刷新整體 UI
            RefreshFeaturedAndEmpty();
        }

        // ================================================================
        // Buttons
        // ================================================================
        private async Task HandleNetworkStatusChangedAsync()
        {
            // Only an offline-to-online transition triggers a view model refresh; other status
            // changes just redraw. _wasOffline is updated before the await, so a second event
            // arriving during the refresh does not count as another recovery.
            bool nowOffline = !NetworkHelper.HasInternetConnection();
            bool isRecovering = _wasOffline && !nowOffline;
            _wasOffline = nowOffline;

            RefreshFeaturedAndEmpty();

            if (isRecovering)
            {
                await _vm.EnsureAndRefreshAsync();
                RefreshFeaturedAndEmpty();
            }
        }

        private async void LocationPermissionTimer_Tick(object sender, object e)
        {
            await CheckLocationPermissionAsync();
        }

        /// <summary>
        /// 檢查並更新位置權限狀態（含 isPageActive / hasPermission 比較防止無效刷新）
        /// </summary>
        private async Task CheckLocationPermissionAsync()
        {
            if (!_isPageActive) return;

            try
            {
                var status = await Windows.Devices.Geolocation.Geolocator.RequestAccessAsync();
                bool hasPermission = status == Windows.Devices.Geolocation.GeolocationAccessStatus.Allowed;

                // Polled every three seconds by the timer. Only a change from the cached value
                // redraws, and only a change to Allowed also refreshes the view model.
                if (hasPermission == _hasLocationPermission) return;

                // 只有真正的「無權限 → 有權限」變化，才觸發 EnsureAndRefreshAsync
                bool hasPermissionChangedToTrue = hasPermission && !_hasLocationPermission;
                _hasLocationPermission = hasPermission;
                RefreshFeaturedAndEmpty();

                if (hasPermissionChangedToTrue)
                {
                    await _vm.EnsureAndRefreshAsync();
                    RefreshFeaturedAndEmpty();
                }
            }
            catch (Exception ex)
            {
                // Any failure from the access request leaves _hasLocationPermission unchanged and
                // keeps the exception from escaping the timer tick or Loaded.
                AppendHidLog($"[LocationPermissionCheck] {ex.Message}");
            }
        }

        /// <summary>
        /// 打開 Windows 隱私權位置設定頁面
        /// </summary>
        private async void BtnOpenLocationSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-location"));
            }
            catch (Exception ex)
            {
                AppendHidLog($"[OpenLocationSettings] {ex.Message}");
            }
        }

        private async void BtnRetryNetwork_Click(object sender, RoutedEventArgs e)
        {
            // Resets _wasOffline to the current state, so a later network event does not count
            // this same recovery again; the view model is refreshed only when online.
            bool isOffline = !NetworkHelper.HasInternetConnection();
            _wasOffline = isOffline;
            RefreshFeaturedAndEmpty();

            if (!isOffline)
            {
                await _vm.EnsureAndRefreshAsync();
                RefreshFeaturedAndEmpty();
            }
        }

        private string GetNetworkErrorMessage()
        {
            var msg = _resourceLoader.GetString("NetworkErrorMessage");
            return string.IsNullOrEmpty(msg) ? NetworkHelper.DefaultNetworkErrorMessage : msg;
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // The row's DataContext identifies the city, and removal goes through its Id.
            if (sender is Button btn && btn.DataContext is CityWeather item)
            {
                _vm.RemoveCity(item.Id);
                RefreshCityListButtons();
            }
        }

        // ================================================================
        // 拖放排序
        // ================================================================
        private void RowBorder_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not Border border) return;
            if (border.DataContext is not CityWeather city) return;

            // 右鍵不啟動拖放
            var point = e.GetCurrentPoint(border);
            if (point.Properties.IsRightButtonPressed) return;

            _dragBorder = border;
            _dragCity = city;
            // Records the start index and the pointer origin; the drag itself does not begin until
            // PointerMoved passes DragThreshold.
            _dragStartIndex = _vm.Cities.IndexOf(city);
            _dragTargetIndex = _dragStartIndex;
            _isDragging = false;
            // 記錄座標原點，移動距離由 MovingPoint.Y - _dragStartPointerPos.Y 計算
            _dragStartPointerPos = e.GetCurrentPoint(CityListView).Position;
            // The step height is the row's measured height plus 8, and UpdateDragPreview divides
            // pointer travel by it.
            _dragRowHeight = border.ActualHeight + 8;

            // Pointer capture keeps move and release events coming to this border even after the
            // pointer leaves it.
            border.CapturePointer(e.Pointer);
        }

        private void RowBorder_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (_dragBorder == null || _dragCity == null) return;
            // Moves reported by any border other than the captured one are ignored.
            if (sender is not Border border || border != _dragBorder) return;

            var currentPoint = e.GetCurrentPoint(CityListView).Position;
            // deltaY is measured in CityListView coordinates, so it stays relative to the list
            // while the row itself is translated.
            double deltaY = currentPoint.Y - _dragStartPointerPos.Y;

            if (!_isDragging)
            {
                if (Math.Abs(deltaY) < DragThreshold) return;
                // The lift is applied once, at the moment the threshold is crossed.
                _isDragging = true;
                StartDragVisual(border);
            }

            // 直接用 Translation 移動（不改變 Canvas.Top，避閃爍）
            border.Translation = new System.Numerics.Vector3(0, (float)deltaY, 24);

            UpdateDragPreview(deltaY);
        }

        private void RowBorder_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border border && border == _dragBorder)
            {
                // A failed release is ignored; FinishDrag always runs, so visuals and drag state
                // are reset even when the press never became a drag.
                try { border.ReleasePointerCapture(e.Pointer); } catch { }
            }
            FinishDrag();
        }
        /// <summary>
        /// 開始拖曳時，調整被拖放元素的視覺效果（提升，增加透明度）
        /// </summary>
        private static void StartDragVisual(Border border)
        {
            Canvas.SetZIndex(border, 10); // 提升層級，避免被其他元素遮蓋
            border.Opacity = 0.97;
        }
        /// <summary>
        /// 更新拖曳預覽效果，根據當前指標位置與初始位置計算目標索引，並調整所有項目的位置以提供即時反饋。
        /// </summary>
        private void UpdateDragPreview(double deltaY)
        {
            if (_dragCity == null || _dragRowHeight <= 0) return;

            // Example: a row height of 60 and deltaY of 95 give 95/60 = 1.58, which rounds to 2.
            // From start index 1 the target becomes 3, clamped to the last index when the list is
            // shorter.
            int cardDelta = (int)Math.Round(deltaY / _dragRowHeight);
            _dragTargetIndex = Math.Clamp(_dragStartIndex + cardDelta, 0, _vm.Cities.Count - 1);

            // 其他項目依序檢查，套用位移
            foreach (var (city, otherBorder) in GetItemBorders())
            {
                if (city == _dragCity) continue;

                int idx = _vm.Cities.IndexOf(city);
                // Rows between the start and the target shift one step toward the start. For start
                // 1 and target 3, rows 2 and 3 move up by one row height; rows outside the range
                // return to zero.
                bool inRange = idx > _dragStartIndex && idx <= _dragTargetIndex;
                bool inRangeUp = idx < _dragStartIndex && idx >= _dragTargetIndex;

                // 向下移動目標：其他卡片往上讓位（-rowHeight）
                // 向上移動目標：其他卡片往下讓位（+rowHeight）
                double targetTranslate = inRange ? -_dragRowHeight : (inRangeUp ? _dragRowHeight : 0);

                // 用 Translation 取代 Canvas.Top（避閃爍）
                otherBorder.Translation = new System.Numerics.Vector3(0, (float)targetTranslate, 0);
            }
        }

        /// <summary>
        /// 拖放結束，清除所有視覺效果並完成拖放操作。
        /// </summary>
        private void FinishDrag()
        {
            // Every row is reset, not only the moved ones, since preview translations may have
            // been applied to any of them.
            foreach (var (_, border) in GetItemBorders())
            {
                border.Translation = System.Numerics.Vector3.Zero;
                border.Opacity = 1;
                Canvas.SetZIndex(border, 0);
            }
            if (_isDragging && _dragCity != null && _dragTargetIndex >= 0
                && _dragTargetIndex != _dragStartIndex && _dragStartIndex >= 0)
            {
                var cities = _vm.Cities;
                var city = _dragCity;
                // Removing and then inserting at the target index gives the final position
                // directly: dragging B from 1 to 3 turns [A,B,C,D] into [A,C,D] and then
                // [A,C,D,B], which matches the preview.
                cities.RemoveAt(_dragStartIndex);
                cities.Insert(_dragTargetIndex, city);
                // NotifyReorder is called after both edits, so it sees the final order.
                _vm.NotifyReorder();
                // 拖曳調整順序後，立即送出更新後的 WeatherData 到 HID
                if (_initialPushDone) PushWeatherToHid();
            }
            // State is cleared whether or not a reorder happened, so the next press starts fresh.
            _dragBorder = null;
            _dragCity = null;
            _dragStartIndex = -1;
            _dragTargetIndex = -1;
            _isDragging = false;
        }

        /// <summary>
        /// 取得所有項目邊框
        /// </summary>
        private IEnumerable<(CityWeather city, Border border)> GetItemBorders()
        {
            // Only rows currently present in the items panel are returned; a null panel, as before
            // layout, yields nothing.
            var panel = CityListView.ItemsPanelRoot;
            if (panel == null) yield break;
            foreach (Microsoft.UI.Xaml.UIElement child in panel.Children)
            {
                if (child is not ContentPresenter presenter) continue;
                if (presenter.Content is not CityWeather city) continue;

                // The border is expected to be the presenter's first visual child; presenters
                // whose first child is something else are skipped.
                var borderElem = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(presenter, 0);
                if (borderElem is Border border)
                    yield return (city, border);
            }
        }

        /// <summary>
        /// Image buttons fade to 0.7 on hover and to 0.5 while pressed, then return to 1 on exit;
        /// disabled buttons keep their opacity.
        /// </summary>
        private void ImgBtn_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Button btn && btn.IsEnabled)
                if (btn.Content is Image img) img.Opacity = 0.7;
        }

        private void ImgBtn_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Button btn && btn.IsEnabled)
                if (btn.Content is Image img) img.Opacity = 1;
        }

        private void ImgBtn_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Button btn && btn.IsEnabled)
                if (btn.Content is Image img) img.Opacity = 0.5;
            // Marking press and release as handled keeps these routed events from bubbling to
            // parent handlers.
            e.Handled = true;
        }

        private void ImgBtn_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Button btn && btn.IsEnabled)
                if (btn.Content is Image img) img.Opacity = 0.7;
            e.Handled = true;
        }

        private void RowBorder_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // Hover sets the row to a lighter grey (51), and exit restores 42.
            if (sender is Border border)
                border.Background = new SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(255, 51, 51, 51));
        }

        private void RowBorder_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border border)
                border.Background = new SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(255, 42, 42, 42));
        }

        private void RebuildSuggestions()
        {
            // The list is rebuilt from scratch on every suggestion collection change.
            SuggestionsList.Children.Clear();

            // 用戶清空搜尋框時強制隱藏建議面板
            if (string.IsNullOrWhiteSpace(TxtSearch.Text))
            {
                PanelSuggestions.Visibility = Visibility.Collapsed;
                return;
            }

            PanelSuggestions.Visibility =
                _vm.Suggestions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (var suggestion in _vm.Suggestions)
            {
                var btn = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(16, 10, 16, 10),
                    Content = new TextBlock
                    {
                        Text = suggestion.DisplayName,
                        FontSize = 13,
                        Foreground = new SolidColorBrush(Microsoft.UI.Colors.White)
                    }
                };
                btn.PointerEntered += (_, _) =>
                    btn.Background = new SolidColorBrush(
                        Microsoft.UI.ColorHelper.FromArgb(255, 66, 66, 66));
                btn.PointerExited += (_, _) =>
                    btn.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                // Clearing the text first runs the blank branch of TxtSearch_TextChanged, which
                // clears the search and hides this panel; the selection is awaited after that.
                // Each button's lambda captures its own suggestion from the foreach.
                btn.Click += async (_, _) =>
                {
                    TxtSearch.Text = string.Empty;
                    await _vm.SelectSuggestionAsync(suggestion);
                };
                SuggestionsList.Children.Add(btn);
            }
        }

        // ================================================================
        // x:Bind 函式
        // ================================================================
        public static Visibility ShowIfNotEmpty(string value)
        {
            return !string.IsNullOrWhiteSpace(value) ? Visibility.Visible : Visibility.Collapsed;
        }

        public static string GetLocalTimeText(DateTimeOffset localTime)
        {
            // MinValue is the no-time value, matching UpdateFeaturedTimeTexts, so unknown times
            // bind as empty text.
            if (localTime == DateTimeOffset.MinValue) return string.Empty;
            return $"{localTime:HH:mm}";
        }

        private string FormatFeaturedDate(DateTimeOffset localTime)
        {
            try
            {
                string lang = LanguageService.Instance.GetCurrentLanguageCode();
                if (_dateFormatter == null || _dateFormatterLang != lang)
                {
                    // The pattern strings are fixed and only the language list varies; a blank
                    // code uses the constructor without a language list.
                    _dateFormatter = string.IsNullOrWhiteSpace(lang)
                        ? new DateTimeFormatter("dayofweek.abbreviated month.abbreviated day")
                        : new DateTimeFormatter("dayofweek.abbreviated month.abbreviated day", new[] { lang });
                    _weekdayFormatter = string.IsNullOrWhiteSpace(lang)
                        ? new DateTimeFormatter("dayofweek.abbreviated")
                        : new DateTimeFormatter("dayofweek.abbreviated", new[] { lang });
                    _dateFormatterLang = lang;
                }

                // 以 UTC 格式化城市當地的日期，避免再被系統時區換算
                var wallClock = new DateTimeOffset(DateTime.SpecifyKind(localTime.DateTime, DateTimeKind.Unspecified), TimeSpan.Zero);
                string text = _dateFormatter.Format(wallClock, "UTC");
                string weekday = _weekdayFormatter.Format(wallClock, "UTC");

                // 星期與日期緊貼時補上空格
                int idx = string.IsNullOrEmpty(weekday) ? -1 : text.IndexOf(weekday, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    int end = idx + weekday.Length;
                    if (end < text.Length && char.IsLetterOrDigit(text[end]))
                        text = text.Insert(end, " ");
                    if (idx > 0 && char.IsLetterOrDigit(text[idx - 1]))
                        text = text.Insert(idx, " ");
                }
                return text;
            }
            catch (Exception)
            {
                // Any formatter failure falls back to the current UI culture's month-day pattern.
                return localTime.ToString("m", CultureInfo.CurrentUICulture);
            }
        }

        private void UpdateCardLayersClip(double w, double h)
        {
            var visual = ElementCompositionPreview.GetElementVisual(CardLayers);
            if (_cardClipGeometry == null)
            {
                var compositor = visual.Compositor;
                _cardClipGeometry = compositor.CreateRoundedRectangleGeometry();
                // Corner radius is 16 on both axes; only Size follows the card.
                _cardClipGeometry.CornerRadius = new System.Numerics.Vector2(16, 16);
                visual.Clip = compositor.CreateGeometricClip(_cardClipGeometry);
            }
            _cardClipGeometry.Size = new System.Numerics.Vector2((float)w, (float)h);
        }

        private void CardBgImage_ImageOpened(object sender, RoutedEventArgs e)
        {
        }

        private void CardBgImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        private void PanelFeatured_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double w = e.NewSize.Width;
            double h = e.NewSize.Height;
            // Zero sizes, such as while the card is collapsed, are ignored, so neither the clip
            // nor the cached base width is ever set to zero.
            if (w <= 0 || h <= 0) return;

            UpdateCardLayersClip(w, h);

            // 背景圖寬度以第一次量到的卡片寬度為上限
            if (_cardBgBaseWidth <= 0)
                _cardBgBaseWidth = w;
            // Example: a first width of 400 followed by a resize to 520 keeps the image at 400,
            // while shrinking to 300 makes it 300.
            CardBgImage.Width = Math.Min(w, _cardBgBaseWidth);
            CardBgImage.Height = h;
        }

        public static string GetUtcOffsetText(DateTimeOffset localTime)
        {
            if (localTime == DateTimeOffset.MinValue) return string.Empty;
            var offset = localTime.Offset;
            string sign = offset < TimeSpan.Zero ? "-" : "+";
            var abs = offset.Duration();
            // Whole hours come from the absolute offset's TotalHours, and minutes show only when
            // non-zero: +5:30 gives "UTC +5:30", -8:00 gives "UTC -8", and zero gives "UTC +0".
            if (abs.Minutes != 0)
                return $"UTC {sign}{(int)abs.TotalHours}:{abs.Minutes:00}";
            return $"UTC {sign}{(int)abs.TotalHours}";
        }

        public static Visibility ShowLocalTimeBlock(DateTimeOffset localTime)
        {
            // Visible only once a real local time has been set, matching the MinValue check above.
            return localTime != DateTimeOffset.MinValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
