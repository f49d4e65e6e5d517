// Server stand-in: accounts (register, password login, Google/Apple identity-token sign-in,
// forgot/reset with an e-mailed 6-digit code, change password), the Apple sign-in relay, feedback
// and the device-info upload. Users, password hashes, issued tokens and reset codes live in memory;
// what feedback and uploads brought is kept for tests. Identity tokens are JWTs whose payload is
// read without checking the signature: this stands in for the real provider check.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DockServerStandIn;

public sealed partial class DockServer
{
    private sealed class Account
    {
        public required string Email { get; init; }
        public byte[]? Salt { get; set; }
        public byte[]? PasswordHash { get; set; }
    }

    /// <summary>One image of a feedback submission as it arrived.</summary>
    public sealed record FeedbackImage(string FileName, string ContentType, byte[] Data);

    /// <summary>One feedback submission as it arrived, with the account that sent it.</summary>
    public sealed record FeedbackSubmission(int Id, string Email, string Type, string Content, string DeviceName,
        string? AppVersion, IReadOnlyList<FeedbackImage> Images, DateTime CreatedAt);

    private static readonly string[] FeedbackTypes = ["suggestion", "issue", "other"];

    private readonly object _accountLock = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _tokens = new();                       // token → e-mail
    private readonly Dictionary<string, string> _resetCodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _lastCodeSent = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FeedbackSubmission> _feedback = new();
    private readonly List<string> _deviceUploads = new();

    /// <summary>The last reset code "e-mailed" to this address, or null if none was sent.</summary>
    public string? LastResetCode(string email)
    {
        lock (_accountLock) return _lastCodeSent.GetValueOrDefault(email);
    }

    /// <summary>Feedback received so far, oldest first.</summary>
    public IReadOnlyList<FeedbackSubmission> ReceivedFeedback
    {
        get { lock (_accountLock) return _feedback.ToList(); }
    }

    /// <summary>The JSON bodies of the device-info uploads received so far, oldest first.</summary>
    public IReadOnlyList<string> ReceivedDeviceUploads
    {
        get { lock (_accountLock) return _deviceUploads.ToList(); }
    }

