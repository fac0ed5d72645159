/*
 * Creates access tokens from a user and role names, and refresh tokens that come back with an
 * expiry and a TokenHash string.
 */
using Elvilia.Domain.Entities;

namespace Elvilia.Application.Auth;

public interface ITokenService
{
    (string Token, DateTimeOffset ExpiresAt) CreateAccessToken(AppUser user, IEnumerable<string> roles);
    (string Token, DateTimeOffset ExpiresAt, string TokenHash) CreateRefreshToken();
}
