using System.Text.RegularExpressions;
using MELLEBEX.Services;
using Microsoft.Windows.ApplicationModel.Resources;

namespace MELLEBEX.ViewModels;

/// <summary>
/// Sign-in / sign-up form of LoginPage. The page copies its fields in before each action and reads
/// ErrorMessage afterwards; the actions never throw.
/// </summary>
public class LoginViewModel
{
    /// <summary>Loaded on first use of a label, so the form logic runs without resources.</summary>
    private static ResourceLoader? _resourceLoader;

    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public bool IsSignUpMode { get; private set; }

    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ConfirmPassword { get; set; } = string.Empty;

    /// <summary>Null or empty hides the error line.</summary>
    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// A valid e-mail and a non-empty password; sign-up also needs the confirmation to match.
    /// </summary>
    public bool IsFormValid =>
        IsValidEmail(Email) && Password.Length > 0 && (!IsSignUpMode || ConfirmPassword == Password);

    public string HeaderTitle => IsSignUpMode
        ? Label("LoginPage_SignUpTitle", "Create account")
        : Label("LoginPage_SignInTitle", "Sign in");

    public string PrimaryButtonLabel => IsSignUpMode
        ? Label("LoginPage_SignUpButton", "Sign up")
        : Label("LoginPage_SignInButton", "Sign in");

    public string ToggleLinkText => IsSignUpMode
        ? Label("LoginPage_HaveAccount", "Already have an account?")
        : Label("LoginPage_NoAccount", "Don't have an account?");

    public string ToggleLinkAction => IsSignUpMode
        ? Label("LoginPage_SignInLink", "Sign in")
        : Label("LoginPage_SignUpLink", "Sign up");

    public void SwitchMode()
    {
        IsSignUpMode = !IsSignUpMode;
        ErrorMessage = null;
    }

    /// <summary>
    /// Sign-in, or sign-up followed by sign-in (the page has no phone or address fields).
    /// </summary>
    public async Task PrimaryActionAsync()
    {
        ErrorMessage = null;
        try
        {
            if (IsSignUpMode)
                await AuthManager.Instance.RegisterAsync(Email.Trim(), Password, null, null);
            else
                await AuthManager.Instance.LoginAsync(Email.Trim(), Password);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    public Task GoogleActionAsync(CancellationToken ct) => RunExternalAsync(GoogleSignIn.SignInAsync, ct);

    public Task AppleActionAsync(CancellationToken ct) => RunExternalAsync(AppleSignIn.SignInAsync, ct);

    /// <summary>The sign-in classes sign in through AuthManager themselves; a user cancel is no error.</summary>
    private async Task RunExternalAsync(Func<CancellationToken, Task> signIn, CancellationToken ct)
    {
        ErrorMessage = null;
        try
        {
            await signIn(ct);
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    internal static bool IsValidEmail(string email) => EmailPattern.IsMatch(email.Trim());

    private static string Label(string key, string fallback)
    {
        var text = (_resourceLoader ??= new ResourceLoader()).GetString(key);
        return string.IsNullOrEmpty(text) ? fallback : text;
    }
}
