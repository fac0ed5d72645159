/*
 * Serves the admin-role endpoints under admin/payments/offline for listing offline payment
 * requests and reviewing one by id. Both actions hand their inputs to the injected offline payment
 * service and return its result with 200 OK, so filtering, paging and review rules live in that
 * service.
 */
using Elvilia.Application.Payments;
using Elvilia.Application.Payments.DTOs;
using Elvilia.Application.Payments.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("admin/payments/offline")]
[Authorize(Roles = "admin")]
public class AdminPaymentsController : ControllerBase
{
    private readonly IOfflinePaymentService _offlinePaymentService;

    public AdminPaymentsController(IOfflinePaymentService offlinePaymentService)
    {
        _offlinePaymentService = offlinePaymentService;
    }

    [HttpGet("requests")]
    public async Task<ActionResult<PagedOfflinePaymentRequestsDto>> GetInbox(
        [FromQuery] string? status,
        [FromQuery] string? requestType,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        var result = await _offlinePaymentService.GetAdminInboxAsync(status, requestType, page, pageSize, ct);
        return Ok(result);
    }

    [HttpPost("requests/{id:long}/review")]
    public async Task<ActionResult<OfflinePaymentRequestDto>> Review(
        long id,
        [FromBody] ReviewOfflinePaymentRequest request,
        CancellationToken ct)
    {
        // The reviewer id comes from the "sub" claim, and a missing or non-GUID claim yields
        // Guid.Empty rather than rejecting the request.
        var resolvedUserId = User.FindFirst("sub")?.Value is { } sub && Guid.TryParse(sub, out var userId) ? userId : Guid.Empty;
        var result = await _offlinePaymentService.ReviewAsync(id, resolvedUserId, request, ct);
        return Ok(result);
    }
}
