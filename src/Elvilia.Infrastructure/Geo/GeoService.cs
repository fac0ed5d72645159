/*
 * Reads and maintains geographic reference data (currencies, countries, regions, cities and zones)
 * through one injected AppDbContext and returns it as DTOs. Reads run no-tracking queries, sort in
 * the database, load the rows, then map them to DTOs in memory. Creates add an entity, save it,
 * and build the DTO afterwards from that entity. Updates load a tracked entity, overwrite only the
 * fields the request supplies, and save; an unknown id makes an update throw
 * InvalidOperationException, while an unknown id makes a delete return quietly. Currencies are
 * removed outright, but countries, regions, cities and zones are only marked inactive.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Elvilia.Application.Geo;
using Elvilia.Application.Geo.DTOs;
using Elvilia.Application.Geo.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;

namespace Elvilia.Infrastructure.Geo;

/// <summary>
/// Each method saves its own changes before returning, so no call depends on another call having
/// saved first.
/// </summary>
public class GeoService : IGeoService
{
    private readonly AppDbContext _db;
    public GeoService(AppDbContext db) { _db = db; }

    public async Task<IEnumerable<CurrencyDto>> GetCurrenciesAsync(bool activeOnly = true, CancellationToken ct = default)
    {
        // Rows are sorted by Code before loading; no IsActive condition is applied to currencies.
        var q = _db.Currencies.AsNoTracking().OrderBy(c => c.Code);
        var raw = await q.ToListAsync(ct);
        // The projection runs over the loaded list, so it is LINQ to Objects and not translated to
        // SQL.
        return raw.Select(c => new CurrencyDto(c.Id, c.Code, c.Name, c.Symbol, c.DecimalDigits));
    }

    public async Task<CurrencyDto> CreateCurrencyAsync(CreateCurrencyRequest request, CancellationToken ct = default)
    {
        // Code and Name must be non-null, because Trim is called on them directly. Code is
        // normalized, so " eur " is stored as "EUR". A blank or whitespace-only Symbol is stored
        // as null.
        var entity = new Currency
        {
            Code = request.Code.Trim().ToUpperInvariant(),
            Name = request.Name.Trim(),
            Symbol = string.IsNullOrWhiteSpace(request.Symbol) ? null : request.Symbol.Trim(),
            DecimalDigits = request.DecimalDigits
        };
        _db.Currencies.Add(entity);
        await _db.SaveChangesAsync(ct);

        // The DTO is built only after SaveChangesAsync, so entity.Id carries the key set while the
        // entity was saved.
        return new CurrencyDto(entity.Id, entity.Code, entity.Name, entity.Symbol, entity.DecimalDigits);
    }

    public async Task<CurrencyDto> UpdateCurrencyAsync(int id, UpdateCurrencyRequest request, CancellationToken ct = default)
    {
        // This query is tracked (no AsNoTracking), so the assignments below are picked up by
        // SaveChangesAsync without calling Update.
        var entity = await _db.Currencies.FirstOrDefaultAsync(c => c.Id == id, ct)
                   ?? throw new InvalidOperationException("Moneda no encontrada.");
        // A null field means "leave unchanged". For Symbol, null keeps the old value, while "" or
        // "  " clears it to null, so a blank string is the only way to remove a symbol.
        if (request.Code is not null)           entity.Code           = request.Code.Trim().ToUpperInvariant();
        if (request.Name is not null)           entity.Name           = request.Name.Trim();
        if (request.Symbol is not null)         entity.Symbol         = string.IsNullOrWhiteSpace(request.Symbol) ? null : request.Symbol.Trim();
        if (request.DecimalDigits.HasValue)     entity.DecimalDigits  = request.DecimalDigits.Value;

        await _db.SaveChangesAsync(ct);
        return new CurrencyDto(entity.Id, entity.Code, entity.Name, entity.Symbol, entity.DecimalDigits);
    }

    public async Task DeleteCurrencyAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Currencies.FirstOrDefaultAsync(c => c.Id == id, ct);
        // A missing currency is a no-op rather than an error, so repeating a delete is harmless.
        if (entity == null) return;
        // A currency row is physically removed, unlike the other entities, which are soft-deleted.
        _db.Currencies.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IEnumerable<CountryDto>> GetCountriesAsync(bool activeOnly = true, CancellationToken ct = default)
    {
        var q = _db.Countries.AsNoTracking();
        // When activeOnly is true, inactive countries are filtered out in SQL. When it is false,
        // soft-deleted countries are returned too, with IsActive false.
        if (activeOnly) q = q.Where(c => c.IsActive);
        var raw = await q.OrderBy(c => c.Name).ToListAsync(ct);
        return raw.Select(c => new CountryDto(c.Id, c.Iso2, c.Iso3, c.Name, c.DefaultCurrencyId, c.DefaultTimezone, c.IsActive));
    }

    public async Task<IEnumerable<RegionDto>> GetRegionsByCountryAsync(int countryId, bool activeOnly = true, CancellationToken ct = default)
    {
        // Only regions of the given country are returned. An unknown countryId gives an empty
        // list, not an error.
        var q = _db.Regions.AsNoTracking().Where(r => r.CountryId == countryId);
        if (activeOnly) q = q.Where(r => r.IsActive);
        var raw = await q.OrderBy(r => r.Name).ToListAsync(ct);
        return raw.Select(r => new RegionDto(r.Id, r.CountryId, r.Code, r.Name, r.Type, r.IsActive));
    }

    public async Task<RegionDto?> GetRegionByIdAsync(int id, CancellationToken ct = default)
    {
        var r = await _db.Regions.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct);
        // A missing region yields null instead of an exception, so the caller decides how to
        // report it.
        return r == null ? null : new RegionDto(r.Id, r.CountryId, r.Code, r.Name, r.Type, r.IsActive);
    }

    public async Task<IEnumerable<CityDto>> GetCitiesByRegionAsync(int regionId, bool activeOnly = true, CancellationToken ct = default)
    {
        var q = _db.Cities.AsNoTracking().Where(c => c.RegionId == regionId);
        if (activeOnly) q = q.Where(c => c.IsActive);
        var raw = await q.OrderBy(c => c.Name).ToListAsync(ct);
        return raw.Select(c => new CityDto(c.Id, c.RegionId, c.Name, c.Lat, c.Lng, c.IsActive));
    }

    public async Task<CityDto?> GetCityByIdAsync(int id, CancellationToken ct = default)
    {
        var c = await _db.Cities.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct);
        // Same rule as GetRegionByIdAsync: an unknown id returns null.
        return c == null ? null : new CityDto(c.Id, c.RegionId, c.Name, c.Lat, c.Lng, c.IsActive);
    }

    public async Task<CountryDto> CreateCountryAsync(CreateCountryRequest request, CancellationToken ct = default)
    {
        // Country values are copied exactly as sent, with no trimming or case change, unlike
        // currency codes.
        var entity = new Country
        {
            Iso2 = request.Iso2,
            Iso3 = request.Iso3,
            Name = request.Name,
            DefaultCurrencyId = request.DefaultCurrencyId,
            DefaultTimezone = request.DefaultTimezone,
            IsActive = request.IsActive
        };
        _db.Countries.Add(entity);
        await _db.SaveChangesAsync(ct);
        return new CountryDto(entity.Id, entity.Iso2, entity.Iso3, entity.Name, entity.DefaultCurrencyId, entity.DefaultTimezone, entity.IsActive);
    }

    public async Task<CountryDto> UpdateCountryAsync(int id, UpdateCountryRequest request, CancellationToken ct = default)
    {
        // The entity is tracked. If the id is unknown, the method throws before any field is
        // touched.
        var entity = await _db.Countries.FirstOrDefaultAsync(c => c.Id == id, ct)
                   ?? throw new InvalidOperationException("País no encontrado.");
        if (request.Iso2 is not null)               entity.Iso2               = request.Iso2;
        if (request.Iso3 is not null)               entity.Iso3               = request.Iso3;
        if (request.Name is not null)               entity.Name               = request.Name;
        // Nullable value fields use HasValue, so only a supplied DefaultCurrencyId replaces the
        // stored one.
        if (request.DefaultCurrencyId.HasValue)     entity.DefaultCurrencyId  = request.DefaultCurrencyId.Value;
        if (request.DefaultTimezone is not null)    entity.DefaultTimezone    = request.DefaultTimezone;
        if (request.IsActive.HasValue)              entity.IsActive           = request.IsActive.Value;

        await _db.SaveChangesAsync(ct);
        return new CountryDto(entity.Id, entity.Iso2, entity.Iso3, entity.Name, entity.DefaultCurrencyId, entity.DefaultTimezone, entity.IsActive);
    }

    public async Task DeleteCountryAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Countries.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (entity == null) return;
        // This is a soft delete: the row stays and only IsActive becomes false.
        // GetCountriesAsync(activeOnly: true) then omits it, while activeOnly: false still lists
        // it.
        entity.IsActive = false;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<RegionDto> CreateRegionAsync(CreateRegionRequest request, CancellationToken ct = default)
    {
        // The region is stored under request.CountryId as given, and nothing in this method looks
        // the country up first.
        var entity = new Region
        {
            CountryId = request.CountryId,
            Name      = request.Name,
            Code      = request.Code,
            Type      = request.Type,
            IsActive  = request.IsActive
        };
        _db.Regions.Add(entity);
        await _db.SaveChangesAsync(ct);
        return new RegionDto(entity.Id, entity.CountryId, entity.Code, entity.Name, entity.Type, entity.IsActive);
    }

    public async Task<RegionDto> UpdateRegionAsync(int id, UpdateRegionRequest request, CancellationToken ct = default)
    {
        var entity = await _db.Regions.FirstOrDefaultAsync(r => r.Id == id, ct)
                   ?? throw new InvalidOperationException("Región no encontrada.");
        // When CountryId is supplied, the region moves to that country on save.
        if (request.CountryId.HasValue) entity.CountryId = request.CountryId.Value;
        if (request.Name     is not null) entity.Name     = request.Name;
        if (request.Code     is not null) entity.Code     = request.Code;
        if (request.Type     is not null) entity.Type     = request.Type;
        if (request.IsActive.HasValue)    entity.IsActive = request.IsActive.Value;

        await _db.SaveChangesAsync(ct);
        return new RegionDto(entity.Id, entity.CountryId, entity.Code, entity.Name, entity.Type, entity.IsActive);
    }

    public async Task DeleteRegionAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Regions.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (entity == null) return;
        // This is a soft delete, so the region keeps its cities and zones and can be brought back
        // by an update with IsActive true.
        entity.IsActive = false;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<CityDto> CreateCityAsync(CreateCityRequest request, CancellationToken ct = default)
    {
        // Lat and Lng are stored exactly as sent, with no range check in this method.
        var entity = new City
        {
            RegionId = request.RegionId,
            Name     = request.Name,
            Lat      = request.Lat,
            Lng      = request.Lng,
            IsActive = request.IsActive
        };
        _db.Cities.Add(entity);
        await _db.SaveChangesAsync(ct);
        return new CityDto(entity.Id, entity.RegionId, entity.Name, entity.Lat, entity.Lng, entity.IsActive);
    }

    public async Task<CityDto> UpdateCityAsync(int id, UpdateCityRequest request, CancellationToken ct = default)
    {
        var entity = await _db.Cities.FirstOrDefaultAsync(c => c.Id == id, ct)
                   ?? throw new InvalidOperationException("Ciudad no encontrada.");
        if (request.RegionId.HasValue) entity.RegionId = request.RegionId.Value;
        if (request.Name is not null)  entity.Name     = request.Name;
        // Lat and Lng are applied independently, so a request can move one coordinate and keep the
        // other.
        if (request.Lat.HasValue)      entity.Lat      = request.Lat.Value;
        if (request.Lng.HasValue)      entity.Lng      = request.Lng.Value;
        if (request.IsActive.HasValue) entity.IsActive = request.IsActive.Value;

        await _db.SaveChangesAsync(ct);
        return new CityDto(entity.Id, entity.RegionId, entity.Name, entity.Lat, entity.Lng, entity.IsActive);
    }

    public async Task DeleteCityAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Cities.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (entity == null) return;
        // This is a soft delete: the city row stays, so EnsureCityExists still finds it
        // afterwards.
        entity.IsActive = false;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IEnumerable<ZoneDto>> GetZonesByCityAsync(int cityId, bool activeOnly = true, CancellationToken ct = default)
    {
        // Zones are filtered by CityId, and an unknown cityId returns an empty list.
        var q = _db.Zones.AsNoTracking().Where(z => z.CityId == cityId);
        if (activeOnly) q = q.Where(z => z.IsActive);
        var raw = await q.OrderBy(z => z.Name).ToListAsync(ct);
        // GeoJson is passed through as stored; it is not parsed or validated here.
        return raw.Select(z => new ZoneDto(z.Id, z.CityId, z.Name, z.GeoJson, z.IsActive));
    }

    public async Task<ZoneDto> CreateZoneAsync(CreateZoneRequest request, CancellationToken ct = default)
    {
        // The city is checked before the zone is added to the context. If the check throws,
        // nothing is pending and nothing is saved.
        await EnsureCityExists(request.CityId, ct);
        var entity = new Zone
        {
            CityId   = request.CityId,
            Name     = request.Name,
            GeoJson  = request.GeoJson,
            IsActive = request.IsActive
        };
        _db.Zones.Add(entity);
        await _db.SaveChangesAsync(ct);
        return new ZoneDto(entity.Id, entity.CityId, entity.Name, entity.GeoJson, entity.IsActive);
    }

    public async Task<ZoneDto> UpdateZoneAsync(int id, UpdateZoneRequest request, CancellationToken ct = default)
    {
        var entity = await _db.Zones.FirstOrDefaultAsync(z => z.Id == id, ct)
                   ?? throw new InvalidOperationException("Zona no encontrada.");
        // The city check runs only when a new CityId is supplied, and before the assignment. A
        // failed check therefore leaves the tracked entity unchanged and skips SaveChangesAsync.
        if (request.CityId.HasValue)
        {
            await EnsureCityExists(request.CityId.Value, ct);
            entity.CityId = request.CityId.Value;
        }
        if (request.Name is not null)    entity.Name     = request.Name;
        if (request.GeoJson is not null) entity.GeoJson  = request.GeoJson;
        if (request.IsActive.HasValue)   entity.IsActive = request.IsActive.Value;

        await _db.SaveChangesAsync(ct);
        return new ZoneDto(entity.Id, entity.CityId, entity.Name, entity.GeoJson, entity.IsActive);
    }

    public async Task DeleteZoneAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Zones.FirstOrDefaultAsync(z => z.Id == id, ct);
        if (entity == null) return;
        // This is a soft delete, matching countries, regions and cities.
        entity.IsActive = false;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Throws InvalidOperationException when no city has this id. AnyAsync has no IsActive
    /// condition, so a soft-deleted city still counts as existing. For example, a zone can be
    /// created for city 5 after DeleteCityAsync(5).
    /// </summary>
    private async Task EnsureCityExists(int cityId, CancellationToken ct)
    {
        // AsNoTracking plus AnyAsync checks existence without loading or tracking a City entity in
        // the shared context.
        var exists = await _db.Cities.AsNoTracking().AnyAsync(c => c.Id == cityId, ct);
        if (!exists) throw new InvalidOperationException("Ciudad no encontrada.");
    }
}
