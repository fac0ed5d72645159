/*
 * Serves a public endpoint that lists a professional's availability slots between two UTC
 * instants, optionally limited to one location. It checks only that a professional id was given.
 * Range checks and slot computation are left to IProfessionalAvailabilityService.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("availability")]
[Tags("Availability")]
public class AvailabilityController : ControllerBase
{
    private readonly IProfessionalAvailabilityService _service;

    public AvailabilityController(IProfessionalAvailabilityService service)
    {
        _service = service;
    }

    [HttpGet]
    [AllowAnonymous]
    public async Task<ActionResult<IEnumerable<AvailabilitySlotDto>>> Get(
        [FromQuery] Guid professionalId,
        [FromQuery] DateTime fromUtc,
        [FromQuery] DateTime toUtc,
        [FromQuery] long? locationId,
        CancellationToken ct)
    {
        // A professionalId missing from the query binds to Guid.Empty, so this rejects both an
        // absent id and an explicit empty GUID with 400.
        if (professionalId == Guid.Empty)
        {
            return BadRequest("professionalId es obligatorio.");
        }

        var slots = await _service.GetAvailabilityAsync(professionalId, fromUtc, toUtc, locationId, ct);
        return Ok(slots);
    }
}
