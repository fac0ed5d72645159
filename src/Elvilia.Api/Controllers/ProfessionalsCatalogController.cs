/*
 * Serves a public, anonymous, paged catalog of professionals through two routes that both delegate
 * to GetCatalog. GetCatalog composes deferred EF Core queries: active offered services, narrowed
 * by service or category, then the profiles of users who offer at least one of them, optionally
 * narrowed by city and a text search. It counts the matches, fetches one page ordered by most
 * recent update, and swaps each photo value for a read URL from file storage. Follow-up queries
 * limited to the page's ids then fill in categories and, on request, services and weekly
 * schedules, picking translated names by locale with the slug as fallback.
 */
using Elvilia.Application.Files;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("professionals")]
[Tags("ProfessionalsCatalog")]
public class ProfessionalsCatalogController : ControllerBase
{
    /// <summary>
    /// Request-scoped context used only for no-tracking reads.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Turns the stored photo value into a URL clients can read.
    /// </summary>
    private readonly IFileStorageService _fileStorage;

    public ProfessionalsCatalogController(AppDbContext db, IFileStorageService fileStorage)
    {
        _db = db;
        _fileStorage = fileStorage;
    }

    // --- RUTA 1: Global ---
    [HttpGet]
    [AllowAnonymous]
    public async Task<ActionResult<PagedProfessionalCatalogDto>> Get(
        [FromQuery] int? categoryId,
        [FromQuery] int? serviceId,
        [FromQuery] int? cityId,
        [FromQuery] string? q,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 10,
        [FromQuery] string? locale = null,
        [FromQuery] bool includeServices = false,
        [FromQuery] bool includeSchedule = false,
        CancellationToken ct = default)
        => await GetCatalog(categoryId, serviceId, cityId, q, page, pageSize, locale, includeServices, includeSchedule, ct);

    // --- RUTA 2: Por Categoría ---
    [HttpGet("~/categories/{categoryId:int}/professionals")]
    [AllowAnonymous]
    public async Task<ActionResult<PagedProfessionalCatalogDto>> GetByCategory(
        int categoryId,
        [FromQuery] int? cityId,
        [FromQuery] string? q,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 10,
        [FromQuery] string? locale = null,
        [FromQuery] bool includeServices = false,
        [FromQuery] bool includeSchedule = false,
        CancellationToken ct = default)
        => await GetCatalog(categoryId, null, cityId, q, page, pageSize, locale, includeServices, includeSchedule, ct);

