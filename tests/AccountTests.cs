using System.Net;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MELLEBEX.Helpers;
using MELLEBEX.Services;
using MELLEBEX.ViewModels;
using Xunit;

namespace MELLEBEX.Tests;

/// <summary>
/// Account, password, external sign-in, feedback and device-info upload against the server
/// stand-in, through the view models and services the pages call.
/// </summary>
[Collection("server")]
public class AccountTests
{
    private readonly ServerFixture _fixture;

    public AccountTests(ServerFixture fixture)
    {
        _fixture = fixture;
        AppConfig.SetApiBaseUrl(fixture.Server.BaseUrl);
        AuthManager.Instance.Logout();
    }

    private static string NewEmail() => $"u{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// AuthManager.Instance as a new process builds it at start-up, its static fields included,
    /// reading the stored session: the app's assembly is loaded afresh for it.
    /// </summary>
    private static dynamic FreshAuthManager() =>
        new AssemblyLoadContext(null).LoadFromAssemblyPath(typeof(AuthManager).Assembly.Location)
            .GetType(typeof(AuthManager).FullName!)!.GetProperty(nameof(AuthManager.Instance))!.GetValue(null)!;

    private static string Jwt(object payload)
    {
        static string Part(object o) => SignInHelper.Base64Url(JsonSerializer.SerializeToUtf8Bytes(o));
        return $"{Part(new { alg = "RS256" })}.{Part(payload)}.{SignInHelper.Base64Url(new byte[] { 1, 2, 3 })}";
    }

    private static async Task<LoginViewModel> SignInAsync(string email, string password)
    {
        var vm = new LoginViewModel { Email = email, Password = password };
        await vm.PrimaryActionAsync();
        return vm;
    }

    // ── Sign-up, sign-in, session ─────────────────────────────────────

    [Fact]
    public async Task SignUpSignsInAutomatically()
    {
        var email = NewEmail();
        var vm = new LoginViewModel();
        vm.SwitchMode();
        vm.Email = email;
        vm.Password = vm.ConfirmPassword = "secret-1";

        await vm.PrimaryActionAsync();

        Assert.Null(vm.ErrorMessage);
        Assert.True(AuthManager.Instance.IsAuthenticated);
        Assert.Equal(email, AuthManager.Instance.CurrentUser?.Email);
        Assert.Equal("email", AuthManager.Instance.Provider);
    }

    [Fact]
    public async Task WrongPasswordIsRefusedWithTheServersMessage()
    {
        var email = NewEmail();
        await AuthManager.Instance.RegisterAsync(email, "right-pw", null, null);
        AuthManager.Instance.Logout();

        var vm = await SignInAsync(email, "wrong-pw");

        Assert.Equal("Invalid email or password.", vm.ErrorMessage);
        Assert.False(AuthManager.Instance.IsAuthenticated);
        Assert.Null(AuthManager.Instance.Token);

        // Switching mode clears the error.
        vm.SwitchMode();
        Assert.Null(vm.ErrorMessage);
    }

    [Fact]
    public async Task FailedSignUpDoesNotSignIn()
    {
        var email = NewEmail();
        await AuthManager.Instance.RegisterAsync(email, "pw", null, null);
        AuthManager.Instance.Logout();

        // Same e-mail and password again: registration fails, so the login step must not run.
        var vm = new LoginViewModel();
        vm.SwitchMode();
        vm.Email = email;
        vm.Password = vm.ConfirmPassword = "pw";
        await vm.PrimaryActionAsync();

        Assert.Equal("email: A user with this email already exists.", vm.ErrorMessage);
        Assert.False(AuthManager.Instance.IsAuthenticated);
    }

    [Fact]
    public async Task SessionIsRestoredInANewProcess()
    {
        var email = NewEmail();
        await AuthManager.Instance.RegisterAsync(email, "pw", null, null);

        var restored = FreshAuthManager();
        Assert.True(restored.IsAuthenticated);
        Assert.Equal(email, restored.CurrentUser?.Email);
        Assert.Equal(AuthManager.Instance.Token, restored.Token);
        Assert.Equal("email", restored.Provider);
    }

