namespace Elvilia.Domain.Entities;

/// <summary>
/// Links a referrer to a referred user through the code text used, with status and times it
/// qualified and was rewarded.
/// </summary>
public class ReferralConversion
{
    public long Id { get; set; }
    public Guid ReferrerUserId { get; set; }
    public Guid ReferredUserId { get; set; }
    public string ReferralCode { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public Guid? FirstBookingId { get; set; }
    public DateTime? QualifiedAt { get; set; }
    public DateTime? RewardedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
