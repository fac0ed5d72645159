/*
 * Serves an admin-only endpoint that builds a geographic heatmap for one of three metrics
 * (bookings, professionals or customers) and returns both per-city counts and the highest-count
 * zones. The action checks and clamps its inputs, then awaits a metric-specific city-points query
 * followed by a metric-specific top-zones query. Both use the one injected context, so they run
 * one after the other and never at the same time. City counts are grouped in the database and then
 * joined in memory with names and coordinates from GetCityInfoMapAsync, while zone counts get
 * their names from HydrateZonesAsync.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using Elvilia.Application.Common;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Elvilia.Api.Controllers;

/// <summary>
/// Every route here sits under admin/analytics and requires an authenticated user in the "admin"
/// role.
/// </summary>
[ApiController]
[Route("admin/analytics")]
[Authorize(Roles = "admin")]
[Tags("AdminAnalytics")]
public class AdminAnalyticsController : ControllerBase
{
    /// <summary>
    /// All helpers share this context, and every query is AsNoTracking because results are only
    /// projected into response DTOs.
    /// </summary>
    private readonly AppDbContext _db;
    public AdminAnalyticsController(AppDbContext db) { _db = db; }

    /// <summary>
    /// Geographic heatmap aggregated by City.
    /// Also returns top zones (highest demand).
    ///
    /// metric:
    /// - bookings      : booking.city_id
    /// - professionals : professional_profiles.city_id
    /// - customers     : COALESCE(customer_profiles.city_id, customer_profiles.default_city_id), filtered by user.country_id
    /// </summary>
    [HttpGet("geo/heatmap")]
    public async Task<ActionResult<AdminGeoHeatmapResponse>> GetGeoHeatmap(
        [FromQuery] string metric = "bookings",
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] int? countryId = null,
        [FromQuery] int? cityId = null,
        [FromQuery] int top = 15,
        CancellationToken ct = default)
    {
        // A null metric falls back to bookings, and casing and spaces are normalised, so "
        // Customers " becomes "customers".
        metric = (metric ?? "bookings").Trim().ToLowerInvariant();
        if (metric is not ("bookings" or "professionals" or "customers"))
            return BadRequest("metric must be one of: bookings, professionals, customers");

        // The top value is clamped to the range 5..100, so top=0 becomes 5 and top=500 becomes
        // 100; it limits only the zone list, not the city points.
        if (top < 5) top = 5;
        if (top > 100) top = 100;

        // The default arm handles "customers", since validation above has already rejected any
        // other value.
        var cityPoints = metric switch
        {
            "bookings" => await GetBookingsCityPointsAsync(from, to, countryId, cityId, ct),
            "professionals" => await GetProfessionalsCityPointsAsync(from, to, countryId, cityId, ct),
            _ => await GetCustomersCityPointsAsync(from, to, countryId, cityId, ct),
        };

        var topZones = metric switch
        {
            "bookings" => await GetBookingsTopZonesAsync(from, to, countryId, cityId, top, ct),
            "professionals" => await GetProfessionalsTopZonesAsync(from, to, countryId, cityId, top, ct),
            _ => await GetCustomersTopZonesAsync(from, to, countryId, cityId, top, ct),
        };

        // Total and MaxCount come from the points left after cities without coordinates are
        // dropped, so counts of 7 and 3 give Total 10 and MaxCount 7. An empty list gives 0 rather
        // than letting Max throw.
        var resp = new AdminGeoHeatmapResponse
        {
            Metric = metric,
            From = from,
            To = to,
            CountryId = countryId,
            CityId = cityId,
            Total = cityPoints.Sum(x => x.Count),
            MaxCount = cityPoints.Count == 0 ? 0 : cityPoints.Max(x => x.Count),
            Points = cityPoints.OrderByDescending(x => x.Count).ToList(),
            TopZones = topZones
        };

        return Ok(resp);
    }

    // -------------------------
    // Points by city
    // -------------------------

    private async Task<List<AdminGeoHeatmapPointDto>> GetBookingsCityPointsAsync(
        DateTime? from, DateTime? to, int? countryId, int? cityId, CancellationToken ct)
    {
        // Bookings with no city are excluded because the grouping key is the city id.
        var q = _db.Bookings
            .AsNoTracking()
            .Where(b => b.CityId != null);

        // Both date bounds are inclusive and are compared against ScheduledStartUtc as given, with
        // no time-zone conversion.
        if (from.HasValue) q = q.Where(b => b.ScheduledStartUtc >= from.Value);
        if (to.HasValue) q = q.Where(b => b.ScheduledStartUtc <= to.Value);
        if (countryId.HasValue) q = q.Where(b => b.CountryId == countryId.Value);
        if (cityId.HasValue) q = q.Where(b => b.CityId == cityId.Value);

        // Grouping and counting run in the database, so only one (city id, count) row per city
        // comes back.
        var grouped = await q
            .GroupBy(b => b.CityId!.Value)
            .Select(g => new { CityId = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        var cityIds = grouped.Select(x => x.CityId).Distinct().ToList();
        // One round trip fetches names and coordinates for all grouped cities at once.
        var cityInfo = await GetCityInfoMapAsync(cityIds, ct);

        // A city missing from the lookup, or lacking Lat or Lng, is dropped, and its count is left
        // out of Total.
        return grouped
            .Where(g => cityInfo.ContainsKey(g.CityId))
            .Select(g => new AdminGeoHeatmapPointDto
            {
                CityId = g.CityId,
                CityName = cityInfo[g.CityId].CityName,
                CountryId = cityInfo[g.CityId].CountryId,
                CountryName = cityInfo[g.CityId].CountryName,
                Lat = cityInfo[g.CityId].Lat,
                Lng = cityInfo[g.CityId].Lng,
                Count = g.Count
            })
            .Where(x => x.Lat.HasValue && x.Lng.HasValue)
            .ToList();
    }

    private async Task<List<AdminGeoHeatmapPointDto>> GetProfessionalsCityPointsAsync(
        DateTime? from, DateTime? to, int? countryId, int? cityId, CancellationToken ct)
    {
        // Each professional profile counts once, under its own CityId.
        var q = _db.ProfessionalProfiles
            .AsNoTracking()
            .Where(p => p.CityId != null);

        // The date range filters on profile CreatedAt, so it selects professionals who joined in
        // the range.
        if (from.HasValue) q = q.Where(p => p.CreatedAt >= from.Value);
        if (to.HasValue) q = q.Where(p => p.CreatedAt <= to.Value);
        if (countryId.HasValue) q = q.Where(p => p.CountryId == countryId.Value);
        if (cityId.HasValue) q = q.Where(p => p.CityId == cityId.Value);

        var grouped = await q
            .GroupBy(p => p.CityId!.Value)
            .Select(g => new { CityId = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        var cityIds = grouped.Select(x => x.CityId).Distinct().ToList();
        var cityInfo = await GetCityInfoMapAsync(cityIds, ct);

        return grouped
            .Where(g => cityInfo.ContainsKey(g.CityId))
            .Select(g => new AdminGeoHeatmapPointDto
            {
                CityId = g.CityId,
                CityName = cityInfo[g.CityId].CityName,
                CountryId = cityInfo[g.CityId].CountryId,
                CountryName = cityInfo[g.CityId].CountryName,
                Lat = cityInfo[g.CityId].Lat,
                Lng = cityInfo[g.CityId].Lng,
                Count = g.Count
            })
            .Where(x => x.Lat.HasValue && x.Lng.HasValue)
            .ToList();
    }

    private async Task<List<AdminGeoHeatmapPointDto>> GetCustomersCityPointsAsync(
        DateTime? from, DateTime? to, int? countryId, int? cityId, CancellationToken ct)
    {
        // The customer count has no null-city filter up front, because the effective city is
        // worked out below.
        var q = _db.CustomerProfiles
            .AsNoTracking();

        if (from.HasValue) q = q.Where(c => c.CreatedAt >= from.Value);
        if (to.HasValue) q = q.Where(c => c.CreatedAt <= to.Value);

        // The city filter uses the same CityId-then-DefaultCityId fallback as the grouping key, so
        // it matches exactly the group it selects.
        if (cityId.HasValue)
            q = q.Where(c => (c.CityId ?? c.DefaultCityId) == cityId.Value);

        // The country is taken from the owning user rather than from the city. Rows where both
        // city ids are null are dropped.
        var projected = q
            .Select(c => new
            {
                CityId = (c.CityId ?? c.DefaultCityId),
                CountryId = c.User.CountryId
            })
            .Where(x => x.CityId != null);

        // Then we filter by country via User.CountryId if needed
        var filtered = await projected
            .Where(x => !countryId.HasValue || x.CountryId == countryId.Value)
            .GroupBy(x => x.CityId!.Value)
            .Select(g => new { CityId = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // From here the flow matches the bookings path: look up the cities, then drop entries that
        // are unknown or have no coordinates.
        var cityIds = filtered.Select(x => x.CityId).Distinct().ToList();
        var cityInfo = await GetCityInfoMapAsync(cityIds, ct);

        return filtered
            .Where(g => cityInfo.ContainsKey(g.CityId))
            .Select(g => new AdminGeoHeatmapPointDto
            {
                CityId = g.CityId,
                CityName = cityInfo[g.CityId].CityName,
                CountryId = cityInfo[g.CityId].CountryId,
                CountryName = cityInfo[g.CityId].CountryName,
                Lat = cityInfo[g.CityId].Lat,
                Lng = cityInfo[g.CityId].Lng,
                Count = g.Count
            })
            .Where(x => x.Lat.HasValue && x.Lng.HasValue)
            .ToList();
    }

    // -------------------------
    // Top zones
    // -------------------------

    private async Task<List<AdminGeoTopZoneDto>> GetBookingsTopZonesAsync(
        DateTime? from, DateTime? to, int? countryId, int? cityId, int top, CancellationToken ct)
    {
        // The zone comes from the booking's customer address, so bookings without one are
        // excluded; the count is of bookings, not distinct customers.
        var bookingsQ = _db.Bookings
            .AsNoTracking()
            .Where(b => b.CustomerAddressId != null);

        // Date, country and city filters apply to the booking's own columns, as in
        // GetBookingsCityPointsAsync.
        if (from.HasValue) bookingsQ = bookingsQ.Where(b => b.ScheduledStartUtc >= from.Value);
        if (to.HasValue) bookingsQ = bookingsQ.Where(b => b.ScheduledStartUtc <= to.Value);
        if (countryId.HasValue) bookingsQ = bookingsQ.Where(b => b.CountryId == countryId.Value);
        if (cityId.HasValue) bookingsQ = bookingsQ.Where(b => b.CityId == cityId.Value);

        var addrQ = _db.UserAddresses.AsNoTracking();

        // The inner join drops bookings whose address row is missing. Ordering and Take run in
        // SQL, so at most top rows are returned.
        var joined = bookingsQ
            .Join(addrQ,
                b => b.CustomerAddressId!.Value,
                a => a.Id,
                (b, a) => new { a.ZoneId })
            .Where(x => x.ZoneId != null)
            .GroupBy(x => x.ZoneId!.Value)
            .Select(g => new { ZoneId = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .Take(top);

        var grouped = await joined.ToListAsync(ct);

        // Each row becomes a (zoneId, count) tuple, which HydrateZonesAsync matches with zone,
        // city and country names.
        return await HydrateZonesAsync(grouped.Select(x => (x.ZoneId, x.Count)), ct);
    }

    private async Task<List<AdminGeoTopZoneDto>> GetProfessionalsTopZonesAsync(
        DateTime? from, DateTime? to, int? countryId, int? cityId, int top, CancellationToken ct)
    {
        // Addresses of professionals only, who joined in the range (as their points)
        var professionals = _db.ProfessionalProfiles.AsNoTracking();
        // These date filters narrow the set of professionals that the address subquery checks
        // against.
        if (from.HasValue) professionals = professionals.Where(p => p.CreatedAt >= from.Value);
        if (to.HasValue) professionals = professionals.Where(p => p.CreatedAt <= to.Value);
        // The Any becomes a correlated existence test. The country and city filters that follow
        // apply to the address, not the profile.
        var q = _db.UserAddresses.AsNoTracking().Where(a => a.ZoneId != null && professionals.Any(p => p.UserId == a.UserId));
        if (countryId.HasValue) q = q.Where(a => a.CountryId == countryId.Value);
        if (cityId.HasValue) q = q.Where(a => a.CityId == cityId.Value);

        // UserId is made distinct, so a professional with several addresses in one zone counts
        // once there, but can still count in several zones.
        var agg = q.GroupBy(a => a.ZoneId!.Value)
            .Select(g => new { ZoneId = g.Key, Count = g.Select(x => x.UserId).Distinct().Count() })
            .OrderByDescending(x => x.Count)
            .Take(top);

        var grouped = await agg.ToListAsync(ct);

        return await HydrateZonesAsync(grouped.Select(x => (x.ZoneId, x.Count)), ct);
    }

    private async Task<List<AdminGeoTopZoneDto>> GetCustomersTopZonesAsync(
        DateTime? from, DateTime? to, int? countryId, int? cityId, int top, CancellationToken ct)
    {
        // Distinct users are counted by the zone of any of their addresses, with date, country and
        // city filters applied to address columns.
        var q = _db.UserAddresses.AsNoTracking().Where(a => a.ZoneId != null);
        if (from.HasValue) q = q.Where(a => a.CreatedAt >= from.Value);
        if (to.HasValue) q = q.Where(a => a.CreatedAt <= to.Value);
        if (countryId.HasValue) q = q.Where(a => a.CountryId == countryId.Value);
        if (cityId.HasValue) q = q.Where(a => a.CityId == cityId.Value);

        // Each user counts once per zone; ordering and Take run in SQL.
        var agg = q.GroupBy(a => a.ZoneId!.Value)
            .Select(g => new { ZoneId = g.Key, Count = g.Select(x => x.UserId).Distinct().Count() })
            .OrderByDescending(x => x.Count)
            .Take(top);

        var grouped = await agg.ToListAsync(ct);

        return await HydrateZonesAsync(grouped.Select(x => (x.ZoneId, x.Count)), ct);
    }

    // -------------------------
    // Helpers
    // -------------------------

    private async Task<List<AdminGeoTopZoneDto>> HydrateZonesAsync(
        IEnumerable<(int zoneId, int count)> grouped, CancellationToken ct)
    {
        // The lazy sequence is materialised once. Empty input returns at once and skips the
        // metadata query.
        var zoneCounts = grouped.ToList();
        if (zoneCounts.Count == 0) return new List<AdminGeoTopZoneDto>();

        var zoneIds = zoneCounts.Select(x => x.zoneId).Distinct().ToList();

        // Inner joins from zone to city, region and country mean a zone with any broken link in
        // that chain drops out. The country is reached through the region.
        var zoneMeta = await _db.Zones
            .AsNoTracking()
            .Where(z => zoneIds.Contains(z.Id))
            .Join(_db.Cities.AsNoTracking(), z => z.CityId, c => c.Id, (z, c) => new { z, c })
            .Join(_db.Regions.AsNoTracking(), x => x.c.RegionId, r => r.Id, (x, r) => new { x.z, x.c, r })
            .Join(_db.Countries.AsNoTracking(), x => x.r.CountryId, co => co.Id, (x, co) => new
            {
                ZoneId = x.z.Id,
                ZoneName = x.z.Name,
                CityId = x.c.Id,
                CityName = x.c.Name,
                CountryId = co.Id,
                CountryName = co.Name
            })
            .ToListAsync(ct);

        // The dictionary is keyed by ZoneId so each count row can find its names.
        var zoneMap = zoneMeta.ToDictionary(x => x.ZoneId, x => x);

        // Zones without metadata are skipped, so the result can hold fewer than top entries. It is
        // sorted again by count so the response is in descending order.
        return zoneCounts.Where(x => zoneMap.ContainsKey(x.zoneId))
            .Select(x => new AdminGeoTopZoneDto
            {
                ZoneId = x.zoneId,
                ZoneName = zoneMap[x.zoneId].ZoneName,
                CityId = zoneMap[x.zoneId].CityId,
                CityName = zoneMap[x.zoneId].CityName,
                CountryId = zoneMap[x.zoneId].CountryId,
                CountryName = zoneMap[x.zoneId].CountryName,
                Count = x.count
            })
            .OrderByDescending(x => x.Count)
            .ToList();
    }

    /// <summary>
    /// The city list is deduplicated, and empty input returns an empty map with no query. The
    /// Contains on the id list becomes a set-membership test in SQL.
    /// </summary>
    private async Task<Dictionary<int, CityInfo>> GetCityInfoMapAsync(IEnumerable<int> cityIds, CancellationToken ct)
    {
        var ids = cityIds.Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<int, CityInfo>();

        // The country is reached through the city's region, and inner joins leave out cities with
        // a missing region or country.
        var q = _db.Cities.AsNoTracking().Where(c => ids.Contains(c.Id))
            .Join(_db.Regions.AsNoTracking(), c => c.RegionId, r => r.Id, (c, r) => new { c, r })
            .Join(_db.Countries.AsNoTracking(), x => x.r.CountryId, co => co.Id, (x, co) => new
            {
                CityId = x.c.Id,
                CityName = x.c.Name,
                CountryId = co.Id,
                CountryName = co.Name,
                Lat = x.c.Lat,
                Lng = x.c.Lng
            });

        var items = await q.ToListAsync(ct);
        return items.ToDictionary(x => x.CityId, x => new CityInfo(x.CityName, x.CountryId, x.CountryName, x.Lat, x.Lng));
    }

    /// <summary>
    /// Lat and Lng are nullable, and callers drop any point that lacks either one.
    /// </summary>
    private sealed record CityInfo(string CityName, int CountryId, string CountryName, decimal? Lat, decimal? Lng);
}
