/*
 * Manages discount coupons stored through AppDbContext. Admins can list them with search and
 * paging, and can create or update them. Users can preview whether a code applies to an amount.
 * Create and update first run ValidateCouponRequest, then normalize fields the same way: the code
 * is uppercased, the discount type lowercased, dates pass through EnsureUtcOrNull and the per-user
 * limit falls back to 1. Both then re-read the saved row through MapDtoExpr. Preview only reads.
 * It throws for malformed input but reports business-rule failures as an invalid result carrying a
 * message.
 */
using Elvilia.Application.Coupons;
using Elvilia.Application.Coupons.DTOs;
using Elvilia.Application.Coupons.Requests;
using Elvilia.Application.Exceptions;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Coupons;

public class CouponService(AppDbContext db) : ICouponService
{
    private readonly AppDbContext _db = db;

    public async Task<PagedCouponDto> GetAdminCouponsAsync(
        string? search,
        bool? isActive,
        int page,
        int pageSize,
        CancellationToken ct)
    {
        // Clamps paging input: page 0 becomes 1, pageSize -3 becomes 20 and pageSize 500 becomes
        // 200.
        page = page <= 0 ? 1 : page;
        pageSize = pageSize <= 0 ? 20 : Math.Min(pageSize, 200);

        var q = _db.Coupons.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both the term and the stored Code and Title are uppercased, so "sum" matches a code
            // "SUMMER10" or a title "Summer sale".
            var term = search.Trim().ToUpperInvariant();
            q = q.Where(x => x.Code.ToUpper().Contains(term) || x.Title.ToUpper().Contains(term));
        }
        if (isActive.HasValue)
            q = q.Where(x => x.IsActive == isActive.Value);

        // Counted before Skip/Take, so Total is the number of all matching coupons, not just those
        // on this page.
        var total = await q.CountAsync(ct);
        // Newest first; with page 3 and pageSize 20 the query skips 40 rows and returns rows 41 to
        // 60.
        var items = await q.OrderByDescending(x => x.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(MapDtoExpr())
            .ToListAsync(ct);

        return new PagedCouponDto
        {
            Page = page,
            PageSize = pageSize,
            Total = total,
            Items = items,
        };
    }

    public async Task<CouponDto> CreateAsync(Guid adminId, CreateCouponRequest request, CancellationToken ct)
    {
        ValidateCouponRequest(request);
        // Stored codes are kept uppercase and trimmed, so " summer10 " and "SUMMER10" are treated
        // as the same code by the duplicate check and by PreviewAsync.
        var code = request.Code.Trim().ToUpperInvariant();
        var duplicate = await _db.Coupons.AnyAsync(x => x.Code == code, ct);
        if (duplicate)
            throw new AppException(409, "Ya existe un cupon con ese codigo.");

        var now = DateTime.UtcNow;
        var entity = new Coupon
        {
            Code = code,
            Title = request.Title.Trim(),
            Description = request.Description?.Trim(),
            DiscountType = request.DiscountType.Trim().ToLowerInvariant(),
            DiscountValue = request.DiscountValue,
            MaxDiscountAmount = request.MaxDiscountAmount,
            MinOrderAmount = request.MinOrderAmount,
            CurrencyId = request.CurrencyId,
            StartsAt = EnsureUtcOrNull(request.StartsAt),
            EndsAt = EnsureUtcOrNull(request.EndsAt),
            MaxRedemptions = request.MaxRedemptions,
            PerUserLimit = request.PerUserLimit <= 0 ? 1 : request.PerUserLimit,
            FirstBookingOnly = request.FirstBookingOnly,
            IsActive = request.IsActive,
            CreatedBy = adminId,
            CreatedAt = now,
            UpdatedAt = now,
        };

        _db.Coupons.Add(entity);
        await _db.SaveChangesAsync(ct);

        // Re-reads the inserted row by its generated Id through the shared projection, so the
        // result has the same shape as list items.
        return await _db.Coupons.AsNoTracking().Where(x => x.Id == entity.Id).Select(MapDtoExpr()).FirstAsync(ct);
    }

    public async Task<CouponDto> UpdateAsync(long id, UpdateCouponRequest request, CancellationToken ct)
    {
        ValidateCouponRequest(request);
        // Loaded with tracking, so the property assignments below are written by SaveChangesAsync.
        var entity = await _db.Coupons.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity == null)
            throw new AppException(404, "Cupon no encontrado.");

        var code = request.Code.Trim().ToUpperInvariant();
        // Excludes the coupon itself, so saving it with its unchanged code is not reported as a
        // conflict.
        var duplicate = await _db.Coupons.AnyAsync(x => x.Id != id && x.Code == code, ct);
        if (duplicate)
            throw new AppException(409, "Ya existe un cupon con ese codigo.");

