/*
 * Bodies for creating and updating a coupon, and for previewing a code against an amount in a
 * currency.
 */
namespace Elvilia.Application.Coupons.Requests;

public class CreateCouponRequest
{
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string DiscountType { get; set; } = string.Empty;
    public decimal DiscountValue { get; set; }
    public decimal? MaxDiscountAmount { get; set; }
    public decimal? MinOrderAmount { get; set; }
    public int? CurrencyId { get; set; }
    public DateTime? StartsAt { get; set; }
    public DateTime? EndsAt { get; set; }
    public int? MaxRedemptions { get; set; }
    /// <summary>
    /// When omitted from the JSON, PerUserLimit is 0 and both FirstBookingOnly and IsActive are
    /// false.
    /// </summary>
    public int PerUserLimit { get; set; }
    public bool FirstBookingOnly { get; set; }
    public bool IsActive { get; set; }
}

// CouponService.ValidateCouponRequest(CreateCouponRequest) is also called with an UpdateCouponRequest
public class UpdateCouponRequest : CreateCouponRequest
{
}

public class CouponPreviewRequest
{
    /// <summary>
    /// Code is nullable, so a preview can arrive without one.
    /// </summary>
    public string? Code { get; set; }
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
}
