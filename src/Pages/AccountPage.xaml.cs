/*
 * Account dialog control that shows the signed-in user's email and, unless the sign-in provider is
 * "google" or "apple", a collapsible change-password form. Four card roots share the control, and
 * the Show methods keep exactly one of them visible at a time. Each password field is a masked
 * PasswordBox paired with a plain TextBox for reveal mode, and the pair is kept in sync under the
 * shared _isPasswordSyncing guard. Confirm validates the three fields locally before awaiting
 * AuthManager.Instance.ChangePasswordAsync. Closing is only signalled through CloseRequested, and
 * LoadCurrentUser resets the form and view each time it is called.
 */
using MELLEBEX.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.Resources;
using System;

namespace MELLEBEX.Pages;

public sealed partial class AccountPage : UserControl
{
    /// <summary>
    /// Raised by the close button, the cancel button and the success card's confirm button; the
    /// control never hides itself, so the host must react to it.
    /// </summary>
    public event EventHandler? CloseRequested;

    private readonly ResourceLoader _resourceLoader = new();
    /// <summary>
    /// Whether the change-password form is open; the header tap flips it and ResetForm sets it back
    /// to false.
    /// </summary>
    private bool _isFormExpanded;

    /// <summary>
    /// Reveal flags per field: true means the TextBox twin is shown, and the Get*Password helpers
    /// read from whichever twin this selects.
    /// </summary>
    private bool _oldPasswordVisible;
    private bool _newPasswordVisible;
    private bool _confirmPasswordVisible;
    /// <summary>
    /// Writing one twin can raise the other's change event; while this is true the mirroring
    /// handlers return early instead of writing back.
    /// </summary>
    private bool _isPasswordSyncing;

    public AccountPage()
    {
        InitializeComponent();

        // Both finishing the forgot-password flow and backing out of it lead to the same account
        // card.
        ForgotPanel.Completed += (_, _) =>
        {
            ReturnToAccountView();
        };

        ForgotPanel.BackRequested += (_, _) =>
        {
            ReturnToAccountView();
        };
    }

    /// <summary>
    /// Clears the form and returns to the account card first, so passwords, errors or an open
    /// sub-card from a previous visit do not carry over. With no current user the email shows "-".
    /// </summary>
    public void LoadCurrentUser()
    {
        ResetForm();
        ShowAccountView();

        var user = AuthManager.Instance.CurrentUser;
        UserNameValue.Text = user?.Email ?? "-";

        var provider = AuthManager.Instance.Provider;
        // Only these two provider values count as third party; any other value, including null,
        // shows the internal password section. Example: "apple" shows ThirdPartyRow and collapses
        // InternalSection.
        var isThirdParty = provider is "google" or "apple";

        ThirdPartyRow.Visibility = isThirdParty ? Visibility.Visible : Visibility.Collapsed;
        InternalSection.Visibility = isThirdParty ? Visibility.Collapsed : Visibility.Visible;

        if (isThirdParty)
        {
            ProviderValue.Text = provider switch
            {
                "google" => _resourceLoader.GetString("AccountPage_ProviderGoogle"),
                "apple" => _resourceLoader.GetString("AccountPage_ProviderApple"),
                _ => provider!
            };
        }
    }

    /// <summary>
    /// Each Show method sets all four card roots, so switching cards never leaves two visible.
    /// </summary>
    private void ShowAccountView()
    {
        AccountCardRoot.Visibility = Visibility.Visible;
        SuccessCardRoot.Visibility = Visibility.Collapsed;
        SamePasswordCardRoot.Visibility = Visibility.Collapsed;
        ForgotCardRoot.Visibility = Visibility.Collapsed;
    }

    private void ShowSuccessView()
    {
        AccountCardRoot.Visibility = Visibility.Collapsed;
        SuccessCardRoot.Visibility = Visibility.Visible;
        SamePasswordCardRoot.Visibility = Visibility.Collapsed;
        ForgotCardRoot.Visibility = Visibility.Collapsed;
    }

    private void ShowSamePasswordView()
    {
        AccountCardRoot.Visibility = Visibility.Collapsed;
        SuccessCardRoot.Visibility = Visibility.Collapsed;
        SamePasswordCardRoot.Visibility = Visibility.Visible;
        ForgotCardRoot.Visibility = Visibility.Collapsed;
    }