    [Theory]
    [InlineData(false, "a@b.co", "pw", "", true)]
    [InlineData(false, "  a@b.co ", "pw", "", true)]
    [InlineData(false, "a@b", "pw", "", false)]
    [InlineData(false, "a b@c.de", "pw", "", false)]
    [InlineData(false, "a@b.co", "", "", false)]
    [InlineData(true, "a@b.co", "pw", "pw", true)]
    [InlineData(true, "a@b.co", "pw", "pw2", false)]
    public void LoginFormValidation(bool signUp, string email, string password, string confirm, bool valid)
    {
        var vm = new LoginViewModel();
        if (signUp) vm.SwitchMode();
        vm.Email = email;
        vm.Password = password;
        vm.ConfirmPassword = confirm;
        Assert.Equal(valid, vm.IsFormValid);
    }

    [Fact]
    public async Task LogoutSignsOutForThisAndTheNextStart()
    {
        await AuthManager.Instance.RegisterAsync(NewEmail(), "pw", null, null);
        var vm = new MainViewModel();
        var raised = new List<string?>();
        void OnChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e) => raised.Add(e.PropertyName);
        AuthManager.Instance.PropertyChanged += OnChanged;
        try { vm.LogoutCommand.Execute(null); }
        finally { AuthManager.Instance.PropertyChanged -= OnChanged; }

