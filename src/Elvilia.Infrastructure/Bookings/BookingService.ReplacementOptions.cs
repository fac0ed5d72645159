/*
 * Finds other professionals who could take over a booking. They must offer the same service, suit
 * the booking's location type, be free at its start time, and, when the booking is at the
 * professional's place, have an active location. Matching professional services are loaded first.
 * Profiles, active users, currency codes and locations for all of them are then fetched in batches
 * into dictionaries keyed by professional id. The candidates are walked in query order, checking
 * availability one at a time, until the limit is reached. An empty list comes back when the
 * booking has no professional service, that service row is missing, or nothing matches.
 */
using Elvilia.Application.Bookings;
using Elvilia.Application.Bookings.DTOs;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Elvilia.Infrastructure.Bookings;

public partial class BookingService : IBookingService
{

    public async Task<IReadOnlyList<BookingReplacementOptionDto>> BuildReplacementOptionsAsync(
    Booking booking,
    int limit,
    CancellationToken ct)
{
    if (booking.ProfessionalServiceId is null)
        return [];

    // Clamps limit to 1..20, so 0 becomes 1 and 50 becomes 20.
    if (limit < 1) limit = 1;
    if (limit > 20) limit = 20;

    // Only the ServiceId of the booked professional service is needed, to find peers offering the
    // same service.
    var source = await _db.ProfessionalServices.AsNoTracking()
        .Where(ps => ps.Id == booking.ProfessionalServiceId!.Value)
        .Select(ps => new { ps.ServiceId })
        .FirstOrDefaultAsync(ct);

    if (source is null)
        return [];

    // Skips the booking's own professional. Bookings at a customer_address need IsHomeService, and
    // all other types need IsInSalon. Take(limit * 5) overfetches because later checks drop
    // candidates: a limit of 4 reads at most 20 rows.
    var candidates = await _db.ProfessionalServices.AsNoTracking()
        .Where(ps => ps.IsActive
            && ps.ServiceId == source.ServiceId
            && ps.ProfessionalId != booking.ProfessionalId
            && (booking.ServiceLocationType == ServiceLocationType.customer_address
                ? ps.IsHomeService
                : ps.IsInSalon))
        .Select(ps => new
        {
            ps.Id,
            ps.ProfessionalId,
            ps.ServiceId,
            ps.PriceAmount,
            ps.DurationMin,
            ps.IsHomeService,
            ps.IsInSalon
        })
        .Take(limit * 5)
        .ToListAsync(ct);

    if (candidates.Count == 0)
        return [];

    var professionalIds = candidates.Select(c => c.ProfessionalId).Distinct().ToList();

    var profiles = await _db.ProfessionalProfiles.AsNoTracking()
        .Where(p => professionalIds.Contains(p.UserId))
        .Select(p => new
        {
            p.UserId,
            p.RatingAvg,
            p.RatingCount,
            p.DefaultCurrencyId,
            p.Profession
        })
        .ToDictionaryAsync(x => x.UserId, ct);

    // Only active users are loaded, so inactive professionals drop out at the lookup below. Name
    // falls back to the trimmed first and last name when FullName is null.
    var users = await _db.Users.AsNoTracking()
        .Where(u => professionalIds.Contains(u.Id) && u.IsActive)
        .Select(u => new
        {
            u.Id,
            Name = u.FullName ?? (u.FirstName + " " + u.LastName).Trim(),
            u.ProfilePhotoUrl
        })
        .ToDictionaryAsync(x => x.Id, ct);

    // Currency codes are fetched in one query. A profile whose currency is not found gets a null
    // CurrencyCode.
    var currencyIds = profiles.Values.Select(v => v.DefaultCurrencyId).Distinct().ToList();
    var currencyById = await _db.Currencies.AsNoTracking()
        .Where(c => currencyIds.Contains(c.Id))
        .Select(c => new { c.Id, c.Code })
        .ToDictionaryAsync(x => x.Id, x => x.Code, ct);

    // For bookings at the professional's place, resolve each replacement's active
    // location, preferring the primary one.
    Dictionary<Guid, ReplacementLocationInfo> replacementLocations;
    if (booking.ServiceLocationType == ServiceLocationType.professional_location)
    {
        // Picks one location per professional. Descending IsPrimary puts the primary location
        // first, and Id breaks ties.
        replacementLocations = await _db.ProfessionalLocations.AsNoTracking()
            .Where(l => professionalIds.Contains(l.ProfessionalId) && l.IsActive)
            .GroupBy(l => l.ProfessionalId)
            .Select(g => g
                .OrderByDescending(l => l.IsPrimary)
                .ThenBy(l => l.Id)
                .Select(l => new ReplacementLocationInfo
                {
                    ProfessionalId = l.ProfessionalId,
                    Id = l.Id,
                    AddressLine1 = l.AddressLine1,
                    AddressLine2 = l.AddressLine2
                })
                .First()
            )
            .ToDictionaryAsync(x => x.ProfessionalId, ct);
    }
    else
    {
        // Left empty because locations are only looked up for professional_location bookings.
        replacementLocations = new Dictionary<Guid, ReplacementLocationInfo>();
    }

    var results = new List<BookingReplacementOptionDto>(limit);

    foreach (var candidate in candidates)
    {
        // Candidates without an active user or a profile are skipped.
        if (!users.ContainsKey(candidate.ProfessionalId) || !profiles.ContainsKey(candidate.ProfessionalId))
            continue;

        // The window runs from the booking's start for the candidate's own duration, so a
        // 90-minute service checks 90 minutes.
        if (!await IsProfessionalAvailableAsync(
                candidate.ProfessionalId,
                booking.ScheduledStartUtc,
                booking.ScheduledStartUtc.AddMinutes(candidate.DurationMin),
                ct))
        {
            continue;
        }

        long? professionalLocationId = null;
        string? professionalLocationAddress = null;
        if (booking.ServiceLocationType == ServiceLocationType.professional_location)
        {
            // A professional with no active location cannot host a professional_location booking.
            if (!replacementLocations.TryGetValue(candidate.ProfessionalId, out var replacementLocation))
                continue;
            professionalLocationId = replacementLocation.Id;
            // "12 Main St" and "Apt 4" become "12 Main St, Apt 4". A blank second line leaves only
            // the first.
            professionalLocationAddress = string.IsNullOrWhiteSpace(replacementLocation.AddressLine2)
                ? replacementLocation.AddressLine1
                : $"{replacementLocation.AddressLine1}, {replacementLocation.AddressLine2}";
        }

        var profile = profiles[candidate.ProfessionalId];
        var user = users[candidate.ProfessionalId];

        // The stored photo value goes through GetReadUrlAsync, with an empty string passed when
        // there is none.
        results.Add(new BookingReplacementOptionDto
        {
            ProfessionalId = candidate.ProfessionalId,
            ProfessionalName = user.Name,
            ProfessionalProfession = profile.Profession,
            ProfessionalProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(user.ProfilePhotoUrl ?? string.Empty, ct),
            RatingAvg = profile.RatingAvg,
            RatingCount = profile.RatingCount,
            ProfessionalServiceId = candidate.Id,
            ServiceId = candidate.ServiceId,
            PriceAmount = candidate.PriceAmount,
            DurationMin = candidate.DurationMin,
            CurrencyCode = currencyById.TryGetValue(profile.DefaultCurrencyId, out var code) ? code : null,
            IsHomeService = candidate.IsHomeService,
            IsInSalon = candidate.IsInSalon,
            ProfessionalLocationId = professionalLocationId,
            ProfessionalLocationAddress = professionalLocationAddress
        });

        // Stops as soon as limit options are collected, leaving any remaining candidates
        // unchecked.
        if (results.Count >= limit)
            break;
    }

    // May hold fewer than limit options when filters or availability removed candidates.
    return results;
}

}
