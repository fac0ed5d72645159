/*
 * Exposes admin-only HTTP endpoints under admin/kyc for two jobs: maintaining KYC document types
 * and reviewing documents that professionals have uploaded. The document-type endpoints read and
 * write KycDocumentTypes directly through the database context and return AdminKycDocumentTypeDto
 * objects. Create and update both reject a code that already exists for the same country,
 * comparing codes case-insensitively. The document list joins documents, types and users, filters
 * and pages the result, and then asks file storage for a read URL for each item. Review passes the
 * caller's "sub" claim and the request to the KYC service.
 */
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("admin/kyc")]
[Authorize(Roles = "admin")]
[Tags("AdminKyc")]
public class AdminKycController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly IProfessionalKycService _kycService;
    private readonly IFileStorageService _fileStorage;

    public AdminKycController(AppDbContext db, IProfessionalKycService kycService, IFileStorageService fileStorage)
    {
        _db = db;
        _kycService = kycService;
        _fileStorage = fileStorage;
    }

    [HttpGet("document-types")]
    public async Task<ActionResult<IEnumerable<AdminKycDocumentTypeDto>>> GetDocumentTypes(
        [FromQuery] int? countryId,
        CancellationToken ct)
    {
        // Without countryId every type is returned; with it, the list holds that country's types
        // plus the types whose CountryId is null.
        var query = _db.KycDocumentTypes.AsNoTracking();
        if (countryId.HasValue)
        {
            // For countryId=3, rows with CountryId 3 and rows with no country both match; rows for
            // country 5 are dropped.
            query = query.Where(x => x.CountryId == countryId.Value || x.CountryId == null);
        }

        var items = await query
            .OrderBy(x => x.CountryId)
            .ThenBy(x => x.Code)
            .Select(x => new AdminKycDocumentTypeDto
            {
                Id = x.Id,
                CountryId = x.CountryId,
                Code = x.Code,
                Name = x.Name,
                Description = x.Description
            })
            .ToListAsync(ct);

        return Ok(items);
    }

    [HttpPost("document-types")]
    public async Task<ActionResult<AdminKycDocumentTypeDto>> CreateDocumentType(
        [FromBody] AdminCreateKycDocumentTypeRequest request,
        CancellationToken ct)
    {
        // A whitespace-only Code or Name trims to an empty string and fails the check below.
        var code = request.Code.Trim();
        var name = request.Name.Trim();

        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
        {
            throw new AppException(400, "Code y Name son obligatorios.");
        }

        // The stored Code keeps its original casing, but the lookup lowercases both sides, so "ID"
        // and "id" collide within the same CountryId.
        var normalizedCode = code.ToLowerInvariant();
        var exists = await _db.KycDocumentTypes.AnyAsync(
            x => x.CountryId == request.CountryId && x.Code.ToLower() == normalizedCode,
            ct);
        if (exists)
        {
            throw new AppException(409, "Ya existe un tipo de documento con ese code para el pais.");
        }

        var entity = new KycDocumentType
        {
            CountryId = request.CountryId,
            Code = code,
            Name = name,
            Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim()
        };

        _db.KycDocumentTypes.Add(entity);
        await _db.SaveChangesAsync(ct);

        var result = new AdminKycDocumentTypeDto
        {
            Id = entity.Id,
            CountryId = entity.CountryId,
            Code = entity.Code,
            Name = entity.Name,
            Description = entity.Description
        };

        // The Location header points at the list endpoint filtered by the new type's country.
        return CreatedAtAction(nameof(GetDocumentTypes), new { countryId = entity.CountryId }, result);
    }

    [HttpPut("document-types/{id:int}")]
    public async Task<ActionResult<AdminKycDocumentTypeDto>> UpdateDocumentType(
        int id,
        [FromBody] AdminUpdateKycDocumentTypeRequest request,
        CancellationToken ct)
    {
        // Applies a partial update: fields that are omitted or blank keep their current values.
        var entity = await _db.KycDocumentTypes.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null)
        {
            throw new AppException(404, "Tipo de documento no encontrado.");
        }

        // A null CountryId means "unchanged", so this endpoint cannot move a type to CountryId
        // null.
        var newCountryId = request.CountryId ?? entity.CountryId;
        var newCode = string.IsNullOrWhiteSpace(request.Code) ? entity.Code : request.Code.Trim();
        var newName = string.IsNullOrWhiteSpace(request.Name) ? entity.Name : request.Name.Trim();

        // Blank request values were already replaced by the stored ones, so this check only fails
        // when the stored Code or Name is itself blank.
        if (string.IsNullOrWhiteSpace(newCode) || string.IsNullOrWhiteSpace(newName))
        {
            throw new AppException(400, "Code y Name no pueden quedar vacios.");
        }

        var normalizedCode = newCode.ToLowerInvariant();
        // Id != id leaves the row out of its own duplicate check, so saving a type with an
        // unchanged code does not raise 409.
        var exists = await _db.KycDocumentTypes.AnyAsync(
            x => x.Id != id && x.CountryId == newCountryId && x.Code.ToLower() == normalizedCode,
            ct);
        if (exists)
        {
            throw new AppException(409, "Ya existe un tipo de documento con ese code para el pais.");
        }

        entity.CountryId = newCountryId;
        entity.Code = newCode;
        entity.Name = newName;
        // Description has three cases: null keeps the current text, a blank string clears it to
        // null, and anything else is stored trimmed.
        entity.Description = request.Description is null
            ? entity.Description
            : (string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim());

        await _db.SaveChangesAsync(ct);

        var result = new AdminKycDocumentTypeDto
        {
            Id = entity.Id,
            CountryId = entity.CountryId,
            Code = entity.Code,
            Name = entity.Name,
            Description = entity.Description
        };

        return Ok(result);
    }

    [HttpDelete("document-types/{id:int}")]
    public async Task<IActionResult> DeleteDocumentType(int id, CancellationToken ct)
    {
        // An unknown id also returns 204, so a repeated delete gives the same response.
        var entity = await _db.KycDocumentTypes.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null)
        {
            return NoContent();
        }

        _db.KycDocumentTypes.Remove(entity);
        await _db.SaveChangesAsync(ct);

        return NoContent();
    }

    [HttpGet("documents")]
    public async Task<ActionResult<AdminKycDocumentListResponseDto>> GetDocuments(
        [FromQuery] string? status = null,
        [FromQuery] Guid? professionalId = null,
        [FromQuery] int? countryId = null,
        [FromQuery] int? documentTypeId = null,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        // Paging values are clamped rather than rejected: page 0 becomes 1, pageSize 0 becomes 20
        // and pageSize 500 becomes 100.
        if (page < 1)
        {
            page = 1;
        }

        if (pageSize < 1)
        {
            pageSize = 20;
        }

        if (pageSize > 100)
        {
            pageSize = 100;
        }

        KycDocumentStatus? parsedStatus = null;
        if (!string.IsNullOrWhiteSpace(status))
        {
            // The status text is parsed case-insensitively, and a value that does not parse
            // returns 400 before any query runs.
            if (!Enum.TryParse<KycDocumentStatus>(status, true, out var statusValue))
            {
                return BadRequest("Invalid status.");
            }

            parsedStatus = statusValue;
        }

        // These are inner joins, so a document whose type or user row is missing is left out of
        // both the items and the total.
        var baseQuery =
            from d in _db.ProfessionalKycDocuments.AsNoTracking()
            join t in _db.KycDocumentTypes.AsNoTracking() on d.DocumentTypeId equals t.Id
            join u in _db.Users.AsNoTracking() on d.ProfessionalId equals u.Id
            select new { d, t, u };

        if (parsedStatus.HasValue)
        {
            baseQuery = baseQuery.Where(x => x.d.Status == parsedStatus.Value);
        }

        if (professionalId.HasValue)
        {
            baseQuery = baseQuery.Where(x => x.d.ProfessionalId == professionalId.Value);
        }

        if (countryId.HasValue)
        {
            // This filter matches only the type's own country, so unlike GetDocumentTypes it
            // excludes types with a null CountryId.
            baseQuery = baseQuery.Where(x => x.t.CountryId == countryId.Value);
        }

        if (documentTypeId.HasValue)
        {
            baseQuery = baseQuery.Where(x => x.d.DocumentTypeId == documentTypeId.Value);
        }

        if (from.HasValue)
        {
            // Both date bounds are inclusive and are compared against UploadedAt.
            baseQuery = baseQuery.Where(x => x.d.UploadedAt >= from.Value);
        }

        if (to.HasValue)
        {
            baseQuery = baseQuery.Where(x => x.d.UploadedAt <= to.Value);
        }

        // The count runs on the filtered query before paging; for example, total 45 with pageSize
        // 20 means the client shows 3 pages.
        var total = await baseQuery.CountAsync(ct);

        var docs = await baseQuery
            .OrderByDescending(x => x.d.UploadedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new AdminKycDocumentListItemDto
            {
                Id = x.d.Id,
                ProfessionalId = x.d.ProfessionalId,
                ProfessionalName = x.u.FullName,
                ProfessionalEmail = x.u.Email,
                DocumentTypeId = x.d.DocumentTypeId,
                DocumentTypeCode = x.t.Code,
                DocumentTypeName = x.t.Name,
                CountryId = x.t.CountryId,
                StorageUrl = x.d.StorageUrl,
                Status = x.d.Status,
                UploadedAt = x.d.UploadedAt,
                ReviewedAt = x.d.ReviewedAt,
                RejectionReason = x.d.RejectionReason
            })
            .ToListAsync(ct);

        // After the page is loaded, each item's stored value is replaced by what GetReadUrlAsync
        // returns, with one awaited call per item in turn.
        foreach (var doc in docs)
        {
            doc.StorageUrl = await _fileStorage.GetReadUrlAsync(doc.StorageUrl, ct);
        }

        return Ok(new AdminKycDocumentListResponseDto
        {
            Page = page,
            PageSize = pageSize,
            Total = total,
            Items = docs
        });
    }

    [HttpPut("documents/{documentId:long}/status")]
    public async Task<ActionResult<ProfessionalKycDocumentDto>> ReviewDocument(
        long documentId,
        [FromBody] ReviewProfessionalKycDocumentRequest request,
        CancellationToken ct = default)
    {
        // If the "sub" claim is missing or is not a Guid, the reviewer id passed to the service is
        // Guid.Empty.
        var userIdRaw = User.FindFirst("sub")?.Value;
        var reviewerId = Guid.TryParse(userIdRaw, out var id) ? id : Guid.Empty;
        // The service's result is returned unchanged as 200.
        var doc = await _kycService.ReviewAsync(documentId, reviewerId, request, ct);
        return Ok(doc);
    }
}