    // --- LÓGICA COMPARTIDA ---
    private async Task<ActionResult<PagedProfessionalCatalogDto>> GetCatalog(
        int? categoryId, int? serviceId, int? cityId, string? q, int page, int pageSize, string? locale,
        bool includeServices, bool includeSchedule, CancellationToken ct)
    {
        // Repairs bad paging input instead of rejecting it: page=0 becomes 1 and pageSize=-5
        // becomes 10.
        if (page < 1) page = 1;
        if (pageSize < 1) pageSize = 10;

        // 1. Base Query para ProfessionalService
        var serviceQuery = from ps in _db.ProfessionalServices.AsNoTracking()
            join s in _db.Services.AsNoTracking() on ps.ServiceId equals s.Id
            where ps.IsActive && s.IsActive
            select new { ps, s };

        // A service id wins over a category id when both are given. GetByCategory always passes a
        // null service id, so its route always filters by category.
        if (serviceId.HasValue) serviceQuery = serviceQuery.Where(x => x.s.Id == serviceId.Value);
        else if (categoryId.HasValue) serviceQuery = serviceQuery.Where(x => x.s.CategoryId == categoryId.Value);

        // 2. Base Profiles
        var profileQuery = from p in _db.ProfessionalProfiles.AsNoTracking()
            join u in _db.Users.AsNoTracking() on p.UserId equals u.Id
            where serviceQuery.Any(x => x.ps.ProfessionalId == p.UserId)
            select new { p, u, p.CityId, u.SchedulingTimezone };

        // serviceQuery stays an unexecuted query here, so the Any check above runs as a subquery
        // in the database.
        if (cityId.HasValue) profileQuery = profileQuery.Where(x => x.CityId == cityId);
        if (!string.IsNullOrWhiteSpace(q))
        {
            // Wraps the trimmed term in % wildcards for a substring match: "  Ana " becomes
            // "%Ana%".
            var term = $"%{q.Trim()}%";
            // ILike matches without regard to case, and a hit in either bio or full name keeps the
            // profile. Null values are coalesced first so the comparison is always made against a
            // string.
            profileQuery = profileQuery.Where(x => EF.Functions.ILike(x.p.Bio ?? "", term) || EF.Functions.ILike(x.u.FullName ?? "", term));
        }

        // Counts before paging, so totalCount covers every match. A page past the end returns an
        // empty item list with the real total.
        var totalCount = await profileQuery.CountAsync(ct);
        // Example: page 3 with pageSize 10 skips 20 rows. The related lists are left empty or null
        // here and filled in by the later steps.
        var items = await profileQuery
            .OrderByDescending(x => x.p.UpdatedAt).ThenByDescending(x => x.p.CreatedAt)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(x => new ProfessionalCatalogItemDto(
                x.p.UserId,
                x.u.FullName,
                x.p.Bio,
                x.p.ProfileImageUrl,
                new List<ProfessionalCategoryDto>(),
                null,
                null,
                x.SchedulingTimezone ?? "America/Lima"))
            .ToListAsync(ct);

        // Runs one awaited storage call per item, one after another, and overwrites PhotoUrl with
        // the returned URL.
        foreach (var item in items)
        {
            if (!string.IsNullOrEmpty(item.PhotoUrl))
                item.PhotoUrl = await _fileStorage.GetReadUrlAsync(item.PhotoUrl, ct);
        }

        // Only the current page's ids, so each later query loads data for at most pageSize
        // professionals.
        var professionalIds = items.Select(i => i.Id).ToList();

        // 3. Categorías por profesional
        var categoryRows = await serviceQuery
            .Where(x => professionalIds.Contains(x.ps.ProfessionalId))
            .Join(_db.ServiceCategories.AsNoTracking(), x => x.s.CategoryId, c => c.Id, (x, c) => new { x.ps.ProfessionalId, x.s.CategoryId, Name = c.Slug })
            .ToListAsync(ct);
        // Reuses serviceQuery, so only categories matching the active service or category filter
        // show up on each professional.
        var categoryIds = categoryRows.Select(c => c.CategoryId).Distinct().ToList();
        var categoryTranslations = await _db.ServiceCategoriesI18n.AsNoTracking().Where(t => categoryIds.Contains(t.CategoryId)).ToListAsync(ct);

        // A professional offering two services in one category yields two rows; the inner GroupBy
        // merges them into one entry. The name is the translation whose locale equals the
        // requested one, otherwise the alphabetically first locale, otherwise the category slug.
        var categoriesByProfessional = categoryRows
            .GroupBy(c => c.ProfessionalId)
            .ToDictionary(g => g.Key, g => g.GroupBy(x => x.CategoryId).Select(x => new ProfessionalCategoryDto { Id = x.Key, Name = categoryTranslations.Where(t => t.CategoryId == x.Key).OrderBy(t => locale != null && t.Locale == locale ? 0 : 1).ThenBy(t => t.Locale).Select(t => t.Name).FirstOrDefault() ?? x.First().Name }).ToList());

        // Professionals with no category rows get an empty list rather than null.
        foreach (var item in items)
            item.Categories = categoriesByProfessional.TryGetValue(item.Id, out var cats) ? cats : new List<ProfessionalCategoryDto>();

        // 4. Servicios: Service Defs (+Translations), Currencies, ProfessionalServices
        if (includeServices)
        {
            // Unlike the category step, this ignores the service and category filter, so every
            // active offering of each listed professional is returned.
            var professionalServices = await _db.ProfessionalServices.AsNoTracking().Where(ps => professionalIds.Contains(ps.ProfessionalId) && ps.IsActive).ToListAsync(ct);

            var serviceIds = professionalServices.Select(s => s.ServiceId).Distinct().ToList();
            var serviceDefs = await _db.Services.AsNoTracking().Where(s => serviceIds.Contains(s.Id)).ToListAsync(ct);
            var translations = await _db.ServicesI18n.AsNoTracking().Where(t => serviceIds.Contains(t.ServiceId)).ToListAsync(ct);
            var serviceDefLookup = serviceDefs.ToDictionary(s => s.Id, s => s);

            // Keyed by professional. A professional without a matching currency row gets a null
            // CurrencyCode below.
            var currencyMap = await (from p in _db.ProfessionalProfiles.AsNoTracking()
                    where professionalIds.Contains(p.UserId)
                    join i in _db.Currencies.AsNoTracking() on p.DefaultCurrencyId equals i.Id
                    select new { p.UserId, i.Code })
                .ToDictionaryAsync(x => x.UserId, x => x.Code, ct);

            var servicesByProfessional = professionalServices
                .GroupBy(ps => ps.ProfessionalId)
                .ToDictionary(g => g.Key, g => g.Select(ps => {
                    var def = serviceDefLookup[ps.ServiceId];
                    // Uses the same locale ranking as the categories: with locale "es" and
                    // translations "en" and "es", "es" is picked; with no locale, "en" comes
                    // first.
                    var name = translations.Where(t => t.ServiceId == def.Id).OrderBy(t => locale != null && t.Locale == locale ? 0 : 1).ThenBy(t=>t.Locale).Select(t=>t.Name).FirstOrDefault() ?? def.Slug;
                    return new ProfessionalPublicServiceDto { ProfessionalServiceId = ps.Id, ServiceId = def.Id, CategoryId = def.CategoryId, Name = name, DurationMin = ps.DurationMin, PriceAmount = ps.PriceAmount, CurrencyCode = currencyMap.TryGetValue(ps.ProfessionalId, out var c) ? c : null, Description = ps.Description, Specifications = ps.Specifications, IsHomeService = ps.IsHomeService, IsInSalon = ps.IsInSalon };
                }).ToList());

            foreach (var item in items)
                item.Services = servicesByProfessional.TryGetValue(item.Id, out var list) ? list : new List<ProfessionalPublicServiceDto>();
        }

        // 5. Horarios
        if (includeSchedule)
        {
            var scheduleRows = await _db.ProfessionalSchedules.AsNoTracking()
                .Where(s => professionalIds.Contains(s.ProfessionalId))
                .Select(s => new { s.ProfessionalId, s.DayOfWeek, s.StartTime, s.EndTime })
                .ToListAsync(ct);

            // Only days that have schedule rows appear, and IsClosed is always false. Start and
            // end times are rendered as two-digit hour and minute separated by a colon.
            var scheduleByProfessional = scheduleRows
                .GroupBy(s => s.ProfessionalId)
                .ToDictionary(g => g.Key, g => g.Select(x => new WeeklyAvailabilityDto { DayOfWeek = x.DayOfWeek, OpenTime = x.StartTime.ToString(@"hh\:mm"), CloseTime = x.EndTime.ToString(@"hh\:mm"), IsClosed = false }).ToList());

            // Professionals without schedule rows get an empty list.
            foreach (var item in items)
                item.Schedule = scheduleByProfessional.TryGetValue(item.Id, out var days) ? days : new List<WeeklyAvailabilityDto>();
        }

        // The page count rounds up: totalCount 23 with pageSize 10 gives 3 pages, and totalCount 0
        // gives 0 pages. Page and pageSize are echoed back after the repairs made at the top.
        return Ok(new PagedProfessionalCatalogDto(page, pageSize, totalCount, (int)Math.Ceiling(totalCount / (double)pageSize), items));
    }
}
