/*
 * Serves a catalog of service categories over HTTP. Anyone may read categories, their localized
 * texts, and the active services under a category with the professionals who offer them. Admins
 * may create, update, soft-delete, upload a background image and edit per-locale texts. Reads use
 * no-tracking EF Core queries that project straight to DTOs, with a correlated subquery that picks
 * one translation per row. Each stored BackgroundImageUrl or ProfilePhotoUrl is then replaced by
 * what the file storage service's GetReadUrlAsync returns. Writes load tracked entities from the
 * shared AppDbContext, and the same storage service both uploads new background images and
 * resolves read URLs.
 */
using Elvilia.Application.Files;
using Elvilia.Application.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Elvilia.Application.Services.DTOs;
using Elvilia.Application.Services.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;
using Elvilia.Api.Contracts.Forms;

namespace Elvilia.Api.Controllers
{
    /// <summary>
    /// Routes sit under "service-categories". The "~/" templates on the alias actions bypass that
    /// prefix, so the same handlers also answer under "/categories".
    /// </summary>
    [ApiController]
    [Route("service-categories")]
    [Tags("ServiceCategories")]
    public class ServiceCategoriesController: ControllerBase
    {
        /// <summary>
        /// Reads call AsNoTracking because they only build DTOs. Update, Delete, the upload and the
        /// i18n writes load tracked entities so that SaveChangesAsync picks up their changes.
        /// </summary>
        private readonly AppDbContext _db;
        /// <summary>
        /// Used for two jobs: UploadAsync stores a new category background, and GetReadUrlAsync
        /// turns each stored image value into what clients receive.
        /// </summary>
        private readonly IFileStorageService _fileStorage;

        public ServiceCategoriesController(AppDbContext db, IFileStorageService fileStorage)
        {
            _db = db;
            _fileStorage = fileStorage;
        }

        /// <summary>
        /// activeOnly defaults to true, so callers must pass false to see soft-deleted categories.
        /// parentId keeps only direct children of that id, and leaving it out returns categories at
        /// every level, not only roots.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public async Task<ActionResult<IEnumerable<ServiceCategoryCatalogDto>>> Get([FromQuery] bool activeOnly = true, [FromQuery] int? parentId = null, [FromQuery] string? locale = null, CancellationToken ct = default)
        {
            var query = _db.ServiceCategories.AsNoTracking().AsQueryable();
            if (activeOnly) query = query.Where(c => c.IsActive);
            if (parentId.HasValue) query = query.Where(c => c.ParentId == parentId.Value);

            // For each category, the subquery takes the first translation ordered by Locale. With
            // locale "es" only an exact "es" row can match. With no locale and rows "es" and "en",
            // "en" wins. When nothing matches, Name, Description and Locale come back null.
            var list = await query
                .OrderBy(c => c.Id)
                .Select(c => new
                {
                    c.Id,
                    c.ParentId,
                    c.Slug,
                    c.Icon,
                    c.BackgroundImageUrl,
                    c.IsActive,
                    I18n = _db.ServiceCategoriesI18n
                        .Where(i => i.CategoryId == c.Id && (locale == null || i.Locale == locale))
                        .OrderBy(i => i.Locale)
                        .Select(i => new { i.Name, i.Description, i.Locale })
                        .FirstOrDefault()
                })
                .Select(x => new ServiceCategoryCatalogDto
                {
                    Id = x.Id,
                    ParentId = x.ParentId,
                    Slug = x.Slug,
                    Icon = x.Icon,
                    BackgroundImageUrl = x.BackgroundImageUrl,
                    IsActive = x.IsActive,
                    Name = x.I18n != null ? x.I18n.Name : null,
                    Description = x.I18n != null ? x.I18n.Description : null,
                    Locale = x.I18n != null ? x.I18n.Locale : null
                })
                .ToListAsync(ct);

            // Image URLs are resolved after ToListAsync because GetReadUrlAsync is an async
            // service call that cannot run inside the SQL query. It runs once per category, one at
            // a time.
            await ResolveReadUrlsAsync(list, ct);
            return Ok(list);
        }

