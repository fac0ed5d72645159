/*
 * Exposes a REST API for the service catalog. Anonymous endpoints read services and their
 * per-locale text, and admin endpoints create, edit, soft-delete and translate them. Each handler
 * works directly on the injected AppDbContext, splitting each service between a Services row and
 * zero or more ServicesI18n rows keyed by ServiceId and Locale. Before a DTO is returned, its
 * stored BackgroundImageUrl is swapped for the value IFileStorageService.GetReadUrlAsync gives,
 * through the two Resolve helpers. Professional photo URLs in GetById get the same treatment.
 */
using Elvilia.Api.Contracts.Forms;
using Elvilia.Application.Services.DTOs;
using Elvilia.Application.Services.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("services")]
[Tags("Services")]
public class ServicesController : ControllerBase
{
    /// <summary>
    /// Request-scoped context. Reads use AsNoTracking, while Update, Delete and the i18n writes
    /// load tracked entities so that SaveChangesAsync persists their edits.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Turns stored image values into readable URLs and stores uploaded background images.
    /// </summary>
    private readonly IFileStorageService _fileStorage;

    public ServicesController(AppDbContext db, IFileStorageService fileStorage)
    {
        _db = db;
        _fileStorage = fileStorage;
    }

    [HttpGet]
    [AllowAnonymous]
    public async Task<ActionResult<IEnumerable<ServiceCatalogDto>>> Get([FromQuery] bool activeOnly = true, [FromQuery] int? categoryId = null, [FromQuery] string? locale = null, CancellationToken ct = default)
    {
        // Filters are composed onto the query and run as one SQL statement at ToListAsync.
        var q = _db.Services.AsNoTracking();
        if (activeOnly) q = q.Where(s => s.IsActive);
        if (categoryId.HasValue) q = q.Where(s => s.CategoryId == categoryId.Value);

        // Results are ordered by Id so the list order is stable. The correlated subquery picks one
        // translation per service. With a locale, only that locale matches, and a service without
        // it still appears with null Name, Description, Specifications and Locale. Without a
        // locale, the row whose Locale sorts first wins; for example, "en" comes before "es".
        var items = await q
            .OrderBy(s => s.Id)
            .Select(s => new
            {
                s.Id,
                s.CategoryId,
                s.Slug,
                s.BackgroundImageUrl,
                s.DefaultDurationMin,
                s.IsActive,
                I18n = _db.ServicesI18n
                    .Where(i => i.ServiceId == s.Id && (locale == null || i.Locale == locale))
                    .OrderBy(i => i.Locale)
                    .Select(i => new { i.Name, i.Description, i.Specifications, i.Locale })
                    .FirstOrDefault()
            })
            .Select(x => new ServiceCatalogDto
            {
                Id = x.Id,
                CategoryId = x.CategoryId,
                Slug = x.Slug,
                BackgroundImageUrl = x.BackgroundImageUrl,
                DefaultDurationMin = x.DefaultDurationMin,
                IsActive = x.IsActive,
                Name = x.I18n != null ? x.I18n.Name : null,
                Description = x.I18n != null ? x.I18n.Description : null,
                Specifications = x.I18n != null ? x.I18n.Specifications : null,
                Locale = x.I18n != null ? x.I18n.Locale : null
            })
            .ToListAsync(ct);

        // Runs after materialization because the storage call cannot be translated to SQL.
        await ResolveReadUrlsAsync(items, ct);
        return Ok(items);
    }

