/*
 * Shows a blocking update prompt whenever ForceUpdateManager says it should, and drives the
 * download and install through the shared AppUpdateManager. Change events from both managers are
 * posted to the control's dispatcher queue before any control is touched. Refresh sets visibility,
 * texts and the idle button label. ApplyUpdateState turns each updater state into progress, error
 * and button state, and the click handler starts a check and install. These paths share the
 * _installing flag and the button's enabled state, both set only through SetBusy.
 */
using System;
using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using MELLEBEX.Services;

namespace MELLEBEX.Pages
{
    /// <summary>
    /// Mandatory in-app update prompt. It covers the app while the current version is no longer
    /// supported and lets the user download and install the latest version, mirroring the shared
    /// updater's progress and errors.
    /// </summary>
    public sealed partial class ForceUpdateOverlay : UserControl
    {
        /// <summary>Raised with true when the overlay appears and false when it hides.</summary>
        public event Action<bool>? ShownChanged;

        /// <summary>
        /// ApplyLanguage replaces this loader and calls Refresh again so every text is looked up
        /// afresh.
        /// </summary>
        private ResourceLoader _res = new();
        /// <summary>
        /// True only while the updater is Installing, so Refresh leaves the button label alone
        /// during that phase.
        /// </summary>
        private bool _installing;

        public ForceUpdateOverlay()
        {
            InitializeComponent();
            ForceUpdateManager.Instance.Changed += () =>
                DispatcherQueue.TryEnqueue(Refresh);
            AppUpdateManager.Instance.PropertyChanged += OnUpdateManagerChanged;
            // No handler can be attached to ShownChanged during construction, so this first call
            // only sets texts and visibility.
            Refresh();
        }

        public void ApplyLanguage()
        {
            _res = new ResourceLoader();
            Refresh();
        }

        private string T(string key, string fallback)
        {
            var s = _res.GetString(key);
            // A missing or empty resource falls back to the built-in English text.
            return string.IsNullOrEmpty(s) ? fallback : s;
        }

        private void Refresh()
        {
            bool should = ForceUpdateManager.Instance.ShouldShowOverlay;
            // Captured before Visibility changes so ShownChanged fires only on a transition; a
            // second Refresh while still required raises nothing.
            bool wasVisible = Visibility == Visibility.Visible;
            if (should)
            {
                TitleText.Text = T("ForceUpdate_Title", "Update Required");
                MessageText.Text = T("ForceUpdate_Message",
                        "This version is no longer supported.") + "\n"
                    + T("ForceUpdate_MessageHint",
                        "Update to the latest version to continue using DDocCompanion.");
                // Don't clobber a retry/installing state the update handler set.
                if (!_installing && AppUpdateManager.Instance.State is not AppUpdateState.Downloading)
                    BtnUpdateNow.Content = ErrorText.Visibility == Visibility.Visible
                        ? T("ForceUpdate_Retry", "Retry") : T("ForceUpdate_UpdateNow", "Update");
            }
            Visibility = should ? Visibility.Visible : Visibility.Collapsed;
            if (should != wasVisible) ShownChanged?.Invoke(should);
        }

        // Mirror the shared updater's progress into the overlay.
        private void OnUpdateManagerChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other property notifications from the updater are ignored.
            if (e.PropertyName != nameof(AppUpdateManager.State)) return;
            DispatcherQueue.TryEnqueue(ApplyUpdateState);
        }

        private void ApplyUpdateState()
        {
            // While hidden, updater states are dropped, so the progress panel is not synced again
            // until the next state change after it reappears.
            if (Visibility != Visibility.Visible) return;
            switch (AppUpdateManager.Instance.State)
            {
                case AppUpdateState.Downloading d:
                    // Progress is a fraction; for example 0.456 becomes 45.6 and rounds to 46.
                    ShowProgress((int)Math.Round(d.Progress * 100), null);
                    SetBusy(busy: true, installing: false);
                    break;
                case AppUpdateState.Installing:
                    // The label replaces the percent text, and installing: true stops Refresh from
                    // overwriting the button.
                    ShowProgress(100, T("AppUpdateInstallingLabel_Text", "Installing, restarting soon…"));
                    SetBusy(busy: true, installing: true);
                    break;
                case AppUpdateState.Failed f:
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    ShowError(f.Message);
                    BtnUpdateNow.Content = T("ForceUpdate_Retry", "Retry");
                    SetBusy(busy: false, installing: false);
                    break;
                // Idle hides progress but keeps any error text and the Retry label from an earlier
                // failure.
                case AppUpdateState.Idle:
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    SetBusy(busy: false, installing: false);
                    break;
            }
        }

        private void ShowProgress(int percent, string? label)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            UpdateProgress.Value = percent;
            // Without a label the text shows the percent, such as "46%".
            ProgressText.Text = label ?? $"{percent}%";
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void SetBusy(bool busy, bool installing)
        {
            _installing = installing;
            // Disabling while busy blocks a second click from starting a parallel check or
            // install.
            BtnUpdateNow.IsEnabled = !busy;
        }

        private async void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            SetBusy(busy: true, installing: false);
            try
            {
                var mgr = AppUpdateManager.Instance;
                // From Available the update is already known; otherwise check the server first.
                if (mgr.State is not AppUpdateState.Available)
                    await mgr.CheckForUpdateOrThrowAsync();
                // Not awaited, so download progress and failures reach the overlay only as State
                // changes.
                mgr.DownloadAndInstall();
                // Progress flows through OnUpdateManagerChanged into this overlay.
            }
            catch (Exception ex)
            {
                // Only failures of the update check land here, and they re-enable the button as
                // Retry.
                ShowError(ServerErrorDescriber.Describe(ex));
                BtnUpdateNow.Content = T("ForceUpdate_Retry", "Retry");
                SetBusy(busy: false, installing: false);
            }
        }
    }
}
