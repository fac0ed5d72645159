/*
 * Manages a professional's service areas through the EF Core context: create, list, update, status
 * change and soft delete. Every public method first checks that a professional profile exists for
 * the given user id. The methods that change one row then load it by both id and professional id,
 * so a row owned by another professional reports 404. When an area names a zone, the zone must
 * exist and must not already be used by another of that professional's areas. Failures surface as
 * an AppException carrying an HTTP-style status code.
 */
using Elvilia.Application.Exceptions;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Professionals;

public class ProfessionalServiceAreaService : IProfessionalServiceAreaService
{
    private readonly AppDbContext _db;

    public ProfessionalServiceAreaService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<ProfessionalServiceAreaDto> CreateAsync(Guid professionalId, CreateProfessionalServiceAreaRequest request, CancellationToken ct)
    {
        // The professional check runs first, so a missing profile yields 404 even when the zone in
        // the request is also invalid.
        await EnsureProfessionalExists(professionalId, ct);

        // Areas with a null ZoneId skip both checks, so one professional can have several areas
        // without a zone.
        if (request.ZoneId.HasValue)
        {
            await EnsureZoneExists(request.ZoneId.Value, ct);
            // The duplicate check ignores IsActive, so a soft-deleted area still blocks creating
            // another for the same zone.
            var exists = await _db.ProfessionalServiceAreas.AsNoTracking()
                .AnyAsync(a => a.ProfessionalId == professionalId && a.ZoneId == request.ZoneId.Value, ct);
            if (exists)
            {
                throw new AppException(409, "Service area for that zone already exists.");
            }
        }

        var entity = new ProfessionalServiceArea
        {
            ProfessionalId = professionalId,
            ZoneId = request.ZoneId,
            GeoJson = request.GeoJson,
            IsActive = request.IsActive
        };

        _db.ProfessionalServiceAreas.Add(entity);
        await _db.SaveChangesAsync(ct);
        return Map(entity);
    }

    public async Task<IReadOnlyList<ProfessionalServiceAreaDto>> GetAsync(Guid professionalId, bool? active, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);

        // No tracking is needed because the rows are only mapped to DTOs, never saved.
        var query = _db.ProfessionalServiceAreas.AsNoTracking().Where(a => a.ProfessionalId == professionalId);
        // With a null filter, active and inactive areas are both returned.
        if (active.HasValue)
        {
            query = query.Where(a => a.IsActive == active.Value);
        }

        var items = await query.ToListAsync(ct);
        return items.Select(Map).ToList();
    }

    public async Task<ProfessionalServiceAreaDto> UpdateAsync(Guid professionalId, long id, UpdateProfessionalServiceAreaRequest request, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);

        // This query is tracked, so the field changes made below are written by SaveChangesAsync.
        var entity = await _db.ProfessionalServiceAreas.FirstOrDefaultAsync(a => a.Id == id && a.ProfessionalId == professionalId, ct);
        if (entity is null)
        {
            throw new AppException(404, "Service area not found.");
        }

        if (request.ZoneId.HasValue)
        {
            await EnsureZoneExists(request.ZoneId.Value, ct);
            var exists = await _db.ProfessionalServiceAreas.AsNoTracking()
                .AnyAsync(a => a.Id != id && a.ProfessionalId == professionalId && a.ZoneId == request.ZoneId.Value, ct);
            if (exists)
            {
                throw new AppException(409, "Service area for that zone already exists.");
            }
        }

        // This is a full replacement: a null ZoneId in the request clears the zone, and GeoJson
        // and IsActive are always overwritten.
        entity.ZoneId = request.ZoneId;
        entity.GeoJson = request.GeoJson;
        entity.IsActive = request.IsActive;

        await _db.SaveChangesAsync(ct);
        return Map(entity);
    }

    public async Task<ProfessionalServiceAreaDto> SetStatusAsync(Guid professionalId, long id, bool isActive, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);

        var entity = await _db.ProfessionalServiceAreas.FirstOrDefaultAsync(a => a.Id == id && a.ProfessionalId == professionalId, ct);
        if (entity is null)
        {
            throw new AppException(404, "Service area not found.");
        }

        entity.IsActive = isActive;
        await _db.SaveChangesAsync(ct);
        return Map(entity);
    }

    public async Task DeleteAsync(Guid professionalId, long id, CancellationToken ct)
    {
        await EnsureProfessionalExists(professionalId, ct);

        var entity = await _db.ProfessionalServiceAreas.FirstOrDefaultAsync(a => a.Id == id && a.ProfessionalId == professionalId, ct);
        if (entity is null)
        {
            throw new AppException(404, "Service area not found.");
        }

        // Soft delete: the row stays with IsActive cleared. It still appears in GetAsync when
        // active is null or false, and it still counts in the duplicate-zone checks.
        entity.IsActive = false;
        await _db.SaveChangesAsync(ct);
    }

    private async Task EnsureProfessionalExists(Guid professionalId, CancellationToken ct)
    {
        // Professionals are matched by the profile's UserId.
        var exists = await _db.ProfessionalProfiles.AsNoTracking().AnyAsync(p => p.UserId == professionalId, ct);
        if (!exists)
        {
            throw new AppException(404, "Professional not found.");
        }
    }

    private async Task EnsureZoneExists(int zoneId, CancellationToken ct)
    {
        var exists = await _db.Zones.AsNoTracking().AnyAsync(z => z.Id == zoneId, ct);
        if (!exists)
        {
            // Unlike the missing-professional case, an unknown zone reports 400.
            throw new AppException(400, $"Zone {zoneId} not found.");
        }
    }

    /// <summary>
    /// Copies four fields; ProfessionalId is not carried into the DTO.
    /// </summary>
    private static ProfessionalServiceAreaDto Map(ProfessionalServiceArea entity) => new ProfessionalServiceAreaDto
    {
        Id = entity.Id,
        ZoneId = entity.ZoneId,
        GeoJson = entity.GeoJson,
        IsActive = entity.IsActive
    };
}