        // Alias: GET /categories?activeOnly=true
        [HttpGet("~/categories")]
        [AllowAnonymous]
        public Task<ActionResult<IEnumerable<ServiceCategoryCatalogDto>>> GetAlias([FromQuery] bool activeOnly = true, [FromQuery] int? parentId = null, [FromQuery] string? locale = null, CancellationToken ct = default)
            => Get(activeOnly, parentId, locale, ct);

        /// <summary>
        /// Uses the same projection and translation rule as Get, but does not filter on IsActive,
        /// so a soft-deleted category is still returned by id.
        /// </summary>
        [HttpGet("{id:int}")]
        [AllowAnonymous]
        public async Task<ActionResult<ServiceCategoryCatalogDto>> GetById(int id, [FromQuery] string? locale = null, CancellationToken ct = default)
        {
            var item = await _db.ServiceCategories.AsNoTracking()
                .Where(c => c.Id == id)
                .Select(c => new
                {
                    c.Id,
                    c.ParentId,
                    c.Slug,
                    c.Icon,
                    c.BackgroundImageUrl,
                    c.IsActive,
                    I18n = _db.ServiceCategoriesI18n
                        .Where(i => i.CategoryId == c.Id && (locale == null || i.Locale == locale))
                        .OrderBy(i => i.Locale)
                        .Select(i => new { i.Name, i.Description, i.Locale })
                        .FirstOrDefault()
                })
                .Select(x => new ServiceCategoryCatalogDto
                {
                    Id = x.Id,
                    ParentId = x.ParentId,
                    Slug = x.Slug,
                    Icon = x.Icon,
                    BackgroundImageUrl = x.BackgroundImageUrl,
                    IsActive = x.IsActive,
                    Name = x.I18n != null ? x.I18n.Name : null,
                    Description = x.I18n != null ? x.I18n.Description : null,
                    Locale = x.I18n != null ? x.I18n.Locale : null
                })
                .FirstOrDefaultAsync(ct);

            // Only a category that has a URL gets it resolved, and only after the 404 check, so a
            // missing id makes no storage call.
            if (item == null) return NotFound();
            await ResolveReadUrlAsync(item, ct);
            return Ok(item);
        }

        // Alias: GET /categories/{id}
        [HttpGet("~/categories/{id:int}")]
        [AllowAnonymous]
        public Task<ActionResult<ServiceCategoryCatalogDto>> GetByIdAlias(int id, [FromQuery] string? locale = null, CancellationToken ct = default)
            => GetById(id, locale, ct);

