/*
 * Shapes coupons for clients: a full coupon record, a page of them, and the outcome of trying a
 * code against an amount.
 */
namespace Elvilia.Application.Coupons.DTOs;

public class CouponDto
{
    public long Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// DiscountType is a plain string, so the code that reads it decides which types exist.
    /// </summary>
    public string DiscountType { get; set; } = string.Empty;
    public decimal DiscountValue { get; set; }
    public decimal? MaxDiscountAmount { get; set; }
    public decimal? MinOrderAmount { get; set; }
    /// <summary>
    /// CurrencyId, StartsAt, EndsAt and MaxRedemptions are nullable, so a coupon can leave each of
    /// these limits unset.
    /// </summary>
    public int? CurrencyId { get; set; }
    public DateTime? StartsAt { get; set; }
    public DateTime? EndsAt { get; set; }
    public int? MaxRedemptions { get; set; }
    public int PerUserLimit { get; set; }
    public bool FirstBookingOnly { get; set; }
    public bool IsActive { get; set; }
    public Guid CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class PagedCouponDto
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int Total { get; set; }
    public List<CouponDto> Items { get; set; } = new List<CouponDto>();
}

/// <summary>
/// IsValid and Message report whether the code applies. OriginalAmount, DiscountAmount and
/// FinalAmount are the figures for the requested amount in CurrencyId.
/// </summary>
public class CouponPreviewDto
{
    public bool IsValid { get; set; }
    public string Message { get; set; } = string.Empty;
    public long? CouponId { get; set; }
    public string? CouponCode { get; set; }
    public decimal OriginalAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal FinalAmount { get; set; }
    public int CurrencyId { get; set; }
}
