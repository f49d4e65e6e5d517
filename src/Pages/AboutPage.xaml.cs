/*
 * Code-behind for the about page: it shows the app version, checks for and starts an app update,
 * lets the user pick a display language, and opens legal pages or a licenses overlay. Update state
 * is kept on the enclosing MainPage, which this page finds by walking up the visual tree. The page
 * listens to MainPage's static update event only while loaded and redraws the update controls from
 * MainPage's flag. A language choice is held as a pending code while the overlay dialog is open
 * and is applied only on Apply.
 */
using System;
using System.Linq;
using System.Reflection;
using MELLEBEX.Helpers;
using MELLEBEX.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel;

namespace MELLEBEX.Pages;

public sealed partial class AboutPage : Page
{
    /// <summary>
    /// Supplies the localized strings for the update prompts, the already-latest notice and the
    /// network error message.
    /// </summary>
    private readonly Microsoft.Windows.ApplicationModel.Resources.ResourceLoader _resourceLoader = new();

    public AboutPage()
    {
        this.InitializeComponent();
        // The version label is filled once at construction, before the page is loaded.
        LoadAppVersion();
        // Subscribing on Loaded and unsubscribing on Unloaded means the static MainPage event only
        // references this page while it is in the tree.
        this.Loaded += AboutPage_Loaded;
        this.Unloaded += AboutPage_Unloaded;
    }

    // ==========================================
    // 頁面生命週期
    // ==========================================

    private void AboutPage_Loaded(object sender, RoutedEventArgs e)
    {
        MainPage.AppUpdateAvailabilityChanged += OnAppUpdateAvailabilityChanged;
        // Refreshing on every load picks up update or language changes made while the page was not
        // shown.
        RefreshAppUpdateUI();
        RefreshLanguageUI();
    }

    private void AboutPage_Unloaded(object sender, RoutedEventArgs e)
    {
        MainPage.AppUpdateAvailabilityChanged -= OnAppUpdateAvailabilityChanged;
    }

    private void OnAppUpdateAvailabilityChanged(bool available)
    {
        // The bool argument is not used: the refresh reads MainPage's flag instead, and it is
        // queued so that it touches controls through this page's dispatcher.
        DispatcherQueue.TryEnqueue(RefreshAppUpdateUI);
    }

    // ==========================================
    // 版本顯示
    // ==========================================

    private void LoadAppVersion()
    {
        if (PackageHelper.IsMsix)
        {
            var version = Package.Current.Id.Version;
            AppVersionLabel.Text = $"V{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }
        else
        {
            var assemblyVersion = Assembly.GetEntryAssembly()?.GetName().Version;
            AppVersionLabel.Text = assemblyVersion != null
                ? $"V{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}.{assemblyVersion.Revision}"
                : "V1.0.0.0";
        }
    }

    // ==========================================
    // Hover / Pointer 事件
    // ==========================================

    private void LegalCard_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Only the alpha of the white card background changes: 38 at rest, 64 on hover and 85 when
        // pressed.
        if (sender is Border border)
            border.Background = new SolidColorBrush(ColorHelper.FromArgb(64, 255, 255, 255));
    }

