/*
 * Stores a professional's weekly working schedules and unavailability periods, and computes the
 * free time slots that remain in a requested range. Each public method first calls
 * EnsureProfessionalExists and then reads or writes through one shared AppDbContext, returning
 * DTOs built by Map or MapSchedule. GetAvailabilityAsync loads active schedules, the optional
 * location's opening hours, overlapping unavailability periods and non-cancelled bookings. For
 * each calendar day it narrows the schedule windows to the opening hours and the requested range,
 * then SubtractBlocks removes the busy intervals. Failures are raised as AppException carrying an
 * HTTP-style status code.
 */
using Elvilia.Application.Exceptions;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Professionals;

public class ProfessionalAvailabilityService : IProfessionalAvailabilityService
{
    /// <summary>
    /// Shared by all methods. Read-only queries use AsNoTracking, while the update paths load
    /// tracked entities so that property changes are written by SaveChangesAsync.
    /// </summary>
    private readonly AppDbContext _db;

    public ProfessionalAvailabilityService(AppDbContext db)
    {
        _db = db;
    }

    #region Unavailability

    public async Task<IReadOnlyList<ProfessionalUnavailabilityDto>> GetUnavailabilitiesAsync(Guid professionalId, CancellationToken ct)
    {
        // The existence check runs first, so an unknown professional gets a 404 instead of an
        // empty list.
        await EnsureProfessionalExists(professionalId, ct);
        var items = await _db.ProfessionalUnavailabilities
            .AsNoTracking()
            .Where(u => u.ProfessionalId == professionalId)
            .OrderBy(u => u.StartUtc)
            .ToListAsync(ct);
        return items.Select(Map).ToList();
    }

    public async Task<ProfessionalUnavailabilityDto> CreateUnavailabilityAsync(Guid professionalId, CreateUnavailabilityRequest request, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);
        // Only start-before-end is checked; overlap with existing periods or bookings is not.
        ValidateRange(request.StartUtc, request.EndUtc);

        var entity = new ProfessionalUnavailability
        {
            ProfessionalId = professionalId,
            StartUtc = request.StartUtc,
            EndUtc = request.EndUtc,
            Reason = request.Reason
        };

        _db.ProfessionalUnavailabilities.Add(entity);
        await _db.SaveChangesAsync(ct);

