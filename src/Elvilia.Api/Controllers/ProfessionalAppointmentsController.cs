/*
 * Returns one professional's bookings that overlap a UTC window, optionally filtered by status,
 * each with its service ID, localized name and default duration. Access is checked first, then the
 * inputs are validated. Two read-only queries follow: one for the bookings and one for their
 * services with names. The two results are joined in memory.
 */
using Elvilia.Application.Exceptions;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("professionals/{professionalId:guid}/appointments")]
[Tags("ProfessionalAppointments")]
public class ProfessionalAppointmentsController : ControllerBase
{
    private readonly AppDbContext _db;

    public ProfessionalAppointmentsController(AppDbContext db)
    {
        _db = db;
    }

    [HttpGet]
    [Authorize(Roles = "professional,admin")]
    public async Task<ActionResult<ProfessionalAppointmentsResponseDto>> Get(
        Guid professionalId,
        [FromQuery] DateTime fromUtc,
        [FromQuery] DateTime toUtc,
        [FromQuery] string? status,
        [FromQuery] string? locale,
        CancellationToken ct)
    {
        // Runs before input validation, so a professional asking for another agenda gets an
        // UnauthorizedAccessException even when the dates or status are also invalid.
        EnsureSameProfessional(professionalId);

        // Equal bounds are rejected too, since an empty window could match nothing.
        if (fromUtc >= toUtc)
            throw new AppException(400, "fromUtc debe ser menor que toUtc.");

        BookingStatus? parsedStatus = null;

        if (!string.IsNullOrWhiteSpace(status))
        {
            // Parsing ignores case, so "confirmed" and "Confirmed" both match the same
            // BookingStatus member.
            if (!Enum.TryParse<BookingStatus>(status, true, out var s))
                throw new AppException(400, "status inválido.");

            parsedStatus = s;
        }

        // Traemos inicio aunque pegue por fuera del rango (por duración)
        var q = _db.Bookings.AsNoTracking()
            .Where(b => b.ProfessionalId == professionalId)
            .Where(b => b.ScheduledStartUtc < toUtc &&
                        (b.ScheduledEndUtc > fromUtc || (b.ScheduledEndUtc == null && b.ScheduledStartUtc >= fromUtc)));

        if (parsedStatus.HasValue)
        {
            q = q.Where(b => b.Status == parsedStatus.Value);
        }

        // The query above keeps bookings that overlap the window. For example, with a window of
        // 09:30–12:00, a 09:00–10:00 booking is kept because it starts before toUtc and ends after
        // fromUtc. A booking with no end is kept only if its start lies in [fromUtc, toUtc).
        var bookings = await q.OrderBy(b => b.ScheduledStartUtc).ToListAsync(ct);

        // 🔥 Traer servicios usados por estos bookings
        var psIds = bookings
            .Where(b => b.ProfessionalServiceId.HasValue)
            .Select(b => b.ProfessionalServiceId!.Value)
            .Distinct()
            .ToList();

        var serviceMap = new Dictionary<long, ProfessionalAppointmentServiceDto>();

        // The service query is skipped when no booking references a professional service.
        if (psIds.Count > 0)
        {
            // If locale is null, the name comes from the alphabetically first locale row for the
            // service. If a locale is given but has no row, Name is null.
            var servicesInfo = await _db.ProfessionalServices.AsNoTracking()
                .Where(ps => psIds.Contains(ps.Id))
                .Join(_db.Services,
                    ps => ps.ServiceId,
                    s => s.Id,
                    (ps, s) => new
                    {
                        ProfessionalServiceId = ps.Id,
                        s.Id,
                        s.DefaultDurationMin,
                        Name = _db.ServicesI18n
                            .Where(i => i.ServiceId == s.Id && (locale == null || i.Locale == locale))
                            .OrderBy(i => i.Locale)
                            .Select(i => i.Name)
                            .FirstOrDefault()
                    })
                .ToListAsync(ct);

            // The map is keyed by ProfessionalServiceId. Because of the inner join, a professional
            // service whose ServiceId has no Services row gets no entry, and its bookings end up
            // with a null Service.
            foreach (var si in servicesInfo)
            {
                serviceMap[si.ProfessionalServiceId] = new ProfessionalAppointmentServiceDto
                {
                    ServiceId = si.Id,
                    Name = si.Name,
                    DurationMin = si.DefaultDurationMin
                };
            }
        }

        // A booking with no end time is reported with EndUtc equal to StartUtc, so it has zero
        // length.
        var res = new ProfessionalAppointmentsResponseDto
        {
            ProfessionalId = professionalId,
            FromUtc = fromUtc,
            ToUtc = toUtc,
            Items = bookings.Select(b => new ProfessionalAppointmentDto
            {
                BookingId = b.Id,
                StartUtc = b.ScheduledStartUtc,
                EndUtc = b.ScheduledEndUtc ?? b.ScheduledStartUtc,
                Status = b.Status,
                Service = b.ProfessionalServiceId.HasValue &&
                          serviceMap.TryGetValue(b.ProfessionalServiceId.Value, out var srv)
                    ? srv
                    : null
            }).ToList()
        };

        return Ok(res);
    }

    // --------------------------
    // Helpers
    // --------------------------

    private Guid GetUserId()
    {
        // The NameIdentifier claim is tried first, then "sub".
        var raw = User.FindFirstValue(ClaimTypes.NameIdentifier)
             ?? User.FindFirstValue("sub");

        if (Guid.TryParse(raw, out var id))
            return id;

        // Thrown when neither claim is present or the value is not a GUID.
        throw new UnauthorizedAccessException("Usuario no válido.");
    }

    private void EnsureSameProfessional(Guid professionalId)
    {
        // Admin puede ver cualquiera; professional solo el suyo
        if (User.IsInRole("admin"))
            return;

        var myId = GetUserId();
        // Only callers outside the admin role reach this comparison.
        if (myId != professionalId)
            throw new UnauthorizedAccessException("Solo puedes consultar tu propia agenda.");
    }
}
