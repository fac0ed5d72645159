/*
 * Handles a professional's own profile, public profile, onboarding status, locations with opening
 * hours, and cancellation policy on top of the EF Core context and a file storage service. Profile
 * reads and partial updates load the profile together with its user, validate geography, save, and
 * then map to a DTO whose stored photo paths are turned into read URLs by the storage service.
 * Location changes clear other primary flags before setting one, and deactivation hands the
 * primary flag to another active location. Cancellation policy updates write to the profile and
 * append a new active version row, while reads prefer the newest active version. The public
 * profile is assembled from separate no-tracking queries for services, categories, certificates,
 * schedules and locations.
 */
using Elvilia.Application.Files;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Elvilia.Infrastructure.Data;
using Elvilia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Professionals;

/// <summary>
/// Every public method's queries filter by userId, which is both the profile's UserId and the
/// ProfessionalId on locations, services, certificates, schedules and policy versions.
/// </summary>
public class ProfessionalService : IProfessionalService
{
    /// <summary>
    /// Tracked context shared by all methods. Changes made in one step, including those made inside
    /// SetLocationStatusAsync, are committed by whichever SaveChangesAsync runs next.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Used to turn stored photo and image paths into read URLs when building DTOs.
    /// </summary>
    private readonly IFileStorageService _fileStorage;

    public ProfessionalService(AppDbContext db, IFileStorageService fileStorage)
    {
        _db = db;
        _fileStorage = fileStorage;
    }

    /// <summary>
    /// Loads the profile with its user in one tracked query. A profile whose user is not loaded
    /// counts as missing and yields 404, the same as having no profile.
    /// </summary>
    public async Task<ProfessionalProfileDto> GetProfileAsync(Guid userId, CancellationToken ct = default)
    {
        var profile = await _db.ProfessionalProfiles
            .Include(p => p.User)
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);

        if (profile is null || profile.User is null)
            throw new AppException(404, "Perfil profesional no encontrado.");