    private void LegalCard_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border border)
            border.Background = new SolidColorBrush(ColorHelper.FromArgb(38, 255, 255, 255));
    }

    private void LegalCard_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border border)
            border.Background = new SolidColorBrush(ColorHelper.FromArgb(85, 255, 255, 255));
    }

    private void LegalCard_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Release goes back to the hover alpha, not the resting one, because the pointer is still
        // over the card.
        if (sender is Border border)
            border.Background = new SolidColorBrush(ColorHelper.FromArgb(64, 255, 255, 255));
    }

    // ==========================================
    // App 更新邏輯
    // ==========================================

    private void RefreshAppUpdateUI()
    {
        var mainPage = FindParentMainPage();
        // With no MainPage above this page, hasUpdate is false and the check button is shown.
        bool hasUpdate = mainPage?.AppUpdateAvailable == true;

        if (hasUpdate)
        {
            CheckUpdateBtn.Visibility      = Visibility.Collapsed;
            NewVersionPanel.Visibility     = Visibility.Visible;
            AlreadyLatestInlineLabel.Visibility = Visibility.Collapsed;
        }
        else
        {
            CheckUpdateBtn.Visibility      = Visibility.Visible;
            NewVersionPanel.Visibility     = Visibility.Collapsed;
            // The inline already-latest label is collapsed in both branches.
            AlreadyLatestInlineLabel.Visibility = Visibility.Collapsed;
        }
    }

    private async void CheckUpdateBtn_Click(object sender, RoutedEventArgs e)
    {
        var mainPage = FindParentMainPage();

        // Connectivity is checked before the spinner starts, so an offline click only shows the
        // network alert.
        if (!await NetworkHelper.HasActiveInternetConnectionAsync(3000))
        {
            mainPage?.ShowInfoAlert(GetNetworkErrorMessage());
            return;
        }

        // Disabling the button blocks repeated checks while one runs; the finally block re-enables
        // it and hides the spinner on every path, including the early return.
        CheckUpdateBtn.IsEnabled = false;
        CheckUpdateSpinner.Visibility = Visibility.Visible;
        CheckUpdateSpinner.IsActive = true;

        try
        {
            await AppUpdateManager.Instance.CheckForUpdateOrThrowAsync();

            // MainPage is looked up again after the await because the page may have left the tree
            // during the check; if it is gone, no state is stored.
            mainPage = FindParentMainPage();
            if (mainPage == null) return;

            bool hasUpdate = AppUpdateManager.Instance.State is AppUpdateState.Available;
            // The flag is stored on MainPage first so that RefreshAppUpdateUI, which reads it
            // back, shows the new-version panel.
            mainPage.SetAppUpdateAvailable(hasUpdate);
            RefreshAppUpdateUI();

            // When an update is found, the user is asked right away, and confirming runs
            // StartAppUpdate.
            if (hasUpdate)
                mainPage.ShowFirmwareUpdateConfirm(
                    _resourceLoader.GetString("AboutPage_UpdateReadyMessage"),
                    () => StartAppUpdate(mainPage));
            else
                mainPage.ShowInfoAlert(_resourceLoader.GetString("AboutPage_AlreadyLatest"));
        }
        catch (Exception ex) when (ServerErrorDescriber.IsServerSideFailure(ex) ||
                                   NetworkHelper.IsServerResponseException(ex))
        {
            // Failures that the filter classes as server-side get a described message, while any
            // other exception shows its raw Message.
            FindParentMainPage()?.ShowInfoAlert(ServerErrorDescriber.Describe(ex));
        }
        catch (Exception ex)
        {
            FindParentMainPage()?.ShowInfoAlert(ex.Message);
        }
        finally
        {
            CheckUpdateSpinner.IsActive = false;
            CheckUpdateSpinner.Visibility = Visibility.Collapsed;
            CheckUpdateBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// This runs from the new-version panel, so it skips a fresh check and only checks connectivity
    /// before asking for confirmation.
    /// </summary>
    private async void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
    {
        var mainPage = FindParentMainPage();
        // It returns silently without a MainPage, since both the alert and the confirm dialog live
        // there.
        if (mainPage == null) return;

        if (!await NetworkHelper.HasActiveInternetConnectionAsync(3000))
        {
            mainPage.ShowInfoAlert(GetNetworkErrorMessage());
            return;
        }

        mainPage.ShowFirmwareUpdateConfirm(
            _resourceLoader.GetString("AboutPage_UpdateReadyMessage"),
            () => StartAppUpdate(mainPage));
    }

    /// <summary>
    /// The default network message is used when the resource lookup returns null or empty.
    /// </summary>
    private string GetNetworkErrorMessage()
    {
        var message = _resourceLoader.GetString("NetworkErrorMessage");
        // The default message is used when the resource lookup returns null or empty.
        return !string.IsNullOrEmpty(message) ? message : NetworkHelper.DefaultNetworkErrorMessage;
    }

    private void StartAppUpdate(MainPage mainPage)
    {
        // The overlay is shown before the download and install call starts.
        mainPage.ShowAppUpdateOverlay();
        AppUpdateManager.Instance.DownloadAndInstall();
    }

    // ==========================================
    // 語言設定
    // ==========================================

    private Button[] LanguageOptionButtons => new[]
    {
        LangOptBtn_enUS, LangOptBtn_koKR, LangOptBtn_zhTW,
        LangOptBtn_frFR, LangOptBtn_zhCN, LangOptBtn_deDE,
        LangOptBtn_jaJP, LangOptBtn_esES
    };

    private void RefreshLanguageUI()
    {
        // Codes are matched case-insensitively, and the label falls back to the raw code when the
        // code is not in SupportedLanguages.
        var code = LanguageService.Instance.GetCurrentLanguageCode();
        var lang = LanguageService.SupportedLanguages.FirstOrDefault(l =>
            string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
        LanguageValueLabel.Text = lang?.NativeName ?? code;
    }

    private void LanguageCard_Tapped(object sender, TappedRoutedEventArgs e)
    {
        var currentCode = LanguageService.Instance.GetCurrentLanguageCode();
        var lang = LanguageService.SupportedLanguages.FirstOrDefault(l =>
            string.Equals(l.Code, currentCode, StringComparison.OrdinalIgnoreCase));
        // The pending code is reset to the current language on each open, so choices from a dialog
        // that was closed without Apply are dropped. It also takes the list's casing, so "EN-us"
        // becomes the listed code.
        _pendingLanguageCode = lang?.Code ?? currentCode;
        UpdateLanguageOptionSelection();
        LanguageDialogOverlay.Visibility = Visibility.Visible;
    }

    private void UpdateLanguageOptionSelection()
    {
        var selectedStyle = (Style)Resources["LanguageOptionButtonSelectedStyle"];
        var defaultStyle  = (Style)Resources["LanguageOptionButtonStyle"];

        foreach (var btn in LanguageOptionButtons)
        {
            // A button is shown as selected when its Tag matches the pending code, ignoring case;
            // buttons whose Tag is not a string get the default style.
            btn.Style = btn.Tag is string tag && string.Equals(tag, _pendingLanguageCode, StringComparison.OrdinalIgnoreCase)
                ? selectedStyle : defaultStyle;
        }
    }

    /// <summary>
    /// This is empty until the dialog is first opened; option clicks change it, and Apply compares
    /// it with the current language.
    /// </summary>
    private string _pendingLanguageCode = string.Empty;

    private void LanguageOptionBtn_Click(object sender, RoutedEventArgs e)
    {
        // Senders that are not Buttons or have no string Tag are ignored.
        if (sender is not Button btn || btn.Tag is not string code) return;
        _pendingLanguageCode = code;
        UpdateLanguageOptionSelection();
    }

    private void LanguageDialogCloseBtn_Click(object sender, RoutedEventArgs e)
    {
        LanguageDialogOverlay.Visibility = Visibility.Collapsed;
    }

    private void LanguageDialogCancelBtn_Click(object sender, RoutedEventArgs e)
    {
        LanguageDialogOverlay.Visibility = Visibility.Collapsed;
    }

    private void LanguageDialogCard_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Marking the tap handled stops taps inside the card from bubbling up to the overlay,
        // whose tap handler closes the dialog.
        e.Handled = true;
    }

    private void LanguageDialogOverlay_Tapped(object sender, TappedRoutedEventArgs e)
    {
        LanguageDialogOverlay.Visibility = Visibility.Collapsed;
    }

    private void LanguageDialogApplyBtn_Click(object sender, RoutedEventArgs e)
    {
        LanguageDialogOverlay.Visibility = Visibility.Collapsed;

        // Applying the language that is already active does nothing, and the comparison ignores
        // case.
        if (string.Equals(LanguageService.Instance.GetCurrentLanguageCode(),
                          _pendingLanguageCode, StringComparison.OrdinalIgnoreCase))
            return;

        // The value is copied to a local so the queued callback uses the code chosen at click
        // time, even if the field changes later.
        var code = _pendingLanguageCode;
        // The language change is queued to run after this handler returns, when the overlay has
        // already been collapsed.
        DispatcherQueue.TryEnqueue(() => LanguageService.Instance.ApplyLanguageNow(code));
    }

    // ==========================================
    // 應用版權相關
    // ==========================================

    private async void TermsCard_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // This opens a fixed web page in the default browser, and the launch result is not
        // checked.
        await Windows.System.Launcher.LaunchUriAsync(
            new Uri("https://info.almevik.com/pages/end-user-license-agreement"));
    }

    private async void PrivacyCard_Tapped(object sender, TappedRoutedEventArgs e)
    {
        await Windows.System.Launcher.LaunchUriAsync(
            new Uri("https://info.almevik.com/pages/privacy-policy"));
    }

    private void LicensesCard_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // The licenses dialog is an in-page overlay, closed by its close button or by a tap
        // outside the card.
        LicenseDialogOverlay.Visibility = Visibility.Visible;
    }

    private void LicenseDialogCloseBtn_Click(object sender, RoutedEventArgs e)
    {
        LicenseDialogOverlay.Visibility = Visibility.Collapsed;
    }

    private void LicenseDialogCard_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // This keeps taps inside the license card from reaching the overlay's close handler.
        e.Handled = true;
    }

    private void LicenseDialogOverlay_Tapped(object sender, TappedRoutedEventArgs e)
    {
        LicenseDialogOverlay.Visibility = Visibility.Collapsed;
    }

    // ==========================================
    // 工具方法
    // ==========================================

    private MainPage? FindParentMainPage()
    {
        // The walk starts at the logical Parent and then follows visual parents. It returns null
        // when no MainPage is above this page, which callers treat as having nowhere to show
        // alerts.
        DependencyObject parent = this.Parent;
        while (parent != null)
        {
            if (parent is MainPage mainPage)
                return mainPage;
            parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
        }
        return null;
    }
}
