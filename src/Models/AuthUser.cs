using System.Text.Json.Serialization;

namespace MELLEBEX.Models;

/// <summary>
/// The signed-in user as the account server returns it. AuthManager keeps it as JSON in the
/// "auth_user" setting and compares instances by reference.
/// </summary>
public class AuthUser
{
    [JsonPropertyName("email")]
    public string? Email { get; set; }
}
