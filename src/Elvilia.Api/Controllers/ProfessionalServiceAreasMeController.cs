/*
 * Lets a signed-in professional list, add, edit, toggle and delete their own service areas, with
 * no professional id in the route. Every action takes the caller's id from the token through
 * GetUserId and passes it to the injected service as the owner. Only the professional role is
 * admitted, so admins cannot use these routes. Which area ids the caller may touch is left to the
 * service, which receives both the user id and the area id.
 */
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("professionals/me/service-areas")]
public class ProfessionalServiceAreasMeController : ControllerBase
{
    private readonly IProfessionalServiceAreaService _service;

    public ProfessionalServiceAreasMeController(IProfessionalServiceAreaService service)
    {
        _service = service;
    }

    [HttpGet]
    [Authorize(Roles = "professional")]
    public async Task<ActionResult<IEnumerable<ProfessionalServiceAreaDto>>> Get(
        [FromQuery] bool? active,
        CancellationToken ct)
    {
        var userId = GetUserId();
        // A missing active query string leaves the nullable as null, which is passed to the
        // service unchanged.
        return Ok(await _service.GetAsync(userId, active, ct));
    }

    [HttpPost]
    [Authorize(Roles = "professional")]
    public async Task<ActionResult<ProfessionalServiceAreaDto>> Create(
        [FromBody] CreateProfessionalServiceAreaRequest request,
        CancellationToken ct)
    {
        var userId = GetUserId();
        var result = await _service.CreateAsync(userId, request, ct);
        // Passing active as null leaves it out of the generated URL, so the Location header is the
        // plain list route with no filter.
        return CreatedAtAction(nameof(Get), new { active = (bool?)null }, result);
    }

    [HttpPut("{id:long}")]
    [Authorize(Roles = "professional")]
    public async Task<ActionResult<ProfessionalServiceAreaDto>> Update(
        long id,
        [FromBody] UpdateProfessionalServiceAreaRequest request,
        CancellationToken ct)
    {
        var userId = GetUserId();
        var result = await _service.UpdateAsync(userId, id, request, ct);
        return Ok(result);
    }

    [HttpPatch("{id:long}/status")]
    [Authorize(Roles = "professional")]
    public async Task<ActionResult<ProfessionalServiceAreaDto>> SetStatus(
        long id,
        [FromBody] SetProfessionalServiceAreaStatusRequest request,
        CancellationToken ct)
    {
        var userId = GetUserId();
        // Only the IsActive flag is forwarded, not the whole request object.
        var result = await _service.SetStatusAsync(userId, id, request.IsActive, ct);
        return Ok(result);
    }

    [HttpDelete("{id:long}")]
    [Authorize(Roles = "professional")]
    public async Task<IActionResult> Delete(long id, CancellationToken ct)
    {
        var userId = GetUserId();
        await _service.DeleteAsync(userId, id, ct);
        return NoContent();
    }

    private Guid GetUserId()
    {
        var idClaim = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
        if (Guid.TryParse(idClaim, out var userId)) return userId;
        throw new UnauthorizedAccessException("Usuario no válido.");
    }
}
