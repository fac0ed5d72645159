/*
 * Create and update request bodies for currencies, countries, regions, cities and zones. Create
 * requests give required strings an empty default and numbers a zero default. Update requests make
 * every property nullable, so an omitted field binds as null.
 */
namespace Elvilia.Application.Geo.Requests;

public class CreateCurrencyRequest
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Symbol { get; set; }
    /// <summary>
    /// An omitted value binds as 0.
    /// </summary>
    public int DecimalDigits { get; set; }
}

public class UpdateCurrencyRequest
{
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Symbol { get; set; }
    public int? DecimalDigits { get; set; }
}

public class CreateCountryRequest
{
    public string Iso2 { get; set; } = string.Empty;
    public string Iso3 { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int DefaultCurrencyId { get; set; }
    public string? DefaultTimezone { get; set; }
    /// <summary>
    /// An omitted value binds as false.
    /// </summary>
    public bool IsActive { get; set; }
}

public class UpdateCountryRequest
{
    public string? Iso2 { get; set; }
    public string? Iso3 { get; set; }
    public string? Name { get; set; }
    public int? DefaultCurrencyId { get; set; }
    public string? DefaultTimezone { get; set; }
    public bool? IsActive { get; set; }
}

// record: the controllers copy it with `request with { CountryId = ... }`
public record CreateRegionRequest
{
    /// <summary>
    /// A `with` expression builds a new shallow copy, so the original request object keeps its
    /// bound CountryId and only the copy carries the replaced value.
    /// </summary>
    public int CountryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public string? Type { get; set; }
    public bool IsActive { get; set; }
}

public class UpdateRegionRequest
{
    public int? CountryId { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }
    public string? Type { get; set; }
    public bool? IsActive { get; set; }
}

// record: the controllers copy it with `request with { RegionId = ... }`
public record CreateCityRequest
{
    /// <summary>
    /// The same copy rule applies here: `with { RegionId = ... }` leaves this bound value untouched
    /// on the original instance.
    /// </summary>
    public int RegionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public bool IsActive { get; set; }
}

public class UpdateCityRequest
{
    public int? RegionId { get; set; }
    public string? Name { get; set; }
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public bool? IsActive { get; set; }
}

// record: the controllers copy it with `request with { CityId = ... }`
public record CreateZoneRequest
{
    /// <summary>
    /// Because this is a record, two requests with equal CityId, Name, GeoJson and IsActive compare
    /// equal by value.
    /// </summary>
    public int CityId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// GeoJson is held as a raw string, and nothing here parses or validates it.
    /// </summary>
    public string? GeoJson { get; set; }
    public bool IsActive { get; set; }
}

public class UpdateZoneRequest
{
    public int? CityId { get; set; }
    public string? Name { get; set; }
    public string? GeoJson { get; set; }
    public bool? IsActive { get; set; }
}