        return await MapProfileAsync(profile, profile.User, ct);
    }

    /// <summary>
    /// Partial update: a null request field, or a nullable value without a value, leaves the stored
    /// value as it is. An empty string is not null, so it overwrites. Writes land on both the user
    /// and the profile entity, and one SaveChangesAsync commits both.
    /// </summary>
    public async Task<ProfessionalProfileDto> UpdateProfileAsync(Guid userId, UpdateProfessionalProfileRequest request, CancellationToken ct = default)
    {
        var profile = await _db.ProfessionalProfiles
            .Include(p => p.User)
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);

        if (profile is null || profile.User is null)
            throw new AppException(404, "Perfil profesional no encontrado.");

        if (request.FirstName is not null) profile.User.FirstName = request.FirstName;
        if (request.LastName is not null) profile.User.LastName = request.LastName;
        if (request.PhoneNumber is not null) profile.User.PhoneNumber = request.PhoneNumber;
        if (request.PhoneCountryIso is not null) profile.User.PhoneCountryIso = request.PhoneCountryIso;
        if (request.PhoneCountryCode is not null) profile.User.PhoneCountryCode = request.PhoneCountryCode;
        if (request.BusinessName is not null) profile.BusinessName = request.BusinessName;
        if (request.Profession is not null) profile.Profession = request.Profession;
        if (request.IsIndividual.HasValue) profile.IsIndividual = request.IsIndividual.Value;
        if (request.DefaultCurrencyId.HasValue) profile.DefaultCurrencyId = request.DefaultCurrencyId.Value;
        if (request.Bio is not null) profile.Bio = request.Bio;
        if (request.ProfileImageUrl is not null) profile.ProfileImageUrl = request.ProfileImageUrl;
        if (request.DocumentNumber is not null) profile.DocumentNumber = request.DocumentNumber;
        if (request.FullName is not null) profile.User.FullName = request.FullName;
        if (request.ProfilePhotoUrl is not null) profile.User.ProfilePhotoUrl = request.ProfilePhotoUrl;
        // The city is checked against the profile's current CountryId, which this method never
        // changes. An invalid city throws before SaveChangesAsync runs, so this call saves none of
        // its assignments.
        if (request.CityId.HasValue)
        {
            await EnsureCityExistsForCountry(profile.CountryId, request.CityId.Value, ct);
            profile.CityId = request.CityId.Value;
        }
        // Only the address is trimmed; for example, "  Main St 5 " is stored as "Main St 5".
        if (request.FullAddress is not null) profile.FullAddress = request.FullAddress.Trim();

        // MapProfileAsync reads from the same tracked entities, so the DTO reflects the values
        // just saved.
        await _db.SaveChangesAsync(ct);
        return await MapProfileAsync(profile, profile.User, ct);
    }

    /// <summary>
    /// Follows the same null-means-unchanged rule as UpdateProfileAsync, limited to full name,
    /// photo, city and address.
    /// </summary>
    public async Task<ProfessionalProfileDto> UpdatePersonalDataAsync(Guid userId, UpdatePersonalDataRequest request, CancellationToken ct = default)
    {
        var profile = await _db.ProfessionalProfiles
            .Include(p => p.User)
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);

        if (profile is null || profile.User is null)
            throw new AppException(404, "Perfil profesional no encontrado.");

        if (request.FullName is not null)
            profile.User.FullName = request.FullName;

        if (request.ProfilePhotoUrl is not null)
            profile.User.ProfilePhotoUrl = request.ProfilePhotoUrl;

        if (request.CityId.HasValue)
        {
            await EnsureCityExistsForCountry(profile.CountryId, request.CityId.Value, ct);
            profile.CityId = request.CityId.Value;
        }

        if (request.FullAddress is not null)
            profile.FullAddress = request.FullAddress.Trim();

        await _db.SaveChangesAsync(ct);
        return await MapProfileAsync(profile, profile.User, ct);
    }

    /// <summary>
    /// Follows the same null-means-unchanged pattern for bio, document number and profession, with
    /// no further validation of their contents.
    /// </summary>
    public async Task<ProfessionalProfileDto> UpdateBusinessDataAsync(Guid userId, UpdateBusinessDataRequest request, CancellationToken ct = default)
    {
        var profile = await _db.ProfessionalProfiles
            .Include(p => p.User)
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);

        if (profile is null || profile.User is null)
            throw new AppException(404, "Perfil profesional no encontrado.");

        if (request.Bio is not null)
            profile.Bio = request.Bio;

        if (request.DocumentNumber is not null)
            profile.DocumentNumber = request.DocumentNumber;

        if (request.Profession is not null)
            profile.Profession = request.Profession;

        await _db.SaveChangesAsync(ct);
        return await MapProfileAsync(profile, profile.User, ct);
    }

    /// <summary>
    /// Read-only aggregate built with no-tracking queries, one per section and each keyed by
    /// userId. Inactive services, catalog entries and categories are filtered out, but inactive
    /// locations are kept.
    /// </summary>
    public async Task<ProfessionalPublicProfileDto> GetPublicProfileFullAsync(Guid userId, string? locale, CancellationToken ct = default)
    {
        var profile = await _db.ProfessionalProfiles
            .AsNoTracking()
            .Include(p => p.User)
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);

        if (profile is null || profile.User is null)
            throw new AppException(404, "Perfil profesional no encontrado.");

        // Category ids come from services that are active both in the catalog and in the
        // professional's offering. The ids are deduplicated and then kept only if the category
        // itself is active.
        var categories = await (
            from ps in _db.ProfessionalServices.AsNoTracking()
            join s in _db.Services.AsNoTracking().Where(s => s.IsActive) on ps.ServiceId equals s.Id
            where ps.ProfessionalId == userId && ps.IsActive
            select s.CategoryId
        ).Distinct()
        .Join(
            _db.ServiceCategories.AsNoTracking().Where(c => c.IsActive),
            id => id,
            c => c.Id,
            (id, c) => c.Id
        )
        .Select(id => new ProfessionalCategoryDto
        {
            // With a locale, only that locale's translation matches, and Name is null when it is
            // missing. Without a locale, the translation whose locale sorts first alphabetically
            // is taken.
            Id = id,
            Name = _db.ServiceCategoriesI18n
                .Where(i => i.CategoryId == id && (locale == null || i.Locale == locale))
                .OrderBy(i => i.Locale)
                .Select(i => i.Name)
                .FirstOrDefault()
        })
        .ToListAsync(ct);

        // Resolved once and copied into every service DTO. It is null when no currency row matches
        // DefaultCurrencyId.
        var currencyCode = await _db.Currencies
            .AsNoTracking()
            .Where(c => c.Id == profile.DefaultCurrencyId)
            .Select(c => c.Code)
            .FirstOrDefaultAsync(ct);

        // Translations are ranked so that an exact locale match sorts first (0) and the others
        // follow (1), ordered by locale name. The service's slug is used when it has no
        // translation at all.
        var preferredLocale = locale ?? string.Empty;
        var services = await (
            from ps in _db.ProfessionalServices.AsNoTracking()
            join s in _db.Services.AsNoTracking().Where(s => s.IsActive) on ps.ServiceId equals s.Id
            where ps.ProfessionalId == userId && ps.IsActive
            select new { ps, s })
            .Select(x => new ProfessionalPublicServiceDto
            {
                ProfessionalServiceId = x.ps.Id,
                ServiceId = x.s.Id,
                CategoryId = x.s.CategoryId,
                DurationMin = x.ps.DurationMin,
                PriceAmount = x.ps.PriceAmount,
                CurrencyCode = currencyCode,
                Description = x.ps.Description,
                Specifications = x.ps.Specifications,
                IsHomeService = x.ps.IsHomeService,
                IsInSalon = x.ps.IsInSalon,
                Name = _db.ServicesI18n
                    .Where(i => i.ServiceId == x.s.Id)
                    .OrderBy(i => i.Locale == preferredLocale ? 0 : 1)
                    .ThenBy(i => i.Locale)
                    .Select(i => i.Name)
                    .FirstOrDefault()
                    ?? x.s.Slug
            })
            .ToListAsync(ct);

        // Only certificates whose status is "approved" are shown, ordered by Id so the output
        // order is stable.
        var certificates = await _db.ProfessionalCertificates
            .AsNoTracking()
            .Where(c => c.ProfessionalId == userId && c.Status == "approved")
            .OrderBy(c => c.Id)
            .Select(c => new ProfessionalPublicCertificateDto
            {
                Id = c.Id,
                CertificateName = c.CertificateName
            })
            .ToListAsync(ct);

        // Collapses each day's active slots into one span from the earliest start to the latest
        // end. For example, 09:00–13:00 and 16:00–20:00 become 09:00–20:00. Days without rows are
        // simply absent, and IsClosed is always false here.
        var weeklyAvailability = await _db.ProfessionalSchedules
            .AsNoTracking()
            .Where(s => s.ProfessionalId == userId && s.IsActive)
            .GroupBy(s => s.DayOfWeek)
            .Select(g => new WeeklyAvailabilityDto
            {
                DayOfWeek = g.Key,
                OpenTime = g.Min(x => x.StartTime).ToString(@"hh\:mm"),
                CloseTime = g.Max(x => x.EndTime).ToString(@"hh\:mm"),
                IsClosed = false
            })
            .ToListAsync(ct);

        // Primary locations come first, then active before inactive. Country, region and city
        // names come from per-row subqueries, and a null region or city id gives a null name.
        var locations = await _db.ProfessionalLocations
            .AsNoTracking()
            .Where(l => l.ProfessionalId == userId)
            .OrderByDescending(l => l.IsPrimary)
            .ThenByDescending(l => l.IsActive)
            .Select(l => new ProfessionalPublicLocationDto
            {
                Id = l.Id,
                CountryId = l.CountryId,
                CountryName = _db.Countries
                    .Where(c => c.Id == l.CountryId)
                    .Select(c => c.Name)
                    .FirstOrDefault(),
                RegionId = l.RegionId,
                RegionName = l.RegionId.HasValue
                    ? _db.Regions
                        .Where(r => r.Id == l.RegionId.Value)
                        .Select(r => r.Name)
                        .FirstOrDefault()
                    : null,
                CityId = l.CityId,
                CityName = l.CityId.HasValue
                    ? _db.Cities
                        .Where(c => c.Id == l.CityId.Value)
                        .Select(c => c.Name)
                        .FirstOrDefault()
                    : null,
                AddressLine1 = l.AddressLine1,
                AddressLine2 = l.AddressLine2,
                PostalCode = l.PostalCode,
                Lat = l.Lat,
                Lng = l.Lng,
                IsPrimary = l.IsPrimary,
                IsActive = l.IsActive
            })
            .ToListAsync(ct);

        // When the professional has no location rows but the profile has a city or a non-blank
        // address, one primary active location is built from the profile so the public view still
        // shows where they are.
        if (locations.Count == 0 && (profile.CityId.HasValue || !string.IsNullOrWhiteSpace(profile.FullAddress)))
        {
            var fallbackCountryName = await _db.Countries
                .AsNoTracking()
                .Where(c => c.Id == profile.CountryId)
                .Select(c => c.Name)
                .FirstOrDefaultAsync(ct);

            // The region is derived from the city, because the profile stores only CityId. With no
            // city there is no region id and no region name.
            var fallbackRegionId = profile.CityId.HasValue
                ? await _db.Cities
                    .AsNoTracking()
                    .Where(c => c.Id == profile.CityId.Value)
                    .Select(c => (int?)c.RegionId)
                    .FirstOrDefaultAsync(ct)
                : (int?)null;

            var fallbackRegionName = fallbackRegionId.HasValue
                ? await _db.Regions
                    .AsNoTracking()
                    .Where(r => r.Id == fallbackRegionId.Value)
                    .Select(r => r.Name)
                    .FirstOrDefaultAsync(ct)
                : null;

            var fallbackCityName = profile.CityId.HasValue
                ? await _db.Cities
                    .AsNoTracking()
                    .Where(c => c.Id == profile.CityId.Value)
                    .Select(c => c.Name)
                    .FirstOrDefaultAsync(ct)
                : null;

            // Id 0 marks this entry as not backed by a stored location row. AddressLine1 becomes
            // an empty string rather than null when only the city is known.
            locations.Add(new ProfessionalPublicLocationDto
            {
                Id = 0,
                CountryId = profile.CountryId,
                CountryName = fallbackCountryName,
                RegionId = fallbackRegionId,
                RegionName = fallbackRegionName,
                CityId = profile.CityId,
                CityName = fallbackCityName,
                AddressLine1 = profile.FullAddress ?? string.Empty,
                IsPrimary = true,
                IsActive = true
            });
        }

        // Names the lowest day number that has availability; for example, days {1, 3, 5} give
        // "Disponible Lunes". Day 0 sorts before 1, so a Sunday slot takes precedence.
        var availabilitySummary = weeklyAvailability.Count > 0
            ? $"Disponible {GetSpanishDayName(weeklyAvailability.Min(x => x.DayOfWeek))}"
            : null;

        // A null photo path is passed as an empty string, and whatever the storage service returns
        // for it becomes the public photo URL.
        var profilePhotoUrl = await _fileStorage.GetReadUrlAsync(profile.User.ProfilePhotoUrl ?? string.Empty, ct);

        // FullName falls back to first and last name joined and trimmed, so a missing last name
        // leaves no trailing space. The satisfaction label multiplies the average by 20 and rounds
        // to a whole number; for example, 4.5 gives "90% satisfacción". The label is null when
        // there are no ratings. Locations and Addresses receive the same list instance.
        return new ProfessionalPublicProfileDto
        {
            Id = profile.UserId,
            FullName = profile.User.FullName ?? $"{profile.User.FirstName} {profile.User.LastName}".Trim(),
            ProfilePhotoUrl = profilePhotoUrl,
            Bio = profile.Bio,
            RatingAvg = profile.RatingAvg,
            RatingCount = profile.RatingCount,
            SatisfactionLabel = profile.RatingCount == 0
                ? null
                : $"{(profile.RatingAvg * 20):0}% satisfacción",
            ResponseTimeMin = profile.ResponseTimeMin,
            ExperienceYears = profile.ExperienceYears,
            AvailabilitySummary = availabilitySummary,
            Services = services,
            Categories = categories,
            Certificates = certificates,
            WeeklyAvailability = weeklyAvailability,
            Locations = locations,
            Addresses = locations
        };
    }

    /// <summary>
    /// Read-only lookup that returns the stored status string unchanged.
    /// </summary>
    public async Task<OnboardingStatusDto> GetOnboardingStatusAsync(Guid userId, CancellationToken ct = default)
    {
        var profile = await _db.ProfessionalProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);

        if (profile is null)
            throw new AppException(404, "Perfil profesional no encontrado.");

        return new OnboardingStatusDto(profile.OnboardingStatus);
    }

    /// <summary>
    /// Accepts one of the six listed steps after trimming and lowercasing; for example, " Services
    /// " is stored as "services". "active" is refused here, because PublishAsync sets it only after
    /// checking that the required data is present.
    /// </summary>
    public async Task<OnboardingStatusDto> SetOnboardingStatusAsync(Guid userId, SetOnboardingStatusRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Status))
            throw new AppException(400, "Status es obligatorio.");

        var normalized = request.Status.Trim().ToLowerInvariant();
        if (normalized == "active")
            throw new AppException(400, "Usa publish para activar el perfil.");

        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "draft", "profile", "services", "availability", "kyc", "ready"
        };

        if (!allowed.Contains(normalized))
            throw new AppException(400, "Estado de onboarding invalido.");

        // Loaded tracked, and only after the status has been validated, so invalid input never
        // reaches the database.
        var profile = await _db.ProfessionalProfiles.FirstOrDefaultAsync(p => p.UserId == userId, ct);
        if (profile is null)
            throw new AppException(404, "Perfil profesional no encontrado.");

        profile.OnboardingStatus = normalized;
        await _db.SaveChangesAsync(ct);

        return new OnboardingStatusDto(profile.OnboardingStatus);
    }

    /// <summary>
    /// Validates geography first, then decides whether the new location is primary. It becomes
    /// primary when requested or when the professional has no primary yet, so a professional's
    /// first location is always primary. Making it primary clears the flag on every existing
    /// primary, and one SaveChangesAsync commits both the demotion and the insert.
    /// </summary>
    public async Task<ProfessionalLocationDto> CreateLocationAsync(Guid userId, CreateLocationRequest request, CancellationToken ct = default)
    {
        await EnsureGeoExists(request.CountryId, request.RegionId, request.CityId, ct);

        var hasPrimary = await _db.ProfessionalLocations
            .AnyAsync(l => l.ProfessionalId == userId && l.IsPrimary, ct);

        var location = new ProfessionalLocation
        {
            ProfessionalId = userId,
            CountryId = request.CountryId,
            RegionId = request.RegionId,
            CityId = request.CityId,
            AddressLine1 = request.AddressLine1,
            AddressLine2 = request.AddressLine2,
            PostalCode = request.PostalCode,
            Lat = request.Lat,
            Lng = request.Lng,
            IsPrimary = request.IsPrimary || !hasPrimary,
            IsActive = request.IsActive
        };

        if (location.IsPrimary)
        {
            // Queried before Add, so the new location is not in this list and keeps its flag.
            var existingPrimary = await _db.ProfessionalLocations
                .Where(l => l.ProfessionalId == userId && l.IsPrimary)
                .ToListAsync(ct);

            foreach (var item in existingPrimary)
                item.IsPrimary = false;
        }

        _db.ProfessionalLocations.Add(location);
        await _db.SaveChangesAsync(ct);

        return MapLocation(location);
    }

    /// <summary>
    /// This is the only location read here that includes OpeningHours, so only these DTOs carry
    /// hours loaded from the database. Primary locations come first; the order among the rest is
    /// left to the database.
    /// </summary>
    public async Task<IEnumerable<ProfessionalLocationDto>> GetLocationsAsync(Guid userId, CancellationToken ct = default)
    {
        var locations = await _db.ProfessionalLocations
            .Include(l => l.OpeningHours)
            .Where(l => l.ProfessionalId == userId)
            .OrderByDescending(l => l.IsPrimary)
            .ToListAsync(ct);

        return locations.Select(MapLocation);
    }

    /// <summary>
    /// Overwrites every address field and geography id, nulls included, after validation.
    /// Deactivation is delegated first to SetLocationStatusAsync, which finds the same tracked
    /// entity, hands the primary flag to another active location and saves on its own. The later
    /// assignments and SaveChangesAsync then commit the rest.
    /// </summary>
    public async Task<ProfessionalLocationDto> UpdateLocationAsync(Guid userId, long locationId, UpdateLocationRequest request, CancellationToken ct = default)
    {
        var location = await _db.ProfessionalLocations
            .FirstOrDefaultAsync(l => l.Id == locationId && l.ProfessionalId == userId, ct)
            ?? throw new AppException(404, "Ubicación no encontrada.");

        await EnsureGeoExists(request.CountryId, request.RegionId, request.CityId, ct);

        location.CountryId = request.CountryId;
        location.RegionId = request.RegionId;
        location.CityId = request.CityId;
        location.AddressLine1 = request.AddressLine1;
        location.AddressLine2 = request.AddressLine2;
        location.PostalCode = request.PostalCode;
        location.Lat = request.Lat;
        location.Lng = request.Lng;
        if (!request.IsActive)
            await SetLocationStatusAsync(userId, locationId, false, ct);
        location.IsActive = request.IsActive;

        // Promotion requires the location to be active and not already primary. A false IsPrimary
        // leaves the flag unchanged in this method.
        if (request.IsPrimary && request.IsActive && !location.IsPrimary)
        {
            var current = await _db.ProfessionalLocations
                .Where(l => l.ProfessionalId == userId && l.IsPrimary)
                .ToListAsync(ct);

            foreach (var item in current)
                item.IsPrimary = false;

            location.IsPrimary = true;
        }

        await _db.SaveChangesAsync(ct);

        return MapLocation(location);
    }

    /// <summary>
    /// Does nothing when the status already matches, returning the current state without saving.
    /// </summary>
    public async Task<ProfessionalLocationDto> SetLocationStatusAsync(Guid userId, long locationId, bool isActive, CancellationToken ct = default)
    {
        var location = await _db.ProfessionalLocations
            .FirstOrDefaultAsync(l => l.Id == locationId && l.ProfessionalId == userId, ct)
            ?? throw new AppException(404, "Ubicación no encontrada.");

        if (location.IsActive == isActive)
            return MapLocation(location);

        location.IsActive = isActive;

        // Deactivating the primary moves the flag to another active location. One already flagged
        // primary is preferred; otherwise it goes to whichever row the database returns first.
        // With no other active location, the professional is left without a primary.
        if (!isActive && location.IsPrimary)
        {
            var replacement = await _db.ProfessionalLocations
                .Where(l => l.ProfessionalId == userId && l.Id != locationId && l.IsActive)
                .OrderByDescending(l => l.IsPrimary)
                .FirstOrDefaultAsync(ct);

            location.IsPrimary = false;
            if (replacement is not null)
                replacement.IsPrimary = true;
        }

        await _db.SaveChangesAsync(ct);
        return MapLocation(location);
    }

    /// <summary>
    /// Inactive locations cannot become primary here. Every current primary, possibly including
    /// this one, is cleared first, and one save commits both the demotion and the promotion.
    /// </summary>
    public async Task<ProfessionalLocationDto> SetPrimaryLocationAsync(Guid userId, long locationId, CancellationToken ct = default)
    {
        var location = await _db.ProfessionalLocations
            .FirstOrDefaultAsync(l => l.Id == locationId && l.ProfessionalId == userId, ct)
            ?? throw new AppException(404, "Ubicación no encontrada.");

        if (!location.IsActive)
            throw new AppException(400, "Activa la ubicación antes de marcarla como principal.");

        var current = await _db.ProfessionalLocations
            .Where(l => l.ProfessionalId == userId && l.IsPrimary)
            .ToListAsync(ct);

        foreach (var item in current)
            item.IsPrimary = false;

        location.IsPrimary = true;
        await _db.SaveChangesAsync(ct);

        return MapLocation(location);
    }

    /// <summary>
    /// Soft delete: the row stays but becomes inactive and non-primary. A missing location, or one
    /// owned by another professional, returns silently, so repeated calls do nothing further.
    /// SetLocationStatusAsync runs first to hand over the primary flag and saves. If the location
    /// was already inactive, that call returns early and the flags below are still cleared.
    /// </summary>
    public async Task DeleteLocationAsync(Guid userId, long locationId, CancellationToken ct = default)
    {
        var location = await _db.ProfessionalLocations
            .FirstOrDefaultAsync(l => l.Id == locationId && l.ProfessionalId == userId, ct);

        if (location is null)
            return;

        await SetLocationStatusAsync(userId, locationId, false, ct);
        location.IsActive = false;
        location.IsPrimary = false;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Every item is validated before any row is touched, so a bad item leaves the existing hours
    /// intact. After that, all existing rows for the location are removed and the request's items
    /// are inserted in one save.
    /// </summary>
    public async Task<IEnumerable<ProfessionalLocationOpeningHourDto>> SetOpeningHoursAsync(Guid userId, long locationId, SetOpeningHoursRequest request, CancellationToken ct = default)
    {
        var location = await _db.ProfessionalLocations
            .FirstOrDefaultAsync(l => l.Id == locationId && l.ProfessionalId == userId, ct);

        if (location is null)
            throw new AppException(404, "Ubicación no encontrada.");

        if (request.Items is null || request.Items.Count == 0)
            throw new AppException(400, "Debes enviar al menos un día.");

        foreach (var item in request.Items)
        {
            // Closed days need no times; any times sent with them are ignored and stored as null.
            if (item.IsClosed)
                continue;

            if (string.IsNullOrWhiteSpace(item.OpenTime) || string.IsNullOrWhiteSpace(item.CloseTime))
                throw new AppException(400, "OpenTime y CloseTime son obligatorios si no está cerrado.");

            // TimeSpan.TryParse accepts forms such as "9:30" as well as "09:30".
            if (!TimeSpan.TryParse(item.OpenTime, out var open) || !TimeSpan.TryParse(item.CloseTime, out var close))
                throw new AppException(400, "Formato de hora inválido (usa HH:mm).");

            // Spans that cross midnight are rejected; for example, 22:00–02:00 fails because open
            // is not less than close. Equal open and close times fail too.
            if (open >= close)
                throw new AppException(400, "OpenTime debe ser menor que CloseTime.");
        }

        var existing = await _db.ProfessionalLocationOpeningHours
            .Where(o => o.ProfessionalLocationId == locationId)
            .ToListAsync(ct);

        _db.ProfessionalLocationOpeningHours.RemoveRange(existing);

        // Parse cannot fail here, because the loop above already parsed the same strings for every
        // open day. Duplicate DayOfWeek entries are not checked, and each becomes its own row.
        var newEntities = request.Items.Select(item => new ProfessionalLocationOpeningHours
        {
            ProfessionalLocationId = locationId,
            DayOfWeek = item.DayOfWeek,
            OpenTime = item.IsClosed ? null : TimeSpan.Parse(item.OpenTime!),
            CloseTime = item.IsClosed ? null : TimeSpan.Parse(item.CloseTime!),
            IsClosed = item.IsClosed
        }).ToList();

        _db.ProfessionalLocationOpeningHours.AddRange(newEntities);
        await _db.SaveChangesAsync(ct);

        // Ids are read after SaveChangesAsync, once EF Core has filled in the generated keys. The
        // output is sorted by day regardless of the request order.
        return newEntities.OrderBy(o => o.DayOfWeek).Select(o => new ProfessionalLocationOpeningHourDto(
            o.Id,
            o.DayOfWeek,
            o.OpenTime?.ToString(@"hh\:mm"),
            o.CloseTime?.ToString(@"hh\:mm"),
            o.IsClosed)).ToList();
    }

    /// <summary>
    /// The newest active version wins, chosen by latest EffectiveFrom and then highest Id. A null
    /// field in it, or having no version at all, falls back to the profile's column for that field,
    /// and compensation falls back to 0.
    /// </summary>
    public async Task<ProfessionalCancellationPolicyDto> GetCancellationPolicyAsync(Guid userId, CancellationToken ct = default)
    {
        var profile = await _db.ProfessionalProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);

        if (profile is null)
            throw new AppException(404, "Perfil profesional no encontrado.");

        var activeVersion = await _db.ProfessionalCancellationPolicyVersions
            .AsNoTracking()
            .Where(p => p.ProfessionalId == userId && p.IsActive)
            .OrderByDescending(p => p.EffectiveFrom)
            .ThenByDescending(p => p.Id)
            .FirstOrDefaultAsync(ct);

        return new ProfessionalCancellationPolicyDto
        {
            FreeCancellationHours = activeVersion?.FreeCancellationHours ?? profile.FreeCancellationHours,
            LateCancellationPenaltyType = activeVersion?.LateCancellationPenaltyType ?? profile.LateCancellationPenaltyType,
            LateCancellationPenaltyValue = activeVersion?.LateCancellationPenaltyValue ?? profile.LateCancellationPenaltyValue,
            NoShowPenaltyValue = activeVersion?.NoShowPenaltyValue ?? profile.NoShowPenaltyValue,
            ProfessionalCancelCompensation = activeVersion?.ProfessionalCancelCompensation ?? 0
        };
    }

    /// <summary>
    /// Changes are applied to the profile first, with negative values clamped to zero; for example,
    /// -5 hours becomes 0. Then every active version is deactivated and a new active version
    /// holding the merged profile values is appended, so fields left null in the request carry over
    /// from the profile.
    /// </summary>
    public async Task<ProfessionalCancellationPolicyDto> UpdateCancellationPolicyAsync(Guid userId, UpdateProfessionalCancellationPolicyRequest request, CancellationToken ct = default)
    {
        var profile = await _db.ProfessionalProfiles.FirstOrDefaultAsync(p => p.UserId == userId, ct);
        if (profile is null)
            throw new AppException(404, "Perfil profesional no encontrado.");

        if (request.FreeCancellationHours.HasValue)
            profile.FreeCancellationHours = Math.Max(0, request.FreeCancellationHours.Value);

        if (!string.IsNullOrWhiteSpace(request.LateCancellationPenaltyType))
        {
            var normalized = request.LateCancellationPenaltyType.Trim().ToLowerInvariant();
            // After trimming and lowercasing, the accepted values are percent, amount or fixed;
            // for example, "PERCENT " is stored as "percent". A blank type is treated as not sent.
            if (normalized is not ("percent" or "amount" or "fixed"))
                throw new AppException(400, "LateCancellationPenaltyType debe ser percent, amount o fixed.");

            profile.LateCancellationPenaltyType = normalized;
        }

        if (request.LateCancellationPenaltyValue.HasValue)
            profile.LateCancellationPenaltyValue = Math.Max(0, request.LateCancellationPenaltyValue.Value);

        if (request.NoShowPenaltyValue.HasValue)
            profile.NoShowPenaltyValue = Math.Max(0, request.NoShowPenaltyValue.Value);

        var activeVersions = await _db.ProfessionalCancellationPolicyVersions
            .Where(p => p.ProfessionalId == userId && p.IsActive)
            .ToListAsync(ct);

        foreach (var version in activeVersions)
            version.IsActive = false;

        // This method does not store compensation on the profile, so a request without it gives
        // the new version 0 rather than carrying over the previous version's value.
        var newVersion = new ProfessionalCancellationPolicyVersion
        {
            ProfessionalId = userId,
            FreeCancellationHours = profile.FreeCancellationHours,
            LateCancellationPenaltyType = profile.LateCancellationPenaltyType,
            LateCancellationPenaltyValue = profile.LateCancellationPenaltyValue,
            NoShowPenaltyValue = profile.NoShowPenaltyValue,
            ProfessionalCancelCompensation = request.ProfessionalCancelCompensation ?? 0,
            EffectiveFrom = DateTime.UtcNow,
            IsActive = true,
            CreatedBy = userId
        };

        _db.ProfessionalCancellationPolicyVersions.Add(newVersion);
        await _db.SaveChangesAsync(ct);

        // Re-reads through the getter, where the version just added is now the only active one.
        return await GetCancellationPolicyAsync(userId, ct);
    }

    /// <summary>
    /// Requires a full name and a city with an address before setting the status to "active". A
    /// blank FullName is built from the trimmed first and last names, either one alone or both
    /// joined by a space. That derived name is saved only if the city and address check below also
    /// passes, since SaveChangesAsync runs after it.
    /// </summary>
    public async Task<ProfessionalProfileDto> PublishAsync(Guid userId, CancellationToken ct = default)
    {
        var profile = await _db.ProfessionalProfiles
            .Include(p => p.User)
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);

        if (profile is null || profile.User is null)
            throw new AppException(404, "Perfil profesional no encontrado.");

        if (string.IsNullOrWhiteSpace(profile.User.FullName))
        {
            var first = string.IsNullOrWhiteSpace(profile.User.FirstName) ? null : profile.User.FirstName.Trim();
            var last = string.IsNullOrWhiteSpace(profile.User.LastName) ? null : profile.User.LastName.Trim();

            if (first is null && last is null)
                throw new AppException(400, "Falta completar datos personales (fullName).");

            profile.User.FullName = first is null ? last! : last is null ? first : $"{first} {last}";
            profile.User.UpdatedAt = DateTime.UtcNow;
        }

        if (profile.CityId is null || string.IsNullOrWhiteSpace(profile.FullAddress))
            throw new AppException(400, "Falta completar datos de ciudad o dirección principal.");

        profile.OnboardingStatus = "active";
        await _db.SaveChangesAsync(ct);

        return await MapProfileAsync(profile, profile.User, ct);
    }

    /// <summary>
    /// The country must exist, and a given region must belong to that country. A given city must
    /// belong to the given region or, when no region is given, to any region of the country. The
    /// checks run in that order, and the first failure throws 400.
    /// </summary>
    private async Task EnsureGeoExists(int countryId, int? regionId, int? cityId, CancellationToken ct)
    {
        var countryExists = await _db.Countries.AsNoTracking().AnyAsync(c => c.Id == countryId, ct);
        if (!countryExists)
            throw new AppException(400, "CountryId inválido.");

        if (regionId.HasValue)
        {
            var regionExists = await _db.Regions.AsNoTracking().AnyAsync(r => r.Id == regionId.Value && r.CountryId == countryId, ct);
            if (!regionExists)
                throw new AppException(400, "RegionId inválido para el país indicado.");
        }

        if (cityId.HasValue)
        {
            var cityExists = await _db.Cities.AsNoTracking().AnyAsync(c => c.Id == cityId.Value && (regionId.HasValue
                ? c.RegionId == regionId.Value
                : _db.Regions.Any(r => r.Id == c.RegionId && r.CountryId == countryId)), ct);
            if (!cityExists)
                throw new AppException(400, regionId.HasValue ? "CityId inválido para la región indicada." : "CityId inválido.");
        }
    }

    /// <summary>
    /// Both stored paths go through the storage service, with null paths sent as empty strings. The
    /// two calls run one after the other.
    /// </summary>
    private async Task<ProfessionalProfileDto> MapProfileAsync(ProfessionalProfile profile, AppUser user, CancellationToken ct)
    {
        var signedProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(user.ProfilePhotoUrl ?? string.Empty, ct);
        var signedProfileImageUrl = await _fileStorage.GetReadUrlAsync(profile.ProfileImageUrl ?? string.Empty, ct);

        return new ProfessionalProfileDto(
            user.FirstName,
            user.LastName,
            user.Email,
            user.PhoneNumber,
            user.PhoneCountryIso,
            user.PhoneCountryCode,
            user.FullName,
            signedProfilePhotoUrl,
            profile.UserId,
            profile.BusinessName,
            profile.Profession,
            profile.IsIndividual,
            profile.CountryId,
            profile.DefaultCurrencyId,
            profile.Bio,
            signedProfileImageUrl,
            profile.DocumentNumber,
            profile.CityId,
            profile.FullAddress,
            profile.OnboardingStatus,
            profile.KycStatus);
    }

    /// <summary>
    /// Walks from city to region to country, because here a city reaches its country only through
    /// its region's CountryId. A missing city and a city in another country give different 400
    /// messages.
    /// </summary>
    private async Task EnsureCityExistsForCountry(int countryId, int cityId, CancellationToken ct)
    {
        var city = await _db.Cities.AsNoTracking().FirstOrDefaultAsync(c => c.Id == cityId, ct);
        if (city is null)
            throw new AppException(400, "CityId inválido.");

        var region = await _db.Regions.AsNoTracking().FirstOrDefaultAsync(r => r.Id == city.RegionId, ct);
        if (region is null || region.CountryId != countryId)
            throw new AppException(400, "CityId inválido para el país indicado.");
    }

    /// <summary>
    /// Hours are sorted by day. When the OpeningHours navigation is null, the DTO gets null instead
    /// of a sequence. The sequence is deferred, so it is enumerated only when the DTO's hours are
    /// read.
    /// </summary>
    private static ProfessionalLocationDto MapLocation(ProfessionalLocation location)
    {
        var openingHours = location.OpeningHours?
            .OrderBy(o => o.DayOfWeek)
            .Select(o => new ProfessionalLocationOpeningHourDto(
                o.Id,
                o.DayOfWeek,
                o.OpenTime?.ToString(@"hh\:mm"),
                o.CloseTime?.ToString(@"hh\:mm"),
                o.IsClosed));

        return new ProfessionalLocationDto(
            location.Id,
            location.CountryId,
            location.RegionId,
            location.CityId,
            location.AddressLine1,
            location.AddressLine2,
            location.PostalCode,
            location.Lat,
            location.Lng,
            location.IsPrimary,
            location.IsActive,
            openingHours);
    }

    /// <summary>
    /// Maps 0 to Sunday through 6 to Saturday, in the same numbering as .NET's DayOfWeek. Any other
    /// value yields the generic "Día".
    /// </summary>
    private static string GetSpanishDayName(short dayOfWeek) => dayOfWeek switch
    {
        0 => "Domingo",
        1 => "Lunes",
        2 => "Martes",
        3 => "Miércoles",
        4 => "Jueves",
        5 => "Viernes",
        6 => "Sábado",
        _ => "Día"
    };
}