    partial void MapAccount(WebApplication app)
    {
        app.MapPost("/api/accounts/register/", async (HttpRequest req) =>
        {
            var body = await ReadJsonAsync(req);
            var email = Str(body, "email")?.Trim();
            var password = Str(body, "password");
            var errors = new Dictionary<string, string[]>();
            if (string.IsNullOrEmpty(email)) errors["email"] = ["This field is required."];
            else if (!email.Contains('@')) errors["email"] = ["Enter a valid email address."];
            if (string.IsNullOrEmpty(password)) errors["password"] = ["This field is required."];
            if (errors.Count > 0) return Results.Json(errors, statusCode: 400);

            lock (_accountLock)
            {
                if (_accounts.ContainsKey(email!))
                    return Results.Json(new { email = new[] { "A user with this email already exists." } }, statusCode: 400);
                var account = new Account { Email = email! };
                SetPassword(account, password!);
                _accounts[email!] = account;
            }
            return Results.Json(new { email }, statusCode: 201);
        });

        app.MapPost("/api/accounts/login/", async (HttpRequest req) =>
        {
            var body = await ReadJsonAsync(req);
            var email = Str(body, "email")?.Trim() ?? "";
            var password = Str(body, "password") ?? "";
            lock (_accountLock)
            {
                if (!_accounts.TryGetValue(email, out var account) || !CheckPassword(account, password))
                    return Results.Json(new { detail = "Invalid email or password." }, statusCode: 400);
                return Results.Json(IssueToken(account));
            }
        });

        app.MapPost("/api/accounts/google/", async (HttpRequest req) =>
            SignInWithIdentityToken(Str(await ReadJsonAsync(req), "id_token")));

        app.MapPost("/api/accounts/apple/", async (HttpRequest req) =>
            SignInWithIdentityToken(Str(await ReadJsonAsync(req), "identity_token")));

        app.MapPost("/api/accounts/password/forgot/", async (HttpRequest req) =>
        {
            var email = Str(await ReadJsonAsync(req), "email")?.Trim() ?? "";
            lock (_accountLock)
            {
                if (!_accounts.ContainsKey(email))
                    return Results.Json(new { detail = "No account found with this email." }, statusCode: 404);
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                _resetCodes[email] = code;
                _lastCodeSent[email] = code;
            }
            return Results.Json(new { message = "A reset code has been sent to your email." });
        });

        app.MapPost("/api/accounts/password/reset/", async (HttpRequest req) =>
        {
            var body = await ReadJsonAsync(req);
            var email = Str(body, "email")?.Trim() ?? "";
            var code = Str(body, "code") ?? "";
            var newPassword = Str(body, "new_password");
            if (string.IsNullOrEmpty(newPassword))
                return Results.Json(new { new_password = new[] { "This field is required." } }, statusCode: 400);
            lock (_accountLock)
            {
                // A code is good for one reset, and only the latest one sent counts.
                if (!_accounts.TryGetValue(email, out var account)
                    || !_resetCodes.TryGetValue(email, out var expected) || expected != code)
                    return Results.Json(new { code = new[] { "Invalid or expired code." } }, statusCode: 400);
                _resetCodes.Remove(email);
                SetPassword(account, newPassword);
            }
            return Results.Json(new { message = "Your password has been reset." });
        });

        app.MapPost("/api/accounts/password/change/", async (HttpRequest req) =>
        {
            var email = AuthenticatedEmail(req);
            if (email == null) return Unauthorized(req);
            var body = await ReadJsonAsync(req);
            var current = Str(body, "current_password") ?? "";
            var newPassword = Str(body, "new_password");
            if (string.IsNullOrEmpty(newPassword))
                return Results.Json(new { new_password = new[] { "This field is required." } }, statusCode: 400);
            lock (_accountLock)
            {
                var account = _accounts[email];
                if (!CheckPassword(account, current))
                    return Results.Json(new { current_password = new[] { "Current password is incorrect." } }, statusCode: 400);
                SetPassword(account, newPassword);
            }
            return Results.Json(new { message = "Your password has been changed." });
        });

        // Apple posts its reply here (response_mode=form_post); the relay hands the id_token to the
        // app's loopback listener, whose port is the part of state after the last ':'.
        app.MapMethods("/api/accounts/apple/callback/", ["GET", "POST"], async (HttpRequest req) =>
        {
            string? state, idToken;
            if (req.HasFormContentType)
            {
                var form = await req.ReadFormAsync();
                state = form["state"].FirstOrDefault();
                idToken = form["id_token"].FirstOrDefault();
            }
            else
            {
                state = req.Query["state"].FirstOrDefault();
                idToken = req.Query["id_token"].FirstOrDefault();
            }
            var colon = state?.LastIndexOf(':') ?? -1;
            if (colon < 0 || !int.TryParse(state![(colon + 1)..], out var port) || port is <= 0 or > 65535)
                return Results.Json(new { detail = "Invalid state." }, statusCode: 400);
            if (string.IsNullOrEmpty(idToken))
                return Results.Json(new { detail = "No id_token received from Apple." }, statusCode: 400);
            return Results.Redirect($"http://127.0.0.1:{port}/callback/?id_token={Uri.EscapeDataString(idToken)}");
        });

        app.MapPost("/feedback", async (HttpRequest req) =>
        {
            var email = AuthenticatedEmail(req);
            if (email == null) return Unauthorized(req);
            if (!req.HasFormContentType)
                return Results.Json(new { detail = "Expected multipart/form-data." }, statusCode: 415);
            var form = await req.ReadFormAsync();

            var type = form["type"].FirstOrDefault();
            var content = form["content"].FirstOrDefault() ?? "";
            var deviceName = form["device_name"].FirstOrDefault() ?? "";
            var errors = new Dictionary<string, string[]>();
            if (type != null && !FeedbackTypes.Contains(type)) errors["type"] = [$"\"{type}\" is not a valid choice."];
            if (content.Trim().Length == 0) errors["content"] = ["This field is required."];
            else if (content.Length > 1000) errors["content"] = ["Ensure this field has no more than 1000 characters."];
            if (deviceName.Trim().Length == 0) errors["device_name"] = ["This field is required."];
            var files = form.Files.GetFiles("images");
            if (files.Count > 2) errors["images"] = ["At most 2 images are allowed."];
            else if (files.Any(f => f.Length > 5 * 1024 * 1024)) errors["images"] = ["Each image must be 5 MB or smaller."];
            if (errors.Count > 0) return Results.Json(errors, statusCode: 400);

            var images = new List<FeedbackImage>();
            foreach (var file in files)
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                images.Add(new FeedbackImage(file.FileName, file.ContentType, ms.ToArray()));
            }

            FeedbackSubmission submission;
            lock (_accountLock)
            {
                submission = new FeedbackSubmission(_feedback.Count + 1, email, type ?? "other", content, deviceName,
                    form["app_version"].FirstOrDefault(), images, DateTime.UtcNow);
                _feedback.Add(submission);
            }
            return Results.Json(new
            {
                id = submission.Id,
                type = submission.Type,
                content = submission.Content,
                created_at = submission.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            }, statusCode: 201);
        });

