using MELLEBEX.Services;

namespace MELLEBEX.ViewModels;

/// <summary>
/// The two steps of ForgotPasswordPanel: send a reset code to the e-mail, then reset the password
/// with the 6-digit code. The actions never throw; a failure returns false with ErrorMessage set.
/// </summary>
public class ForgotPasswordViewModel
{
    public string Email { get; set; } = string.Empty;
    public string ResetCode { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
    public string ConfirmNewPassword { get; set; } = string.Empty;

    public string? ErrorMessage { get; private set; }

    public bool IsEmailValid => LoginViewModel.IsValidEmail(Email);

    public bool PasswordsMatch => NewPassword == ConfirmNewPassword;

    public bool IsResetFormValid =>
        ResetCode.Length == 6 && ResetCode.All(char.IsAsciiDigit) && NewPassword.Length > 0 && PasswordsMatch;

    public void ResetState()
    {
        Email = string.Empty;
        PrepareStep2();
    }

    /// <summary>Clears the code, both passwords and the error before step 2 is shown.</summary>
    public void PrepareStep2()
    {
        ResetCode = string.Empty;
        NewPassword = string.Empty;
        ConfirmNewPassword = string.Empty;
        ErrorMessage = null;
    }

    public async Task<bool> SendCodeAsync()
    {
        ErrorMessage = null;
        try
        {
            await AuthManager.Instance.SendPasswordResetCodeAsync(Email.Trim());
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
    }

    public async Task<bool> ResetPasswordAsync()
    {
        ErrorMessage = null;
        try
        {
            await AuthManager.Instance.ResetPasswordAsync(Email.Trim(), ResetCode, NewPassword);
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
    }
}