        // MainWindow routes to the login page on this change.
        Assert.Contains(nameof(AuthManager.IsAuthenticated), raised);
        Assert.False(AuthManager.Instance.IsAuthenticated);
        Assert.Null(AuthManager.Instance.Token);
        Assert.False(FreshAuthManager().IsAuthenticated);
    }

    [Fact]
    public void DeviceBannerCanBeDismissed()
    {
        // No dock is attached here.
        var vm = new MainViewModel();
        Assert.True(vm.ShowDeviceWarning);
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        vm.DismissBannerCommand.Execute(null);
        Assert.False(vm.ShowDeviceWarning);
        Assert.Contains(nameof(MainViewModel.ShowDeviceWarning), raised);
    }

    // ── Forgot / reset / change password ──────────────────────────────

    [Fact]
    public async Task ForgotAndResetWithTheEmailedCode()
    {
        var email = NewEmail();
        await AuthManager.Instance.RegisterAsync(email, "old-pw", null, null);
        AuthManager.Instance.Logout();

        var vm = new ForgotPasswordViewModel { Email = email };
        Assert.True(vm.IsEmailValid);
        Assert.True(await vm.SendCodeAsync());
        vm.PrepareStep2();
        vm.ResetCode = _fixture.Server.LastResetCode(email)!;
        vm.NewPassword = vm.ConfirmNewPassword = "new-pw";
        Assert.True(vm.IsResetFormValid);
        Assert.True(await vm.ResetPasswordAsync());

        Assert.NotNull((await SignInAsync(email, "old-pw")).ErrorMessage);
        Assert.Null((await SignInAsync(email, "new-pw")).ErrorMessage);
        Assert.True(AuthManager.Instance.IsAuthenticated);
    }

    [Fact]
    public async Task ForgotPasswordErrorsAreReported()
    {
        var vm = new ForgotPasswordViewModel { Email = NewEmail() };
        Assert.False(await vm.SendCodeAsync());
        Assert.Equal("No account found with this email.", vm.ErrorMessage);

        var email = NewEmail();
        await AuthManager.Instance.RegisterAsync(email, "pw", null, null);
        vm = new ForgotPasswordViewModel { Email = email };
        Assert.True(await vm.SendCodeAsync());
        var code = _fixture.Server.LastResetCode(email)!;
        vm.ResetCode = code == "000000" ? "111111" : "000000";
        vm.NewPassword = vm.ConfirmNewPassword = "x";
        Assert.False(await vm.ResetPasswordAsync());
        Assert.Equal("code: Invalid or expired code.", vm.ErrorMessage);
    }

    [Theory]
    [InlineData("12345", "pw", "pw", false)]
    [InlineData("12a456", "pw", "pw", false)]
    [InlineData("123456", "", "", false)]
    [InlineData("123456", "pw", "pw2", false)]
    [InlineData("123456", "pw", "pw", true)]
    public void ResetFormValidation(string code, string password, string confirm, bool valid)
    {
        var vm = new ForgotPasswordViewModel { ResetCode = code, NewPassword = password, ConfirmNewPassword = confirm };
        Assert.Equal(valid, vm.IsResetFormValid);
    }

    [Fact]
    public async Task ChangePasswordNeedsTheCurrentOne()
    {
        var email = NewEmail();
        await AuthManager.Instance.RegisterAsync(email, "pw-1", null, null);

        var ex = await Assert.ThrowsAnyAsync<Exception>(() => AuthManager.Instance.ChangePasswordAsync("nope", "pw-2"));
        // AccountPage recognises the current-password error by this text.
        Assert.Contains("Current password is incorrect", ex.Message);

        await AuthManager.Instance.ChangePasswordAsync("pw-1", "pw-2");
        AuthManager.Instance.Logout();
        Assert.Null((await SignInAsync(email, "pw-2")).ErrorMessage);

        AuthManager.Instance.Logout();
        await Assert.ThrowsAsync<InvalidOperationException>(() => AuthManager.Instance.ChangePasswordAsync("pw-2", "pw-3"));
    }

    // ── External sign-in ──────────────────────────────────────────────

    [Theory]
    [InlineData("google")]
    [InlineData("apple")]
    public async Task IdentityTokenSignIn(string provider)
    {
        var email = NewEmail();
        var token = Jwt(new { sub = "000123", email });
        if (provider == "google")
            await AuthManager.Instance.SignInWithGoogleAsync(token);
        else
            await AuthManager.Instance.SignInWithAppleAsync(new AppleCredential { IdentityToken = token });

        Assert.True(AuthManager.Instance.IsAuthenticated);
        Assert.Equal(email, AuthManager.Instance.CurrentUser?.Email);
        Assert.Equal(provider, AuthManager.Instance.Provider);
    }

    [Fact]
    public async Task BadIdentityTokenIsRefused()
    {
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => AuthManager.Instance.SignInWithGoogleAsync("not-a-jwt"));
        Assert.Equal("Invalid identity token.", ex.Message);
        await Assert.ThrowsAnyAsync<Exception>(() => AuthManager.Instance.SignInWithAppleAsync(new AppleCredential()));
        Assert.False(AuthManager.Instance.IsAuthenticated);
    }

    [Fact]
    public async Task AppleRelayHandsTheIdTokenToTheLoopbackListener()
    {
        var port = SignInHelper.FindFreePort();
        var jwt = Jwt(new { sub = "a.b.c", email = NewEmail() });
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var listen = SignInHelper.ListenForQueryParamAsync($"http://127.0.0.1:{port}/callback/", "id_token",
            providerDisplayName: "Apple", missingTokenMessage: "No id_token received from Apple relay.", cancellationToken: cts.Token);

        // Apple posts its form to the relay; the browser follows the redirect to the app.
        using var browser = new HttpClient();
        var resp = await browser.PostAsync(_fixture.Server.BaseUrl + "/api/accounts/apple/callback/",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["state"] = $"r4nd:om:{port}",
                ["code"] = "c0de",
                ["id_token"] = jwt,
            }));

        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        Assert.Contains("Apple", await resp.Content.ReadAsStringAsync());
        Assert.Equal(jwt, await listen);
    }

    // ── Loopback listener and URL helpers ─────────────────────────────

    [Fact]
    public async Task LoopbackListenerErrorsAndCancel()
    {
        var port = SignInHelper.FindFreePort();
        var prefix = $"http://127.0.0.1:{port}/callback/";
        var listen = SignInHelper.ListenForQueryParamAsync(prefix, "code", "Google", "No code.", CancellationToken.None);
        using var browser = new HttpClient();
        await browser.GetAsync(prefix + "?error=access_denied");
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => listen);
        Assert.Equal("No code.", ex.Message);

        using var cts = new CancellationTokenSource();
        listen = SignInHelper.ListenForQueryParamAsync(prefix, "code", "Google", "No code.", cts.Token);
        cts.CancelAfter(100);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => listen);
    }

    [Theory]
    [InlineData("http://127.0.0.1:5/callback/?code=a%2Bb%20c&state=s", "code", "a+b c")]
    [InlineData("ms-app://x/#state=s&code=frag", "code", "frag")]
    [InlineData("https://x/?a=1#code=frag", "code", "frag")]
    [InlineData("code=raw&x=1", "code", "raw")]
    [InlineData("https://x/?codex=1&xcode=2", "code", null)]
    [InlineData("https://x/callback", "code", null)]
    public void ExtractParamReadsQueryAndFragment(string url, string name, string? expected) =>
        Assert.Equal(expected, SignInHelper.ExtractParam(url, name));

    [Fact]
    public void BuildUrlEscapesKeysAndValues()
    {
        var url = SignInHelper.BuildUrl("https://auth.example/authorize", new Dictionary<string, string>
        {
            ["redirect_uri"] = "http://127.0.0.1:5/callback/",
            ["response_type"] = "code id_token",
            ["a&b"] = "x=y",
        });
        Assert.Equal("https://auth.example/authorize?redirect_uri=http%3A%2F%2F127.0.0.1%3A5%2Fcallback%2F" +
                     "&response_type=code%20id_token&a%26b=x%3Dy", url);
        Assert.Equal("http://127.0.0.1:5/callback/", SignInHelper.ExtractParam(url, "redirect_uri"));
    }

    [Fact]
    public void PkceChallengeMatchesRfc7636()
    {
        // RFC 7636 appendix B.
        var verifier = SignInHelper.Base64Url(new byte[]
        {
            116, 24, 223, 180, 151, 153, 224, 37, 79, 250, 96, 125, 216, 173, 187, 186,
            22, 212, 37, 77, 105, 214, 191, 240, 91, 88, 5, 88, 83, 132, 141, 121,
        });
        Assert.Equal("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk", verifier);
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM",
            SignInHelper.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))));
        Assert.Equal("-__-AQ", SignInHelper.Base64Url(new byte[] { 0xFB, 0xFF, 0xFE, 0x01 }));
    }

    // ── Feedback ──────────────────────────────────────────────────────

    [Fact]
    public async Task FeedbackWithTextAndImageReachesTheServer()
    {
        await AuthManager.Instance.RegisterAsync(NewEmail(), "pw", null, null);
        // Images up to 5 MB go as they are; larger ones are re-encoded with Windows imaging,
        // which does not run here.
        var image = Path.Combine(Path.GetTempPath(), $"fb-{Guid.NewGuid():N}.png");
        var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        await File.WriteAllBytesAsync(image, bytes);

        var result = await FeedbackApiClient.SubmitAsync(new FeedbackApiClient.FeedbackRequest
        {
            Type = "issue",
            Content = "The screen flickers.",
            DeviceName = "MELLEBEX",
            AppVersion = "1.0.0",
            ImagePaths = [image],
        }, AuthManager.Instance.Token);

        var got = _fixture.Server.ReceivedFeedback[^1];
        Assert.Equal(got.Id, result.Id);
        Assert.Equal(("issue", "The screen flickers.", "MELLEBEX", "1.0.0"), (got.Type, got.Content, got.DeviceName, got.AppVersion));
        Assert.Equal(AuthManager.Instance.CurrentUser!.Email, got.Email);
        var sent = Assert.Single(got.Images);
        Assert.Equal((Path.GetFileName(image), "image/png"), (sent.FileName, sent.ContentType));
        Assert.Equal(bytes, sent.Data);
    }

    [Fact]
    public async Task FeedbackWithoutValidSessionIs401()
    {
        var request = new FeedbackApiClient.FeedbackRequest { Content = "hi", DeviceName = "MELLEBEX" };
        var ex = await Assert.ThrowsAsync<FeedbackApiException>(() => FeedbackApiClient.SubmitAsync(request, "expired"));
        Assert.Equal(401, ex.StatusCode);
    }

    [Fact]
    public async Task FeedbackTimeoutIsReportedAsTimeout()
    {
        // A server that accepts the connection and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var accepted = new List<Socket>();
        _ = Task.Run(async () => { while (true) accepted.Add(await silent.AcceptSocketAsync()); });
        try
        {
            AppConfig.SetApiBaseUrl($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
            var request = new FeedbackApiClient.FeedbackRequest { Content = "hi", DeviceName = "MELLEBEX" };

            // A cancel by the caller stays a cancel.
            using var cts = new CancellationTokenSource(200);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => FeedbackApiClient.SubmitAsync(request, "t", cts.Token));

            // The 30 s budget running out is the page's timeout message.
            var ex = await Assert.ThrowsAsync<FeedbackApiException>(() => FeedbackApiClient.SubmitAsync(request, "t"));
            Assert.Equal("FEEDBACK_SUBMIT_TIMEOUT", ex.Message);
        }
        finally
        {
            silent.Stop();
            AppConfig.SetApiBaseUrl(_fixture.Server.BaseUrl);
        }
    }

    // ── Device-info upload ────────────────────────────────────────────

    private static DeviceUploadService.DeviceUploadPayload Payload() => new()
    {
        DeviceName = "MELLEBEX",
        ComputerType = "windows",
        ComputerOs = "Windows 11 Pro 23H2 (Build 22631.1)",
        SerialNumber = "SN-0001",
        Location = "Taipei",
        AppVersion = "1.0.0",
        FirmwareVersion = "V03.01",
        StorageTotalBytes = 4_000_000_000,
        StorageUsedBytes = 1_500_000_000,
        WeatherFetchCount = 7,
    };

    [Fact]
    public async Task DeviceInfoUploadReachesTheServer()
    {
        await AuthManager.Instance.RegisterAsync(NewEmail(), "pw", null, null);

        var result = await DeviceUploadService.Instance.UploadDeviceInfoAsync(
            AppConfig.UploadApiBaseUrl, AuthManager.Instance.Token!, Payload());

        Assert.True(result.IsSuccess);
        using var doc = JsonDocument.Parse(_fixture.Server.ReceivedDeviceUploads[^1]);
        var root = doc.RootElement;
        Assert.Equal(("MELLEBEX", "windows", "SN-0001", "Taipei"), (root.GetProperty("device_name").GetString(),
            root.GetProperty("computer_type").GetString(), root.GetProperty("sn").GetString(), root.GetProperty("location").GetString()));
        var config = root.GetProperty("configurations");
        Assert.Equal("V03.01", config.GetProperty("device_firmware_version").GetString());
        Assert.Equal(7, config.GetProperty("weather_fetch_count").GetInt32());
        Assert.Equal((4_000_000_000, 1_500_000_000), (config.GetProperty("storage_total_bytes").GetInt64(),
            config.GetProperty("storage_used_bytes").GetInt64()));
    }

    [Fact]
    public async Task FailedDeviceUploadIsReportedNotThrown()
    {
        // MainPage marks the auto-upload done only on IsSuccess.
        var refused = await DeviceUploadService.Instance.UploadDeviceInfoAsync(AppConfig.UploadApiBaseUrl, "not-issued", Payload());
        Assert.False(refused.IsSuccess);
        Assert.Equal(401, refused.StatusCode);

        var unreachable = await DeviceUploadService.Instance.UploadDeviceInfoAsync("http://127.0.0.1:1", "t", Payload());
        Assert.False(unreachable.IsSuccess);
        Assert.Equal(0, unreachable.StatusCode);
        Assert.NotNull(unreachable.ErrorMessage);
    }
}