        app.MapPost("/api/devices/upload/", async (HttpRequest req) =>
        {
            if (AuthenticatedEmail(req) == null) return Unauthorized(req);
            using var reader = new StreamReader(req.Body, Encoding.UTF8);
            var raw = await reader.ReadToEndAsync();
            try
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind != JsonValueKind.Object || Str(doc.RootElement, "device_name") is not { Length: > 0 })
                    return Results.Json(new { device_name = new[] { "This field is required." } }, statusCode: 400);
            }
            catch (JsonException)
            {
                return Results.Json(new { detail = "JSON parse error." }, statusCode: 400);
            }
            int id;
            lock (_accountLock)
            {
                _deviceUploads.Add(raw);
                id = _deviceUploads.Count;
            }
            return Results.Json(new { id, detail = "Device info received." }, statusCode: 201);
        });
    }

    /// <summary>
    /// Signs in (creating the account on first use) with the e-mail, or else the subject, in the
    /// identity token's payload.
    /// </summary>
    private IResult SignInWithIdentityToken(string? jwt)
    {
        string? email = null;
        try
        {
            var parts = jwt?.Split('.') ?? [];
            if (parts.Length >= 2)
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
                email = Str(doc.RootElement, "email") ?? Str(doc.RootElement, "sub");
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { }
        if (string.IsNullOrEmpty(email))
            return Results.Json(new { detail = "Invalid identity token." }, statusCode: 400);

        lock (_accountLock)
        {
            if (!_accounts.TryGetValue(email, out var account))
                _accounts[email] = account = new Account { Email = email };
            return Results.Json(IssueToken(account));
        }
    }

    // Called under _accountLock.
    private object IssueToken(Account account)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        _tokens[token] = account.Email;
        return new { token, user = new { email = account.Email } };
    }

    /// <summary>The account behind "Authorization: Token x" (or "Bearer x"), if this server issued x.</summary>
    private string? AuthenticatedEmail(HttpRequest req)
    {
        var header = req.Headers.Authorization.ToString();
        var space = header.IndexOf(' ');
        if (space < 0) return null;
        var scheme = header[..space];
        if (!scheme.Equals("Token", StringComparison.OrdinalIgnoreCase) && !scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
            return null;
        lock (_accountLock) return _tokens.GetValueOrDefault(header[(space + 1)..].Trim());
    }

    private static IResult Unauthorized(HttpRequest req) =>
        Results.Json(new
        {
            detail = req.Headers.Authorization.Count == 0 ? "Authentication credentials were not provided." : "Invalid token.",
        }, statusCode: 401);

    private static void SetPassword(Account account, string password)
    {
        account.Salt = RandomNumberGenerator.GetBytes(16);
        account.PasswordHash = HashPassword(password, account.Salt);
    }

    private static bool CheckPassword(Account account, string password) =>
        account.PasswordHash != null
        && CryptographicOperations.FixedTimeEquals(account.PasswordHash, HashPassword(password, account.Salt!));

    private static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    private static async Task<JsonElement> ReadJsonAsync(HttpRequest req)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
