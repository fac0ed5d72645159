namespace Elvilia.Domain.Entities;

/// <summary>
/// Referral code owned by a user, with an active flag and timestamps.
/// </summary>
public class ReferralCode
{
    public long Id { get; set; }
    public Guid UserId { get; set; }
    public string Code { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
