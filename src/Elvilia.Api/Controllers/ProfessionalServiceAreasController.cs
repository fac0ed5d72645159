/*
 * Exposes list, create, update and delete endpoints for one professional's service areas, all
 * scoped by the professional id in the route. Each action first runs EnsureSameProfessional, which
 * lets admins through and otherwise requires that the Guid in the caller's name-identifier or
 * "sub" claim equal the route id. Only after that check passes does the action hand the route
 * values, request body and cancellation token to IProfessionalServiceAreaService and wrap its
 * result.
 */
using System.Security.Claims;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("professionals/{professionalId:guid}/service-areas")]
public class ProfessionalServiceAreasController : ControllerBase
{
  private readonly IProfessionalServiceAreaService _service;

  public ProfessionalServiceAreasController(IProfessionalServiceAreaService service)
  {
    _service = service;
  }

  [HttpGet]
  [Authorize(Roles = "professional,admin")]
  public async Task<ActionResult<IEnumerable<ProfessionalServiceAreaDto>>> Get(
    Guid professionalId,
    [FromQuery] bool? active,
    CancellationToken ct)
  {
    // The ownership check runs before the service call, so a non-admin asking for another
    // professional's id throws before any data is read.
    EnsureSameProfessional(professionalId);
    return Ok(await _service.GetAsync(professionalId, active, ct));
  }

  [HttpPost]
  [Authorize(Roles = "professional,admin")]
  public async Task<ActionResult<ProfessionalServiceAreaDto>> Create(
    Guid professionalId,
    [FromBody] CreateProfessionalServiceAreaRequest request,
    CancellationToken ct)
  {
    EnsureSameProfessional(professionalId);
    var result = await _service.CreateAsync(professionalId, request, ct);
    // The Location header points at the list route for the same professional, since this
    // controller has no single-item GET.
    return CreatedAtAction(nameof(Get), new { professionalId }, result);
  }

  [HttpPut("{id:long}")]
  [Authorize(Roles = "professional,admin")]
  public async Task<ActionResult<ProfessionalServiceAreaDto>> Update(
    Guid professionalId,
    long id,
    [FromBody] UpdateProfessionalServiceAreaRequest request,
    CancellationToken ct)
  {
    EnsureSameProfessional(professionalId);
    return Ok(await _service.UpdateAsync(professionalId, id, request, ct));
  }

  [HttpDelete("{id:long}")]
  [Authorize(Roles = "professional,admin")]
  public async Task<IActionResult> Delete(Guid professionalId, long id, CancellationToken ct)
  {
    EnsureSameProfessional(professionalId);
    await _service.DeleteAsync(professionalId, id, ct);
    return NoContent();
  }

  private Guid GetUserId()
  {
    // Tries the mapped name-identifier claim first, then the raw "sub" claim; if neither is
    // present, sub is null, TryParse returns false and the request fails.
    var sub = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
    if (!Guid.TryParse(sub, out var userId))
      throw new UnauthorizedAccessException("Usuario no válido.");

    return userId;
  }

  private void EnsureSameProfessional(Guid professionalId)
  {
    // Admins return here without reading any claim, so an admin token whose subject is not a Guid
    // still passes.
    if (User.IsInRole("admin"))
      return;

    if (GetUserId() != professionalId)
      throw new UnauthorizedAccessException("Solo puedes operar sobre tu propio perfil.");
  }
}
