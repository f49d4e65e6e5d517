/*
 * Runs a two-step password reset card. Step 1 takes an email and asks the view model to send a
 * code; step 2 collects the code and the new password twice and asks it to reset. Every input
 * change is copied into the shared ForgotPasswordViewModel, and its validity flags decide whether
 * the send and reset buttons are enabled. Each password has a masked PasswordBox and a plain
 * TextBox, kept in sync under the _isSyncing guard, and a toggle picks which one is shown. A
 * one-second DispatcherTimer runs a 30-second cooldown on the resend button, and the events
 * Completed and BackRequested hand control back to the host.
 */
using MELLEBEX.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using System;

namespace MELLEBEX.Pages
{
    /// <summary>
    /// 忘记密码嵌入面板：
    ///   Step 1：输入邮箱 → SendCodeAsync
    ///   Step 2：输入 6 位验证码 + 两次新密码 → ResetPasswordAsync
    /// 以事件 Completed / BackRequested 通知宿主做面板切换。
    /// Reset() 由宿主调用以重置面板状态。
    /// </summary>
    public sealed partial class ForgotPasswordPanel : UserControl
    {
        /// <summary>
        /// Holds the email, code, passwords, validity flags and last error message; every send and
        /// reset call goes through it.
        /// </summary>
        private readonly ForgotPasswordViewModel _vm = new();
        private readonly ResourceLoader _resourceLoader = new();

        /// <summary>
        /// Tracks which control of the new-password pair is shown; UpdateResetButton reads the text
        /// from the visible one.
        /// </summary>
        private bool _newPasswordVisible;
        private bool _confirmNewPasswordVisible;
        /// <summary>
        /// Re-entrancy guard: copying text into one box of a pair raises that box's change handler,
        /// and while this flag is set those handlers return at once instead of copying back.
        /// </summary>
        private bool _isSyncing;
        /// <summary>
        /// Created lazily on the first cooldown and reused afterwards.
        /// </summary>
        private DispatcherTimer? _resendTimer;
        /// <summary>
        /// Remaining cooldown seconds; 0 means no cooldown, and SetStep2Loading re-enables Resend
        /// only when this is 0 or less.
        /// </summary>
        private int _resendCooldownSeconds;
        private const int ResendCooldownSeconds = 30;
        /// <summary>
        /// Captured from the button's content at each cooldown start, so the seconds suffix can be
        /// appended and later removed.
        /// </summary>
        private string _resendDefaultText = "重新傳送";

        // 宿主通过这两个事件做面板切换 / 返回
        public event EventHandler? Completed;
        public event EventHandler? BackRequested;

        /// <summary>
        /// 内建「忘记密码」标题是否显示。
        /// </summary>
        public bool ShowHeader
        {
            get => _showHeader;
            set
            {
                _showHeader = value;
                HeaderPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private bool _showHeader = true;

        /// <summary>
        /// 设为 true 时卡片使用不透明深灰底，否则使用半透明白底。
        /// </summary>
        public bool UseSolidCard
        {
            // Write-only; each assignment builds a new brush. True gives opaque gray (58,58,58);
            // false gives white at alpha 0x2F, about 18% opacity.
            set => CardBorder.Background = value
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 58, 58, 58))
                : new SolidColorBrush(Windows.UI.Color.FromArgb(0x2F, 0xFF, 0xFF, 0xFF));
        }

        public ForgotPasswordPanel()
        {
            InitializeComponent();
        }

        // ── 公共入口 ──

        public void Reset()
        {
            // Stopping the cooldown also puts the resend button back to its default label and
            // enables it.
            _vm.ResetState();
            StopResendCooldown();

            PanelStep1.Visibility = Visibility.Visible;
            PanelStep2.Visibility = Visibility.Collapsed;

            TxtEmail.Text = string.Empty;
            ShowStep1Error(null);
            BtnSendCode.IsEnabled = _vm.IsEmailValid;

            // If the resource lookup yields null or empty, the built-in text is used instead.
            TxtHeaderTitle.Text = _resourceLoader.GetString("ForgotPasswordTitle");
            if (string.IsNullOrEmpty(TxtHeaderTitle.Text)) TxtHeaderTitle.Text = "忘記密碼";
            SubtitleText.Text = _resourceLoader.GetString("ForgotPasswordSubtitle_Step1");
            if (string.IsNullOrEmpty(SubtitleText.Text)) SubtitleText.Text = "請輸入您的電子郵件以接收重設驗證碼。";
        }

        // ── Step 1: 填寫邮箱 ──

        private void TxtEmail_Changed(object sender, TextChangedEventArgs e)
        {
            // Each edit copies the text into the view model and clears any step-1 error, so a
            // stale message disappears as soon as the user types.
            _vm.Email = TxtEmail.Text;
            ShowStep1Error(null);
            BtnSendCode.IsEnabled = _vm.IsEmailValid;
        }

