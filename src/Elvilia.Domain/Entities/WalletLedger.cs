namespace Elvilia.Domain.Entities;

/// <summary>
/// Wallet entry for a user with text entry and source types, amount, currency, optional booking and
/// JSON metadata stored as text.
/// </summary>
public class WalletLedger
{
    public long Id { get; set; }
    public Guid UserId { get; set; }
    public Guid? BookingId { get; set; }
    public string EntryType { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
    public string? MetadataJson { get; set; }
    public DateTime CreatedAt { get; set; }
}
