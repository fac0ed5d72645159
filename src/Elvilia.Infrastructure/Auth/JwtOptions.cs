/*
 * Holds JWT settings under the Jwt section name: issuer, audience, key, and token lifetimes
 * defaulting to 15 minutes and 30 days.
 */
namespace Elvilia.Infrastructure.Auth;

public class JwtOptions
{
    public const string SectionName = "Jwt";
    public string Issuer { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public int AccessTokenMinutes { get; set; } = 15;
    public int RefreshTokenDays { get; set; } = 30;
}
