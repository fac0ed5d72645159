namespace Elvilia.Domain.Entities;

/// <summary>
/// Payment for a booking, naming both customer and professional, with amount, currency, a text
/// status, provider name, optional provider reference and evidence link.
/// </summary>
public class PaymentTransaction
{
    public long Id { get; set; }
    public Guid BookingId { get; set; }
    public Guid CustomerId { get; set; }
    public Guid ProfessionalId { get; set; }
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string? ProviderReference { get; set; }
    public string? EvidenceUrl { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
