/*
 * Holds an offline payment form: amount, currency, optional booking and transfer details, and an
 * evidence file.
 */
using Microsoft.AspNetCore.Http;

namespace Elvilia.Api.Contracts.Forms;

public class CreateOfflinePaymentUploadFormRequest
{
    public Guid? BookingId { get; set; }
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
    /// <summary>
    /// Stays "wallet_topup" when the form omits it.
    /// </summary>
    public string RequestType { get; set; } = "wallet_topup";
    public string? TransferReference { get; set; }
    public string? BankName { get; set; }
    public DateTime? TransferredAt { get; set; }
    public string? Notes { get; set; }
    public IFormFile? EvidenceFile { get; set; }
}
