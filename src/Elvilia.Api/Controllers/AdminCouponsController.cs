/*
 * Exposes admin-only endpoints that list, create and update coupons. Each action hands its input
 * to the injected coupon service and returns the result with status 200. The class-level role rule
 * covers all three actions.
 */
using System.Security.Claims;
using Elvilia.Application.Coupons;
using Elvilia.Application.Coupons.DTOs;
using Elvilia.Application.Coupons.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("admin/coupons")]
[Authorize(Roles = "admin")]
public class AdminCouponsController : ControllerBase
{
    private readonly ICouponService _service;

    public AdminCouponsController(ICouponService service)
    {
        _service = service;
    }

    [HttpGet]
    public async Task<ActionResult<PagedCouponDto>> Get(
        [FromQuery] string? search,
        [FromQuery] bool? isActive,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        // Page defaults to 1 and page size to 20, and filters left out pass through as null.
        var result = await _service.GetAdminCouponsAsync(search, isActive, page, pageSize, ct);
        return Ok(result);
    }

    [HttpPost]
    public async Task<ActionResult<CouponDto>> Create([FromBody] CreateCouponRequest request, CancellationToken ct)
    {
        var adminIdClaim = User.FindFirst("sub")?.Value;
        // A missing or non-GUID sub claim yields Guid.Empty as the creator id instead of rejecting
        // the request.
        var adminId = Guid.TryParse(adminIdClaim, out var guid) ? guid : Guid.Empty;

        var result = await _service.CreateAsync(adminId, request, ct);
        return Ok(result);
    }

    /// <summary>
    /// The long constraint stops a non-numeric id from matching this route.
    /// </summary>
    [HttpPut("{id:long}")]
    public async Task<ActionResult<CouponDto>> Update(long id, [FromBody] UpdateCouponRequest request, CancellationToken ct)
    {
        var result = await _service.UpdateAsync(id, request, ct);
        return Ok(result);
    }
}