    [HttpGet("featured")]
    [AllowAnonymous]
    public async Task<ActionResult<IEnumerable<ServiceCatalogDto>>> GetFeatured([FromQuery] int limit = 10, [FromQuery] string? locale = null, CancellationToken ct = default)
    {
        // Clamps the limit to 1..50. For example, limit=0 becomes 1, limit=200 becomes 50 and
        // limit=10 stays 10.
        if (limit < 1) limit = 1;
        if (limit > 50) limit = 50;

        // Take comes after OrderBy(Id), so "featured" means the active services with the lowest
        // ids. The translation choice matches Get.
        var items = await _db.Services
            .AsNoTracking()
            .Where(s => s.IsActive)
            .OrderBy(s => s.Id)
            .Take(limit)
            .Select(s => new
            {
                s.Id,
                s.CategoryId,
                s.Slug,
                s.BackgroundImageUrl,
                s.DefaultDurationMin,
                s.IsActive,
                I18n = _db.ServicesI18n
                    .Where(i => i.ServiceId == s.Id && (locale == null || i.Locale == locale))
                    .OrderBy(i => i.Locale)
                    .Select(i => new { i.Name, i.Description, i.Specifications, i.Locale })
                    .FirstOrDefault()
            })
            .Select(x => new ServiceCatalogDto
            {
                Id = x.Id,
                CategoryId = x.CategoryId,
                Slug = x.Slug,
                BackgroundImageUrl = x.BackgroundImageUrl,
                DefaultDurationMin = x.DefaultDurationMin,
                IsActive = x.IsActive,
                Name = x.I18n != null ? x.I18n.Name : null,
                Description = x.I18n != null ? x.I18n.Description : null,
                Specifications = x.I18n != null ? x.I18n.Specifications : null,
                Locale = x.I18n != null ? x.I18n.Locale : null
            })
            .ToListAsync(ct);

        await ResolveReadUrlsAsync(items, ct);
        return Ok(items);
    }

    [HttpGet("{id:int}")]
    [AllowAnonymous]
    public async Task<ActionResult<ServiceCatalogDto>> GetById(int id, [FromQuery] bool includeProfessionals = true, [FromQuery] string? locale = null, CancellationToken ct = default)
    {
        // No IsActive filter here, so a soft-deleted service is still returned by id.
        var service = await _db.Services
            .AsNoTracking()
            .Where(s => s.Id == id)
            .Select(s => new
            {
                s.Id,
                s.CategoryId,
                s.Slug,
                s.BackgroundImageUrl,
                s.DefaultDurationMin,
                s.IsActive,
                I18n = _db.ServicesI18n
                    .Where(i => i.ServiceId == s.Id && (locale == null || i.Locale == locale))
                    .OrderBy(i => i.Locale)
                    .Select(i => new { i.Name, i.Description, i.Specifications, i.Locale })
                    .FirstOrDefault()
            })
            .Select(x => new ServiceCatalogDto
            {
                Id = x.Id,
                CategoryId = x.CategoryId,
                Slug = x.Slug,
                BackgroundImageUrl = x.BackgroundImageUrl,
                DefaultDurationMin = x.DefaultDurationMin,
                IsActive = x.IsActive,
                Name = x.I18n != null ? x.I18n.Name : null,
                Description = x.I18n != null ? x.I18n.Description : null,
                Specifications = x.I18n != null ? x.I18n.Specifications : null,
                Locale = x.I18n != null ? x.I18n.Locale : null
            })
            .FirstOrDefaultAsync(ct);

        if (service is null) return NotFound();

        // Resolved before Professionals is attached. This helper only touches BackgroundImageUrl.
        await ResolveReadUrlAsync(service, ct);

        if (includeProfessionals)
        {
            // The joins are inner joins. A professional link is left out unless its profile, user
            // and default currency rows all exist. Only links with IsActive set are kept.
            var professionalsQuery = _db.ProfessionalServices
                .AsNoTracking()
                .Where(ps => ps.ServiceId == id && ps.IsActive)
                .Join(
                    _db.ProfessionalProfiles,
                    ps => ps.ProfessionalId,
                    p => p.UserId,
                    (ps, p) => new { ps, p })
                .Join(
                    _db.Users,
                    x => x.p.UserId,
                    u => u.Id,
                    (x, u) => new { x.ps, x.p, u })
                .Join(
                    _db.Currencies,
                    x => x.p.DefaultCurrencyId,
                    c => c.Id,
                    (x, c) => new { x.ps, x.p, x.u, Code = c.Code });

            var professionals = await professionalsQuery
                .Select(x => new ServiceProfessionalDto
                {
                    ProfessionalServiceId = x.ps.Id,
                    ProfessionalId = x.ps.ProfessionalId,
                    FullName = x.u.FullName ?? (x.u.FirstName + " " + x.u.LastName).Trim(),
                    ProfilePhotoUrl = x.u.ProfilePhotoUrl,
                    RatingAvg = x.p.RatingAvg,
                    RatingCount = x.p.RatingCount,
                    PriceAmount = x.ps.PriceAmount,
                    Description = x.ps.Description,
                    Specifications = x.ps.Specifications,
                    CurrencyCode = x.Code,
                    DurationMin = x.ps.DurationMin,
                    IsHomeService = x.ps.IsHomeService,
                    IsInSalon = x.ps.IsInSalon
                })
                .ToListAsync(ct);

            // Photo URLs are resolved one at a time after the query, with one awaited storage call
            // per professional that has a non-blank photo.
            foreach (var professional in professionals)
            {
                if (!string.IsNullOrWhiteSpace(professional.ProfilePhotoUrl))
                    professional.ProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(professional.ProfilePhotoUrl!, ct);
            }

            service.Professionals = professionals;
        }

        return Ok(service);
    }

