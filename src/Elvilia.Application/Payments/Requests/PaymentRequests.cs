/*
 * Bodies a user sends to submit an offline payment, and bodies an admin sends to review one.
 */
namespace Elvilia.Application.Payments.Requests;

public class CreateOfflinePaymentRequest
{
    public Guid? BookingId { get; set; }
    public string? RequestType { get; set; }
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
    public string? TransferReference { get; set; }
    public string? BankName { get; set; }
    public DateTime? TransferredAt { get; set; }
    public string? EvidenceUrl { get; set; }
    public string? Notes { get; set; }
}

public class ReviewOfflinePaymentRequest
{
    /// <summary>
    /// Action is a free-form string, and this type does not restrict it to fixed values.
    /// </summary>
    public string? Action { get; set; }
    public string? AdminNotes { get; set; }
}
