/*
 * Declares reference data: currencies plus a country, region, city and zone hierarchy. Each lower
 * level is listed by its parent's int id, so regions are listed by country, cities by region and
 * zones by city. Countries and currencies are listed without a parent. The list methods default
 * activeOnly to true, so a caller that leaves the argument out sends true. Every method gives its
 * CancellationToken a default.
 */
using Elvilia.Application.Geo.DTOs;
using Elvilia.Application.Geo.Requests;

namespace Elvilia.Application.Geo;

public interface IGeoService
{
    Task<IEnumerable<CurrencyDto>> GetCurrenciesAsync(bool activeOnly = true, CancellationToken ct = default);
    Task<CurrencyDto> CreateCurrencyAsync(CreateCurrencyRequest request, CancellationToken ct = default);
    Task<CurrencyDto> UpdateCurrencyAsync(int id, UpdateCurrencyRequest request, CancellationToken ct = default);
    Task DeleteCurrencyAsync(int id, CancellationToken ct = default);

    Task<IEnumerable<CountryDto>> GetCountriesAsync(bool activeOnly = true, CancellationToken ct = default);
    Task<IEnumerable<RegionDto>> GetRegionsByCountryAsync(int countryId, bool activeOnly = true, CancellationToken ct = default);
    /// <summary>
    /// The single region and city lookups return nullable DTOs, so a missing id can come back as
    /// null. Create and update return non-nullable DTOs.
    /// </summary>
    Task<RegionDto?> GetRegionByIdAsync(int id, CancellationToken ct = default);

    Task<IEnumerable<CityDto>> GetCitiesByRegionAsync(int regionId, bool activeOnly = true, CancellationToken ct = default);
    Task<CityDto?> GetCityByIdAsync(int id, CancellationToken ct = default);

    
    Task<CountryDto> CreateCountryAsync(CreateCountryRequest request, CancellationToken ct = default);
    Task<CountryDto> UpdateCountryAsync(int id, UpdateCountryRequest request, CancellationToken ct = default);
    Task DeleteCountryAsync(int id, CancellationToken ct = default);

    
    Task<RegionDto> CreateRegionAsync(CreateRegionRequest request, CancellationToken ct = default);
    Task<RegionDto> UpdateRegionAsync(int id, UpdateRegionRequest request, CancellationToken ct = default);
    Task DeleteRegionAsync(int id, CancellationToken ct = default);

    
    Task<CityDto> CreateCityAsync(CreateCityRequest request, CancellationToken ct = default);
    Task<CityDto> UpdateCityAsync(int id, UpdateCityRequest request, CancellationToken ct = default);
    Task DeleteCityAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Zones have no single-item lookup here. They are listed by city, created, updated and deleted
    /// by int id.
    /// </summary>
    Task<IEnumerable<ZoneDto>> GetZonesByCityAsync(int cityId, bool activeOnly = true, CancellationToken ct = default);
    Task<ZoneDto> CreateZoneAsync(CreateZoneRequest request, CancellationToken ct = default);
    Task<ZoneDto> UpdateZoneAsync(int id, UpdateZoneRequest request, CancellationToken ct = default);
    Task DeleteZoneAsync(int id, CancellationToken ct = default);
}
