/*
 * Admin-only HTTP endpoints for reference geography data: currencies, plus a country, region, city
 * and zone hierarchy. Child collections are listed and created under their parent's route, while
 * single children are read, updated and deleted by their own id. Every action hands straight to
 * the injected geo service and only turns its result into a status code: 200 for reads and
 * updates, 201 with a Location header for creates, and 204 for deletes.
 */
using Elvilia.Application.Geo;
using Elvilia.Application.Geo.DTOs;
using Elvilia.Application.Geo.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers;

/// <summary>
/// CRUD administrativo de países, regiones y ciudades.
/// Solo acceso para administradores.
/// </summary>
[ApiController]
[Route("admin/geo")]
[Authorize(Roles = "admin")]
[Tags("AdminGeo")]
public class AdminGeoController : ControllerBase
{
    /// <summary>
    /// All validation, persistence and lookup logic sits behind this service. The controller adds
    /// only routing, role checks and status mapping.
    /// </summary>
    private readonly IGeoService _service;

    public AdminGeoController(IGeoService service)
    {
        _service = service;
    }

    [HttpGet("currencies")]
    public async Task<ActionResult<IEnumerable<CurrencyDto>>> GetCurrencies([FromQuery] bool activeOnly = true, CancellationToken ct = default)
    {
        var result = await _service.GetCurrenciesAsync(activeOnly, ct);
        return Ok(result);
    }

    [HttpPost("currencies")]
    public async Task<ActionResult<CurrencyDto>> CreateCurrency([FromBody] CreateCurrencyRequest request, CancellationToken ct = default)
    {
        var result = await _service.CreateCurrencyAsync(request, ct);
        // The Location header is generated from the GetCurrencies route. That action has no id
        // parameter, so the id is appended as a query value on the list URL.
        return CreatedAtAction(nameof(GetCurrencies), new { id = result.Id }, result);
    }

    [HttpPut("currencies/{id:int}")]
    public async Task<ActionResult<CurrencyDto>> UpdateCurrency(int id, [FromBody] UpdateCurrencyRequest request, CancellationToken ct = default)
    {
        var result = await _service.UpdateCurrencyAsync(id, request, ct);
        return Ok(result);
    }

    [HttpDelete("currencies/{id:int}")]
    public async Task<IActionResult> DeleteCurrency(int id, CancellationToken ct = default)
    {
        // The controller returns 204 whenever the service call completes. A missing id or a
        // blocked delete can only surface as an exception from the service.
        await _service.DeleteCurrencyAsync(id, ct);
        return NoContent();
    }

    [HttpGet("countries")]
    public async Task<ActionResult<IEnumerable<CountryDto>>> GetCountries([FromQuery] bool activeOnly = false, CancellationToken ct = default)
    {
        var result = await _service.GetCountriesAsync(activeOnly, ct);
        return Ok(result);
    }

    [HttpPost("countries")]
    public async Task<ActionResult<CountryDto>> CreateCountry([FromBody] CreateCountryRequest request, CancellationToken ct = default)
    {
        var result = await _service.CreateCountryAsync(request, ct);
        return CreatedAtAction(nameof(GetCountries), new { id = result.Id }, result);
    }

    [HttpPut("countries/{id:int}")]
    public async Task<ActionResult<CountryDto>> UpdateCountry(int id, [FromBody] UpdateCountryRequest request, CancellationToken ct = default)
    {
        var result = await _service.UpdateCountryAsync(id, request, ct);
        return Ok(result);
    }

    [HttpDelete("countries/{id:int}")]
    public async Task<IActionResult> DeleteCountry(int id, CancellationToken ct = default)
    {
        await _service.DeleteCountryAsync(id, ct);
        return NoContent();
    }

    [HttpGet("countries/{countryId:int}/regions")]
    public async Task<ActionResult<IEnumerable<RegionDto>>> GetRegions(int countryId, [FromQuery] bool activeOnly = false, CancellationToken ct = default)
    {
        var result = await _service.GetRegionsByCountryAsync(countryId, activeOnly, ct);
        return Ok(result);
    }

    [HttpGet("regions/{id:int}")]
    public async Task<ActionResult<RegionDto>> GetRegionById(int id, CancellationToken ct = default)
    {
        var result = await _service.GetRegionByIdAsync(id, ct);
        // Only the by-id reads map a null result to 404. Updates and deletes rely on the service
        // to report missing rows.
        if (result == null)
        {
            return NotFound();
        }

        return Ok(result);
    }

