/*
 * Issues the tokens of a login: a signed JWT access token for a user and its roles, and a random
 * refresh token returned with its TokenHasher hash. Both lifetimes come from JwtOptions, read once
 * in the constructor, so option changes after construction are not seen.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Elvilia.Application.Auth;
using Elvilia.Domain.Entities;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Elvilia.Infrastructure.Auth;

public class JwtTokenService : ITokenService
{
    private readonly JwtOptions _options;

    public JwtTokenService(IOptions<JwtOptions> options)
    {
        _options = options.Value;
    }

    public (string Token, DateTimeOffset ExpiresAt) CreateAccessToken(AppUser user, IEnumerable<string> roles)
    {
        // The same instant is used for the exp claim and returned to the caller; an
        // AccessTokenMinutes of 0 gives a token that expires at once.
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(_options.AccessTokenMinutes);
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
            new(JwtRegisteredClaimNames.Email, user.Email ?? string.Empty)
        };
        // Each role becomes its own claim of type "role", so two roles give two claims.
        claims.AddRange(roles.Select(role => new Claim("role", role)));

        // The key string is UTF-8 encoded and used as the HMAC-SHA256 secret.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_options.Key));
        var token = new JwtSecurityToken(
            _options.Issuer,
            _options.Audience,
            claims,
            expires: expiresAt.UtcDateTime,
            signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));

        return (new JwtSecurityTokenHandler().WriteToken(token), expiresAt);
    }

    public (string Token, DateTimeOffset ExpiresAt, string TokenHash) CreateRefreshToken()
    {
        // 64 random bytes encode to an 88-character Base64 string; the caller receives both the
        // plain token and its hash.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        return (token, DateTimeOffset.UtcNow.AddDays(_options.RefreshTokenDays), TokenHasher.ComputeHash(token));
    }
}
