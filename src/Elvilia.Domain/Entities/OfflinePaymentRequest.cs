/*
 * A user's report of a payment made by transfer rather than through a provider, holding the
 * reported transfer details, an evidence link and an admin review trail.
 */
namespace Elvilia.Domain.Entities;

public class OfflinePaymentRequest
{
    public long Id { get; set; }
    public Guid UserId { get; set; }
    /// <summary>
    /// Nullable, so a request need not belong to a booking.
    /// </summary>
    public Guid? BookingId { get; set; }
    public string RequestType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string SourceChannel { get; set; } = string.Empty;
    public string? TransferReference { get; set; }
    public string? BankName { get; set; }
    public DateTime? TransferredAt { get; set; }
    public string? EvidenceUrl { get; set; }
    public string? Notes { get; set; }
    public string? AdminNotes { get; set; }
    public Guid? ReviewedBy { get; set; }
    public DateTime? ReviewedAt { get; set; }
    /// <summary>
    /// Nullable link to a PaymentTransaction row, empty until one is tied to this request.
    /// </summary>
    public long? PaymentTransactionId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
