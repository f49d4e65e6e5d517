/*
 * Runs a sign-in/sign-up page. It copies the email and password fields into a LoginViewModel, runs
 * its primary, Google or Apple action, and then shows whatever ErrorMessage the view model holds.
 * Each password has two linked controls, a masked PasswordBox and a plain TextBox, and the
 * _isSyncing flag keeps them in step. The visibility flags decide which of the two is read.
 * UpdatePrimaryButton recomputes whether the submit button can be used after every edit, and
 * SetLoading locks controls while an action runs. A forgot-password panel takes the form's place
 * until it raises Completed or BackRequested, and six quick taps on the app icon swap the API base
 * URL.
 */
using MELLEBEX.ViewModels;
using Microsoft.UI.Dispatching;
using MELLEBEX.Services;
using Microsoft.Windows.ApplicationModel.Resources;
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace MELLEBEX.Pages
{
    public sealed partial class LoginPage : Page
    {
        /// <summary>
        /// One view model per page instance; it owns the mode, the field values, the validation and
        /// the network actions, and this page only pushes values into it and reads labels and
        /// errors back.
        /// </summary>
        private readonly LoginViewModel _vm = new LoginViewModel();
        private readonly ResourceLoader _resourceLoader = new ResourceLoader();
        /// <summary>
        /// True means the plain TextBox for the password is showing; every read of the password
        /// (CollectFields, PasswordsMatch, UpdatePrimaryButton) picks the control according to this
        /// flag.
        /// </summary>
        private bool _passwordVisible;
        private bool _confirmPasswordVisible;
        /// <summary>
        /// Set while code writes one control of a pair from the other, so the written control's
        /// change handler returns at once instead of writing back and re-entering; it is also held
        /// while BtnToggle_Click clears the fields.
        /// </summary>
        private bool _isSyncing;
        /// <summary>
        /// Non-null only while an OAuth attempt is awaiting; the cancel button reaches the attempt
        /// through it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _oauthCts;
        private int _iconTapCount;
        /// <summary>
        /// Starts at MinValue so the very first tap always falls outside the reset window and
        /// starts the count from zero.
        /// </summary>
        private DateTime _lastIconTapUtc = DateTime.MinValue;
        /// <summary>
        /// The window is measured between consecutive taps, not from the first one: taps at 0, 1,
        /// 2, 2.5, 2.8 and 2.9 s reach six and toggle, while a 3.5 s pause after the fourth tap
        /// restarts the count at one.
        /// </summary>
        private const int IconTapsRequired = 6;
        private static readonly TimeSpan IconTapResetWindow = TimeSpan.FromSeconds(3);

        public LoginPage()
        {
            InitializeComponent();

            // Start in sign-up mode
            if (!_vm.IsSignUpMode)
                _vm.SwitchMode();

            // Runs after the mode switch so the header, button and toggle texts describe sign-up
            // from the start.
            SyncLabels();

            // MainWindow routes to MainPage when IsAuthenticated turns true.

            // Completed fires when the reset flow finishes → return to Sign In
            ForgotPanel.Completed += (_, _) => ReturnToSignInFromForgotPanel();

            // BackRequested fires when the user leaves the reset flow
            ForgotPanel.BackRequested += (_, _) => ReturnToSignInFromForgotPanel();
        }

        // ── Button handlers ──────────────────────────────────────────────────────

        private async void BtnPrimary_Click(object sender, RoutedEventArgs e)
        {
            // Field values go into the view model before any check, so IsFormValid and
            // PrimaryActionAsync see what is on screen now.
            CollectFields();
            // Client-side sign-up pre-check.
            if (_vm.IsSignUpMode && !PasswordsMatch())
            {
                // The mismatch check runs before the view model's own validation, so a mismatch
                // shows a localized error and forces the hint visible.
                ShowError(_resourceLoader.GetString("ErrorMessage_PasswordMismatch"));
                SetConfirmPasswordHint(true);
                return;
            }
            // If the view model rejects the form here, nothing is shown and no request is made.
            if (!_vm.IsFormValid) return;

            // The primary button stays disabled for the whole await, which blocks a second submit;
            // afterwards ShowError hides the error line when ErrorMessage is null or empty.
            SetLoading(true);
            await _vm.PrimaryActionAsync();
            SetLoading(false);

            ShowError(_vm.ErrorMessage);
        }

        private async void BtnGoogle_Click(object sender, RoutedEventArgs e)
        {
            TxtOAuthWaiting.Text = _resourceLoader.GetString("TxtOAuthWaiting_Google");
            SetLoading(true, oauthWaiting: true);
            // Each attempt gets a fresh token source. The finally block disposes it and clears the
            // field even if the call throws, so a late cancel click finds null, and the controls
            // are unlocked either way.
            _oauthCts = new System.Threading.CancellationTokenSource();
            try   { await _vm.GoogleActionAsync(_oauthCts.Token); }
            finally
            {
                _oauthCts.Dispose();
                _oauthCts = null;
                SetLoading(false);
                ShowError(_vm.ErrorMessage);
            }
        }

        private async void BtnApple_Click(object sender, RoutedEventArgs e)
        {
            TxtOAuthWaiting.Text = _resourceLoader.GetString("TxtOAuthWaiting_Apple");
            SetLoading(true, oauthWaiting: true);
            _oauthCts = new System.Threading.CancellationTokenSource();
            try   { await _vm.AppleActionAsync(_oauthCts.Token); }
            finally
            {
                _oauthCts.Dispose();
                _oauthCts = null;
                SetLoading(false);
                ShowError(_vm.ErrorMessage);
            }
        }

        /// <summary>
        /// The null-conditional makes a click with no attempt in flight do nothing.
        /// </summary>
        private void BtnCancelOAuth_Click(object sender, RoutedEventArgs e) =>
            _oauthCts?.Cancel();

        private void ImgAppIcon_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Gaps over three seconds reset the count before this tap is counted, so the tap
            // itself always counts as at least one.
            var now = DateTime.UtcNow;
            if (now - _lastIconTapUtc > IconTapResetWindow)
                _iconTapCount = 0;

            _lastIconTapUtc = now;
            _iconTapCount++;

            if (_iconTapCount >= IconTapsRequired)
            {
                // Counting restarts after a toggle, so another six taps are needed to switch back.
                _iconTapCount = 0;
                ToggleServerEnvironment();
            }
        }

        private void ToggleServerEnvironment()
        {
            // Compares the current base URL to the first literal, ignoring case; on a match it
            // sets the second URL, and any other value, whatever it is, sets the first.
            var isStaging = AppConfig.ApiBaseUrl.Equals(
                "https://staging-account.example",
                System.StringComparison.OrdinalIgnoreCase);
            AppConfig.SetApiBaseUrl(isStaging
                ? "https://account.example"
                : "https://staging-account.example");
        }

        private void BtnForgot_Click(object sender, RoutedEventArgs e)
        {
            PanelLoginForm.Visibility = Visibility.Collapsed;
            ForgotPanel.Visibility = Visibility.Visible;
            // Reset clears whatever step the panel reached last time, so every visit starts at its
            // first step.
            ForgotPanel.Reset();

            // When the resource lookup returns an empty string, the header and subtitle fall back
            // to built-in English text.
            TxtHeaderTitle.Text = _resourceLoader.GetString("ForgotPasswordTitle");
            if (string.IsNullOrEmpty(TxtHeaderTitle.Text)) TxtHeaderTitle.Text = "Forgot Password";

            TxtSubtitle.Text = _resourceLoader.GetString("ForgotPasswordSubtitle_Step1");
            if (string.IsNullOrEmpty(TxtSubtitle.Text)) TxtSubtitle.Text = "Enter your email to receive a reset code.";
        }

        private void ReturnToSignInFromForgotPanel()
        {
            ForgotPanel.Visibility = Visibility.Collapsed;
            PanelLoginForm.Visibility = Visibility.Visible;
            // Restores the header title and the empty subtitle that the reset flow replaced, and
            // re-applies the current mode's labels.
            SyncLabels();
            TxtSubtitle.Text = string.Empty;
            // Clears any error left over from the login form or from before the reset flow.
            ShowError(null);
        }

        private void BtnToggle_Click(object sender, RoutedEventArgs e)
        {
            // SwitchMode flips the view model's mode; SyncLabels then updates labels and the
            // confirm panel to match.
            _vm.SwitchMode();
            SyncLabels();

            // Reset the input fields for the new mode
            _isSyncing = true;
            TxtEmail.Text = string.Empty;
            TxtPassword.Password = string.Empty;
            TxtPasswordVisible.Text = string.Empty;
            TxtConfirmPassword.Password = string.Empty;
            TxtConfirmPasswordVisible.Text = string.Empty;
            // Because the clears ran under _isSyncing, none of the password change handlers ran
            // UpdatePrimaryButton, which is why it is called explicitly at the end.
            _isSyncing = false;

            // Only the confirm field goes back to masked; the main password keeps whichever view
            // it had.
            _confirmPasswordVisible = false;
            TxtConfirmPasswordVisible.Visibility = Visibility.Collapsed;
            TxtConfirmPassword.Visibility = Visibility.Visible;
            SetEyeIcon(EyeConfirmOpen, EyeConfirmSlash, false);

            ShowError(null);
            UpdatePrimaryButton();
        }

        private void BtnPasswordToggle_Click(object sender, RoutedEventArgs e)
        {
            // The text is copied into the control about to appear before visibility swaps, so the
            // user sees the same value in either view.
            _passwordVisible = !_passwordVisible;
            if (_passwordVisible)
            {
                // Show plain text panel, hide password panel
                _isSyncing = true;
                TxtPasswordVisible.Text = TxtPassword.Password;
                _isSyncing = false;
                TxtPassword.Visibility        = Visibility.Collapsed;
                TxtPasswordVisible.Visibility = Visibility.Visible;
                // ApplyTemplate makes sure the TextBox's template parts exist so
                // DisableClearButton can find the clear button inside it.
                TxtPasswordVisible.ApplyTemplate();
                DisableClearButton(TxtPasswordVisible);
                // Focus and caret placement are queued on the dispatcher so they run after the
                // visibility change; the caret goes to the end of the text, and focus failures are
                // swallowed.
                DispatcherQueue.TryEnqueue(() =>
                {
                    try
                    {
                        TxtPasswordVisible.Focus(FocusState.Programmatic);
                        TxtPasswordVisible.SelectionStart = TxtPasswordVisible.Text.Length;
                    }
                    catch { }
                });
            }
            else
            {
                // Show password panel, hide plain text panel
                _isSyncing = true;
                TxtPassword.Password = TxtPasswordVisible.Text;
                _isSyncing = false;
                TxtPasswordVisible.Visibility = Visibility.Collapsed;
                TxtPassword.Visibility        = Visibility.Visible;
                DispatcherQueue.TryEnqueue(() =>
                {
                    try { TxtPassword.Focus(FocusState.Programmatic); } catch { }
                });
            }
            SetEyeIcon(EyePwdOpen, EyePwdSlash, _passwordVisible);
        }

        private void BtnConfirmPasswordToggle_Click(object sender, RoutedEventArgs e)
        {
            _confirmPasswordVisible = !_confirmPasswordVisible;
            if (_confirmPasswordVisible)
            {
                // Copy hidden → visible and show text box
                _isSyncing = true;
                // Same switching steps as the main password toggle, applied to the confirm pair
                // and its own eye icons.
                TxtConfirmPasswordVisible.Text = TxtConfirmPassword.Password;
                _isSyncing = false;
                TxtConfirmPassword.Visibility        = Visibility.Collapsed;
                TxtConfirmPasswordVisible.Visibility = Visibility.Visible;
                TxtConfirmPasswordVisible.ApplyTemplate();
                DisableClearButton(TxtConfirmPasswordVisible);
                DispatcherQueue.TryEnqueue(() =>
                {
                    try
                    {
                        TxtConfirmPasswordVisible.Focus(FocusState.Programmatic);
                        TxtConfirmPasswordVisible.SelectionStart = TxtConfirmPasswordVisible.Text.Length;
                    }
                    catch { }
                });
            }
            else
            {
                // Copy visible → password box, show masked field
                _isSyncing = true;
                TxtConfirmPassword.Password = TxtConfirmPasswordVisible.Text;
                _isSyncing = false;
                TxtConfirmPasswordVisible.Visibility = Visibility.Collapsed;
                TxtConfirmPassword.Visibility        = Visibility.Visible;
                DispatcherQueue.TryEnqueue(() =>
                {
                    try { TxtConfirmPassword.Focus(FocusState.Programmatic); } catch { }
                });
            }
            SetEyeIcon(EyeConfirmOpen, EyeConfirmSlash, _confirmPasswordVisible);
        }

        // ── PasswordBox / TextBox sync ───────────────────────────────────────────

        private void TxtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Writes from the other control of the pair arrive here with _isSyncing set and stop;
            // only user edits mirror the value and refresh the button.
            if (_isSyncing) return;
            _isSyncing = true;
            TxtPasswordVisible.Text = TxtPassword.Password;
            _isSyncing = false;
            UpdatePrimaryButton();
        }

        private void TxtPasswordVisible_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isSyncing) return;
            _isSyncing = true;
            TxtPassword.Password = TxtPasswordVisible.Text;
            _isSyncing = false;
            UpdatePrimaryButton();
        }

        private void TxtConfirmPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_isSyncing) return;
            _isSyncing = true;
            TxtConfirmPasswordVisible.Text = TxtConfirmPassword.Password;
            _isSyncing = false;
            UpdatePrimaryButton();
        }

        private void TxtConfirmPasswordVisible_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isSyncing) return;
            _isSyncing = true;
            TxtConfirmPassword.Password = TxtConfirmPasswordVisible.Text;
            _isSyncing = false;
            UpdatePrimaryButton();
        }

        // ── Field change handlers ─────────────────────────────────────────────

        private void TxtField_Changed(object sender, object e) => UpdatePrimaryButton();

        private void TxtField_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter is marked handled and submits only when the button is enabled, so pressing
            // Enter on an incomplete form does nothing.
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                e.Handled = true;
                if (BtnPrimary.IsEnabled)
                    BtnPrimary_Click(sender, e);
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static void SetEyeIcon(UIElement openEye, UIElement slashedEye, bool passwordVisible)
        {
            // The open eye shows while the text is plain; the slashed eye shows while it is
            // masked.
            openEye.Visibility   = passwordVisible ? Visibility.Visible : Visibility.Collapsed;
            slashedEye.Visibility = passwordVisible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SyncLabels()
        {
            bool isSignUp = _vm.IsSignUpMode;
            TxtHeaderTitle.Text    = _vm.HeaderTitle;
            TxtPrimaryBtn.Text     = _vm.PrimaryButtonLabel;
            TxtToggleLabel.Text    = _vm.ToggleLinkText;
            BtnToggle.Content      = _vm.ToggleLinkAction;
            // In sign-up the forgot link is made invisible and unclickable through opacity, which
            // keeps its layout space.
            BtnForgot.Opacity      = isSignUp ? 0 : 1;
            BtnForgot.IsHitTestVisible = !isSignUp;
            PanelConfirmPassword.Visibility = isSignUp ? Visibility.Visible : Visibility.Collapsed;
            // A mode switch always starts with the mismatch hint hidden.
            SetConfirmPasswordHint(false);
        }

        private void CollectFields()
        {
            _vm.Email    = TxtEmail.Text;
            _vm.Password = _passwordVisible ? TxtPasswordVisible.Text : TxtPassword.Password;
            // ConfirmPassword is written only in sign-up mode; in sign-in the view model keeps
            // whatever value it last held.
            if (_vm.IsSignUpMode)
                _vm.ConfirmPassword = _confirmPasswordVisible
                    ? TxtConfirmPasswordVisible.Text
                    : TxtConfirmPassword.Password;
        }

        private bool PasswordsMatch()
        {
            string pwd     = _passwordVisible        ? TxtPasswordVisible.Text        : TxtPassword.Password;
            string confirm = _confirmPasswordVisible ? TxtConfirmPasswordVisible.Text : TxtConfirmPassword.Password;
            // Ordinal, case-sensitive comparison; two empty fields count as a match, and
            // UpdatePrimaryButton separately requires a non-empty confirm.
            return pwd == confirm;
        }

        private void SetConfirmPasswordHint(bool show)
        {
            TxtConfirmPasswordHint.Visibility = show
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void UpdatePrimaryButton()
        {
            // A whitespace-only email counts as empty, but the password is checked by raw length,
            // so a single space counts as a password.
            bool hasEmail = !string.IsNullOrWhiteSpace(TxtEmail.Text);
            string pwd    = _passwordVisible ? TxtPasswordVisible.Text : TxtPassword.Password;
            bool hasPwd   = pwd.Length > 0;

            bool canSubmit = true;
            if (_vm.IsSignUpMode)
            {
                string confirm    = _confirmPasswordVisible ? TxtConfirmPasswordVisible.Text : TxtConfirmPassword.Password;
                bool hasConfirm   = confirm.Length > 0;
                // Example: password "abc" with confirm "ab" shows the hint and disables the
                // button; with an empty confirm the hint is hidden but the button stays disabled.
                bool passwordsMatch = pwd == confirm;
                // Show mismatch hint as soon as the user starts typing in confirm field
                SetConfirmPasswordHint(hasPwd && hasConfirm && !passwordsMatch);
                canSubmit = hasConfirm && passwordsMatch;
            }

            BtnPrimary.IsEnabled = hasEmail && hasPwd && canSubmit;
        }

        /// <summary>
        /// Three states. With loading on and oauthWaiting off, the button shows a spinner and the
        /// inputs stay enabled. With both on, the button turns muted, the inputs, eye toggles and
        /// links freeze, and the waiting panel replaces the social buttons. With loading off,
        /// everything is restored.
        /// </summary>
        private void SetLoading(bool loading, bool oauthWaiting = false)
        {
            RingPrimary.Visibility    = (loading && !oauthWaiting) ? Visibility.Visible  : Visibility.Collapsed;
            TxtPrimaryBtn.Visibility  = (loading && !oauthWaiting) ? Visibility.Collapsed : Visibility.Visible;
            bool useMutedStyle = loading && oauthWaiting;
            // Styles and brushes are looked up by key in the page's Resources and cast directly,
            // so a missing key throws here.
            BtnPrimary.Style = (Style)Resources[useMutedStyle ? "MutedButtonStyle" : "GradientButtonStyle"];
            TxtPrimaryBtn.Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources[useMutedStyle ? "MutedButtonTextBrush" : "PrimaryButtonTextBrush"];

            // On restore the enabled state is recomputed from the current fields instead of simply
            // being set true.
            if (loading)
                BtnPrimary.IsEnabled = false;
            else
                UpdatePrimaryButton();
            BtnGoogle.IsEnabled  = !loading;
            BtnApple.IsEnabled   = !loading;

            // Freeze inputs and links while waiting for the external sign-in.
            bool canInteract = !useMutedStyle;
            TxtEmail.IsEnabled               = canInteract;
            TxtPassword.IsEnabled            = canInteract;
            TxtPasswordVisible.IsEnabled     = canInteract;
            TxtConfirmPassword.IsEnabled     = canInteract;
            TxtConfirmPasswordVisible.IsEnabled = canInteract;
            BtnPasswordToggle.IsEnabled      = canInteract;
            BtnConfirmPasswordToggle.IsEnabled = canInteract;
            BtnForgot.IsEnabled              = canInteract;

            // The mode-toggle row is hidden only during an OAuth wait.
            PanelToggleRow.Visibility      = useMutedStyle ? Visibility.Collapsed : Visibility.Visible;
            PanelOAuthWaiting.Visibility   = oauthWaiting  ? Visibility.Visible   : Visibility.Collapsed;
            PanelSocialButtons.Visibility  = oauthWaiting  ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ShowError(string? msg)
        {
            // Null and empty both hide the error line; any other text shows it.
            TxtError.Text       = msg ?? string.Empty;
            TxtError.Visibility = string.IsNullOrEmpty(msg)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Walks the visual tree depth-first for an element named DeleteButton and shrinks it to
        /// zero size, invisible and unclickable. The template must already be applied, which is why
        /// the toggles call ApplyTemplate first.
        /// </summary>
        private static void DisableClearButton(DependencyObject root)
        {
            if (root == null) return;
            int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement fe && fe.Name == "DeleteButton")
                {
                    fe.Width = 0;
                    fe.Height = 0;
                    fe.MaxWidth = 0;
                    fe.MaxHeight = 0;
                    fe.Opacity = 0;
                    fe.IsHitTestVisible = false;
                    if (fe is Control c)
                    {
                        c.MinWidth = 0;
                        c.MinHeight = 0;
                    }
                    // This return ends only the current level of recursion; callers further up
                    // keep scanning their remaining children.
                    return;
                }
                DisableClearButton(child);
            }
        }
    }
}
