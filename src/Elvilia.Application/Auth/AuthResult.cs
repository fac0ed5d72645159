/*
 * Token pair returned by sign-up, login and refresh, with a separate expiry for each token.
 */
namespace Elvilia.Application.Auth;

public record AuthResult(string AccessToken, DateTimeOffset AccessExpires, string RefreshToken, DateTimeOffset RefreshExpires);
