/*
 * Manages the services a professional offers: creating several at once, listing them with optional
 * active and locale filters, full and partial updates, status toggling, and replacing the services
 * tied to one of the professional's locations. Routes are keyed by the professional id, and every
 * action calls EnsureSameProfessional before delegating to the injected offering service. As a
 * result, a non-admin caller can only reach routes whose id matches their own token id. The
 * location endpoint uses an absolute template and so sits outside the controller's services
 * prefix.
 */
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("professionals/{professionalId:guid}/services")]
public class ProfessionalServicesController : ControllerBase
{
    private readonly IProfessionalOfferingService _service;

    public ProfessionalServicesController(IProfessionalOfferingService service)
    {
        _service = service;
    }

    [HttpPost]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<IEnumerable<ProfessionalServiceDto>>> Create(
        Guid professionalId,
        [FromBody] CreateProfessionalServicesRequest request,
        CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        var result = await _service.CreateServicesAsync(professionalId, request, ct);
        // Create accepts a batch and returns the created list, with Location pointing at the Get
        // list for this professional.
        return CreatedAtAction(nameof(Get), new { professionalId }, result);
    }

    [HttpGet]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<IEnumerable<ProfessionalServiceDto>>> Get(
        Guid professionalId,
        [FromQuery] bool? active,
        [FromQuery] string? locale,
        CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        // Both filters are optional query values, and when they are absent they reach the service
        // as null.
        var result = await _service.GetServicesAsync(professionalId, active, locale, ct);
        return Ok(result);
    }

    [HttpPut("{professionalServiceId:long}")]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<ProfessionalServiceDto>> Update(
        Guid professionalId,
        long professionalServiceId,
        [FromBody] UpdateProfessionalServiceRequest request,
        CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        var result = await _service.UpdateServiceAsync(professionalId, professionalServiceId, request, ct);
        return Ok(result);
    }

    /// <summary>
    /// This action and SetStatus are both PATCH on the same id and are told apart only by the
    /// trailing /status segment.
    /// </summary>
    [HttpPatch("{professionalServiceId:long}")]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<ProfessionalServiceDto>> Patch(
        Guid professionalId,
        long professionalServiceId,
        [FromBody] PatchProfessionalServiceRequest request,
        CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        var result = await _service.PatchServiceAsync(professionalId, professionalServiceId, request, ct);
        return Ok(result);
    }

    [HttpPatch("{professionalServiceId:long}/status")]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<ProfessionalServiceDto>> SetStatus(
        Guid professionalId,
        long professionalServiceId,
        [FromBody] SetProfessionalServiceStatusRequest request,
        CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        // Only the IsActive flag from the body is forwarded to the service.
        var result = await _service.SetServiceStatusAsync(professionalId, professionalServiceId, request.IsActive, ct);
        return Ok(result);
    }

    /// <summary>
    /// The leading ~/ discards the controller's route prefix, giving
    /// /professionals/{professionalId}/locations/{locationId}/services, and locationId must parse
    /// as a long or the route does not match.
    /// </summary>
    [HttpPut("~/professionals/{professionalId:guid}/locations/{locationId:long}/services")]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<IEnumerable<ProfessionalServiceDto>>> SetLocationServices(
        Guid professionalId,
        long locationId,
        [FromBody] SetLocationServicesRequest request,
        CancellationToken ct)
    {
        EnsureSameProfessional(professionalId);
        var result = await _service.SetLocationServicesAsync(professionalId, locationId, request, ct);
        return Ok(result);
    }

    private Guid GetUserId()
    {
        // NameIdentifier is tried first, then sub; a null or non-GUID value makes TryParse fail
        // and throws.
        var idClaim = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
        if (!Guid.TryParse(idClaim, out var userId))
        {
            throw new UnauthorizedAccessException("Usuario no válido.");
        }

        return userId;
    }

    private void EnsureSameProfessional(Guid professionalId)
    {
        // Admins bypass the check; for anyone else, the parsed token id must equal the route id
        // exactly.
        if (User.IsInRole("admin"))
        {
            return;
        }

        var userId = GetUserId();
        if (userId != professionalId)
        {
            throw new UnauthorizedAccessException("Solo puedes modificar tu propia cuenta.");
        }
    }
}
