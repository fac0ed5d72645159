/*
 * Commission owed to a referrer for a referred user's booking, with amount, currency, a free-text
 * Status and review and payment timestamps.
 */
namespace Elvilia.Domain.Entities;

public class CommissionLedger
{
    public long Id { get; set; }
    public Guid ReferrerUserId { get; set; }
    public Guid ReferredUserId { get; set; }
    /// <summary>
    /// Nullable, so an entry can exist with no linked ReferralConversion.
    /// </summary>
    public long? ReferralConversionId { get; set; }
    public Guid BookingId { get; set; }
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public Guid? ReviewedBy { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
