/*
 * Immutable positional records for the geographic catalog. Each child record carries its parent's
 * id (CountryId, RegionId, CityId), which forms the chain country, region, city, zone.
 */
namespace Elvilia.Application.Geo.DTOs;

public record CurrencyDto(int Id, string Code, string Name, string? Symbol, int DecimalDigits);

public record CountryDto(int Id, string Iso2, string Iso3, string Name, int DefaultCurrencyId, string? DefaultTimezone, bool IsActive);

public record RegionDto(int Id, int CountryId, string? Code, string Name, string? Type, bool IsActive);

public record CityDto(int Id, int RegionId, string Name, decimal? Lat, decimal? Lng, bool IsActive);

public record ZoneDto(int Id, int CityId, string Name, string? GeoJson, bool IsActive);