    [HttpPost("countries/{countryId:int}/regions")]
    public async Task<ActionResult<RegionDto>> CreateRegion(int countryId, [FromBody] CreateRegionRequest request, CancellationToken ct = default)
    {
        // The with-expression copies the request and overwrites CountryId with the route value. A
        // body carrying countryId 7 posted to countries/3/regions therefore creates the region
        // under country 3.
        var req = request with { CountryId = countryId };
        var result = await _service.CreateRegionAsync(req, ct);
        // The Location header points to the region list of the country the service reports for the
        // new region.
        return CreatedAtAction(nameof(GetRegions), new { countryId = result.CountryId }, result);
    }

    [HttpPut("regions/{id:int}")]
    public async Task<ActionResult<RegionDto>> UpdateRegion(int id, [FromBody] UpdateRegionRequest request, CancellationToken ct = default)
    {
        var result = await _service.UpdateRegionAsync(id, request, ct);
        return Ok(result);
    }

    [HttpDelete("regions/{id:int}")]
    public async Task<IActionResult> DeleteRegion(int id, CancellationToken ct = default)
    {
        await _service.DeleteRegionAsync(id, ct);
        return NoContent();
    }

    [HttpGet("regions/{regionId:int}/cities")]
    public async Task<ActionResult<IEnumerable<CityDto>>> GetCities(int regionId, [FromQuery] bool activeOnly = false, CancellationToken ct = default)
    {
        var result = await _service.GetCitiesByRegionAsync(regionId, activeOnly, ct);
        return Ok(result);
    }

    [HttpGet("cities/{id:int}")]
    public async Task<ActionResult<CityDto>> GetCityById(int id, CancellationToken ct = default)
    {
        var result = await _service.GetCityByIdAsync(id, ct);
        if (result == null)
        {
            return NotFound();
        }

        return Ok(result);
    }

    [HttpPost("regions/{regionId:int}/cities")]
    public async Task<ActionResult<CityDto>> CreateCity(int regionId, [FromBody] CreateCityRequest request, CancellationToken ct = default)
    {
        // As with regions, the route's regionId replaces any RegionId sent in the body before the
        // service sees the request.
        var req = request with { RegionId = regionId };
        var result = await _service.CreateCityAsync(req, ct);
        // The Location header targets the city list of the created city's region, not a
        // single-city URL.
        return CreatedAtAction(nameof(GetCities), new { regionId = result.RegionId }, result);
    }

    [HttpPut("cities/{id:int}")]
    public async Task<ActionResult<CityDto>> UpdateCity(int id, [FromBody] UpdateCityRequest request, CancellationToken ct = default)
    {
        var result = await _service.UpdateCityAsync(id, request, ct);
        return Ok(result);
    }

    [HttpDelete("cities/{id:int}")]
    public async Task<IActionResult> DeleteCity(int id, CancellationToken ct = default)
    {
        await _service.DeleteCityAsync(id, ct);
        return NoContent();
    }

    [HttpGet("cities/{cityId:int}/zones")]
    public async Task<ActionResult<IEnumerable<ZoneDto>>> GetZones(int cityId, [FromQuery] bool activeOnly = false, CancellationToken ct = default)
    {
        var result = await _service.GetZonesByCityAsync(cityId, activeOnly, ct);
        return Ok(result);
    }

    [HttpPost("cities/{cityId:int}/zones")]
    public async Task<ActionResult<ZoneDto>> CreateZone(int cityId, [FromBody] CreateZoneRequest request, CancellationToken ct = default)
    {
        // The route's cityId overrides the body's CityId. Zones are therefore always created under
        // the city in the URL.
        var req = request with { CityId = cityId };
        var result = await _service.CreateZoneAsync(req, ct);
        // Zones have no by-id GET here, so the Location header points to the parent city's zone
        // list.
        return CreatedAtAction(nameof(GetZones), new { cityId = result.CityId }, result);
    }

    [HttpPut("zones/{id:int}")]
    public async Task<ActionResult<ZoneDto>> UpdateZone(int id, [FromBody] UpdateZoneRequest request, CancellationToken ct = default)
    {
        var result = await _service.UpdateZoneAsync(id, request, ct);
        return Ok(result);
    }

    [HttpDelete("zones/{id:int}")]
    public async Task<IActionResult> DeleteZone(int id, CancellationToken ct = default)
    {
        // The delete follows the same rule as the other deletes: a 204 response whenever the
        // service returns without throwing.
        await _service.DeleteZoneAsync(id, ct);
        return NoContent();
    }
}
