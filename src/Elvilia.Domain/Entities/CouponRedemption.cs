namespace Elvilia.Domain.Entities;

/// <summary>
/// One user's use of a coupon, with a text status.
/// </summary>
public class CouponRedemption
{
    public long Id { get; set; }
    public long CouponId { get; set; }
    public Guid UserId { get; set; }
    public string Status { get; set; } = string.Empty;
}
