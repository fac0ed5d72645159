/*
 * Declares coupon administration and a user-facing preview. Admins page through coupons with an
 * optional search string and an optional isActive filter, create coupons with an admin id, and
 * update them by long id. PreviewAsync takes a user id and returns a CouponPreviewDto.
 */
using Elvilia.Application.Coupons.DTOs;
using Elvilia.Application.Coupons.Requests;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Elvilia.Application.Coupons
{
    public interface ICouponService
    {
        Task<PagedCouponDto> GetAdminCouponsAsync(string? search, bool? isActive, int page, int pageSize, CancellationToken ct);

        Task<CouponDto> CreateAsync(Guid adminId, CreateCouponRequest request, CancellationToken ct);

        Task<CouponDto> UpdateAsync(long id, UpdateCouponRequest request, CancellationToken ct);

        Task<CouponPreviewDto> PreviewAsync(Guid userId, CouponPreviewRequest request, CancellationToken ct);
    }
}
