/*
 * Gives customers and professionals a coupon preview: the caller's GUID, read from the
 * NameIdentifier or "sub" claim, is passed with the request body to ICouponService.PreviewAsync,
 * and the result comes back as 200.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Elvilia.Application.Coupons;
using Elvilia.Application.Coupons.DTOs;
using Elvilia.Application.Coupons.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers
{
    [ApiController]
    [Route("coupons")]
    [Authorize(Roles = "customer,professional")]
    public class CouponsController : ControllerBase
    {
        private readonly ICouponService _service;

        public CouponsController(ICouponService service)
        {
            _service = service;
        }

        [HttpPost("preview")]
        public async Task<ActionResult<CouponPreviewDto>> Preview(
            [FromBody] CouponPreviewRequest request,
            CancellationToken ct)
        {
            // The user id comes from the token and not the body, so a preview is always computed
            // for the caller.
            var userId = GetUserId();
            var result = await _service.PreviewAsync(userId, request, ct);
            return Ok(result);
        }

        private Guid GetUserId()
        {
            var raw = User.FindFirstValue(ClaimTypes.NameIdentifier)
                      ?? User.FindFirstValue("sub");
            if (Guid.TryParse(raw, out var userId))
            {
                return userId;
            }

            // Reached when neither claim is present or its value does not parse as a GUID.
            throw new UnauthorizedAccessException("Usuario no valido.");
        }
    }
}