        entity.Code = code;
        entity.Title = request.Title.Trim();
        entity.Description = request.Description?.Trim();
        entity.DiscountType = request.DiscountType.Trim().ToLowerInvariant();
        entity.DiscountValue = request.DiscountValue;
        entity.MaxDiscountAmount = request.MaxDiscountAmount;
        entity.MinOrderAmount = request.MinOrderAmount;
        entity.CurrencyId = request.CurrencyId;
        entity.StartsAt = EnsureUtcOrNull(request.StartsAt);
        entity.EndsAt = EnsureUtcOrNull(request.EndsAt);
        entity.MaxRedemptions = request.MaxRedemptions;
        entity.PerUserLimit = request.PerUserLimit <= 0 ? 1 : request.PerUserLimit;
        entity.FirstBookingOnly = request.FirstBookingOnly;
        entity.IsActive = request.IsActive;
        // CreatedBy and CreatedAt are left as they were; only UpdatedAt moves.
        entity.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
        return await _db.Coupons.AsNoTracking().Where(x => x.Id == id).Select(MapDtoExpr()).FirstAsync(ct);
    }

    public async Task<CouponPreviewDto> PreviewAsync(Guid userId, CouponPreviewRequest request, CancellationToken ct)
    {
        // Malformed input throws, while a well-formed request for an unusable coupon returns an
        // invalid preview instead.
        if (request.Amount <= 0)
            throw new AppException(400, "El monto debe ser mayor a cero.");

        // A null code becomes empty and is rejected with 400 rather than looked up.
        var code = (request.Code ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(code))
            throw new AppException(400, "El codigo de cupon es obligatorio.");

        // Exact match works because codes are always stored uppercased by CreateAsync and
        // UpdateAsync.
        var coupon = await _db.Coupons.AsNoTracking().FirstOrDefaultAsync(x => x.Code == code, ct);
        if (coupon == null)
            return InvalidPreview(request, "Cupon no encontrado.");

        if (!coupon.IsActive)
            return InvalidPreview(request, "Cupon inactivo.");

        // Both window edges are inclusive: a request exactly at StartsAt or EndsAt passes.
        var now = DateTime.UtcNow;
        if (coupon.StartsAt.HasValue && now < coupon.StartsAt.Value)
            return InvalidPreview(request, "Cupon aun no vigente.");
        if (coupon.EndsAt.HasValue && now > coupon.EndsAt.Value)
            return InvalidPreview(request, "Cupon vencido.");

        // A coupon with no CurrencyId applies to any currency.
        if (coupon.CurrencyId.HasValue && coupon.CurrencyId.Value != request.CurrencyId)
            return InvalidPreview(request, "Moneda no compatible con el cupon.");

        // An amount equal to MinOrderAmount qualifies; only a strictly smaller amount fails.
        if (coupon.MinOrderAmount.HasValue && request.Amount < coupon.MinOrderAmount.Value)
            return InvalidPreview(request, "No cumple el monto minimo para aplicar el cupon.");

        if (coupon.MaxRedemptions.HasValue)
        {
            // Only redemptions whose status is "applied" count; with MaxRedemptions 100 and 100
            // applied rows the coupon is exhausted.
            var globalRedemptions = await _db.CouponRedemptions.AsNoTracking()
                .CountAsync(x => x.CouponId == coupon.Id && x.Status == "applied", ct);
            if (globalRedemptions >= coupon.MaxRedemptions.Value)
                return InvalidPreview(request, "Cupon sin disponibilidad.");
        }

        // Counted for every coupon, with or without a global cap; with PerUserLimit 1, a single
        // applied redemption by this user blocks further use.
        var userRedemptions = await _db.CouponRedemptions.AsNoTracking()
            .CountAsync(x => x.CouponId == coupon.Id && x.UserId == userId && x.Status == "applied", ct);
        if (userRedemptions >= coupon.PerUserLimit)
            return InvalidPreview(request, "Ya alcanzaste el limite de uso de este cupon.");

        if (coupon.FirstBookingOnly)
        {
            // Any existing booking by this customer disqualifies, whatever its state.
            var hasBookings = await _db.Bookings.AsNoTracking().AnyAsync(x => x.CustomerId == userId, ct);
            if (hasBookings)
                return InvalidPreview(request, "Este cupon aplica solo en la primera reserva.");
        }

        var discount = CalculateDiscount(coupon, request.Amount);
        // Clamped so the final amount never goes below zero.
        var final = Math.Max(0m, request.Amount - discount);
        return new CouponPreviewDto
        {
            IsValid = true,
            Message = "Cupon valido.",
            CouponId = coupon.Id,
            CouponCode = coupon.Code,
            OriginalAmount = request.Amount,
            DiscountAmount = discount,
            FinalAmount = final,
            CurrencyId = request.CurrencyId,
        };
    }

    /// <summary>
    /// Builds a rejection that carries no coupon id or code, with zero discount and the final
    /// amount equal to the original.
    /// </summary>
    private static CouponPreviewDto InvalidPreview(CouponPreviewRequest request, string message)
        => new()
        {
            IsValid = false,
            Message = message,
            OriginalAmount = request.Amount,
            DiscountAmount = 0m,
            FinalAmount = request.Amount,
            CurrencyId = request.CurrencyId,
        };

    /// <summary>
    /// Computes the discount: "fixed" uses DiscountValue directly, and any other type is treated as
    /// a percentage. For 15 percent of 200 the result is 30, which becomes 25 if MaxDiscountAmount
    /// is 25. A fixed 50 on an amount of 30 is capped at 30.
    /// </summary>
    private static decimal CalculateDiscount(Coupon coupon, decimal amount)
    {
        decimal discount = coupon.DiscountType == "fixed"
            ? coupon.DiscountValue
            : amount * (coupon.DiscountValue / 100m);

        if (coupon.MaxDiscountAmount.HasValue)
            discount = Math.Min(discount, coupon.MaxDiscountAmount.Value);

        return Math.Max(0m, Math.Min(discount, amount));
    }

    /// <summary>
    /// Converts Local values to UTC. Unspecified values are relabeled as UTC without shifting the
    /// clock time, so 10:00 Unspecified stays 10:00 UTC.
    /// </summary>
    private static DateTime? EnsureUtcOrNull(DateTime? value)
    {
        if (!value.HasValue) return null;
        return value.Value.Kind == DateTimeKind.Utc
            ? value
            : value.Value.Kind == DateTimeKind.Local
                ? value.Value.ToUniversalTime()
                : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
    }

    /// <summary>
    /// Shared by create and update. The first failing rule throws a 400, so only one message is
    /// reported. A percent value of exactly 100 is allowed, as are equal start and end dates. Dates
    /// are compared after the same UTC normalization that is applied when saving.
    /// </summary>
    private static void ValidateCouponRequest(CreateCouponRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Code))
            throw new AppException(400, "El codigo es obligatorio.");
        if (string.IsNullOrWhiteSpace(request.Title))
            throw new AppException(400, "El titulo es obligatorio.");

        var type = request.DiscountType.Trim().ToLowerInvariant();
        if (type is not ("percent" or "fixed"))
            throw new AppException(400, "discountType debe ser 'percent' o 'fixed'.");
        if (request.DiscountValue <= 0)
            throw new AppException(400, "discountValue debe ser mayor a cero.");
        if (type == "percent" && request.DiscountValue > 100)
            throw new AppException(400, "En cupones percent, discountValue no puede ser mayor a 100.");
        if (request.MinOrderAmount.HasValue && request.MinOrderAmount.Value < 0)
            throw new AppException(400, "minOrderAmount no puede ser negativo.");
        if (request.MaxDiscountAmount.HasValue && request.MaxDiscountAmount.Value < 0)
            throw new AppException(400, "maxDiscountAmount no puede ser negativo.");
        if (request.MaxRedemptions.HasValue && request.MaxRedemptions.Value <= 0)
            throw new AppException(400, "maxRedemptions debe ser mayor a cero.");
        if (request.PerUserLimit <= 0)
            throw new AppException(400, "perUserLimit debe ser mayor a cero.");

        var startsAt = EnsureUtcOrNull(request.StartsAt);
        var endsAt = EnsureUtcOrNull(request.EndsAt);
        if (startsAt.HasValue && endsAt.HasValue && startsAt > endsAt)
            throw new AppException(400, "startsAt no puede ser mayor que endsAt.");
    }

    /// <summary>
    /// Kept as an expression tree rather than a delegate, so Entity Framework can translate the
    /// projection into the SQL select. It is used by the listing, by create and by update.
    /// </summary>
    private static System.Linq.Expressions.Expression<Func<Coupon, CouponDto>> MapDtoExpr()
        => x => new CouponDto
        {
            Id = x.Id,
            Code = x.Code,
            Title = x.Title,
            Description = x.Description,
            DiscountType = x.DiscountType,
            DiscountValue = x.DiscountValue,
            MaxDiscountAmount = x.MaxDiscountAmount,
            MinOrderAmount = x.MinOrderAmount,
            CurrencyId = x.CurrencyId,
            StartsAt = x.StartsAt,
            EndsAt = x.EndsAt,
            MaxRedemptions = x.MaxRedemptions,
            PerUserLimit = x.PerUserLimit,
            FirstBookingOnly = x.FirstBookingOnly,
            IsActive = x.IsActive,
            CreatedBy = x.CreatedBy,
            CreatedAt = x.CreatedAt,
            UpdatedAt = x.UpdatedAt,
        };
}
