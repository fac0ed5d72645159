/*
 * Exposes HTTP endpoints for managing a professional's unavailability periods under a route keyed
 * by the professional's id, plus a separate read-only endpoint that returns availability slots for
 * the calling professional. Each handler in the first controller runs an ownership check before it
 * delegates to the injected service. Admins skip that check, while a professional may only act on
 * the id carried in their own token. The query controller never reads an id from the route and
 * always uses the caller's own id.
 */
using System.Security.Claims;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("professionals/{professionalId:guid}/unavailabilities")]
public class ProfessionalAvailabilityController : ControllerBase
{
    private readonly IProfessionalAvailabilityService _service;

    public ProfessionalAvailabilityController(IProfessionalAvailabilityService service)
    {
        _service = service;
    }

    [Authorize(Roles = "professional,admin")]
    [HttpGet]
    public async Task<ActionResult<IEnumerable<ProfessionalUnavailabilityDto>>> Get(Guid professionalId, CancellationToken ct)
    {
        // The check runs before the service call and throws instead of returning a result, so no
        // data is read for a mismatched caller.
        EnsureSameProfessional(professionalId);
        var res = await _service.GetUnavailabilitiesAsync(professionalId, ct);
        return Ok(res);
    }

    [Authorize(Roles = "professional,admin")]
    [HttpPost]
    public async Task<ActionResult<ProfessionalUnavailabilityDto>> Create(Guid professionalId, [FromBody] CreateUnavailabilityRequest request, CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        var res = await _service.CreateUnavailabilityAsync(professionalId, request, ct);
        // The Location header points at Get for the same professional, which returns the whole
        // list rather than the single created period.
        return CreatedAtAction(nameof(Get), new { professionalId }, res);
    }

    [Authorize(Roles = "professional,admin")]
    [HttpPut("{id:long}")]
    public async Task<ActionResult<ProfessionalUnavailabilityDto>> Update(Guid professionalId, long id, [FromBody] UpdateUnavailabilityRequest request, CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        var res = await _service.UpdateUnavailabilityAsync(professionalId, id, request, ct);
        return Ok(res);
    }

    [Authorize(Roles = "professional,admin")]
    [HttpDelete("{id:long}")]
    public async Task<IActionResult> Delete(Guid professionalId, long id, CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        await _service.DeleteUnavailabilityAsync(professionalId, id, ct);
        return NoContent();
    }

    private Guid GetUserId()
    {
        // Prefers the mapped NameIdentifier claim and falls back to a raw "sub" claim, so tokens
        // whose claim names were not remapped still resolve.
        var sub = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
        // A missing claim or a value that is not a Guid fails TryParse and ends in
        // UnauthorizedAccessException.
        if (Guid.TryParse(sub, out var userId)) return userId;
        throw new UnauthorizedAccessException("Usuario no válido.");
    }

    private void EnsureSameProfessional(Guid professionalId)
    {
        // Admins return before GetUserId is called, so an admin token without a Guid subject still
        // passes and may manage any professional.
        if (User.IsInRole("admin")) return;
        var me = GetUserId();
        if (me != professionalId) throw new UnauthorizedAccessException("Solo puedes gestionar tu propia disponibilidad.");
    }
}

[ApiController]
[Route("professionals/me/availability")]
public class ProfessionalAvailabilityQueryController : ControllerBase
{
    private readonly IProfessionalAvailabilityService _service;

    public ProfessionalAvailabilityQueryController(IProfessionalAvailabilityService service)
    {
        _service = service;
    }

    /// <summary>
    /// Only the professional role is allowed, because the id always comes from the caller's own
    /// token.
    /// </summary>
    [Authorize(Roles = "professional")]
    [HttpGet]
    public async Task<ActionResult<IEnumerable<AvailabilitySlotDto>>> GetAvailability(
        [FromQuery] DateTime fromUtc,
        [FromQuery] DateTime toUtc,
        [FromQuery] long? locationId,
        CancellationToken ct)
    {
        var userId = GetUserId();
        // The range and the optional location are passed through unchecked, so ordering or range
        // limits are up to the service.
        var slots = await _service.GetAvailabilityAsync(userId, fromUtc, toUtc, locationId, ct);
        return Ok(slots);
    }

    private Guid GetUserId()
    {
        var sub = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
        if (Guid.TryParse(sub, out var userId)) return userId;
        throw new UnauthorizedAccessException("Usuario no válido.");
    }
}