        // Mapping after SaveChangesAsync lets the returned DTO carry the key assigned by the save.
        return Map(entity);
    }

    public async Task<ProfessionalUnavailabilityDto> UpdateUnavailabilityAsync(Guid professionalId, long id, UpdateUnavailabilityRequest request, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);
        ValidateRange(request.StartUtc, request.EndUtc);

        // Filtering on ProfessionalId as well as Id means an id owned by another professional
        // returns 404, as a missing one does.
        var entity = await _db.ProfessionalUnavailabilities
            .FirstOrDefaultAsync(u => u.Id == id && u.ProfessionalId == professionalId, ct)
            ?? throw new AppException(404, "Unavailability not found.");

        entity.StartUtc = request.StartUtc;
        entity.EndUtc = request.EndUtc;
        entity.Reason = request.Reason;

        await _db.SaveChangesAsync(ct);
        return Map(entity);
    }

    public async Task DeleteUnavailabilityAsync(Guid professionalId, long id, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);

        var entity = await _db.ProfessionalUnavailabilities
            .FirstOrDefaultAsync(u => u.Id == id && u.ProfessionalId == professionalId, ct);

        // A missing row returns silently, so repeating a delete is not an error.
        if (entity is null)
            return;

        _db.ProfessionalUnavailabilities.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    #endregion

    #region Availability

    /// <summary>
    /// Returns free slots for the professional within [fromUtc, toUtc], clipped to that range and
    /// ordered by start. When locationId is given, the slots are also limited to that location's
    /// opening hours.
    /// </summary>
    public async Task<IReadOnlyList<AvailabilitySlotDto>> GetAvailabilityAsync(Guid professionalId, DateTime fromUtc, DateTime toUtc, long? locationId, CancellationToken ct)
    {
        // The range is checked before any database access. Equal bounds are rejected.
        if (fromUtc >= toUtc)
            throw new AppException(400, "from must be earlier than to.");

        await EnsureProfessionalExists(professionalId, ct);

        ProfessionalLocation? location = null;
        if (locationId.HasValue)
        {
            // OpeningHours is included because the day loop reads it from this detached entity. An
            // inactive location, or one owned by another professional, gives 404.
            location = await _db.ProfessionalLocations
                .Include(l => l.OpeningHours)
                .AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == locationId.Value && l.ProfessionalId == professionalId && l.IsActive, ct);

            if (location is null)
                throw new AppException(404, "Sucursal no encontrada o inactiva.");
        }

        var schedules = await _db.ProfessionalSchedules
            .AsNoTracking()
            .Where(s => s.ProfessionalId == professionalId && s.IsActive)
            .ToListAsync(ct);

        // With no active schedule, nothing can be free, so the unavailability and booking queries
        // are skipped.
        if (schedules.Count == 0)
            return Array.Empty<AvailabilitySlotDto>();

        // Strict comparisons make this an overlap test. A period ending exactly at fromUtc, or
        // starting exactly at toUtc, is not loaded.
        var unavailabilities = await _db.ProfessionalUnavailabilities
            .AsNoTracking()
            .Where(u => u.ProfessionalId == professionalId && u.EndUtc > fromUtc && u.StartUtc < toUtc)
            .ToListAsync(ct);

        // Every cancelled status is excluded, so only those bookings stop blocking time. A booking
        // without an end becomes a zero-length block at its start.
        var bookings = await _db.Bookings
            .AsNoTracking()
            .Where(b => b.ProfessionalId == professionalId
                        && !(b.Status == BookingStatus.cancelled || b.Status == BookingStatus.cancelled_customer || b.Status == BookingStatus.cancelled_professional || b.Status == BookingStatus.cancelled_admin || b.Status == BookingStatus.cancelled_other)
                        && b.ScheduledEndUtc > fromUtc
                        && b.ScheduledStartUtc < toUtc)
            .Select(b => new { Start = b.ScheduledStartUtc, End = b.ScheduledEndUtc ?? b.ScheduledStartUtc })
            .ToListAsync(ct);

        // One combined, unsorted block list serves every day and schedule, because SubtractBlocks
        // tests each block against each part.
        var blocks = new List<(DateTime Start, DateTime End)>();
        blocks.AddRange(unavailabilities.Select(u => (u.StartUtc, u.EndUtc)));
        blocks.AddRange(bookings.Select(b => (b.Start, b.End)));

        var slots = new List<AvailabilitySlotDto>();
        // Date drops the time of day, and the loop includes endDate. Windows on that last day are
        // later clipped or skipped by the toUtc checks.
        var startDate = fromUtc.Date;
        var endDate = toUtc.Date;

        for (var day = startDate; day <= endDate; day = day.AddDays(1))
        {
            // The DayOfWeek enum runs from Sunday = 0 to Saturday = 6, the same 0–6 range that
            // ValidateSchedule enforces.
            short dow = (short)day.DayOfWeek;

            TimeSpan? openTime = null;
            TimeSpan? closeTime = null;

            // Without a location, openTime and closeTime stay null, and schedules are used
            // unclipped.
            if (location is not null)
            {
                // Only the first entry for the weekday is used. A missing entry or IsClosed skips
                // the whole day.
                var opening = location.OpeningHours?.FirstOrDefault(o => o.DayOfWeek == dow);
                if (opening is null || opening.IsClosed)
                    continue;

                openTime = opening.OpenTime;
                closeTime = opening.CloseTime;
                // Missing times, or an open time not earlier than the close time, also skip the
                // day.
                if (!openTime.HasValue || !closeTime.HasValue)
                    continue;
                if (openTime.Value >= closeTime.Value)
                    continue;
            }

            // Each schedule for the day yields its own slots, so two overlapping schedules produce
            // overlapping slots.
            var daySchedules = schedules.Where(s => s.DayOfWeek == dow).ToList();
            if (daySchedules.Count == 0)
                continue;

            foreach (var schedule in daySchedules)
            {
                // The TimeSpans are added to the UTC calendar date, so schedule and opening times
                // act as UTC clock times.
                var scheduleStart = day.Add(schedule.StartTime);
                var scheduleEnd = day.Add(schedule.EndTime);

                // Example: a schedule of 08:00–18:00 in a location open 09:00–17:00 becomes
                // 09:00–17:00.
                if (openTime.HasValue && closeTime.HasValue)
                {
                    var openDateTime = day.Add(openTime.Value);
                    var closeDateTime = day.Add(closeTime.Value);
                    scheduleStart = scheduleStart < openDateTime ? openDateTime : scheduleStart;
                    scheduleEnd = scheduleEnd > closeDateTime ? closeDateTime : scheduleEnd;
                }

                // This skips windows emptied by the clipping and windows wholly outside the
                // requested range.
                if (scheduleStart >= scheduleEnd || scheduleEnd <= fromUtc || scheduleStart >= toUtc)
                    continue;

                // Continuing the example with fromUtc at 10:30 on that day, the window becomes
                // 10:30–17:00.
                scheduleStart = scheduleStart < fromUtc ? fromUtc : scheduleStart;
                scheduleEnd = scheduleEnd > toUtc ? toUtc : scheduleEnd;

                var available = SubtractBlocks(scheduleStart, scheduleEnd, blocks);
                slots.AddRange(available);
            }
        }

        // Slots are gathered day by day and schedule by schedule, so a final sort by start is
        // needed.
        return slots.OrderBy(r => r.StartUtc).ToList();
    }

    #endregion

    #region Schedules

    public async Task<IReadOnlyList<ProfessionalScheduleDto>> GetSchedulesAsync(Guid professionalId, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);

        var schedules = await _db.ProfessionalSchedules
            .AsNoTracking()
            .Where(s => s.ProfessionalId == professionalId)
            .OrderBy(s => s.DayOfWeek)
            .ThenBy(s => s.StartTime)
            .ToListAsync(ct);

        return schedules.Select(MapSchedule).ToList();
    }

    public async Task<ProfessionalScheduleDto> CreateScheduleAsync(Guid professionalId, CreateScheduleRequest request, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);
        ValidateSchedule(request.DayOfWeek, request.StartTime, request.EndTime);

        // Only an exact day, start and end match counts as a duplicate. An overlapping window with
        // different times is accepted.
        var exists = await _db.ProfessionalSchedules
            .AnyAsync(s => s.ProfessionalId == professionalId && s.DayOfWeek == request.DayOfWeek && s.StartTime == request.StartTime && s.EndTime == request.EndTime, ct);

        if (exists)
            throw new AppException(409, "Schedule already exists for that slot.");

        var entity = new ProfessionalSchedule
        {
            ProfessionalId = professionalId,
            DayOfWeek = request.DayOfWeek,
            StartTime = request.StartTime,
            EndTime = request.EndTime,
            IsActive = request.IsActive
        };

        _db.ProfessionalSchedules.Add(entity);
        await _db.SaveChangesAsync(ct);

        return MapSchedule(entity);
    }

    public async Task<IReadOnlyList<ProfessionalScheduleDto>> CreateSchedulesBulkAsync(Guid professionalId, CreateSchedulesBulkRequest request, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);

        // A null or empty list is rejected before any validation or query.
        if (request.Items == null || request.Items.Count == 0)
            throw new AppException(400, "Debes enviar al menos un horario.");

        // Every item is validated before duplicates are checked, so a malformed item yields 400
        // even if a duplicate also exists.
        foreach (var item in request.Items)
            ValidateSchedule(item.DayOfWeek, item.StartTime, item.EndTime);

        // Repeats inside the request itself are rejected with the same 409 as clashes with stored
        // rows.
        var seen = new HashSet<(short, TimeSpan, TimeSpan)>();
        foreach (var item in request.Items)
        {
            if (!seen.Add((item.DayOfWeek, item.StartTime, item.EndTime)))
                throw new AppException(409, "Schedule already exists for that slot.");
        }

        // Stored rows are fetched only for the weekdays present in the request, which is enough
        // for an exact-match check.
        var daySet = request.Items.Select(i => i.DayOfWeek).Distinct().ToList();
        var existing = await _db.ProfessionalSchedules
            .AsNoTracking()
            .Where(s => s.ProfessionalId == professionalId && daySet.Contains(s.DayOfWeek))
            .Select(s => new { s.DayOfWeek, s.StartTime, s.EndTime })
            .ToListAsync(ct);

        var existingSet = new HashSet<(short, TimeSpan, TimeSpan)>(
            existing.Select(e => (e.DayOfWeek, e.StartTime, e.EndTime)));

        if (request.Items.Any(i => existingSet.Contains((i.DayOfWeek, i.StartTime, i.EndTime))))
            throw new AppException(409, "Schedule already exists for that slot.");

        var toInsert = request.Items.Select(item => new ProfessionalSchedule
        {
            ProfessionalId = professionalId,
            DayOfWeek = item.DayOfWeek,
            StartTime = item.StartTime,
            EndTime = item.EndTime,
            IsActive = item.IsActive
        }).ToList();

        // All items are added and saved by one SaveChangesAsync call, after every check has
        // passed.
        _db.ProfessionalSchedules.AddRange(toInsert);
        await _db.SaveChangesAsync(ct);

        return toInsert.Select(MapSchedule).ToList();
    }

    public async Task<ProfessionalScheduleDto> UpdateScheduleAsync(Guid professionalId, long scheduleId, UpdateScheduleRequest request, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);
        ValidateSchedule(request.DayOfWeek, request.StartTime, request.EndTime);

        var entity = await _db.ProfessionalSchedules
            .FirstOrDefaultAsync(s => s.Id == scheduleId && s.ProfessionalId == professionalId, ct)
            ?? throw new AppException(404, "Schedule not found.");

        // The row being edited is excluded by its Id, so saving unchanged times does not conflict
        // with itself.
        var exists = await _db.ProfessionalSchedules
            .AnyAsync(s => s.Id != scheduleId && s.ProfessionalId == professionalId && s.DayOfWeek == request.DayOfWeek && s.StartTime == request.StartTime && s.EndTime == request.EndTime, ct);

        if (exists)
            throw new AppException(409, "Schedule already exists for that slot.");

        entity.DayOfWeek = request.DayOfWeek;
        entity.StartTime = request.StartTime;
        entity.EndTime = request.EndTime;
        entity.IsActive = request.IsActive;

        await _db.SaveChangesAsync(ct);
        return MapSchedule(entity);
    }

    public async Task<ProfessionalScheduleDto> SetScheduleStatusAsync(Guid professionalId, long scheduleId, SetScheduleStatusRequest request, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);

        var entity = await _db.ProfessionalSchedules
            .FirstOrDefaultAsync(s => s.Id == scheduleId && s.ProfessionalId == professionalId, ct)
            ?? throw new AppException(404, "Schedule not found.");

        // Only IsActive changes here, so the stored day and times need no revalidation.
        entity.IsActive = request.IsActive;
        await _db.SaveChangesAsync(ct);

        return MapSchedule(entity);
    }

    #endregion

    private async Task EnsureProfessionalExists(Guid professionalId, CancellationToken ct)
    {
        // The professional id is matched against the profile's UserId.
        var exists = await _db.ProfessionalProfiles.AsNoTracking().AnyAsync(p => p.UserId == professionalId, ct);
        if (!exists)
            throw new AppException(404, "Professional not found.");
    }

    private static void ValidateRange(DateTime start, DateTime end)
    {
        if (start >= end)
            throw new AppException(400, "startUtc must be earlier than endUtc.");
    }

    private static ProfessionalUnavailabilityDto Map(ProfessionalUnavailability entity) => new()
    {
        Id = entity.Id,
        StartUtc = entity.StartUtc,
        EndUtc = entity.EndUtc,
        Reason = entity.Reason
    };

    /// <summary>
    /// The 0–6 range matches the Sunday-based weekday numbers used in GetAvailabilityAsync. Start
    /// must be strictly earlier than end, so windows crossing midnight are rejected.
    /// </summary>
    private static void ValidateSchedule(short dayOfWeek, TimeSpan start, TimeSpan end)
    {
        if (dayOfWeek < 0 || dayOfWeek > 6)
            throw new AppException(400, "dayOfWeek must be between 0 and 6.");

        if (start >= end)
            throw new AppException(400, "startTime must be earlier than endTime.");
    }

    private static ProfessionalScheduleDto MapSchedule(ProfessionalSchedule entity) => new()
    {
        Id = entity.Id,
        DayOfWeek = entity.DayOfWeek,
        StartTime = entity.StartTime,
        EndTime = entity.EndTime,
        IsActive = entity.IsActive
    };

    /// <summary>
    /// Removes every block from [slotStart, slotEnd] and returns the free pieces. Example:
    /// 09:00–17:00 minus 12:00–13:00 gives 09:00–12:00 and 13:00–17:00. A further block of
    /// 08:00–10:00 trims the first piece to 10:00–12:00.
    /// </summary>
    private static IEnumerable<AvailabilitySlotDto> SubtractBlocks(DateTime slotStart, DateTime slotEnd, List<(DateTime Start, DateTime End)> blocks)
    {
        var parts = new List<(DateTime Start, DateTime End)>
        {
            (slotStart, slotEnd)
        };

        foreach (var block in blocks)
        {
            var bStart = block.Start;
            var bEnd = block.End;
            var newParts = new List<(DateTime, DateTime)>();

            foreach (var part in parts)
            {
                var pStart = part.Start;
                var pEnd = part.End;

                // A block that ends at or before the part's start, or begins at or after its end,
                // leaves the part unchanged.
                if (bEnd <= pStart || bStart >= pEnd)
                {
                    newParts.Add(part);
                    continue;
                }

                // An overlapping block keeps the part's portion before it and the portion after
                // it. A block covering the whole part keeps neither.
                if (bStart > pStart)
                    newParts.Add((pStart, bStart));
                if (bEnd < pEnd)
                    newParts.Add((bEnd, pEnd));
            }

            parts = newParts;
            // Once nothing is left, the remaining blocks cannot change the result.
            if (parts.Count == 0)
                break;
        }

        // Empty pieces are dropped. A zero-length block inside a part splits it into two adjacent
        // pieces without removing time.
        return parts.Where(i => i.End > i.Start).Select(i => new AvailabilitySlotDto { StartUtc = i.Start, EndUtc = i.End });
    }
}
