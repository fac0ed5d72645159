/*
 * Manages professionals' KYC documents: it lists the document types that apply to a country, lists
 * a professional's uploads, records a new upload as pending, and lets a reviewer set a document's
 * status. A review saves the document first. It then recomputes the profile's overall KYC status
 * from approved documents and certificates. Every returned document goes through MapAsync, which
 * costs one file storage call.
 */
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Professionals;

public class ProfessionalKycService : IProfessionalKycService
{
    private readonly AppDbContext _db;
    private readonly IFileStorageService _fileStorage;

    public ProfessionalKycService(AppDbContext db, IFileStorageService fileStorage)
    {
        _db = db;
        _fileStorage = fileStorage;
    }

    public async Task<IEnumerable<KycDocumentTypeDto>> GetDocumentTypesAsync(int? countryId, CancellationToken ct = default)
    {
        var query = _db.KycDocumentTypes.AsNoTracking();

        if (countryId.HasValue)
        {
            // When a country is given, global types with a null CountryId are kept alongside that
            // country's types. With no country, every type is returned.
            query = query.Where(x => x.CountryId == countryId.Value || x.CountryId == null);
        }

        return (await query
            .OrderBy(x => x.CountryId)
            .ThenBy(x => x.Code)
            .ToListAsync(ct))
            .Select(x => new KycDocumentTypeDto(x.Id, x.CountryId, x.Code, x.Name, x.Description));
    }

    public async Task<IEnumerable<ProfessionalKycDocumentDto>> GetMyDocumentsAsync(Guid professionalId, CancellationToken ct = default)
    {
        // The inner join drops any document whose type row is missing, and the newest uploads come
        // first.
        var rows = await _db.ProfessionalKycDocuments.AsNoTracking()
            .Where(d => d.ProfessionalId == professionalId)
            .Join(_db.KycDocumentTypes, d => d.DocumentTypeId, t => t.Id, (d, t) => new { d, t })
            .OrderByDescending(x => x.d.UploadedAt)
            .ToListAsync(ct);

        var result = new List<ProfessionalKycDocumentDto>(rows.Count);
        foreach (var x in rows)
        {
            // Each mapping is awaited in turn, so N documents mean N sequential read-URL lookups.
            result.Add(await MapAsync(x.d, x.t, ct));
        }

        return result;
    }

    public async Task<ProfessionalKycDocumentDto> UploadAsync(Guid professionalId, UploadProfessionalKycDocumentRequest request, CancellationToken ct = default)
    {
        var docType = await _db.KycDocumentTypes.AsNoTracking().FirstOrDefaultAsync(t => t.Id == request.DocumentTypeId, ct);
        if (docType is null)
        {
            throw new AppException(400, "Invalid document type.");
        }

        // A reference that resolves to an object of the bucket must lie in this professional's own KYC folder.
        var key = Uri.TryCreate(request.StorageUrl, UriKind.Absolute, out var uri) ? uri.AbsolutePath.TrimStart('/') : request.StorageUrl.Trim().TrimStart('/');
        // The folder prefix uses the "N" format, which is 32 hex digits with no hyphens. A
        // reference outside that folder is accepted only when GetReadUrlAsync returns it
        // unchanged.
        if (!key.StartsWith($"kyc/{professionalId:N}/") && await _fileStorage.GetReadUrlAsync(request.StorageUrl, ct) != request.StorageUrl)
        {
            throw new AppException(400, "Invalid storage reference.");
        }

        // The request's original StorageUrl is stored, not the normalised key.
        var entity = new ProfessionalKycDocument
        {
            ProfessionalId = professionalId,
            DocumentTypeId = request.DocumentTypeId,
            StorageUrl = request.StorageUrl,
            Status = KycDocumentStatus.Pending,
            UploadedAt = DateTime.UtcNow
        };

        _db.ProfessionalKycDocuments.Add(entity);
        await _db.SaveChangesAsync(ct);

        return await MapAsync(entity, docType, ct);
    }

