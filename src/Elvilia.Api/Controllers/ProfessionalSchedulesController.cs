/*
 * Exposes HTTP endpoints to list, create (singly or in bulk), replace and change the status of a
 * professional's schedules, all under a route keyed by the professional's id. Each action first
 * runs EnsureSameProfessional, which lets admins through and otherwise compares the caller's token
 * id with the route id. It then hands the route id and request body to the injected availability
 * service and wraps the result in an HTTP response. No state is kept between requests apart from
 * the injected service.
 */
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("professionals/{professionalId:guid}/schedules")]
public class ProfessionalSchedulesController : ControllerBase
{
    private readonly IProfessionalAvailabilityService _service;

    public ProfessionalSchedulesController(IProfessionalAvailabilityService service)
    {
        _service = service;
    }

    [HttpGet]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<IEnumerable<ProfessionalScheduleDto>>> Get(
        Guid professionalId,
        CancellationToken ct)
    {
        // The ownership check runs before the service call, so a caller whose id does not match
        // never reaches the service, and the thrown exception is not caught here.
        EnsureSameProfessional(professionalId);
        var result = await _service.GetSchedulesAsync(professionalId, ct);
        return Ok(result);
    }

    [HttpPost]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<ProfessionalScheduleDto>> Create(
        Guid professionalId,
        [FromBody] CreateScheduleRequest request,
        CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        var result = await _service.CreateScheduleAsync(professionalId, request, ct);
        // The Location header points at the Get list for this professional rather than at the
        // created schedule, because professionalId is the only route value passed.
        return CreatedAtAction(nameof(Get), new { professionalId }, result);
    }

    [HttpPost("bulk")]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<IEnumerable<ProfessionalScheduleDto>>> CreateBulk(
        Guid professionalId,
        [FromBody] CreateSchedulesBulkRequest request,
        CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        var result = await _service.CreateSchedulesBulkAsync(professionalId, request, ct);
        return Ok(result);
    }

    [HttpPut("{id:long}")]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<ProfessionalScheduleDto>> Update(
        Guid professionalId,
        long id,
        [FromBody] UpdateScheduleRequest request,
        CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        var result = await _service.UpdateScheduleAsync(professionalId, id, request, ct);
        return Ok(result);
    }

    [HttpPatch("{id:long}/status")]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<ProfessionalScheduleDto>> SetStatus(
        Guid professionalId,
        long id,
        [FromBody] SetScheduleStatusRequest request,
        CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        var result = await _service.SetScheduleStatusAsync(professionalId, id, request, ct);
        return Ok(result);
    }

    private Guid GetUserId()
    {
        // NameIdentifier is tried first and the raw sub claim only when it is missing; a null or
        // non-GUID value makes TryParse fail and falls through to the throw.
        var idClaim = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
        if (Guid.TryParse(idClaim, out var userId)) return userId;
        throw new UnauthorizedAccessException("Usuario no válido.");
    }

    private void EnsureSameProfessional(Guid professionalId)
    {
        // Admins skip the comparison entirely, so they may act on any professionalId and their own
        // id is never read.
        if (User.IsInRole("admin"))
        {
            return;
        }

        var userId = GetUserId();
        // For non-admins, the parsed token id must exactly equal the route id, or the request
        // stops here.
        if (userId != professionalId)
        {
            throw new UnauthorizedAccessException("Solo puedes gestionar tu propia disponibilidad.");
        }
    }
}