    private void ShowForgotPasswordView()
    {
        AccountCardRoot.Visibility = Visibility.Collapsed;
        SuccessCardRoot.Visibility = Visibility.Collapsed;
        SamePasswordCardRoot.Visibility = Visibility.Collapsed;
        ForgotCardRoot.Visibility = Visibility.Visible;

        // Reset on every opening so input from an earlier visit to the forgot-password card is
        // gone.
        ForgotPanel.Reset();
    }

    private void ReturnToAccountView()
    {
        ShowAccountView();
    }

    private void ResetForm()
    {
        _isFormExpanded = false;
        ChangePasswordForm.Visibility = Visibility.Collapsed;
        // Same glyph as the collapsed state in ChangePasswordHeader_Tapped, keeping the chevron in
        // step with _isFormExpanded.
        ChangePasswordChevron.Glyph = "\uE70D";

        OldPasswordBox.Password = string.Empty;
        NewPasswordBox.Password = string.Empty;
        ConfirmPasswordBox.Password = string.Empty;

        OldPasswordVisible.Text = string.Empty;
        NewPasswordVisible.Text = string.Empty;
        ConfirmPasswordVisible.Text = string.Empty;

        // Runs after the texts are cleared so every field returns to its masked PasswordBox with
        // the hide icon.
        ResetPasswordVisibility();

        OldPasswordError.Visibility = Visibility.Collapsed;
        NewPasswordError.Visibility = Visibility.Collapsed;
        FormErrorText.Visibility = Visibility.Collapsed;

        BusyRing.IsActive = false;
        ConfirmButton.IsEnabled = true;
        CancelButton.IsEnabled = true;
    }

    private void ResetPasswordVisibility()
    {
        _oldPasswordVisible = false;
        _newPasswordVisible = false;
        _confirmPasswordVisible = false;

        OldPasswordBox.Visibility = Visibility.Visible;
        OldPasswordVisible.Visibility = Visibility.Collapsed;
        ImgOldPasswordToggle.Source = new BitmapImage(new Uri("ms-appx:///Assets/hide.png"));

        NewPasswordBox.Visibility = Visibility.Visible;
        NewPasswordVisible.Visibility = Visibility.Collapsed;
        ImgNewPasswordToggle.Source = new BitmapImage(new Uri("ms-appx:///Assets/hide.png"));

        ConfirmPasswordBox.Visibility = Visibility.Visible;
        ConfirmPasswordVisible.Visibility = Visibility.Collapsed;
        ImgConfirmPasswordToggle.Source = new BitmapImage(new Uri("ms-appx:///Assets/hide.png"));
    }

    /// <summary>
    /// Marks the tap as handled so taps inside the card do not reach handlers on parent elements.
    /// </summary>
    private void Card_Tapped(object sender, TappedRoutedEventArgs e)
    {
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ChangePasswordHeader_Tapped(object sender, TappedRoutedEventArgs e)
    {
        _isFormExpanded = !_isFormExpanded;

        // The form and chevron follow the flipped flag; the two glyphs pair with the expanded and
        // collapsed states.
        ChangePasswordForm.Visibility = _isFormExpanded
            ? Visibility.Visible
            : Visibility.Collapsed;

        ChangePasswordChevron.Glyph = _isFormExpanded
            ? "\uE70E"
            : "\uE70D";
    }

    private void ForgotPasswordLink_Tapped(object sender, TappedRoutedEventArgs e)
    {
        ShowForgotPasswordView();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Mirrors typing into the TextBox twin so revealing shows the current text. The flag is
    /// cleared right after the write, so it only blocks a mirrored event raised during that write.
    /// </summary>
    private void OldPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_isPasswordSyncing) return;

        _isPasswordSyncing = true;
        OldPasswordVisible.Text = OldPasswordBox.Password;
        _isPasswordSyncing = false;
    }

