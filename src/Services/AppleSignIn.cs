/*
 * SignInAsync returns at once when already authenticated; otherwise it picks a flow by packaging
 * and hands the resulting AppleCredential to AuthManager. Both flows build their authorize URL
 * through MakePkce, MakeState and BuildAuthUrl. The packaged flow needs the window handle stored
 * by SetWindow and throws if it was never set. The loopback flow appends its listener port to
 * state and stops waiting after BrowserTimeout.
 */
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Windows.ApplicationModel.Activation;
using Windows.Security.Authentication.Web;

namespace MELLEBEX.Services;

/// <summary>
/// Sign in with Apple.
///
/// Builds the PKCE authorization request for Apple. Packaged builds run it through
/// WebAuthenticationBroker, validate state and exchange the authorization code at
/// the account token endpoint. Unpackaged builds open the system browser and wait
/// for the id_token on a loopback HTTP listener.
/// </summary>
public static class AppleSignIn {
    // Apple Services ID, used as client_id.
    const string ServiceId = "YOUR_APPLE_SERVICE_ID";
    /// <summary>
    /// Linked with the caller's token, so whichever fires first ends the loopback wait.
    /// </summary>
    static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(1);

    static nint _hwnd;

    static string RelayBaseUrl => AppConfig.ApiBaseUrl + "/api/accounts/apple/callback/";

    /// <summary>
    /// Supply the application HWND before calling SignInAsync. Required for packaged
    /// builds, where WebAuthenticationBroker is initialized with this window.
    /// </summary>
    public static void SetWindow(nint hwnd) => _hwnd = hwnd;

    /// <summary>
    /// Run Sign in with Apple. Packaged builds use WebAuthenticationBroker;
    /// unpackaged (local) builds open the system browser and listen on loopback.
    /// </summary>
    public static async Task SignInAsync(CancellationToken cancellationToken = default) {
        if (AuthManager.Instance.IsAuthenticated) return;
        var credential = MELLEBEX.Helpers.PackageHelper.IsMsix
            ? await SignInMsixAsync(cancellationToken).ConfigureAwait(false)
            : await SignInLocalAsync(cancellationToken).ConfigureAwait(false);
        await AuthManager.Instance.SignInWithAppleAsync(credential).ConfigureAwait(false);
    }

    static async Task<AppleCredential> SignInMsixAsync(CancellationToken cancellationToken) {
        if (_hwnd == 0) throw new InvalidOperationException(
            "Call AppleSignIn.SetWindow(hwnd) from MainWindow before signing in.");
        // The same callback URI is both the redirect_uri in the request and the URI the broker
        // watches for. Its string form is sent again in ExchangeCodeAsync, because the token step
        // must repeat the redirect_uri used at authorize time.
        var redirectUrl = WebAuthenticationBroker.GetCurrentApplicationCallbackUri();
        var redirectUri = redirectUrl.AbsoluteUri;
        var (codeVerifier, codeChallenge) = MakePkce();
        var state = MakeState();
        var authUrl = BuildAuthUrl(redirectUri, state, codeChallenge);

        var op = WebAuthenticationBroker.AuthenticateAsync(
            WebAuthenticationOptions.None,
            new Uri(authUrl), redirectUrl);

        ((MELLEBEX.Helpers.SignInHelper.IInitializeWithWindow)(object)op).Initialize(_hwnd);

        var result = await op.AsTask(cancellationToken).ConfigureAwait(false);

        // UserCancel surfaces as OperationCanceledException, so callers can treat it like a
        // cancelled token; ErrorHttp carries the HTTP error detail in its message.
        switch (result.ResponseStatus) {
            case WebAuthenticationStatus.UserCancel:
                throw new OperationCanceledException("Apple sign-in was cancelled.");
            case WebAuthenticationStatus.ErrorHttp:
                throw new Exception($"Apple sign-in failed (error {result.ResponseErrorDetail}).");
            case WebAuthenticationStatus.Success:
                break;
        }

        // State must equal the value generated above, so a response that was not produced for this
        // request is rejected before its code is used.
        var returnedState = MELLEBEX.Helpers.SignInHelper.ExtractParam(result.ResponseData, "state");
        if (returnedState != state)
            throw new Exception("Apple sign-in state mismatch. Possible CSRF attack.");

        var code = MELLEBEX.Helpers.SignInHelper.ExtractParam(result.ResponseData, "code")
            ?? throw new Exception("No authorization code received from Apple.");
        return await ExchangeCodeAsync(code, codeVerifier, redirectUri).ConfigureAwait(false);
    }

