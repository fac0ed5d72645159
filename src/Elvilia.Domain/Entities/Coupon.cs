namespace Elvilia.Domain.Entities;

/// <summary>
/// Discount coupon definition: type and value, optional discount cap and minimum order amount, an
/// optional validity window and redemption limits.
/// </summary>
public class Coupon
{
    public long Id { get; set; }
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
    /// <summary>
    /// Nullable total limit, while PerUserLimit is a plain int with no null case.
    /// </summary>
    public int? MaxRedemptions { get; set; }
    public int PerUserLimit { get; set; }
    public bool FirstBookingOnly { get; set; }
    public bool IsActive { get; set; }
    public Guid CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