        /// <summary>
        /// The existence check ignores IsActive, so an inactive category still lists its active
        /// services, while an unknown id yields 404 rather than an empty list.
        /// </summary>
        [HttpGet("~/categories/{categoryId:int}/services")]
        [AllowAnonymous]
        public async Task<ActionResult<IEnumerable<ServiceCatalogDto>>> GetServicesByCategory(
            int categoryId,
            [FromQuery] bool includeProfessionals = true,
            [FromQuery] Guid? professionalId = null,
            [FromQuery] decimal? minPrice = null,
            [FromQuery] decimal? maxPrice = null,
            [FromQuery] int? durationMin = null,
            [FromQuery] int? durationMax = null,
            [FromQuery] string? locale = null,
            CancellationToken ct = default)
        {
            var categoryExists = await _db.ServiceCategories.AsNoTracking().AnyAsync(c => c.Id == categoryId, ct);
            if (!categoryExists) return NotFound();

            // Only active services of the category are returned, ordered by Id, and each gets one
            // translation by the same locale rule as categories, with Specifications added.
            var services = await _db.Services.AsNoTracking()
                .Where(s => s.CategoryId == categoryId && s.IsActive)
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

            // Service images are resolved before the branch below, so both return paths carry
            // resolved URLs.
            await ResolveServiceReadUrlsAsync(services, ct);

            // On this early return the code never assigns Professionals, so those DTOs keep
            // whatever default the type gives them.
            if (!includeProfessionals || services.Count == 0)
                return Ok(services);

            // EF Core turns serviceIds.Contains into an SQL IN list, so all offers for the listed
            // services come back in one query.
            var serviceIds = services.Select(s => s.Id).ToList();
            var professionalServicesQuery = _db.ProfessionalServices.AsNoTracking()
                .Where(ps => serviceIds.Contains(ps.ServiceId) && ps.IsActive);

            // The optional filters narrow professional offers, not services. Price and duration
            // bounds are inclusive: minPrice 50 with maxPrice 100 keeps offers priced 50 and 100.
            // A service whose offers all fail the filters is still returned, with an empty list.
            if (professionalId.HasValue)
                professionalServicesQuery = professionalServicesQuery.Where(ps => ps.ProfessionalId == professionalId.Value);
            if (minPrice.HasValue)
                professionalServicesQuery = professionalServicesQuery.Where(ps => ps.PriceAmount >= minPrice.Value);
            if (maxPrice.HasValue)
                professionalServicesQuery = professionalServicesQuery.Where(ps => ps.PriceAmount <= maxPrice.Value);
            if (durationMin.HasValue)
                professionalServicesQuery = professionalServicesQuery.Where(ps => ps.DurationMin >= durationMin.Value);
            if (durationMax.HasValue)
                professionalServicesQuery = professionalServicesQuery.Where(ps => ps.DurationMin <= durationMax.Value);

            // All three joins are inner joins, so an offer is dropped when its professional has no
            // profile row or user row, or when the profile's DefaultCurrencyId matches no
            // currency. When FullName is null, the name is built from FirstName and LastName, so
            // "Ana" and "Ruiz" give "Ana Ruiz".
            var professionalsByService = await professionalServicesQuery
                .Join(_db.ProfessionalProfiles, ps => ps.ProfessionalId, p => p.UserId, (ps, p) => new { ps, p })
                .Join(_db.Users, x => x.p.UserId, u => u.Id, (x, u) => new { x.ps, x.p, u })
                .Join(_db.Currencies, x => x.p.DefaultCurrencyId, c => c.Id, (x, c) => new { x.ps, x.p, x.u, CurrencyCode = c.Code })
                .Select(x => new
                {
                    x.ps.ServiceId,
                    Professional = new ServiceProfessionalDto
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
                        CurrencyCode = x.CurrencyCode,
                        DurationMin = x.ps.DurationMin,
                        IsHomeService = x.ps.IsHomeService,
                        IsInSalon = x.ps.IsInSalon
                    }
                })
                .ToListAsync(ct);

            // Grouping runs in memory on the fetched rows and keys each list of professionals by
            // ServiceId, so each service needs only one dictionary lookup.
            var grouped = professionalsByService
                .GroupBy(x => x.ServiceId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Professional).ToList());

            // On this path every service ends up with a non-null list, which is empty when no
            // offer survived the filters and joins.
            foreach (var s in services)
            {
                if (grouped.TryGetValue(s.Id, out var professionals))
                    s.Professionals = professionals;
                else
                    s.Professionals = new List<ServiceProfessionalDto>();
            }

            // Must run after Professionals is assigned, because it walks service.Professionals and
            // skips services whose list is null or empty.
            await ResolveProfessionalReadUrlsAsync(services, ct);

