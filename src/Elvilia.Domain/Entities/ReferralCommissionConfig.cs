namespace Elvilia.Domain.Entities;

/// <summary>
/// Referral commission settings: text type and value, optional fixed currency and cap, a
/// first-booking-only switch, a hold period in hours and the last editor.
/// </summary>
public class ReferralCommissionConfig
{
    public long Id { get; set; }
    public bool IsActive { get; set; }
    public string CommissionType { get; set; } = string.Empty;
    public decimal CommissionValue { get; set; }
    public int? FixedCurrencyId { get; set; }
    public decimal? MaxCommissionAmount { get; set; }
    public bool FirstCompletedBookingOnly { get; set; }
    public int HoldHours { get; set; }
    public Guid? UpdatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