    [HttpPost]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<ServiceCatalogDto>> Create([FromBody] CreateServiceRequest request, CancellationToken ct = default)
    {
        var entity = new Service
        {
            CategoryId = request.CategoryId,
            Slug = request.Slug,
            BackgroundImageUrl = request.BackgroundImageUrl,
            DefaultDurationMin = request.DefaultDurationMin,
            IsActive = request.IsActive
        };

        // The service row and its translations are committed together. If anything throws before
        // CommitAsync, disposing the uncommitted transaction discards both.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        _db.Services.Add(entity);

        // The first save is needed only when translations follow, because it fills the generated
        // entity.Id that each ServiceI18n row references.
        if (request.I18n.Count > 0)
        {
            await _db.SaveChangesAsync(ct);

            foreach (var i18n in request.I18n)
            {
                _db.ServicesI18n.Add(new ServiceI18n
                {
                    ServiceId = entity.Id,
                    Locale = i18n.Locale,
                    Name = i18n.Name,
                    Description = i18n.Description,
                    Specifications = i18n.Specifications
                });
            }
        }

        // Saves the translations, or the service itself when no translations were sent.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // The response carries no translated fields, so Name, Description, Specifications and
        // Locale come back null even when I18n entries were created.
        var result = new ServiceCatalogDto
        {
            Id = entity.Id,
            CategoryId = entity.CategoryId,
            Slug = entity.Slug,
            BackgroundImageUrl = entity.BackgroundImageUrl,
            DefaultDurationMin = entity.DefaultDurationMin,
            IsActive = entity.IsActive
        };

        await ResolveReadUrlAsync(result, ct);

        // Returns 201 with a Location pointing at GetById for the new id.
        return CreatedAtAction(nameof(GetById), new { id = result.Id }, result);
    }

