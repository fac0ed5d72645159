/*
 * Gives customers and professionals their own referral code and lets them claim a code. The caller
 * is identified only through the token's user id claim.
 */
using Elvilia.Application.Referrals;
using Elvilia.Application.Referrals.DTOs;
using Elvilia.Application.Referrals.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("referrals")]
[Authorize(Roles = "customer,professional")]
public class ReferralsController : ControllerBase
{
    private readonly IReferralService _service;

    public ReferralsController(IReferralService service)
    {
        _service = service;
    }

    [HttpGet("me/code")]
    public async Task<ActionResult<MyReferralCodeDto>> GetMyCode(CancellationToken ct)
    {
        var userId = GetUserId();
        var result = await _service.GetOrCreateMyCodeAsync(userId, ct);
        return Ok(result);
    }

    [HttpPost("claim")]
    public async Task<ActionResult<ReferralConversionDto>> Claim([FromBody] ClaimReferralCodeRequest request, CancellationToken ct)
    {
        // The claimant's id comes from the token rather than from the request body.
        var userId = GetUserId();
        var result = await _service.ClaimReferralCodeAsync(userId, request, ct);
        return Ok(result);
    }

    private Guid GetUserId()
    {
        // NameIdentifier is tried first, then sub; if neither parses as a GUID, an exception is
        // thrown.
        var idClaim = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
        if (Guid.TryParse(idClaim, out var userId)) return userId;
        throw new UnauthorizedAccessException("Usuario no valido.");
    }
}
