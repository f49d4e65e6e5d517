/*
 * Keeps the app's sign-in session in one shared instance. It stores the token, the serialized user
 * and the provider name as string entries in a JSON dictionary file under local application data.
 * Each sign-in method awaits an AuthApiClient call and passes the response to Persist, which
 * writes the three entries and then updates CurrentUser and IsAuthenticated so that listeners get
 * change notifications. The constructor's Restore call rebuilds that in-memory state from the
 * file. Every setting read or write reopens the whole file, and file errors are swallowed, so a
 * failed write can leave the in-memory state ahead of the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using MELLEBEX.Models;

namespace MELLEBEX.Services
{
    public class AuthManager : INotifyPropertyChanged
    {
        // ── 偏好設置鍵名 ─────────────────────────────────────────────────
        private const string TokenKey    = "auth_token";
        /// <summary>
        /// The keys under which the user JSON and the provider name ("email", "google" or "apple")
        /// are stored.
        /// </summary>
        private const string UserKey     = "auth_user";
        private const string ProviderKey = "auth_provider";

        // ── 本地存儲 ─────────────────────────────────────────────────────
        private static readonly string SettingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MELLEBEX");
        /// <summary>
        /// One flat string-to-string dictionary for all settings; each read or write loads and
        /// rewrites the whole file.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(
            SettingsFolder, "settings.json");

        /// <summary>
        /// Used only when reading, so keys and user properties match regardless of case; Persist
        /// writes the user with the default serializer options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        // ── Singleton ────────────────────────────────────────────────────
        // Declared after the static fields above: they initialise in order, and the
        // constructor's Restore reads them.
        public static AuthManager Instance { get; } = new();

        // ── 公開狀態 ─────────────────────────────────────────────────────
        public string? Token    => GetSetting(TokenKey);
        /// <summary>
        /// Token and Provider are not cached: each access rereads the file, and each returns null
        /// if the file is missing, unreadable or lacks the key.
        /// </summary>
        public string? Provider => GetSetting(ProviderKey);

        private bool _isAuthenticated;
        public bool IsAuthenticated
        {
            get => _isAuthenticated;
            // Goes through SetField, so PropertyChanged fires only when the value actually
            // changes.
            private set => SetField(ref _isAuthenticated, value);
        }

        private AuthUser? _currentUser;
        public AuthUser? CurrentUser
        {
            get => _currentUser;
            private set => SetField(ref _currentUser, value);
        }

        // ── Construction ─────────────────────────────────────────────────
        private AuthManager() { Restore(); }

        // ═════════════════════════════════════════════════════════════════
        // 公開 API
        // ═════════════════════════════════════════════════════════════════

        /// <summary>A：Email 登入</summary>
        public async Task LoginAsync(string email, string password)
        {
            // A failed API call throws out of this method before Persist runs, so the stored
            // session stays as it was.
            var response = await AuthApiClient.LoginAsync(email, password);
            Persist(response, "email");
        }

        /// <summary>A：Email 註冊 + 自動登入</summary>
        public async Task RegisterAsync(string email, string password, string? phone, string? address)
        {
            // Empty optional fields are sent as null rather than as empty strings.
            await AuthApiClient.RegisterAsync(email, password,
                string.IsNullOrEmpty(phone)   ? null : phone,
                string.IsNullOrEmpty(address) ? null : address);
            // Registration and login are separate calls, so if the login fails the account exists
            // but no session is stored.
            await LoginAsync(email, password);
        }

        /// <summary>B：Google 登入</summary>
        public async Task SignInWithGoogleAsync(string idToken)
        {
            var response = await AuthApiClient.GoogleAuthAsync(idToken);
            Persist(response, "google");
        }

        /// <summary>C：Apple 登入</summary>
        public async Task SignInWithAppleAsync(AppleCredential credential)
        {
            // A missing Apple identity token fails here, before any server call.
            var token = credential.IdentityToken
                ?? throw new Exception("Identity token not received from Apple.");
            var response = await AuthApiClient.AppleAuthAsync(token);
            Persist(response, "apple");
        }

        /// <summary>F：忘記密碼 — 發送驗證碼</summary>
        public async Task<string> SendPasswordResetCodeAsync(string email)
        {
            var response = await AuthApiClient.ForgotPasswordAsync(email);
            // Only the server's message text is passed back to the caller.
            return response.Message;
        }

        /// <summary>G：重置密碼（使用驗證碼）</summary>
        public Task ResetPasswordAsync(string email, string code, string newPassword)
            => AuthApiClient.ResetPasswordAsync(email, code, newPassword);

        /// <summary>H：已登入 — 變更密碼</summary>
        public async Task ChangePasswordAsync(string oldPassword, string newPassword)
        {
            // Token is read from the file here and again on the next line.
            if (string.IsNullOrEmpty(Token))
                throw new InvalidOperationException("尚未登入，無法變更密碼。");
            await AuthApiClient.ChangePasswordAsync(Token, oldPassword, newPassword);
        }

        /// <summary>登出</summary>
        public void Logout()
        {
            // Each removal is its own read-modify-write of the settings file.
            RemoveSetting(TokenKey);
            RemoveSetting(UserKey);
            RemoveSetting(ProviderKey);
            // The in-memory state is cleared even if the file removals failed silently.
            CurrentUser     = null;
            IsAuthenticated = false;
        }

        // ═════════════════════════════════════════════════════════════════
        // 私有輔助
        // ═════════════════════════════════════════════════════════════════

        private void Restore()
        {
            // The token alone decides IsAuthenticated; the stored user is optional.
            var token = GetSetting(TokenKey);
            if (!string.IsNullOrEmpty(token))
            {
                IsAuthenticated = true;
                var userJson = GetSetting(UserKey);
                if (!string.IsNullOrEmpty(userJson))
                {
                    // If the user JSON is corrupt, the session stays authenticated with
                    // CurrentUser null.
                    try { CurrentUser = JsonSerializer.Deserialize<AuthUser>(userJson, JsonOptions); }
                    catch { /* 解析失敗不影響登入狀態 */ }
                }
            }
        }

        /// <summary>
        /// The file is written first, then the properties are set. A swallowed write error still
        /// marks the session as signed in for this run.
        /// </summary>
        private void Persist(AuthResponse response, string provider)
        {
            SaveSetting(TokenKey,    response.Token);
            SaveSetting(UserKey,     JsonSerializer.Serialize(response.User));
            SaveSetting(ProviderKey, provider);
            CurrentUser     = response.User;
            IsAuthenticated = true;
        }

        // 讀取 settings.json 整份 dict
        private static Dictionary<string, string>? ReadSettings()
        {
            // A missing file gives null; read or parse errors propagate to the caller's catch.
            if (!File.Exists(SettingsFile)) return null;
            var json = File.ReadAllText(SettingsFile);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json, JsonOptions);
        }

        /// <summary>
        /// Returns null for a missing file, a missing key or any read or parse error.
        /// </summary>
        private static string? GetSetting(string key)
        {
            try
            {
                var dict = ReadSettings();
                if (dict != null && dict.TryGetValue(key, out var value)) return value;
            }
            catch { /* 靜默失敗 */ }
            return null;
        }

        /// <summary>
        /// Merges one key into the existing dictionary. If the current file cannot be parsed,
        /// ReadSettings throws and nothing is written, so the file is not replaced.
        /// </summary>
        private static void SaveSetting(string key, string? value)
        {
            try
            {
                Directory.CreateDirectory(SettingsFolder);
                var dict = ReadSettings() ?? new();
                dict[key] = value!;
                File.WriteAllText(SettingsFile,
                    JsonSerializer.Serialize(dict));
            }
            catch { /* 靜默失敗 */ }
        }

        /// <summary>
        /// The file is rewritten only when the key was actually present.
        /// </summary>
        private static void RemoveSetting(string key)
        {
            try
            {
                var dict = ReadSettings();
                if (dict != null && dict.Remove(key))
                    File.WriteAllText(SettingsFile,
                        JsonSerializer.Serialize(dict));
            }
            catch { /* 靜默失敗 */ }
        }

        // ─ INotifyPropertyChanged ────────────────────────────────────────
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// For example, setting IsAuthenticated to true twice raises the event once;
        /// CallerMemberName supplies the property name.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }
}