            return Ok(services);
        }

        [HttpPost]
        [Authorize(Roles = "admin")]
        public async Task<ActionResult<ServiceCategoryCatalogDto>> Create([FromBody] CreateServiceCategoryRequest request, CancellationToken ct = default)
        {
            // The parent only has to exist. It may be inactive. A missing parent returns 400
            // before anything is written.
            if (request.ParentId.HasValue)
            {
                var parentExists = await _db.ServiceCategories.AsNoTracking().AnyAsync(c => c.Id == request.ParentId.Value, ct);
                if (!parentExists)
                {
                    return BadRequest("Parent category not found.");
                }
            }

            var entity = new ServiceCategory
            {
                ParentId = request.ParentId,
                Slug = request.Slug,
                Icon = request.Icon,
                BackgroundImageUrl = request.BackgroundImageUrl,
                IsActive = request.IsActive
            };

            // The first SaveChangesAsync inserts the category so that the database-generated
            // entity.Id can become CategoryId on the translations. The transaction makes the
            // category and its translations commit together. If the second save fails, disposing
            // the uncommitted transaction rolls the category back too.
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            _db.ServiceCategories.Add(entity);
            await _db.SaveChangesAsync(ct);

            if (request.I18n.Count > 0)
            {
                foreach (var item in request.I18n)
                {
                    _db.ServiceCategoriesI18n.Add(new ServiceCategoryI18n
                    {
                        CategoryId = entity.Id,
                        Locale = item.Locale,
                        Name = item.Name,
                        Description = item.Description
                    });
                }
            }

            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            // Built from the entity alone, so Name, Description and Locale are not set in the
            // response even when the request supplied translations.
            var result = new ServiceCategoryCatalogDto
            {
                Id = entity.Id,
                ParentId = entity.ParentId,
                Slug = entity.Slug,
                Icon = entity.Icon,
                BackgroundImageUrl = entity.BackgroundImageUrl,
                IsActive = entity.IsActive
            };

            await ResolveReadUrlAsync(result, ct);
            // CreatedAtAction sets the Location header to this category's GetById route.
            return CreatedAtAction(nameof(GetById), new { id = result.Id }, result);
        }

        [HttpPut("{id:int}")]
        [Authorize(Roles = "admin")]
        public async Task<ActionResult<ServiceCategoryCatalogDto>> Update(int id, [FromBody] UpdateServiceCategoryRequest request, CancellationToken ct = default)
        {
            // This only rejects a direct self-reference. The loop below catches longer cycles.
            if (request.ParentId.HasValue && request.ParentId.Value == id)
            {
                return BadRequest("ParentId cannot be the same as Id.");
            }

            if (request.ParentId.HasValue)
            {
                var parentExists = await _db.ServiceCategories.AsNoTracking().AnyAsync(c => c.Id == request.ParentId.Value, ct);
                if (!parentExists)
                {
                    return BadRequest("Parent category not found.");
                }
            }

            // Walk up from the new parent: reaching this category would close a cycle.
            for (var ancestorId = request.ParentId; ancestorId.HasValue;
                 ancestorId = await _db.ServiceCategories.AsNoTracking().Where(c => c.Id == ancestorId.Value).Select(c => c.ParentId).FirstOrDefaultAsync(ct))
            {
                // Walks ancestors one query per step. For category 5 with new parent 8, where 8's
                // parent is 5, the walk visits 8 and then 5 and rejects. The walk stops at a root,
                // or at an id with no row, because FirstOrDefaultAsync then yields null.
                if (ancestorId.Value == id) return BadRequest("ParentId cannot be a descendant of the category.");
            }

            // The category is loaded only after the parent checks pass, so a request for a missing
            // id with a bad parent gets 400, not 404.
            var entity = await _db.ServiceCategories.FirstOrDefaultAsync(c => c.Id == id, ct);
            if (entity == null) return NotFound();

            // Every field is overwritten from the request, so a null Icon or BackgroundImageUrl
            // clears the stored value. Translations are left untouched.
            entity.ParentId = request.ParentId;
            entity.Slug = request.Slug;
            entity.Icon = request.Icon;
            entity.BackgroundImageUrl = request.BackgroundImageUrl;
            entity.IsActive = request.IsActive;

            await _db.SaveChangesAsync(ct);

            var result = new ServiceCategoryCatalogDto
            {
                Id = entity.Id,
                ParentId = entity.ParentId,
                Slug = entity.Slug,
                Icon = entity.Icon,
                BackgroundImageUrl = entity.BackgroundImageUrl,
                IsActive = entity.IsActive
            };
            // Update does not touch translations, and the response leaves Name, Description and
            // Locale unset.
            await ResolveReadUrlAsync(result, ct);
            return Ok(result);
        }

        [HttpPost("{id:int}/background-image/upload")]
        [Authorize(Roles = "admin")]
        [Consumes("multipart/form-data")]
        public async Task<ActionResult<ServiceCategoryCatalogDto>> UploadBackgroundImage(
            int id,
            [FromForm] UploadServiceCategoryBackgroundImageFormRequest request,
            CancellationToken ct = default)
        {
            // The 404 check comes before file validation, so an unknown id never reaches storage.
            var entity = await _db.ServiceCategories.FirstOrDefaultAsync(c => c.Id == id, ct);
            if (entity == null) return NotFound();
            if (request.BackgroundImageFile is null)
                throw new AppException(400, "backgroundImageFile es obligatorio.");
            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes. A file of exactly that size passes.
            EnsureImage(request.BackgroundImageFile, 5L * 1024L * 1024L);

            // The stream is disposed when the method ends, after UploadAsync has finished reading
            // it.
            await using var stream = request.BackgroundImageFile.OpenReadStream();
            // Whatever UploadAsync returns becomes the stored value, and the previous value is
            // overwritten. "catalog/categories" is passed as the target location for the upload.
            entity.BackgroundImageUrl = await _fileStorage.UploadAsync(
                stream,
                request.BackgroundImageFile.FileName,
                request.BackgroundImageFile.ContentType,
                "catalog/categories",
                ct);

            // The URL is persisted only after the upload completes. The response then carries the
            // resolved read URL, not the stored value.
            await _db.SaveChangesAsync(ct);

            var result = new ServiceCategoryCatalogDto
            {
                Id = entity.Id,
                ParentId = entity.ParentId,
                Slug = entity.Slug,
                Icon = entity.Icon,
                BackgroundImageUrl = entity.BackgroundImageUrl,
                IsActive = entity.IsActive
            };
            await ResolveReadUrlAsync(result, ct);
            return Ok(result);
        }

        /// <summary>
        /// A soft delete: only IsActive changes. The row and its translations remain, stay visible
        /// through GetById and through Get with activeOnly=false, and deleting an already inactive
        /// category returns 204 again.
        /// </summary>
        [HttpDelete("{id:int}")]
        [Authorize(Roles = "admin")]
        public async Task<IActionResult> Delete(int id, CancellationToken ct = default)
        {
            var entity = await _db.ServiceCategories.FirstOrDefaultAsync(c => c.Id == id, ct);
            if (entity == null) return NotFound();
            entity.IsActive = false;
            await _db.SaveChangesAsync(ct);
            return NoContent();
        }

        /// <summary>
        /// Returns 404 only for a missing category. A category without translations yields an empty
        /// list. Rows are ordered by Locale.
        /// </summary>
        [HttpGet("{id:int}/i18n")]
        [AllowAnonymous]
        public async Task<ActionResult<IEnumerable<ServiceCategoryI18nDto>>> GetI18n(int id, CancellationToken ct = default)
        {
            var exists = await _db.ServiceCategories.AsNoTracking().AnyAsync(c => c.Id == id, ct);
            if (!exists) return NotFound();

            var items = await _db.ServiceCategoriesI18n.AsNoTracking()
                .Where(i => i.CategoryId == id)
                .OrderBy(i => i.Locale)
                .Select(i => new ServiceCategoryI18nDto
                {
                    Locale = i.Locale,
                    Name = i.Name,
                    Description = i.Description
                })
                .ToListAsync(ct);

            return Ok(items);
        }

        /// <summary>
        /// The locale comes from the route and is matched exactly against the stored value. When no
        /// row matches, a new one is added with that locale, so repeating the same request updates
        /// rather than duplicates.
        /// </summary>
        [HttpPut("{id:int}/i18n/{locale}")]
        [Authorize(Roles = "admin")]
        public async Task<ActionResult<ServiceCategoryI18nDto>> UpsertI18n(int id, string locale, [FromBody] UpsertServiceCategoryI18nRequest request, CancellationToken ct = default)
        {
            var exists = await _db.ServiceCategories.AsNoTracking().AnyAsync(c => c.Id == id, ct);
            if (!exists) return NotFound();

            var entity = await _db.ServiceCategoriesI18n.FirstOrDefaultAsync(i => i.CategoryId == id && i.Locale == locale, ct);
            if (entity == null)
            {
                entity = new ServiceCategoryI18n
                {
                    CategoryId = id,
                    Locale = locale
                };
                _db.ServiceCategoriesI18n.Add(entity);
            }

            // Name and Description are replaced wholesale, so a null Description in the request
            // clears the stored one.
            entity.Name = request.Name;
            entity.Description = request.Description;
            await _db.SaveChangesAsync(ct);

            return Ok(new ServiceCategoryI18nDto
            {
                Locale = entity.Locale,
                Name = entity.Name,
                Description = entity.Description
            });
        }

        /// <summary>
        /// The category is not checked on its own here, so a missing category and a missing locale
        /// both produce the same 404.
        /// </summary>
        [HttpDelete("{id:int}/i18n/{locale}")]
        [Authorize(Roles = "admin")]
        public async Task<IActionResult> DeleteI18n(int id, string locale, CancellationToken ct = default)
        {
            var entity = await _db.ServiceCategoriesI18n.FirstOrDefaultAsync(i => i.CategoryId == id && i.Locale == locale, ct);
            if (entity == null) return NotFound();
            _db.ServiceCategoriesI18n.Remove(entity);
            await _db.SaveChangesAsync(ct);
            return NoContent();
        }

        /// <summary>
        /// Resolves one URL at a time, in list order, delegating each item to ResolveReadUrlAsync.
        /// </summary>
        private async Task ResolveReadUrlsAsync(IEnumerable<ServiceCategoryCatalogDto> categories, CancellationToken ct)
        {
            foreach (var category in categories)
            {
                await ResolveReadUrlAsync(category, ct);
            }
        }

        /// <summary>
        /// Null, empty or whitespace values are left exactly as they are and cause no storage call.
        /// </summary>
        private async Task ResolveReadUrlAsync(ServiceCategoryCatalogDto category, CancellationToken ct)
        {
            if (!string.IsNullOrWhiteSpace(category.BackgroundImageUrl))
            {
                category.BackgroundImageUrl = await _fileStorage.GetReadUrlAsync(category.BackgroundImageUrl!, ct);
            }
        }

        /// <summary>
        /// Applies the same blank-skipping rule as ResolveReadUrlAsync to service background
        /// images, awaiting each one in turn.
        /// </summary>
        private async Task ResolveServiceReadUrlsAsync(IEnumerable<ServiceCatalogDto> services, CancellationToken ct)
        {
            foreach (var service in services)
            {
                if (!string.IsNullOrWhiteSpace(service.BackgroundImageUrl))
                {
                    service.BackgroundImageUrl = await _fileStorage.GetReadUrlAsync(service.BackgroundImageUrl!, ct);
                }
            }
        }

        /// <summary>
        /// Services whose Professionals is null or empty are skipped. Blank profile photos are kept
        /// as they are.
        /// </summary>
        private async Task ResolveProfessionalReadUrlsAsync(IEnumerable<ServiceCatalogDto> services, CancellationToken ct)
        {
            foreach (var service in services)
            {
                if (service.Professionals == null || service.Professionals.Count == 0)
                    continue;

                foreach (var pro in service.Professionals)
                {
                    if (!string.IsNullOrWhiteSpace(pro.ProfilePhotoUrl))
                    {
                        pro.ProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(pro.ProfilePhotoUrl!, ct);
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order: empty file, then size, then content type. Each failure
        /// throws AppException with status 400. The type check uses the client-declared
        /// ContentType, matched without regard to case: "IMAGE/PNG" and "image/jpg" pass,
        /// "image/gif" fails.
        /// </summary>
        private static void EnsureImage(IFormFile file, long maxSizeBytes)
        {
            if (file.Length <= 0)
                throw new AppException(400, "El archivo esta vacio.");
            if (file.Length > maxSizeBytes)
                throw new AppException(400, "El archivo excede el tamano permitido.");
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "image/png", "image/jpeg", "image/jpg", "image/webp" };
            if (string.IsNullOrWhiteSpace(file.ContentType) || !allowed.Contains(file.ContentType))
                throw new AppException(400, "Tipo de archivo no permitido.");
        }
    }
}
