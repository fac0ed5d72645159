/*
 * Manages the catalogue services a professional offers, each with its own duration, price,
 * description and whether it is done at home or in a salon, stored through EF Core in
 * AppDbContext. Each public method finds the professional's profile by user id, reads or changes
 * ProfessionalService rows and saves them. It then loads the catalogue Service rows, their
 * translations and the profile's default currency, and builds DTOs through MapDto. Bad input and
 * missing rows raise AppException with an HTTP-style status (400, 404 or 409).
 * SetLocationServicesAsync also syncs which offerings are linked to one of the professional's
 * locations, inside an explicit transaction.
 */
using Elvilia.Application.Exceptions;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Elvilia.Infrastructure.Professionals;

public class ProfessionalOfferingService : IProfessionalOfferingService
{
    /// <summary>
    /// Shared context for every method; rows loaded without AsNoTracking are edited in place and
    /// written by the next SaveChangesAsync.
    /// </summary>
    private readonly AppDbContext                        _db;
    private readonly ILogger<ProfessionalOfferingService> _logger;

    public ProfessionalOfferingService(
        AppDbContext                         db,
        ILogger<ProfessionalOfferingService> logger)
    {
        _db     = db;
        _logger = logger;
    }

    // ------------------------------------------------------------------
    // Bulk create
    // ------------------------------------------------------------------

    public async Task<IReadOnlyList<ProfessionalServiceDto>> CreateServicesAsync(
        Guid professionalId,
        CreateProfessionalServicesRequest request,
        CancellationToken ct)
    {
        // A null or empty list is rejected before any database work.
        if (request.Services == null || request.Services.Count == 0)
            throw new AppException(400, "Se requiere al menos un servicio.");

        // professionalId is the profile's UserId, and the same value is stored as ProfessionalId
        // on the offering rows.
        var professional = await _db.ProfessionalProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserId == professionalId, ct);

        if (professional == null)
            throw new AppException(404, "Profesional no encontrado.");

        // Validate payload
        ValidateServicePayload(request.Services);

        // Duplicates are found by comparing the distinct count with the item count: ids [5,7,5]
        // give distinct [5,7], and 2 != 3 gives a 400.
        var serviceIds = request.Services.Select(s => s.ServiceId).Distinct().ToList();
        if (serviceIds.Count != request.Services.Count)
            throw new AppException(400, "Servicio(s) repetido(s) en la solicitud.");

        // Only active catalogue services are returned, so an unknown or inactive id makes the
        // count fall short and trips the check below.
        var services = await _db.Services
            .Where(s => serviceIds.Contains(s.Id) && s.IsActive)
            .ToListAsync(ct);

        if (services.Count != serviceIds.Count)
        {
            // For example, requested [5,7,9] with only 5 and 7 found reports "9".
            var missing = serviceIds.Except(services.Select(s => s.Id)).ToArray();
            throw new AppException(400,
                $"Servicio(s) no encontrado(s) o inactivo(s): {string.Join(',', missing)}");
        }

        // The query has no IsActive filter, so even an inactive existing offering for any
        // requested service rejects the whole batch with 409, and nothing is inserted.
        var existingIds = await _db.ProfessionalServices
            .Where(ps => ps.ProfessionalId == professionalId && serviceIds.Contains(ps.ServiceId))
            .Select(ps => ps.ServiceId)
            .ToListAsync(ct);

        if (existingIds.Count > 0)
            throw new AppException(409,
                $"El servicio ya existe para el profesional: {string.Join(',', existingIds)}");

        // CountryId comes from the profile, text fields are trimmed with null kept as null, and
        // every new offering starts active; rows follow the request order.
        var entities = request.Services.Select(s => new Elvilia.Domain.Entities.ProfessionalService
        {
            ProfessionalId  = professionalId,
            ServiceId       = s.ServiceId,
            CountryId       = professional.CountryId,
            DurationMin     = s.DurationMin,
            PriceAmount     = s.PriceAmount,
            Description     = s.Description?.Trim(),
            Specifications  = s.Specifications?.Trim(),
            IsHomeService   = s.IsHomeService,
            IsInSalon       = s.IsInSalon,
            IsActive        = true
        }).ToList();

