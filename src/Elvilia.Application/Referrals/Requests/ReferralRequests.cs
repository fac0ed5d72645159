/*
 * Request bodies for referrals: one carries a code a user claims, the other mirrors the editable
 * fields of ReferralCommissionConfig.
 */
namespace Elvilia.Application.Referrals.Requests;

public class ClaimReferralCodeRequest
{
    public string? Code { get; set; }
}

public class UpdateReferralCommissionConfigRequest
{
    public bool IsActive { get; set; }
    public string CommissionType { get; set; } = string.Empty;
    public decimal CommissionValue { get; set; }
    public int? FixedCurrencyId { get; set; }
    public decimal? MaxCommissionAmount { get; set; }
    public bool FirstCompletedBookingOnly { get; set; }
    public int HoldHours { get; set; }
}
