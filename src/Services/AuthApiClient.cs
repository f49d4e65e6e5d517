using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MELLEBEX.Models;

namespace MELLEBEX.Services;

/// <summary>
/// /api/accounts/*：
///   POST login/, register/, google/, apple/, password/forgot/, password/reset/, password/change/
/// A non-success reply throws an Exception whose message is built from the server's error body,
/// so the pages can show ex.Message as it is.
/// </summary>
public static class AuthApiClient
{
    // 共用 HttpClient
    private static readonly HttpClient Http = ApiHttp.Create();

    public static Task<AuthResponse> LoginAsync(string email, string password) =>
        PostAsync<AuthResponse>("/api/accounts/login/", new { email, password });

    public static Task RegisterAsync(string email, string password, string? phone, string? address) =>
        PostAsync("/api/accounts/register/", new { email, password, phone, address });

    public static Task<AuthResponse> GoogleAuthAsync(string idToken) =>
        PostAsync<AuthResponse>("/api/accounts/google/", new { id_token = idToken });

    public static Task<AuthResponse> AppleAuthAsync(string identityToken) =>
        PostAsync<AuthResponse>("/api/accounts/apple/", new { identity_token = identityToken });

    public static Task<ForgotPasswordResponse> ForgotPasswordAsync(string email) =>
        PostAsync<ForgotPasswordResponse>("/api/accounts/password/forgot/", new { email });

    public static Task ResetPasswordAsync(string email, string code, string newPassword) =>
        PostAsync("/api/accounts/password/reset/", new { email, code, new_password = newPassword });

    public static Task ChangePasswordAsync(string token, string oldPassword, string newPassword) =>
        PostAsync("/api/accounts/password/change/",
            new { current_password = oldPassword, new_password = newPassword }, token);

    private static async Task<T> PostAsync<T>(string path, object body, string? token = null)
    {
        var raw = await PostAsync(path, body, token);
        // A literal null body deserializes to null and is reported like an empty reply.
        return JsonSerializer.Deserialize<T>(raw)
               ?? throw new Exception("Empty response from the server.");
    }

    private static async Task<string> PostAsync(string path, object body, string? token = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, AppConfig.ApiBaseUrl + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Token", token);

        using var resp = await Http.SendAsync(req);
        var raw = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new Exception(BuildErrorMessage((int)resp.StatusCode, raw));
        return raw;
    }

    /// <summary>
    /// {"detail":"x"} and {"non_field_errors":["x"]} give "x"; {"field":["x"]} gives "field: x".
    /// Several messages are joined with "; ". A body that is not a JSON object gives "HTTP {code}".
    /// </summary>
    private static string BuildErrorMessage(int statusCode, string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var messages = new List<string>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var values = prop.Value.ValueKind == JsonValueKind.Array
                    ? prop.Value.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString())
                    : new[] { prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.ToString() };
                foreach (var value in values.Where(v => v.Length > 0))
                {
                    messages.Add(prop.Name is "detail" or "non_field_errors" ? value : $"{prop.Name}: {value}");
                }
            }
            if (messages.Count > 0) return string.Join("; ", messages);
        }
        catch { /* not JSON, or its root is not an object */ }
        return $"HTTP {statusCode}";
    }
}