        private void Step1_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter acts like clicking Send, but only while the button is enabled, so an invalid
            // email or a send in progress ignores it.
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                e.Handled = true;
                if (BtnSendCode.IsEnabled) BtnSendCode_Click(sender, e);
            }
        }

        private async void BtnSendCode_Click(object sender, RoutedEventArgs e)
        {
            // Validity is checked again here because the Enter path calls this handler directly.
            if (!_vm.IsEmailValid)
            {
                // The `??` substitutes the built-in text only when GetString returns null.
                ShowStep1Error(_resourceLoader.GetString("ErrorMessage_InvalidEmail") ?? "請輸入有效的電子郵件地址。");
                return;
            }
            // While loading, both the button and the email box are disabled, so a second send
            // cannot start during the await.
            SetStep1Loading(true);
            bool ok = await _vm.SendCodeAsync();
            SetStep1Loading(false);
            if (ok)
            {
                ShowStep1Error(null);
                // On success, the panel moves to step 2 and the resend cooldown starts together;
                // on failure it stays on step 1 and shows the view model's message.
                GoToStep2();
                StartResendCooldown();
            }
            else
            {
                ShowStep1Error(_vm.ErrorMessage);
            }
        }

        private void SetStep1Loading(bool loading)
        {
            RingSendCode.IsActive = loading;
            RingSendCode.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            TxtSendCodeBtn.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;
            // When loading ends, the button comes back only if the email is still valid.
            BtnSendCode.IsEnabled = !loading && _vm.IsEmailValid;
            TxtEmail.IsEnabled = !loading;
        }

        private void ShowStep1Error(string? msg)
        {
            Step1Error.Text = msg ?? string.Empty;
            // A null or empty message hides the error text block.
            Step1Error.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
        }

        // ── 切换到 Step 2 ──

        private void GoToStep2()
        {
            _vm.PrepareStep2();

            PanelStep1.Visibility = Visibility.Collapsed;
            PanelStep2.Visibility = Visibility.Visible;

            SubtitleText.Text = _resourceLoader.GetString("ForgotPasswordSubtitle_Step2");
            if (string.IsNullOrEmpty(SubtitleText.Text)) SubtitleText.Text = "請輸入發送至您電子郵件的 6 位數驗證碼。";

            // The guard is set while clearing, so any change handler that runs in between returns
            // without copying or re-validating.
            _isSyncing = true;
            TxtCode.Text = string.Empty;
            TxtNewPassword.Password = string.Empty;
            TxtNewPasswordVisible.Text = string.Empty;
            TxtConfirmPassword.Password = string.Empty;
            TxtConfirmPasswordVisible.Text = string.Empty;
            _isSyncing = false;

            // Both fields go back to masked mode with the hide icon, whatever their state was on
            // the previous visit.
            _newPasswordVisible = false;
            _confirmNewPasswordVisible = false;
            TxtNewPasswordVisible.Visibility = Visibility.Collapsed;
            TxtNewPassword.Visibility = Visibility.Visible;
            TxtConfirmPasswordVisible.Visibility = Visibility.Collapsed;
            TxtConfirmPassword.Visibility = Visibility.Visible;
            ImgNewPasswordToggle.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/hide.png"));
            ImgConfirmNewPasswordToggle.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/hide.png"));

            ShowStep2Error(null);
            MismatchHint.Visibility = Visibility.Collapsed;
            // Recomputes the button and mismatch hint from the now-empty fields, which also pushes
            // empty passwords into the view model.
            UpdateResetButton();
        }

        // ── Step 2: 输入 ──

        private void TxtCode_Changed(object sender, TextChangedEventArgs e)
        {
            // The code is copied raw; length and format rules come only from the view model's
            // IsResetFormValid.
            _vm.ResetCode = TxtCode.Text;
            UpdateResetButton();
        }

        private void TxtNewPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Typing in the masked box mirrors the text into the plain box under the guard, so the
            // plain box's handler does not write it back.
            if (_isSyncing) return;
            _isSyncing = true;
            TxtNewPasswordVisible.Text = TxtNewPassword.Password;
            _isSyncing = false;
            UpdateResetButton();
        }

        private void TxtNewPasswordVisible_Changed(object sender, TextChangedEventArgs e)
        {
            // Same mirroring in the opposite direction, from the plain box into the masked box.
            if (_isSyncing) return;
            _isSyncing = true;
            TxtNewPassword.Password = TxtNewPasswordVisible.Text;
            _isSyncing = false;
            UpdateResetButton();
        }

        private void TxtConfirmNewPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Same pattern for the confirm pair: each side mirrors into the other under the guard.
            if (_isSyncing) return;
            _isSyncing = true;
            TxtConfirmPasswordVisible.Text = TxtConfirmPassword.Password;
            _isSyncing = false;
            UpdateResetButton();
        }

        private void TxtConfirmPasswordVisible_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isSyncing) return;
            _isSyncing = true;
            TxtConfirmPassword.Password = TxtConfirmPasswordVisible.Text;
            _isSyncing = false;
            UpdateResetButton();
        }

        private void BtnNewPasswordToggle_Click(object sender, RoutedEventArgs e)
        {
            // Before switching, the current text is copied into the control about to be shown, so
            // no characters are lost when the view changes.
            _newPasswordVisible = !_newPasswordVisible;
            if (_newPasswordVisible)
            {
                _isSyncing = true;
                TxtNewPasswordVisible.Text = TxtNewPassword.Password;
                _isSyncing = false;
                TxtNewPassword.Visibility = Visibility.Collapsed;
                TxtNewPasswordVisible.Visibility = Visibility.Visible;
                // Forces the template so its parts exist in the visual tree before
                // DisableClearButton searches it.
                TxtNewPasswordVisible.ApplyTemplate();
                DisableClearButton(TxtNewPasswordVisible);
                // Focus and caret placement are queued to run after the visibility change is
                // handled; the caret goes to the end of the text, and any exception is ignored.
                this.DispatcherQueue.TryEnqueue(() =>
                {
                    try { TxtNewPasswordVisible.Focus(FocusState.Programmatic); TxtNewPasswordVisible.SelectionStart = TxtNewPasswordVisible.Text.Length; } catch { }
                });
            }
            else
            {
                _isSyncing = true;
                TxtNewPassword.Password = TxtNewPasswordVisible.Text;
                _isSyncing = false;
                TxtNewPasswordVisible.Visibility = Visibility.Collapsed;
                TxtNewPassword.Visibility = Visibility.Visible;
                this.DispatcherQueue.TryEnqueue(() =>
                {
                    try { TxtNewPassword.Focus(FocusState.Programmatic); } catch { }
                });
            }
            // show.png while plain text is visible, hide.png while masked.
            ImgNewPasswordToggle.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(_newPasswordVisible ? "ms-appx:///Assets/show.png" : "ms-appx:///Assets/hide.png"));
        }

        private void BtnConfirmNewPasswordToggle_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors the new-password toggle exactly, for the confirm pair.
            _confirmNewPasswordVisible = !_confirmNewPasswordVisible;
            if (_confirmNewPasswordVisible)
            {
                _isSyncing = true;
                TxtConfirmPasswordVisible.Text = TxtConfirmPassword.Password;
                _isSyncing = false;
                TxtConfirmPassword.Visibility = Visibility.Collapsed;
                TxtConfirmPasswordVisible.Visibility = Visibility.Visible;
                TxtConfirmPasswordVisible.ApplyTemplate();
                DisableClearButton(TxtConfirmPasswordVisible);
                this.DispatcherQueue.TryEnqueue(() =>
                {
                    try { TxtConfirmPasswordVisible.Focus(FocusState.Programmatic); TxtConfirmPasswordVisible.SelectionStart = TxtConfirmPasswordVisible.Text.Length; } catch { }
                });
            }
            else
            {
                _isSyncing = true;
                TxtConfirmPassword.Password = TxtConfirmPasswordVisible.Text;
                _isSyncing = false;
                TxtConfirmPasswordVisible.Visibility = Visibility.Collapsed;
                TxtConfirmPassword.Visibility = Visibility.Visible;
                this.DispatcherQueue.TryEnqueue(() =>
                {
                    try { TxtConfirmPassword.Focus(FocusState.Programmatic); } catch { }
                });
            }
            ImgConfirmNewPasswordToggle.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(_confirmNewPasswordVisible ? "ms-appx:///Assets/show.png" : "ms-appx:///Assets/hide.png"));
        }

        private void Step2_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                e.Handled = true;
                // Enter submits only while the reset button is enabled.
                if (BtnResetPassword.IsEnabled) BtnResetPassword_Click(sender, e);
            }
        }

        private void UpdateResetButton()
        {
            // Reads whichever control is currently visible for each field.
            var newPassword = _newPasswordVisible ? TxtNewPasswordVisible.Text : TxtNewPassword.Password;
            var confirmPassword = _confirmNewPasswordVisible ? TxtConfirmPasswordVisible.Text : TxtConfirmPassword.Password;
            _vm.NewPassword = newPassword;
            _vm.ConfirmNewPassword = confirmPassword;
            // The hint needs both fields non-empty: new "abc" with an empty confirm hides it, and
            // new "abc" with confirm "ab" shows it if PasswordsMatch is false.
            bool hasBoth = newPassword.Length > 0 && confirmPassword.Length > 0;
            MismatchHint.Visibility = (hasBoth && !_vm.PasswordsMatch) ? Visibility.Visible : Visibility.Collapsed;
            BtnResetPassword.IsEnabled = _vm.IsResetFormValid;
        }

        private void ShowStep2Error(string? msg)
        {
            Step2Error.Text = msg ?? string.Empty;
            Step2Error.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void BtnResetPassword_Click(object sender, RoutedEventArgs e)
        {
            // On a mismatch, the error text and the inline hint are both shown, and the view model
            // is not called.
            if (!_vm.PasswordsMatch)
            {
                ShowStep2Error(_resourceLoader.GetString("ErrorMessage_PasswordMismatch") ?? "兩次輸入的密碼不一致");
                MismatchHint.Visibility = Visibility.Visible;
                return;
            }
            SetStep2Loading(true);
            bool ok = await _vm.ResetPasswordAsync();
            SetStep2Loading(false);
            // On success, the cooldown timer is stopped before Completed is raised, so it does not
            // keep ticking after the host switches away; on failure the inputs are kept.
            if (ok)
            {
                ShowStep2Error(null);
                StopResendCooldown();
                Completed?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ShowStep2Error(_vm.ErrorMessage);
            }
        }

        private void SetStep2Loading(bool loading)
        {
            RingResetPassword.IsActive = loading;
            RingResetPassword.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            TxtResetPasswordBtn.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;
            BtnResetPassword.IsEnabled = !loading;
            // After loading, Resend comes back only if no cooldown is running.
            BtnResend.IsEnabled = !loading && _resendCooldownSeconds <= 0;
        }

        // ── 重发验证码 + 冷却倒计时 ──

        private async void BtnResend_Click(object sender, RoutedEventArgs e)
        {
            // Disabled at once to block double sends during the await; success starts a new
            // cooldown, which keeps it disabled, and failure re-enables it.
            BtnResend.IsEnabled = false;
            bool ok = await _vm.SendCodeAsync();
            if (ok)
            {
                ShowStep2Error(null);
                StartResendCooldown();
            }
            else
            {
                ShowStep2Error(_vm.ErrorMessage);
                BtnResend.IsEnabled = true;
            }
        }

        private void StartResendCooldown()
        {
            _resendDefaultText = BtnResend.Content?.ToString() ?? "重新傳送";
            // Starting at 30, the label reads "<default> (30s)".
            _resendCooldownSeconds = ResendCooldownSeconds;
            BtnResend.IsEnabled = false;
            BtnResend.Content = $"{_resendDefaultText} ({_resendCooldownSeconds}s)";

            // The Tick handler is removed before it is added, so repeated starts never attach it
            // twice to the reused timer.
            if (_resendTimer == null)
            {
                _resendTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            }
            _resendTimer.Tick -= ResendTimer_Tick;
            _resendTimer.Tick += ResendTimer_Tick;
            _resendTimer.Start();
        }

        private void ResendTimer_Tick(object? sender, object e)
        {
            // From 30, ticks show 29 down to 1; the 30th tick reaches 0, stops the timer and
            // restores the label, roughly 30 seconds in all.
            _resendCooldownSeconds--;
            if (_resendCooldownSeconds <= 0)
            {
                StopResendCooldown();
                return;
            }
            BtnResend.Content = $"{_resendDefaultText} ({_resendCooldownSeconds}s)";
        }

        private void StopResendCooldown()
        {
            // Does nothing to the timer if none has been created yet; the label and enabled state
            // are reset either way.
            _resendTimer?.Stop();
            _resendCooldownSeconds = 0;
            BtnResend.Content = _resendDefaultText;
            BtnResend.IsEnabled = true;
        }

        // ── 返回登录 ──

        private void BackToSignIn_Click(object sender, RoutedEventArgs e)
        {
            // The cooldown stops before BackRequested is raised, so the host gets the panel with
            // no timer running.
            StopResendCooldown();
            BackRequested?.Invoke(this, EventArgs.Empty);
        }

        // ── 辅助 ──

        private static void DisableClearButton(DependencyObject root)
        {
            // Depth-first walk of the visual tree for the first element named "DeleteButton",
            // which is shrunk to zero size, made transparent and not hit-testable rather than
            // removed from the tree.
            if (root == null) return;
            int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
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
                        // Minimum sizes are zeroed too, since a non-zero minimum would override
                        // the zero Width and Height.
                        c.MinWidth = 0;
                        c.MinHeight = 0;
                    }
                    // This return ends only the current level's loop; an outer recursive call goes
                    // on to its remaining siblings.
                    return;
                }
                DisableClearButton(child);
            }
        }
    }
}