    private void OldPasswordVisible_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isPasswordSyncing) return;

        _isPasswordSyncing = true;
        OldPasswordBox.Password = OldPasswordVisible.Text;
        _isPasswordSyncing = false;
    }

    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_isPasswordSyncing) return;

        _isPasswordSyncing = true;
        NewPasswordVisible.Text = NewPasswordBox.Password;
        _isPasswordSyncing = false;
    }

    private void NewPasswordVisible_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isPasswordSyncing) return;

        _isPasswordSyncing = true;
        NewPasswordBox.Password = NewPasswordVisible.Text;
        _isPasswordSyncing = false;
    }

    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_isPasswordSyncing) return;

        _isPasswordSyncing = true;
        ConfirmPasswordVisible.Text = ConfirmPasswordBox.Password;
        _isPasswordSyncing = false;
    }

    private void ConfirmPasswordVisible_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isPasswordSyncing) return;

        _isPasswordSyncing = true;
        ConfirmPasswordBox.Password = ConfirmPasswordVisible.Text;
        _isPasswordSyncing = false;
    }

    /// <summary>
    /// The flag is flipped first, because ToggleFieldVisibility reads the new state to choose which
    /// twin to show.
    /// </summary>
    private void BtnOldPasswordToggle_Click(object sender, RoutedEventArgs e)
    {
        _oldPasswordVisible = !_oldPasswordVisible;
        ToggleFieldVisibility(_oldPasswordVisible, OldPasswordBox, OldPasswordVisible, ImgOldPasswordToggle);
    }

    private void BtnNewPasswordToggle_Click(object sender, RoutedEventArgs e)
    {
        _newPasswordVisible = !_newPasswordVisible;
        ToggleFieldVisibility(_newPasswordVisible, NewPasswordBox, NewPasswordVisible, ImgNewPasswordToggle);
    }

    private void BtnConfirmPasswordToggle_Click(object sender, RoutedEventArgs e)
    {
        _confirmPasswordVisible = !_confirmPasswordVisible;
        ToggleFieldVisibility(_confirmPasswordVisible, ConfirmPasswordBox, ConfirmPasswordVisible, ImgConfirmPasswordToggle);
    }

    /// <summary>
    /// Swaps which twin is visible, copying the text from the one being hidden into the one being
    /// shown under the guard so the copy is not echoed back.
    /// </summary>
    private void ToggleFieldVisibility(
        bool visible,
        PasswordBox passwordBox,
        TextBox visibleBox,
        Image toggleIcon)
    {
        if (visible)
        {
            _isPasswordSyncing = true;
            visibleBox.Text = passwordBox.Password;
            _isPasswordSyncing = false;

            passwordBox.Visibility = Visibility.Collapsed;
            visibleBox.Visibility = Visibility.Visible;

            // Applying the template first lets DisableClearButton find template parts that might
            // not exist yet on a TextBox that was just made visible.
            visibleBox.ApplyTemplate();
            DisableClearButton(visibleBox);

            // Focus is queued on the dispatcher so it runs after the visibility change; any
            // exception from focusing is swallowed. Setting SelectionStart to the text length puts
            // the caret at the end.
            DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    visibleBox.Focus(FocusState.Programmatic);
                    visibleBox.SelectionStart = visibleBox.Text.Length;
                }
                catch
                {
                }
            });
        }
        else
        {
            _isPasswordSyncing = true;
            passwordBox.Password = visibleBox.Text;
            _isPasswordSyncing = false;

            visibleBox.Visibility = Visibility.Collapsed;
            passwordBox.Visibility = Visibility.Visible;

            DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    passwordBox.Focus(FocusState.Programmatic);
                }
                catch
                {
                }
            });
        }

        // Revealed fields get show.png and masked ones get hide.png, matching the icon
        // ResetPasswordVisibility sets.
        toggleIcon.Source = new BitmapImage(new Uri(visible
            ? "ms-appx:///Assets/show.png"
            : "ms-appx:///Assets/hide.png"));
    }

    /// <summary>
    /// Reads from the twin currently on screen; the sync handlers normally make both hold the same
    /// text.
    /// </summary>
    private string GetOldPassword()
    {
        return _oldPasswordVisible ? OldPasswordVisible.Text : OldPasswordBox.Password;
    }

    private string GetNewPassword()
    {
        return _newPasswordVisible ? NewPasswordVisible.Text : NewPasswordBox.Password;
    }

    private string GetConfirmPassword()
    {
        return _confirmPasswordVisible ? ConfirmPasswordVisible.Text : ConfirmPasswordBox.Password;
    }

    /// <summary>
    /// Checks run in order: old password empty, new password empty, mismatch, then old equal to
    /// new, and the first failure stops the handler. Example: old "abc", new "abc", confirm "abc"
    /// passes the first three checks and shows the same-password card without calling the server.
    /// </summary>
    private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        OldPasswordError.Visibility = Visibility.Collapsed;
        NewPasswordError.Visibility = Visibility.Collapsed;
        FormErrorText.Visibility = Visibility.Collapsed;

        var oldPassword = GetOldPassword();
        var newPassword = GetNewPassword();
        var confirmPassword = GetConfirmPassword();

        // IsNullOrEmpty lets whitespace-only passwords through. An empty confirmation is not
        // checked separately; the mismatch check catches it.
        if (string.IsNullOrEmpty(oldPassword))
        {
            OldPasswordError.Text = _resourceLoader.GetString("AccountPage_ErrorMessage_OldPasswordRequired");
            OldPasswordError.Visibility = Visibility.Visible;
            return;
        }

        if (string.IsNullOrEmpty(newPassword))
        {
            NewPasswordError.Text = _resourceLoader.GetString("AccountPage_ErrorMessage_NewPasswordRequired");
            NewPasswordError.Visibility = Visibility.Visible;
            return;
        }

        if (newPassword != confirmPassword)
        {
            NewPasswordError.Text = _resourceLoader.GetString("AccountPage_ErrorMessage_PasswordMismatch");
            NewPasswordError.Visibility = Visibility.Visible;
            return;
        }

        if (oldPassword == newPassword)
        {
            ShowSamePasswordView();
            return;
        }

        // Buttons are disabled during the await; finally re-enables them even when the call fails
        // or the success card has already been shown.
        try
        {
            SetBusy(true);
            await AuthManager.Instance.ChangePasswordAsync(oldPassword, newPassword);

            ShowSuccessView();
        }
        catch (Exception ex)
        {
            ShowChangePasswordError(ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Messages containing "current_password" or "Current password is incorrect", in any case,
    /// become a localized error under the old-password field. Any other message is shown as-is in
    /// the form error, or the localized failure text if it is blank.
    /// </summary>
    private void ShowChangePasswordError(Exception ex)
    {
        if (!string.IsNullOrEmpty(ex.Message) &&
            (ex.Message.Contains("current_password", StringComparison.OrdinalIgnoreCase) ||
             ex.Message.Contains("Current password is incorrect", StringComparison.OrdinalIgnoreCase)))
        {
            OldPasswordError.Text = _resourceLoader.GetString("AccountPage_ErrorMessage_CurrentPasswordIncorrect");
            OldPasswordError.Visibility = Visibility.Visible;
            return;
        }

        FormErrorText.Text = string.IsNullOrWhiteSpace(ex.Message)
            ? _resourceLoader.GetString("AccountPage_ErrorMessage_ChangeFailed")
            : ex.Message;

        FormErrorText.Visibility = Visibility.Visible;
    }

    private void SamePasswordConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        ReturnToAccountView();
    }

    private void SuccessConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only confirm and cancel are disabled; the close button stays usable while a request is
    /// pending.
    /// </summary>
    private void SetBusy(bool busy)
    {
        BusyRing.IsActive = busy;
        ConfirmButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
    }

    /// <summary>
    /// Recursively walks the visual tree below root for an element named "DeleteButton", the clear
    /// button in the TextBox template. A match stops the loop at its own level, but the levels
    /// above it keep searching their remaining siblings.
    /// </summary>
    private static void DisableClearButton(DependencyObject? root)
    {
        if (root is null) return;

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);

            if (child is FrameworkElement fe && fe.Name == "DeleteButton")
            {
                // Zero size, zero Min and Max sizes, zero opacity and no hit testing together
                // leave the clear button with no layout space and no pointer input.
                fe.Width = 0;
                fe.Height = 0;
                fe.MaxWidth = 0;
                fe.MaxHeight = 0;
                fe.Opacity = 0;
                fe.IsHitTestVisible = false;

                if (fe is Control control)
                {
                    control.MinWidth = 0;
                    control.MinHeight = 0;
                }

                return;
            }

            DisableClearButton(child);
        }
    }
}
