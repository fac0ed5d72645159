/*
 * Serves an anonymous catalog search that matches one free-text term, case-insensitively as a
 * substring, against service categories, services and professionals. Each of the three runs as its
 * own database query, one after another. Categories and services match on their localized text
 * rows, optionally narrowed to a single locale, while professionals match on user names or
 * business name. The stored photo references of the matched professionals are then turned into
 * read URLs through the file storage service before all three lists are returned together.
 */
using Elvilia.Application.Files;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Services.DTOs;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("search")]
[Tags("Search")]
public class SearchController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly IFileStorageService _fileStorage;

    public SearchController(AppDbContext db, IFileStorageService fileStorage)
    {
        _db = db;
        _fileStorage = fileStorage;
    }

    [HttpGet]
    [AllowAnonymous]
    public async Task<ActionResult<SearchCatalogResponse>> Search(
        [FromQuery] string q,
        [FromQuery] string? locale = null,
        [FromQuery] int categoryLimit = 10,
        [FromQuery] int serviceLimit = 10,
        [FromQuery] int professionalLimit = 10,
        CancellationToken ct = default)
    {
        // A blank or whitespace-only term is rejected with 400 before any query runs.
        if (string.IsNullOrWhiteSpace(q))
            return BadRequest("q es requerido.");

        // Each limit is clamped to the range 1 to 50 on its own. For example, categoryLimit=0
        // becomes 1 and categoryLimit=200 becomes 50.
        if (categoryLimit < 1) categoryLimit = 1;
        if (categoryLimit > 50) categoryLimit = 50;
        if (serviceLimit < 1) serviceLimit = 1;
        if (serviceLimit > 50) serviceLimit = 50;
        if (professionalLimit < 1) professionalLimit = 1;
        if (professionalLimit > 50) professionalLimit = 50;

        // The trimmed term is wrapped in % wildcards so ILike does a substring match. For example,
        // "  spa " becomes "%spa%".
        var term = $"%{q.Trim()}%";

        // The join yields one row per translation, so when locale is null a category with several
        // matching translations can appear several times, and each copy counts toward
        // categoryLimit. Ordering by Id keeps the Take result stable between calls.
        var categories = await _db.ServiceCategories.AsNoTracking().Where(c => c.IsActive)
            .Join(_db.ServiceCategoriesI18n.AsNoTracking(), c => c.Id, i => i.CategoryId, (c, i) => new { c, i })
            .Where(x => locale == null || x.i.Locale == locale)
            .Where(x =>
                (x.i.Name != null && EF.Functions.ILike(x.i.Name!, term)) ||
                (x.i.Description != null && EF.Functions.ILike(x.i.Description!, term)))
            .OrderBy(x => x.c.Id)
            .Take(categoryLimit)
            .Select(x => new ServiceCategoryCatalogDto
            {
                Id = x.c.Id,
                ParentId = x.c.ParentId,
                Slug = x.c.Slug,
                Icon = x.c.Icon,
                IsActive = x.c.IsActive,
                Name = x.i.Name,
                Description = x.i.Description,
                Locale = x.i.Locale
            })
            .ToListAsync(ct);

        // Uses the same shape as the category query, but an active service also matches on its
        // Specifications text.
        var services = await _db.Services.AsNoTracking().Where(s => s.IsActive)
            .Join(_db.ServicesI18n.AsNoTracking(), s => s.Id, i => i.ServiceId, (s, i) => new { s, i })
            .Where(x => locale == null || x.i.Locale == locale)
            .Where(x =>
                (x.i.Name != null && EF.Functions.ILike(x.i.Name!, term)) ||
                (x.i.Description != null && EF.Functions.ILike(x.i.Description!, term)) ||
                (x.i.Specifications != null && EF.Functions.ILike(x.i.Specifications!, term)))
            .OrderBy(x => x.s.Id)
            .Take(serviceLimit)
            .Select(x => new ServiceCatalogDto
            {
                Id = x.s.Id,
                CategoryId = x.s.CategoryId,
                Slug = x.s.Slug,
                DefaultDurationMin = x.s.DefaultDurationMin,
                IsActive = x.s.IsActive,
                Name = x.i.Name,
                Description = x.i.Description,
                Specifications = x.i.Specifications,
                Locale = x.i.Locale
            })
            .ToListAsync(ct);

        // Inner joins drop any profile without a matching user or city row. Only profiles with
        // onboarding status "active" whose user is active are kept, ranked by average rating and
        // then by rating count.
        var professionals = await _db.ProfessionalProfiles.AsNoTracking()
            .Join(_db.Users.AsNoTracking(), p => p.UserId, u => u.Id, (p, u) => new { p, u })
            .Join(_db.Cities.AsNoTracking(), x => x.p.CityId, c => c.Id, (x, c) => new { x.p, x.u, c })
            .Where(x => x.p.OnboardingStatus == "active" && x.u.IsActive)
            .Where(x =>
                (x.u.FullName != null && EF.Functions.ILike(x.u.FullName!, term)) ||
                (x.u.FirstName != null && EF.Functions.ILike(x.u.FirstName!, term)) ||
                (x.u.LastName != null && EF.Functions.ILike(x.u.LastName!, term)) ||
                (x.p.BusinessName != null && EF.Functions.ILike(x.p.BusinessName!, term)))
            .OrderByDescending(x => x.p.RatingAvg)
            .ThenByDescending(x => x.p.RatingCount)
            .Take(professionalLimit)
            .Select(x => new ProfessionalCatalogItemDto
            {
                Id = x.p.UserId,
                FullName = x.u.FullName ?? (x.u.FirstName + " " + x.u.LastName).Trim(),
                BusinessName = x.p.BusinessName,
                ProfilePhotoUrl = x.u.ProfilePhotoUrl,
                CityId = x.p.CityId,
                CityName = x.c.Name,
                RatingAvg = x.p.RatingAvg,
                RatingCount = x.p.RatingCount
            })
            .ToListAsync(ct);

        // Photo URLs are resolved sequentially, with one awaited storage call per professional. A
        // missing photo is passed as an empty string, so the storage service decides what URL, if
        // any, comes back for it.
        foreach (var p in professionals)
            p.ProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(p.ProfilePhotoUrl ?? string.Empty, ct);

        return Ok(new SearchCatalogResponse
        {
            Categories = categories,
            Services = services,
            Professionals = professionals
        });
    }
}
