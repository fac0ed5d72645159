namespace Elvilia.Domain.Entities;

/// <summary>
/// Refresh token row holding a hash rather than the token itself, its expiry, and revocation time,
/// IPs and replacing token.
/// </summary>
public class RefreshToken
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string TokenHash { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedByIp { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public string? RevokedByIp { get; set; }
    public string? ReplacedByToken { get; set; }
    public AppUser User { get; set; } = null!;
}
