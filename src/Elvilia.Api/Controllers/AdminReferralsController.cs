/*
 * Gives admin-role callers paged views of referral conversions and commission ledger entries, and
 * lets them read and replace the referral commission configuration. Each action passes its query
 * or body values straight to IReferralService or IReferralCommissionService and wraps the result
 * in a 200 response. Status filtering, paging and any validation of page numbers happen in those
 * services, not here.
 */
using Elvilia.Application.Referrals;
using Elvilia.Application.Referrals.DTOs;
using Elvilia.Application.Referrals.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("admin/referrals")]
[Authorize(Roles = "admin")]
public class AdminReferralsController : ControllerBase
{
    private readonly IReferralService _service;
    private readonly IReferralCommissionService _commissionService;

    public AdminReferralsController(IReferralService service, IReferralCommissionService commissionService)
    {
        _service = service;
        _commissionService = commissionService;
    }

    /// <summary>
    /// status is optional, while page and pageSize fall back to 1 and 20 when they are absent from
    /// the query string.
    /// </summary>
    [HttpGet("conversions")]
    public async Task<ActionResult<PagedReferralConversionDto>> GetConversions(
        [FromQuery] string? status,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        var result = await _service.GetAdminConversionsAsync(status, page, pageSize, ct);
        return Ok(result);
    }

    [HttpGet("commissions")]
    public async Task<ActionResult<PagedCommissionLedgerDto>> GetCommissions(
        [FromQuery] string? status,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        var result = await _commissionService.GetCommissionsAsync(status, page, pageSize, ct);
        return Ok(result);
    }

    // ---- Configuración ----

    [HttpGet("commission-config")]
    public async Task<ActionResult<ReferralCommissionConfigDto>> GetCommissionConfig(CancellationToken ct)
    {
        var result = await _commissionService.GetConfigAsync(ct);
        return Ok(result);
    }

    [HttpPut("commission-config")]
    public async Task<ActionResult<ReferralCommissionConfigDto>> UpdateCommissionConfig(
        [FromBody] UpdateReferralCommissionConfigRequest request,
        CancellationToken ct)
    {
        // The admin id comes from the "sub" claim. If that claim is missing or is not a GUID,
        // Guid.Empty is passed on and the request is not rejected here.
        var adminUserId = Guid.TryParse(User.FindFirst("sub")?.Value, out var id) ? id : Guid.Empty;
        var result = await _commissionService.UpdateConfigAsync(adminUserId, request, ct);
        return Ok(result);
    }
}
