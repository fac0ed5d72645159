/*
 * Reads a professional's cancellation policy and a service's display name for the booking service,
 * using read-only queries. The policy lookup falls back to fixed defaults when no profile row
 * exists and clamps stored values into valid ranges. The name lookup prefers a translated name
 * over the slug.
 */
using Elvilia.Application.Bookings;
using Elvilia.Application.Bookings.DTOs;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Bookings;

public partial class BookingService : IBookingService
{
    private async Task<(int Hours, string PenaltyType, decimal PenaltyValue)>
        GetProfessionalCancellationPolicySnapshotAsync(Guid professionalId, CancellationToken ct)
    {
        var policy = await _db.ProfessionalProfiles
            .AsNoTracking()
            .Where(p => p.UserId == professionalId)
            .Select(p => new
            {
                p.FreeCancellationHours,
                p.LateCancellationPenaltyType,
                p.LateCancellationPenaltyValue
            })
            .FirstOrDefaultAsync(ct);

        // If the professional has no profile row, the defaults are 48 free-cancellation hours and
        // a zero percent penalty.
        if (policy is null)
            return (48, "percent", 0m);

        var freeCancellationHours = Math.Max(0, policy.FreeCancellationHours);
        var latePenaltyType = NormalizePenaltyType(policy.LateCancellationPenaltyType);
        var latePenaltyValue = Math.Max(0m, policy.LateCancellationPenaltyValue);
        // Percent penalties are capped at 100, so a stored 150 becomes 100, and a negative value
        // already became 0 above. Other penalty types keep any non-negative value.
        if (latePenaltyType == "percent" && latePenaltyValue > 100m)
            latePenaltyValue = 100m;

        return (freeCancellationHours, latePenaltyType, latePenaltyValue);
    }

    private async Task<string> GetServicePublicNameAsync(int serviceId, CancellationToken ct)
    {
        // Takes the translation whose locale sorts first and falls back to the slug when the
        // service has none. An unknown service id yields null.
        return await _db.Services
            .AsNoTracking()
            .Where(s => s.Id == serviceId)
            .Select(s =>
                _db.ServicesI18n.Where(t => t.ServiceId == s.Id).OrderBy(t => t.Locale).Select(t => t.Name)
                    .FirstOrDefault()
                ?? s.Slug)
            .FirstOrDefaultAsync(ct);
    }
}
