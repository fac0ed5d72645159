/*
 * Referral read shapes: a user's own code, conversions that link a referrer to a referred user,
 * commission ledger entries per booking, and the commission configuration. The list shapes share
 * the Page, PageSize, Total and Items layout, with Items starting empty.
 */
namespace Elvilia.Application.Referrals.DTOs;

public class MyReferralCodeDto
{
    public string Code { get; set; } = string.Empty;
    public string? ShareLink { get; set; }
    public bool IsActive { get; set; }
}

public class ReferralConversionDto
{
    public long Id { get; set; }
    public Guid ReferrerUserId { get; set; }
    public string? ReferrerName { get; set; }
    public string? ReferrerEmail { get; set; }
    public Guid ReferredUserId { get; set; }
    public string? ReferredName { get; set; }
    public string? ReferredEmail { get; set; }
    public string ReferralCode { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// FirstBookingId, QualifiedAt and RewardedAt are all nullable, and this type does not tie them
    /// to Status.
    /// </summary>
    public Guid? FirstBookingId { get; set; }
    public DateTime? QualifiedAt { get; set; }
    public DateTime? RewardedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class PagedReferralConversionDto
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int Total { get; set; }
    public List<ReferralConversionDto> Items { get; set; } = new List<ReferralConversionDto>();
}

public class CommissionLedgerDto
{
    public long Id { get; set; }
    public Guid ReferrerUserId { get; set; }
    public string? ReferrerName { get; set; }
    public string? ReferrerEmail { get; set; }
    public Guid ReferredUserId { get; set; }
    public string? ReferredName { get; set; }
    public string? ReferredEmail { get; set; }
    /// <summary>
    /// This is a nullable long that matches ReferralConversionDto.Id, so a ledger entry can exist
    /// without a linked conversion, while BookingId is non-nullable.
    /// </summary>
    public long? ReferralConversionId { get; set; }
    public Guid BookingId { get; set; }
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
    /// <summary>
    /// Status is a plain string here too, and ReviewedAt and PaidAt are recorded as separate
    /// nullable timestamps.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public Guid? ReviewedBy { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class PagedCommissionLedgerDto
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int Total { get; set; }
    public List<CommissionLedgerDto> Items { get; set; } = new List<CommissionLedgerDto>();
}

public class ReferralCommissionConfigDto
{
    public long Id { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// CommissionType is a free string rather than an enum, and this type does not constrain
    /// CommissionValue by it.
    /// </summary>
    public string CommissionType { get; set; } = string.Empty;
    public decimal CommissionValue { get; set; }
    public int? FixedCurrencyId { get; set; }
    public decimal? MaxCommissionAmount { get; set; }
    public bool FirstCompletedBookingOnly { get; set; }
    /// <summary>
    /// HoldHours is a plain int, and this type sets no range on it.
    /// </summary>
    public int HoldHours { get; set; }
    public Guid? UpdatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