    static async Task<AppleCredential> SignInLocalAsync(CancellationToken cancellationToken) {
        // The port is chosen before the browser opens because it travels inside state, e.g. state
        // abc with port 51234 becomes abc:51234.
        var port = MELLEBEX.Helpers.SignInHelper.FindFreePort();
        var prefix = $"http://127.0.0.1:{port}/callback/";
        // The challenge still goes into the authorize URL; this flow ends with an id_token from
        // the listener rather than a code exchange.
        var (_, codeChallenge) = MakePkce();
        var state = MakeState();
        var relayUrl = RelayBaseUrl;
        var stateWithPort = $"{state}:{port}";

        MELLEBEX.Helpers.SignInHelper.OpenBrowser(BuildAuthUrl(relayUrl, stateWithPort, codeChallenge));

        using var timeoutCts = new CancellationTokenSource(BrowserTimeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        var idToken = await ListenForIdTokenAsync(prefix, linkedCts.Token).ConfigureAwait(false);
        return new AppleCredential { AuthorizationCode = "", IdentityToken = idToken };
    }

    /// <summary>
    /// Delegates to the shared loopback listener, configured for the id_token query parameter and
    /// Apple-specific messages.
    /// </summary>
    static Task<string> ListenForIdTokenAsync(string prefix, CancellationToken cancellationToken) {
        return MELLEBEX.Helpers.SignInHelper.ListenForQueryParamAsync(
            prefix,
            "id_token",
            providerDisplayName: "Apple",
            missingTokenMessage: "No id_token received from Apple relay.",
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Posts the code, verifier and redirect_uri as a form to the app's own API. A non-success
    /// status throws HttpRequestException. Each JSON field in the reply is optional and becomes
    /// null when absent.
    /// </summary>
    static async Task<AppleCredential> ExchangeCodeAsync(string code,
        string codeVerifier, string redirectUri) {
        using var http = ApiHttp.Create();

        var form = new Dictionary<string, string> {
            ["code"]          = code,
            ["code_verifier"] = codeVerifier,
            ["redirect_uri"]  = redirectUri,
        };

        var resp = await http.PostAsync(AppConfig.ApiBaseUrl + "/api/accounts/apple/token",
            new FormUrlEncodedContent(form)).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(
            await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        var root = doc.RootElement;

        return new AppleCredential {
            AuthorizationCode = code,
            IdentityToken     = root.TryGetProperty("identity_token", out var it) ? it.GetString() : null,
            UserId            = root.TryGetProperty("user_id",        out var uid) ? uid.GetString() : null,
            Email             = root.TryGetProperty("email",          out var em)  ? em.GetString()  : null,
            GivenName         = root.TryGetProperty("given_name",     out var gn)  ? gn.GetString()  : null,
            FamilyName        = root.TryGetProperty("family_name",    out var fn)  ? fn.GetString()  : null,
        };
    }

    /// <summary>
    /// Asks for both code and id_token, delivered by form_post in a POST body rather than in the
    /// query string. S256 declares the challenge to be a SHA-256 hash of the verifier.
    /// </summary>
    static string BuildAuthUrl(string redirectUri, string state, string codeChallenge) {
        var q = new Dictionary<string, string> {
            ["client_id"]             = ServiceId,
            ["redirect_uri"]          = redirectUri,
            ["response_type"]         = "code id_token",
            ["response_mode"]         = "form_post",
            ["scope"]                 = "name email",
            ["state"]                 = state,
            ["code_challenge"]        = codeChallenge,
            ["code_challenge_method"] = "S256",
        };
        return MELLEBEX.Helpers.SignInHelper.BuildUrl(
            "https://appleid.apple.com/auth/authorize", q);
    }

    /// <summary>
    /// 32 random bytes are base64url-encoded into the verifier; the challenge is base64url of
    /// SHA-256 over the verifier's ASCII text, as S256 requires.
    /// </summary>
    static (string verifier, string challenge) MakePkce() {
        var bytes = RandomNumberGenerator.GetBytes(32);
        var verifier = MELLEBEX.Helpers.SignInHelper.Base64Url(bytes);
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return (verifier, MELLEBEX.Helpers.SignInHelper.Base64Url(hash));
    }

    /// <summary>
    /// 16 fresh random bytes per attempt, base64url-encoded, giving a new value to compare against
    /// the response.
    /// </summary>
    static string MakeState() =>
        MELLEBEX.Helpers.SignInHelper.Base64Url(RandomNumberGenerator.GetBytes(16));
}
