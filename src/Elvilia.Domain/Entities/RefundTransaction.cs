namespace Elvilia.Domain.Entities;

/// <summary>
/// Refund against a booking with amount, currency, text status, reason, evidence link, the creating
/// user and an optional approver.
/// </summary>
public class RefundTransaction
{
    public long Id { get; set; }
    public Guid BookingId { get; set; }
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public string? EvidenceUrl { get; set; }
    public Guid CreatedBy { get; set; }
    public Guid? ApprovedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
