using System.Text.Json.Serialization;

namespace MELLEBEX.Models;

/// <summary>
/// Reply of the login, Google and Apple sign-in endpoints: the session token and its user.
/// </summary>
public class AuthResponse
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("user")]
    public AuthUser? User { get; set; }
}

/// <summary>
/// Reply of the forgot-password endpoint; Message is the server's confirmation text.
/// </summary>
public class ForgotPasswordResponse
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}
