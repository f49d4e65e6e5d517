namespace MELLEBEX.Services;

/// <summary>
/// What Sign in with Apple hands back: the authorization code and, when present, the identity
/// token (a JWT) and the user details from the account token endpoint. AuthManager signs in with
/// IdentityToken.
/// </summary>
public sealed class AppleCredential
{
    public string AuthorizationCode { get; init; } = "";
    public string? IdentityToken { get; init; }
    public string? UserId { get; init; }
    public string? Email { get; init; }
    public string? GivenName { get; init; }
    public string? FamilyName { get; init; }
}
