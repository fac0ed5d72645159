/*
 * Serves a four-level geography hierarchy (countries, regions, cities, zones) plus a currency list
 * over HTTP, passing each call straight to IGeoService. Reads allow anonymous callers and filter
 * to active records unless activeOnly=false is given; creates, updates and deletes need the admin
 * role. Child-creating endpoints take the parent id from the route and write it into the request
 * body, so the URL decides the parent. Create endpoints answer 201 with a Location that points at
 * the parent's list route.
 */
using Elvilia.Application.Geo;
using Elvilia.Application.Geo.DTOs;
using Elvilia.Application.Geo.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("geo")]
public class GeoController : ControllerBase
{
    /// <summary>
    /// The controller's only state; it keeps no data between requests.
    /// </summary>
    private readonly IGeoService _service;
    public GeoController(IGeoService service) { _service = service; }

    // PAÍSES
    [HttpGet("currencies")]
    [AllowAnonymous]
    public async Task<ActionResult<IEnumerable<CurrencyDto>>> GetCurrencies([FromQuery] bool activeOnly = true, CancellationToken ct = default) => Ok(await _service.GetCurrenciesAsync(activeOnly, ct));

    /// <summary>
    /// activeOnly is bound from the query string and defaults to true, so /geo/countries lists only
    /// active countries and /geo/countries?activeOnly=false lists all of them.
    /// </summary>
    [HttpGet("countries")] 
    [AllowAnonymous]
    public async Task<ActionResult<IEnumerable<CountryDto>>> GetCountries([FromQuery] bool activeOnly = true, CancellationToken ct = default)
        => Ok(await _service.GetCountriesAsync(activeOnly, ct));

    [HttpPost("countries")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<CountryDto>> CreateCountry([FromBody] CreateCountryRequest request, CancellationToken ct = default)
    {
        var created = await _service.CreateCountryAsync(request, ct);
        // GetCountries has no id route parameter, so ASP.NET puts id in the query string: a
        // created Id of 7 gives a Location of /geo/countries?id=7.
        return CreatedAtAction(nameof(GetCountries), new { id = created.Id }, created);
    }

    /// <summary>
    /// The :int constraint means a non-integer segment such as /geo/countries/abc does not match
    /// this route at all, so the request gets a 404 instead of a binding error.
    /// </summary>
    [HttpPut("countries/{id:int}")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<CountryDto>> UpdateCountry(int id, [FromBody] UpdateCountryRequest request, CancellationToken ct = default)
        => Ok(await _service.UpdateCountryAsync(id, request, ct));

    [HttpDelete("countries/{id:int}")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> DeleteCountry(int id, CancellationToken ct = default)
    {
        // Gives 204 with no body once the service returns; any exception the service throws is
        // left to the pipeline.
        await _service.DeleteCountryAsync(id, ct);
        return NoContent();
    }

    // REGIONES
    [HttpGet("countries/{countryId:int}/regions")]
    [AllowAnonymous]
    public async Task<ActionResult<IEnumerable<RegionDto>>> GetRegions(int countryId, [FromQuery] bool activeOnly = true, CancellationToken ct = default)
        => Ok(await _service.GetRegionsByCountryAsync(countryId, activeOnly, ct));

    /// <summary>
    /// Region creation is nested under its country, so the parent comes from the URL rather than
    /// from the JSON alone.
    /// </summary>
    [HttpPost("countries/{countryId:int}/regions")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<RegionDto>> CreateRegion(int countryId, [FromBody] CreateRegionRequest request, CancellationToken ct = default)
    {
        // The with expression copies the request and replaces CountryId: POST
        // /geo/countries/3/regions with CountryId 9 in the body creates the region under country
        // 3.
        var withCountryId = request with { CountryId = countryId };
        var created = await _service.CreateRegionAsync(withCountryId, ct);
        // The Location is built from the country id on the returned DTO, for example
        // /geo/countries/3/regions.
        return CreatedAtAction(nameof(GetRegions), new { countryId = created.CountryId }, created);
    }

    [HttpPut("regions/{id:int}")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<RegionDto>> UpdateRegion(int id, [FromBody] UpdateRegionRequest request, CancellationToken ct = default)
        => Ok(await _service.UpdateRegionAsync(id, request, ct));

    [HttpDelete("regions/{id:int}")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> DeleteRegion(int id, CancellationToken ct = default)
    {
        await _service.DeleteRegionAsync(id, ct);
        return NoContent();
    }

    // CIUDADES
    [HttpGet("regions/{regionId:int}/cities")]
    [AllowAnonymous]
    public async Task<ActionResult<IEnumerable<CityDto>>> GetCities(int regionId, [FromQuery] bool activeOnly = true, CancellationToken ct = default)
        => Ok(await _service.GetCitiesByRegionAsync(regionId, activeOnly, ct));

    [HttpPost("regions/{regionId:int}/cities")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<CityDto>> CreateCity(int regionId, [FromBody] CreateCityRequest request, CancellationToken ct = default)
    {
        // Same rule as regions: the route's regionId replaces any RegionId sent in the body.
        var withRegionId = request with { RegionId = regionId };
        var created = await _service.CreateCityAsync(withRegionId, ct);
        // Points Location at /geo/regions/{regionId}/cities for the region the service reports.
        return CreatedAtAction(nameof(GetCities), new { regionId = created.RegionId }, created);
    }

    [HttpPut("cities/{id:int}")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<CityDto>> UpdateCity(int id, [FromBody] UpdateCityRequest request, CancellationToken ct = default)
        => Ok(await _service.UpdateCityAsync(id, request, ct));

    [HttpDelete("cities/{id:int}")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> DeleteCity(int id, CancellationToken ct = default)
    {
        await _service.DeleteCityAsync(id, ct);
        return NoContent();
    }

    // ZONAS
    [HttpGet("cities/{cityId:int}/zones")]
    [AllowAnonymous]
    public async Task<ActionResult<IEnumerable<ZoneDto>>> GetZones(int cityId, [FromQuery] bool activeOnly = true, CancellationToken ct = default)
        => Ok(await _service.GetZonesByCityAsync(cityId, activeOnly, ct));

    [HttpPost("cities/{cityId:int}/zones")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<ZoneDto>> CreateZone(int cityId, [FromBody] CreateZoneRequest request, CancellationToken ct = default)
    {
        // The route's cityId overrides the body's CityId before the zone is created.
        var withCityId = request with { CityId = cityId };
        var created = await _service.CreateZoneAsync(withCityId, ct);
        // Location resolves to /geo/cities/{cityId}/zones using the CityId on the created zone.
        return CreatedAtAction(nameof(GetZones), new { cityId = created.CityId }, created);
    }

    [HttpPut("zones/{id:int}")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<ZoneDto>> UpdateZone(int id, [FromBody] UpdateZoneRequest request, CancellationToken ct = default)
        => Ok(await _service.UpdateZoneAsync(id, request, ct));

    [HttpDelete("zones/{id:int}")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> DeleteZone(int id, CancellationToken ct = default)
    {
        await _service.DeleteZoneAsync(id, ct);
        return NoContent();
    }
}