    [HttpPut("{id:int}")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<ServiceCatalogDto>> Update(int id, [FromBody] UpdateServiceRequest request, CancellationToken ct = default)
    {
        var entity = await _db.Services.FirstOrDefaultAsync(s => s.Id == id, ct);
        if (entity is null) return NotFound();

        // All scalar fields are overwritten from the request. A null BackgroundImageUrl in the
        // body clears the stored value.
        entity.CategoryId = request.CategoryId;
        entity.Slug = request.Slug;
        entity.BackgroundImageUrl = request.BackgroundImageUrl;
        entity.DefaultDurationMin = request.DefaultDurationMin;
        entity.IsActive = request.IsActive;

        // Translated text is patched only when at least one text field is present. Fields left
        // null keep their current value.
        if (request.Name != null || request.Description != null || request.Specifications != null)
        {
            // Returning here skips SaveChangesAsync, so the scalar changes already made to the
            // tracked entity are not persisted either.
            if (string.IsNullOrWhiteSpace(request.Locale))
                return BadRequest("Locale es obligatorio para actualizar Name/Description.");

            // The locale is trimmed for both lookup and insert. " es " therefore matches and
            // creates the "es" row.
            var i18n = await _db.ServicesI18n
                .FirstOrDefaultAsync(i => i.ServiceId == entity.Id && i.Locale == request.Locale.Trim(), ct);

            if (i18n is null)
            {
                i18n = new ServiceI18n
                {
                    ServiceId = entity.Id,
                    Locale = request.Locale.Trim()
                };
                // The new row is tracked and inserted by the single SaveChangesAsync below,
                // together with the service changes.
                _db.ServicesI18n.Add(i18n);
            }

            if (request.Name != null) i18n.Name = request.Name;
            if (request.Description != null) i18n.Description = request.Description;
            if (request.Specifications != null) i18n.Specifications = request.Specifications;
        }

        await _db.SaveChangesAsync(ct);

        // As in Create, the response omits translated fields.
        var result = new ServiceCatalogDto
        {
            Id = entity.Id,
            CategoryId = entity.CategoryId,
            Slug = entity.Slug,
            BackgroundImageUrl = entity.BackgroundImageUrl,
            DefaultDurationMin = entity.DefaultDurationMin,
            IsActive = entity.IsActive
        };

        await ResolveReadUrlAsync(result, ct);
        return Ok(result);
    }

    [HttpPost("{id:int}/background-image/upload")]
    [Authorize(Roles = "admin")]
    [Consumes("multipart/form-data")]
    public async Task<ActionResult<ServiceCatalogDto>> UploadBackgroundImage(
        int id,
        [FromForm] UploadServiceBackgroundImageFormRequest request,
        CancellationToken ct = default)
    {
        // A missing service yields 404 before the file is checked.
        var entity = await _db.Services.FirstOrDefaultAsync(s => s.Id == id, ct);
        if (entity is null) return NotFound();

        if (request.BackgroundImageFile is null)
            throw new AppException(400, "backgroundImageFile es obligatorio.");

        // Validation runs before the stream is opened, so rejected files never reach storage.
        EnsureImage(request.BackgroundImageFile);
        await using var stream = request.BackgroundImageFile.OpenReadStream();
        // Whatever UploadAsync returns, under the "catalog/services" folder argument, becomes the
        // stored BackgroundImageUrl. It is persisted only by the save that follows.
        entity.BackgroundImageUrl = await _fileStorage.UploadAsync(
            stream,
            request.BackgroundImageFile.FileName,
            request.BackgroundImageFile.ContentType,
            "catalog/services",
            ct);

        await _db.SaveChangesAsync(ct);

        var result = new ServiceCatalogDto
        {
            Id = entity.Id,
            CategoryId = entity.CategoryId,
            Slug = entity.Slug,
            BackgroundImageUrl = entity.BackgroundImageUrl,
            DefaultDurationMin = entity.DefaultDurationMin,
            IsActive = entity.IsActive
        };

        // The persisted value is the storage result. Only the response copy is converted to a read
        // URL.
        await ResolveReadUrlAsync(result, ct);
        return Ok(result);
    }

    [HttpDelete("{id:int}")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct = default)
    {
        var entity = await _db.Services.FirstOrDefaultAsync(s => s.Id == id, ct);
        if (entity is null) return NotFound();

        // Soft delete
        entity.IsActive = false;
        await _db.SaveChangesAsync(ct);

        return NoContent();
    }

    [HttpGet("{id:int}/i18n")]
    [AllowAnonymous]
    public async Task<ActionResult<IEnumerable<ServiceI18nDto>>> GetI18n(int id, CancellationToken ct = default)
    {
        // The existence check separates an unknown service (404) from a known one with no
        // translations (200 with an empty list).
        var exists = await _db.Services.AsNoTracking().AnyAsync(s => s.Id == id, ct);
        if (!exists) return NotFound();

        var items = await _db.ServicesI18n
            .AsNoTracking()
            .Where(i => i.ServiceId == id)
            .OrderBy(i => i.Locale)
            .Select(i => new ServiceI18nDto
            {
                Locale = i.Locale,
                Name = i.Name,
                Description = i.Description,
                Specifications = i.Specifications
            })
            .ToListAsync(ct);

        return Ok(items);
    }

    [HttpPut("{id:int}/i18n/{locale}")]
    [Authorize(Roles = "admin")]
    public async Task<ActionResult<ServiceI18nDto>> UpsertI18n(int id, string locale, [FromBody] UpsertServiceI18nRequest request, CancellationToken ct = default)
    {
        var exists = await _db.Services.AsNoTracking().AnyAsync(s => s.Id == id, ct);
        if (!exists) return NotFound();

        // The route locale is used exactly as given, without the trimming Update applies.
        var entity = await _db.ServicesI18n
            .FirstOrDefaultAsync(i => i.ServiceId == id && i.Locale == locale, ct);

        if (entity is null)
        {
            entity = new ServiceI18n
            {
                ServiceId = id,
                Locale = locale
            };
            _db.ServicesI18n.Add(entity);
        }

        // Unlike Update, all three fields are replaced. A null in the body clears that field.
        entity.Name = request.Name;
        entity.Description = request.Description;
        entity.Specifications = request.Specifications;

        await _db.SaveChangesAsync(ct);

        return Ok(new ServiceI18nDto
        {
            Locale = entity.Locale,
            Name = entity.Name,
            Description = entity.Description,
            Specifications = entity.Specifications
        });
    }

    [HttpDelete("{id:int}/i18n/{locale}")]
    [Authorize(Roles = "admin")]
    public async Task<IActionResult> DeleteI18n(int id, string locale, CancellationToken ct = default)
    {
        // No service existence check is made. Any missing (id, locale) pair gives 404.
        var entity = await _db.ServicesI18n
            .FirstOrDefaultAsync(i => i.ServiceId == id && i.Locale == locale, ct);

        if (entity is null) return NotFound();

        _db.ServicesI18n.Remove(entity);
        await _db.SaveChangesAsync(ct);

        return NoContent();
    }

    /// <summary>
    /// Resolves sequentially, with one awaited storage call per DTO and mutation in place.
    /// </summary>
    private async Task ResolveReadUrlsAsync(IEnumerable<ServiceCatalogDto> services, CancellationToken ct)
    {
        foreach (var service in services)
        {
            await ResolveReadUrlAsync(service, ct);
        }
    }

    /// <summary>
    /// Replaces the DTO's stored value with the returned read URL. Call it once per DTO, because a
    /// second call would pass the read URL back in as a stored value. Null or blank values are left
    /// as they are.
    /// </summary>
    private async Task ResolveReadUrlAsync(ServiceCatalogDto service, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(service.BackgroundImageUrl))
            service.BackgroundImageUrl = await _fileStorage.GetReadUrlAsync(service.BackgroundImageUrl!, ct);
    }

    /// <summary>
    /// The default limit is 5 * 1024 * 1024 = 5,242,880 bytes. A file of exactly that size passes,
    /// one byte more fails, and an empty file fails first.
    /// </summary>
    private static void EnsureImage(IFormFile file, long maxSizeBytes = 5 * 1024 * 1024)
    {
        if (file.Length <= 0)
            throw new AppException(400, "El archivo esta vacio.");
        if (file.Length > maxSizeBytes)
            throw new AppException(400, "El archivo excede el tamano permitido.");
        // Compared case-insensitively, so "IMAGE/PNG" is accepted.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "image/png",
            "image/jpeg",
            "image/jpg",
            "image/webp"
        };
        // Only the declared ContentType is checked. A blank type is rejected before the set
        // lookup.
        if (string.IsNullOrWhiteSpace(file.ContentType) || !allowed.Contains(file.ContentType))
            throw new AppException(400, "Tipo de archivo no permitido.");
    }
}