    public async Task<ProfessionalKycDocumentDto> ReviewAsync(long documentId, Guid reviewerId, ReviewProfessionalKycDocumentRequest request, CancellationToken ct = default)
    {
        // Any status other than Pending is accepted, so this method never moves a document back to
        // Pending.
        if (request.Status == KycDocumentStatus.Pending)
        {
            throw new AppException(400, "Invalid status transition.");
        }

        var entity = await _db.ProfessionalKycDocuments.FirstOrDefaultAsync(d => d.Id == documentId, ct);
        if (entity is null)
        {
            throw new AppException(404, "Document not found.");
        }

        entity.Status = request.Status;
        entity.ReviewerId = reviewerId;
        entity.ReviewedAt = DateTime.UtcNow;
        entity.RejectionReason = request.RejectionReason;

        await _db.SaveChangesAsync(ct);
        // This runs after the save because the recalculation reads approved documents from the
        // database. The review stays committed even if no profile is found.
        await RecalculateProfessionalKycStatusAsync(entity.ProfessionalId, ct);

        // If the type row is missing, a placeholder with an empty code and name keeps the response
        // shape.
        var docType = await _db.KycDocumentTypes.AsNoTracking().FirstOrDefaultAsync(t => t.Id == entity.DocumentTypeId, ct)
                      ?? new KycDocumentType { Id = entity.DocumentTypeId, Code = string.Empty, Name = string.Empty };

        return await MapAsync(entity, docType, ct);
    }

    private async Task RecalculateProfessionalKycStatusAsync(Guid professionalId, CancellationToken ct)
    {
        var profile = await _db.ProfessionalProfiles.FirstOrDefaultAsync(p => p.UserId == professionalId, ct);
        if (profile is null) return;

        // All required KYC document types for this professional's country (or global types)
        var requiredTypeIds = await _db.KycDocumentTypes.AsNoTracking()
            .Where(t => t.CountryId == null || t.CountryId == profile.CountryId)
            .Select(t => t.Id)
            .ToListAsync(ct);

        // Document type IDs that have at least one approved document
        var approvedTypeIds = (await _db.ProfessionalKycDocuments.AsNoTracking()
                .Where(d => d.ProfessionalId == professionalId && d.Status == KycDocumentStatus.Approved)
                .Select(d => d.DocumentTypeId)
                .Distinct()
                .ToListAsync(ct))
            .ToHashSet();

        // Required {1, 2} with approved {1} gives false. With no required types, All is true and
        // only the certificate decides.
        var hasAllRequiredKycDocuments = requiredTypeIds.All(approvedTypeIds.Contains);
        // Certificate status is compared with the literal "approved", while document status uses
        // the enum.
        var hasAnyApprovedCertificate = await _db.ProfessionalCertificates.AsNoTracking()
            .AnyAsync(c => c.ProfessionalId == professionalId && c.Status == "approved", ct);
        var newStatus = hasAllRequiredKycDocuments && hasAnyApprovedCertificate ? KycStatus.Verified : KycStatus.Pending;

        // When the status is unchanged, the existing KycVerifiedAt is kept and no save happens.
        if (profile.KycStatus == newStatus) return;

        profile.KycStatus = newStatus;
        profile.KycVerifiedAt = newStatus == KycStatus.Verified ? DateTime.UtcNow : null;
        await _db.SaveChangesAsync(ct);
    }

    private async Task<ProfessionalKycDocumentDto> MapAsync(ProfessionalKycDocument d, KycDocumentType t, CancellationToken ct)
    {
        // Each mapping turns the stored reference into a read URL, so the DTO never carries the
        // raw StorageUrl.
        var readUrl = await _fileStorage.GetReadUrlAsync(d.StorageUrl, ct);
        return new ProfessionalKycDocumentDto(
            d.Id,
            d.DocumentTypeId,
            t.Code,
            t.Name,
            readUrl,
            d.Status,
            d.UploadedAt,
            d.ReviewedAt,
            d.ReviewerId,
            d.RejectionReason);
    }
}