        _db.ProfessionalServices.AddRange(entities);
        // All new rows go in one SaveChangesAsync, which EF Core runs in a single transaction, so
        // either all are inserted or the call throws.
        await _db.SaveChangesAsync(ct);

        // The currency code comes from the profile's default currency and is not stored on each
        // offering.
        var currencyCode = await GetCurrencyCodeAsync(professional.DefaultCurrencyId, ct);

        var translations = await _db.ServicesI18n
            .Where(t => serviceIds.Contains(t.ServiceId))
            .ToListAsync(ct);

        // The count check above guarantees that every requested id has a loaded Service, so the
        // indexer in the mapping finds each one.
        var serviceLookup = services.ToDictionary(s => s.Id);

        // No locale is passed, so MapDto picks the name from the translation fallback or the slug.
        return entities.Select(ps =>
            MapDto(ps, serviceLookup[ps.ServiceId], translations, null, currencyCode))
            .ToList();
    }

    // ------------------------------------------------------------------
    // Get services
    // ------------------------------------------------------------------

    public async Task<IReadOnlyList<ProfessionalServiceDto>> GetServicesAsync(
        Guid professionalId,
        bool? active,
        string? locale,
        CancellationToken ct)
    {
        // The profile is needed both for the 404 check and for the currency lookup.
        var professional = await _db.ProfessionalProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserId == professionalId, ct);

        if (professional == null)
            throw new AppException(404, "Profesional no encontrado.");

        var query = _db.ProfessionalServices
            .AsNoTracking()
            .Where(ps => ps.ProfessionalId == professionalId);

        // A null active returns every offering; true or false returns only the matching ones.
        if (active.HasValue)
            query = query.Where(ps => ps.IsActive == active.Value);

        var services = await query.ToListAsync(ct);

        // Returns early so an empty result skips the catalogue, translation and currency queries.
        if (services.Count == 0)
            return Array.Empty<ProfessionalServiceDto>();

        var serviceIds = services.Select(s => s.ServiceId).Distinct().ToList();

        // There is no IsActive filter here, so offerings whose catalogue service was later
        // deactivated are still listed.
        var serviceDefs = await _db.Services
            .Where(s => serviceIds.Contains(s.Id))
            .ToListAsync(ct);

        var translations = await _db.ServicesI18n
            .Where(t => serviceIds.Contains(t.ServiceId))
            .ToListAsync(ct);

        var currencyCode = await GetCurrencyCodeAsync(professional.DefaultCurrencyId, ct);

        var serviceLookup = serviceDefs.ToDictionary(s => s.Id);

        // Only this read path passes the caller's locale to MapDto for choosing the service name.
        return services.Select(ps =>
            MapDto(ps, serviceLookup[ps.ServiceId], translations, locale, currencyCode))
            .ToList();
    }

    // ------------------------------------------------------------------
    // Full update
    // ------------------------------------------------------------------

    public async Task<ProfessionalServiceDto> UpdateServiceAsync(
        Guid professionalId,
        long professionalServiceId,
        UpdateProfessionalServiceRequest request,
        CancellationToken ct)
    {
        // Reuses the create validator by wrapping the request in a one-item array; ServiceId is
        // not checked there, so any value passes. Validation runs before any query.
        ValidateServicePayload(new[]
        {
            new CreateProfessionalServiceItem
            {
                ServiceId      = 0,
                DurationMin    = request.DurationMin,
                PriceAmount    = request.PriceAmount,
                IsHomeService  = request.IsHomeService,
                IsInSalon      = request.IsInSalon
            }
        });

        var professional = await _db.ProfessionalProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserId == professionalId, ct);

        if (professional == null)
            throw new AppException(404, "Professional not found.");

        // Filtering on ProfessionalId too means another professional's offering gives the same 404
        // as an id that does not exist.
        var entity = await _db.ProfessionalServices
            .FirstOrDefaultAsync(ps => ps.Id == professionalServiceId && ps.ProfessionalId == professionalId, ct)
            ?? throw new AppException(404, "Servicio profesional no encontrado.");

        // A full replace: a null Description or Specifications clears the stored value, and
        // IsActive is always overwritten.
        entity.DurationMin   = request.DurationMin;
        entity.PriceAmount   = request.PriceAmount;
        entity.Description   = request.Description?.Trim();
        entity.Specifications = request.Specifications?.Trim();
        entity.IsHomeService = request.IsHomeService;
        entity.IsInSalon     = request.IsInSalon;
        entity.IsActive      = request.IsActive;

        await _db.SaveChangesAsync(ct);

        // FirstAsync throws if the catalogue row is missing rather than returning null.
        var service = await _db.Services.FirstAsync(s => s.Id == entity.ServiceId, ct);

        var translations = await _db.ServicesI18n
            .Where(t => t.ServiceId == entity.ServiceId)
            .ToListAsync(ct);

        var currencyCode = await GetCurrencyCodeAsync(professional.DefaultCurrencyId, ct);

        return MapDto(entity, service, translations, null, currencyCode);
    }

    // ------------------------------------------------------------------
    // Partial update
    // ------------------------------------------------------------------

    public async Task<ProfessionalServiceDto> PatchServiceAsync(
        Guid professionalId,
        long professionalServiceId,
        PatchProfessionalServiceRequest request,
        CancellationToken ct)
    {
        var professional = await _db.ProfessionalProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserId == professionalId, ct);

        if (professional == null)
            throw new AppException(404, "Professional not found.");

        var entity = await _db.ProfessionalServices
            .FirstOrDefaultAsync(ps => ps.Id == professionalServiceId && ps.ProfessionalId == professionalId, ct)
            ?? throw new AppException(404, "Servicio profesional no encontrado.");

        // Each null field falls back to the stored value, and the merged values are validated
        // together. For example, stored IsHomeService false and IsInSalon true, patched with
        // IsInSalon false, gives both false, a 400 and nothing saved.
        var durationMin   = request.DurationMin   ?? entity.DurationMin;
        var priceAmount   = request.PriceAmount   ?? entity.PriceAmount;
        var isHomeService = request.IsHomeService ?? entity.IsHomeService;
        var isInSalon     = request.IsInSalon     ?? entity.IsInSalon;

        if (durationMin <= 0)
            throw new AppException(400, "durationMin debe ser mayor que cero.");

        if (priceAmount <= 0)
            throw new AppException(400, "priceAmount debe ser mayor que cero.");

        if (!isHomeService && !isInSalon)
            throw new AppException(400, "Al menos uno de isHomeService o isInSalon debe ser true.");

        entity.DurationMin   = durationMin;
        entity.PriceAmount   = priceAmount;
        // For text fields, null leaves the stored value, whitespace clears it to null, and
        // anything else is trimmed: "  " becomes null, " a " becomes "a".
        if (request.Description != null)
            entity.Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();

        if (request.Specifications != null)
            entity.Specifications = string.IsNullOrWhiteSpace(request.Specifications) ? null : request.Specifications.Trim();
        entity.IsHomeService = isHomeService;
        entity.IsInSalon     = isInSalon;
        // IsActive changes only when the patch supplies it.
        if (request.IsActive.HasValue)
            entity.IsActive = request.IsActive.Value;

        await _db.SaveChangesAsync(ct);

        var service = await _db.Services.FirstAsync(s => s.Id == entity.ServiceId, ct);

        var translations = await _db.ServicesI18n
            .Where(t => t.ServiceId == entity.ServiceId)
            .ToListAsync(ct);

        var currencyCode = await GetCurrencyCodeAsync(professional.DefaultCurrencyId, ct);

        return MapDto(entity, service, translations, null, currencyCode);
    }

    // ------------------------------------------------------------------
    // Toggle active status
    // ------------------------------------------------------------------

    public async Task<ProfessionalServiceDto> SetServiceStatusAsync(
        Guid professionalId,
        long professionalServiceId,
        bool isActive,
        CancellationToken ct)
    {
        // No separate profile check comes first; ownership is enforced by the ProfessionalId
        // filter, so a mismatch is a 404.
        var entity = await _db.ProfessionalServices
            .FirstOrDefaultAsync(ps => ps.Id == professionalServiceId && ps.ProfessionalId == professionalId, ct)
            ?? throw new AppException(404, "Servicio profesional no encontrado.");

        entity.IsActive = isActive;
        await _db.SaveChangesAsync(ct);

        var service = await _db.Services.FirstAsync(s => s.Id == entity.ServiceId, ct);

        var translations = await _db.ServicesI18n
            .Where(t => t.ServiceId == entity.ServiceId)
            .ToListAsync(ct);

        // The profile is read only after the status is saved, just for the currency code.
        var professional = await _db.ProfessionalProfiles.AsNoTracking()
            .FirstAsync(p => p.UserId == professionalId, ct);

        var currencyCode = await GetCurrencyCodeAsync(professional.DefaultCurrencyId, ct);

        return MapDto(entity, service, translations, null, currencyCode);
    }

    // ------------------------------------------------------------------
    // Bulk set location services
    // ------------------------------------------------------------------

    public async Task<IReadOnlyList<ProfessionalServiceDto>> SetLocationServicesAsync(
        Guid professionalId,
        long locationId,
        SetLocationServicesRequest request,
        CancellationToken ct)
    {
        // A null list is a 400. A list that is empty after removing duplicates is also a 400, so a
        // location's links cannot be set to none here.
        if (request.ProfessionalServiceIds == null)
            throw new AppException(400, "ProfessionalServiceIds es obligatorio.");

        // The location must belong to this professional; otherwise the result is 404.
        var location = await _db.ProfessionalLocations
            .FirstOrDefaultAsync(l => l.Id == locationId && l.ProfessionalId == professionalId, ct);

        if (location == null)
            throw new AppException(404, "Ubicacion no encontrada para el profesional.");

        var serviceIds = request.ProfessionalServiceIds.Distinct().ToList();
        if (serviceIds.Count == 0)
            throw new AppException(400, "Se requiere al menos un id de servicio profesional.");

        // The ids are ProfessionalService ids, not catalogue ids, and must belong to this
        // professional; inactive offerings are accepted.
        var validServices = await _db.ProfessionalServices
            .Where(ps => ps.ProfessionalId == professionalId && serviceIds.Contains(ps.Id))
            .ToListAsync(ct);

        if (validServices.Count != serviceIds.Count)
        {
            // Unknown or foreign ids are listed in the 404 message.
            var missing = serviceIds.Except(validServices.Select(ps => ps.Id)).ToArray();
            throw new AppException(404,
                $"Servicios profesionales no encontrados: {string.Join(',', missing)}");
        }

        // The transaction covers reading the current links and saving the changes; if it is
        // disposed without CommitAsync, EF Core rolls it back.
        using var tx = await _db.Database.BeginTransactionAsync(ct);

        var existing = await _db.ProfessionalLocationServices
            .Where(pls => pls.ProfessionalLocationId == locationId)
            .ToListAsync(ct);

        // Expects at most one link row per offering at this location; ToDictionary throws on a
        // duplicate key.
        var existingLookup = existing.ToDictionary(l => l.ProfessionalServiceId);

        // Add missing / reactivate existing
        foreach (var psId in serviceIds)
        {
            // Links are soft: a known link is reactivated instead of inserted again.
            if (existingLookup.TryGetValue(psId, out var row))
            {
                row.IsActive = true;
            }
            else
            {
                _db.ProfessionalLocationServices.Add(new ProfessionalLocationService
                {
                    ProfessionalLocationId = locationId,
                    ProfessionalServiceId  = psId,
                    IsActive               = true
                });
            }
        }

        // Deactivate ones not in the request
        foreach (var row in existing)
        {
            // Links left out of the request are deactivated, not deleted. With existing {1,2,3}
            // and request [2,4], links 1 and 3 become inactive, 2 stays active and 4 is added.
            if (!serviceIds.Contains(row.ProfessionalServiceId))
                row.IsActive = false;
        }

        await _db.SaveChangesAsync(ct);
        // Committed only after the save succeeds.
        await tx.CommitAsync(ct);

        var professional = await _db.ProfessionalProfiles.AsNoTracking()
            .FirstAsync(p => p.UserId == professionalId, ct);

        var currencyCode = await GetCurrencyCodeAsync(professional.DefaultCurrencyId, ct);

        // Return every service linked to the location
        var psIdsForDto = existingLookup.Values
            .Select(l => l.ProfessionalServiceId)
            .Concat(serviceIds)
            .Distinct()
            .ToList();

        // The offerings are reloaded by id; their IsActive in the DTO is the offering's own flag,
        // not the location link's.
        var refreshedServices = await _db.ProfessionalServices
            .Where(ps => psIdsForDto.Contains(ps.Id))
            .ToListAsync(ct);

        // Catalogue rows and translations are fetched for the service ids of the reloaded
        // offerings, so the indexer below finds a Service for each one.
        var serviceDefs = await _db.Services
            .Where(s => refreshedServices.Select(r => r.ServiceId).Contains(s.Id))
            .ToListAsync(ct);

        var translations = await _db.ServicesI18n
            .Where(t => refreshedServices.Select(r => r.ServiceId).Contains(t.ServiceId))
            .ToListAsync(ct);

        var serviceLookup = serviceDefs.ToDictionary(s => s.Id);

        return refreshedServices
            .Select(ps => MapDto(ps, serviceLookup[ps.ServiceId], translations, null, currencyCode))
            .ToList();
    }

    // ------------------------------------------------------------------
    // Private helpers
    // ------------------------------------------------------------------

    private static void ValidateServicePayload(
        IEnumerable<CreateProfessionalServiceItem> services)
    {
        // Throws at the first failing item, checking duration, then price, then the location
        // flags. An item with duration 0 and price 0 reports the duration error.
        foreach (var s in services)
        {
            if (s.DurationMin <= 0)
                throw new AppException(400, "durationMin debe ser mayor que cero.");
            if (s.PriceAmount <= 0)
                throw new AppException(400, "priceAmount debe ser mayor que cero.");
            if (!s.IsHomeService && !s.IsInSalon)
                throw new AppException(400, "Al menos uno de isHomeService o isInSalon debe ser true.");
        }
    }

    /// <summary>
    /// Returns an empty string instead of throwing when the currency row is missing.
    /// </summary>
    private async Task<string> GetCurrencyCodeAsync(int currencyId, CancellationToken ct)
    {
        var currency = await _db.Currencies
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == currencyId, ct);

        return currency?.Code ?? string.Empty;
    }

    private static ProfessionalServiceDto MapDto(
        Elvilia.Domain.Entities.ProfessionalService ps,
        Service service,
        IEnumerable<ServiceI18n> translations,
        string? locale,
        string currencyCode)
    {
        // Callers may pass translations for several services, so they are narrowed to this one
        // first.
        var svcTranslations = translations.Where(t => t.ServiceId == service.Id).ToList();

        // The name is the translation for the locale, else the service's first translation, else
        // the slug. With a null locale only a translation whose Locale is null matches, so the
        // write methods usually get the first translation.
        var name = svcTranslations
            .FirstOrDefault(t => t.Locale == locale)?.Name
            ?? svcTranslations.FirstOrDefault()?.Name
            ?? service.Slug;

        // CategoryId comes from the catalogue service, CurrencyCode from the profile, and the rest
        // from the offering row.
        return new ProfessionalServiceDto
        {
            ProfessionalServiceId = ps.Id,
            ServiceId             = ps.ServiceId,
            ServiceName           = name,
            CategoryId            = service.CategoryId,
            DurationMin           = ps.DurationMin,
            PriceAmount           = ps.PriceAmount,
            Description           = ps.Description,
            Specifications        = ps.Specifications,
            CurrencyCode          = currencyCode,
            IsHomeService         = ps.IsHomeService,
            IsInSalon             = ps.IsInSalon,
            IsActive              = ps.IsActive
        };
    }
}
