/*
 * Signs the user in with a Google account through the OAuth authorization-code flow with PKCE,
 * then gives the resulting ID token to AuthManager. SignInAsync chooses the path: packaged (MSIX)
 * apps use WebAuthenticationBroker with the app's callback URI, while unpackaged apps open the
 * system browser and wait on a local loopback listener through SignInHelper. Both paths build the
 * same authorization URL from a fresh verifier and challenge and finish in
 * ExchangeCodeForIdTokenAsync. The MSIX path requires SetWindow to have stored the main window
 * handle beforehand.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MELLEBEX.Helpers;
using Microsoft.UI;
using Windows.Security.Authentication.Web;

namespace MELLEBEX.Services
{
    /// <summary>
    /// Native Google Sign-In for the desktop (loopback) app.
    /// Uses the authorization-code + PKCE flow: opens the system browser, catches the
    /// redirect on a local loopback listener, then exchanges the code for an ID token.
    /// </summary>
    public static class GoogleSignIn
    {
        /// <summary>
        /// One client shared by every token exchange instead of a new one per sign-in.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// Bounds only the unpackaged wait for the browser redirect; the caller's token can end it
        /// sooner.
        /// </summary>
        private static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(1); // stop waiting for the browser redirect after 1 min

        private const string ClientId = "YOUR_GOOGLE_CLIENT_ID";
        private const string ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";

        /// <summary>
        /// Stays zero until SetWindow is called; the MSIX path checks for that before opening the
        /// broker.
        /// </summary>
        private static IntPtr _hwnd;

        // Desktop redirect setting:
        // - MSIX:       the app callback URI from WebAuthenticationBroker
        // - Unpackaged: http://127.0.0.1:{port}/callback/
        // On MSIX the redirect is intercepted by WebAuthenticationBroker.AuthenticateAsync instead of binding a local port.

        /// <summary>
        /// WinUI 3 does not automatically supply the HWND for WebAuthenticationBroker/Win32 APIs,
        /// so call SetWindow from MainWindow once it has been created.
        /// </summary>
        public static void SetWindow(IntPtr hwnd) => _hwnd = hwnd;

        /// <summary>
        /// Does nothing if a session already exists. Otherwise the verifier is created and used
        /// inside the chosen path, so the same verifier reaches the exchange, and failures from
        /// either path propagate to the caller.
        /// </summary>
        public static async Task SignInAsync(CancellationToken cancellationToken = default)
        {
            if (AuthManager.Instance.IsAuthenticated) return;

            string idToken = PackageHelper.IsMsix
                ? await SignInMsixAsync(cancellationToken).ConfigureAwait(false)
                : await SignInLocalAsync(cancellationToken).ConfigureAwait(false);

            await AuthManager.Instance.SignInWithGoogleAsync(idToken).ConfigureAwait(false);
        }

        // MSIX path: WebAuthenticationBroker handles the redirect internally, no local port needed.
        private static async Task<string> SignInMsixAsync(CancellationToken cancellationToken)
        {
            if (_hwnd == IntPtr.Zero)
                throw new InvalidOperationException("Call GoogleSignIn.SetWindow(hwnd) from MainWindow before signing in.");

            // This URI is both the redirect_uri in the request and the end URI the broker watches
            // for, and the token exchange must send the identical string.
            var callbackUri = WebAuthenticationBroker.GetCurrentApplicationCallbackUri();
            string redirectUri = callbackUri.AbsoluteUri;
            // The verifier stays in memory and is sent only to the token endpoint; the
            // authorization URL carries only its hash.
            string verifier = MakeCodeVerifier();
            // Base64url of the SHA-256 of the verifier, matching code_challenge_method S256.
            string challenge = MakeCodeChallenge(verifier);
            string authUrl = BuildAuthUrl(redirectUri, challenge);

            var op = WebAuthenticationBroker.AuthenticateAsync(WebAuthenticationOptions.None, new Uri(authUrl), callbackUri);
            ((SignInHelper.IInitializeWithWindow)(object)op).Initialize(_hwnd);
            var result = await op.AsTask(cancellationToken).ConfigureAwait(false);

            // User cancellation is mapped to OperationCanceledException, so callers can handle it
            // like a cancelled token rather than a failure.
            if (result.ResponseStatus == WebAuthenticationStatus.UserCancel)
                throw new OperationCanceledException("Google sign-in was cancelled.");
            if (result.ResponseStatus != WebAuthenticationStatus.Success)
                throw new Exception($"Google sign-in failed (error {result.ResponseErrorDetail}).");

            // The broker returns the full redirect URI; the authorization code is read from its
            // code parameter.
            string code = SignInHelper.ExtractParam(result.ResponseData, "code")
                          ?? throw new Exception("No authorization code received from Google.");
            return await ExchangeCodeForIdTokenAsync(code, redirectUri, verifier).ConfigureAwait(false);
        }

        // Unpackaged path: local HTTP listener catches redirect — no App Callback Registration needed.
        private static async Task<string> SignInLocalAsync(CancellationToken cancellationToken)
        {
            // The port is chosen before the URL is built, because the same redirect URI must
            // appear in both the authorization request and the exchange.
            var port = SignInHelper.FindFreePort();
            var redirectUri = $"http://127.0.0.1:{port}/callback/";
            var verifier = MakeCodeVerifier();
            var challenge = MakeCodeChallenge(verifier);

            SignInHelper.OpenBrowser(BuildAuthUrl(redirectUri, challenge));

            // Whichever comes first, the one-minute timeout or the caller's cancellation, cancels
            // the listener through the linked token.
            using var timeoutCts = new CancellationTokenSource(BrowserTimeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

            // Only the wait for the redirect uses the linked token; the exchange below is called
            // without one.
            var code = await ListenForCodeAsync(redirectUri, linkedCts.Token).ConfigureAwait(false);
            return await ExchangeCodeForIdTokenAsync(code, redirectUri, verifier).ConfigureAwait(false);
        }

        private static Task<string> ListenForCodeAsync(string prefix, CancellationToken cancellationToken) =>
            SignInHelper.ListenForQueryParamAsync(prefix, "code", "Google", "No authorization code received from Google.", cancellationToken);

        private static string BuildAuthUrl(string redirectUri, string challenge)
        {
            var parameters = new System.Collections.Generic.Dictionary<string, string>
            {
                ["client_id"] = ClientId,
                ["redirect_uri"] = redirectUri,
                ["response_type"] = "code",
                ["scope"] = "openid email profile",
                ["code_challenge"] = challenge,
                ["code_challenge_method"] = "S256",
                ["prompt"] = "select_account",
            };
            return SignInHelper.BuildUrl("https://accounts.google.com/o/oauth2/v2/auth", parameters);
        }

        /// <summary>
        /// Posts the code, client credentials, the same redirect URI and the verifier as a form. A
        /// non-success status throws with the response body, and a success body without id_token
        /// also throws, so the return value is never null.
        /// </summary>
        private static async Task<string> ExchangeCodeForIdTokenAsync(string code, string redirectUri, string verifier)
        {
            var form = new FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("code", code),
                new System.Collections.Generic.KeyValuePair<string, string>("client_id", ClientId),
                new System.Collections.Generic.KeyValuePair<string, string>("client_secret", ClientSecret),
                new System.Collections.Generic.KeyValuePair<string, string>("redirect_uri", redirectUri),
                new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "authorization_code"),
                new System.Collections.Generic.KeyValuePair<string, string>("code_verifier", verifier),
            });
            var response = await _http.PostAsync("https://oauth2.googleapis.com/token", form).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Token exchange failed ({(int)response.StatusCode}): {body}");

            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("id_token", out var tok)
                ? tok.GetString() ?? throw new Exception("Empty id_token.")
                : throw new Exception("Token exchange failed: " + body);
        }

        /// <summary>
        /// 32 random bytes from a cryptographic generator, encoded as base64url.
        /// </summary>
        private static string MakeCodeVerifier() => SignInHelper.Base64Url(RandomNumberGenerator.GetBytes(32));

        private static string MakeCodeChallenge(string verifier) =>
            SignInHelper.Base64Url(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
    }
}
