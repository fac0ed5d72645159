/*
 * Stores and changes a professional's certificates through the EF Core context, and returns them
 * as DTOs whose certificate URL is swapped for a read URL from the file storage service. Each
 * query filters by professionalId as well as certificateId, so a certificate is only found through
 * its own professional. After a status change or a delete, the certificate change is saved first
 * and then the professional's KYC status is recomputed from approved KYC documents and approved
 * certificates. Errors surface as AppException with a 400 code for bad input and 404 for missing
 * records.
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

public class ProfessionalCertificateService : IProfessionalCertificateService
{
    private readonly AppDbContext _db;
    private readonly IFileStorageService _fileStorage;

    public ProfessionalCertificateService(AppDbContext db, IFileStorageService fileStorage)
    {
        _db = db;
        _fileStorage = fileStorage;
    }

    public async Task<ProfessionalCertificateDto> CreateAsync(Guid professionalId, CreateCertificateRequest request, CancellationToken ct = default)
    {
        ValidateStatus("pending");
        // The URL must parse as absolute, so a relative path gets a 400 before any database
        // access.
        ValidateUrl(request.CertificateUrl);

        // ProfessionalProfiles is matched on UserId, so professionalId is treated as the profile's
        // user id.
        var professionalExists = await _db.ProfessionalProfiles.AnyAsync(p => p.UserId == professionalId, ct);
        if (!professionalExists)
            throw new AppException(404, "Professional not found.");

        var entity = new ProfessionalCertificate
        {
            ProfessionalId = professionalId,
            CertificateName = request.CertificateName,
            CertificateType = request.CertificateType,
            CertificateNumber = request.CertificateNumber,
            IssuedBy = request.IssuedBy,
            IssueDate = request.IssueDate,
            ExpirationDate = request.ExpirationDate,
            CertificateUrl = request.CertificateUrl,
            Status = "pending",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _db.ProfessionalCertificates.Add(entity);
        // Saving before mapping lets any database-generated Id be set on entity before it goes
        // into the DTO.
        await _db.SaveChangesAsync(ct);

        return await MapAsync(entity, ct);
    }

    public async Task<IEnumerable<ProfessionalCertificateDto>> GetByProfessionalAsync(Guid professionalId, CancellationToken ct = default)
    {
        // Newest first, and untracked because the rows are only read.
        var items = await _db.ProfessionalCertificates.AsNoTracking()
            .Where(c => c.ProfessionalId == professionalId)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(ct);

        var result = new List<ProfessionalCertificateDto>(items.Count);
        // Mapping runs one certificate at a time, with one awaited read-URL call to file storage
        // for each.
        foreach (var item in items)
            result.Add(await MapAsync(item, ct));

        return result;
    }

    public async Task<ProfessionalCertificateDto> UpdateStatusAsync(Guid professionalId, long certificateId, ProfessionalCertificateStatusRequest request, CancellationToken ct = default)
    {
        // Only pending, approved or rejected pass, and the match is case-sensitive, so "Approved"
        // gets a 400.
        ValidateStatus(request.Status);

        var entity = await _db.ProfessionalCertificates
            .FirstOrDefaultAsync(c => c.Id == certificateId && c.ProfessionalId == professionalId, ct);

        if (entity is null)
            throw new AppException(404, "Certificate not found.");

        entity.Status = request.Status;
        entity.UpdatedAt = DateTime.UtcNow;

        // The save comes before the recalculation because that method reads certificates with
        // AsNoTracking, which queries the database rather than this unsaved change.
        await _db.SaveChangesAsync(ct);
        await RecalculateProfessionalKycStatusAsync(professionalId, ct);

        return await MapAsync(entity, ct);
    }

    public async Task DeleteAsync(Guid professionalId, long certificateId, CancellationToken ct = default)
    {
        var entity = await _db.ProfessionalCertificates
            .FirstOrDefaultAsync(c => c.Id == certificateId && c.ProfessionalId == professionalId, ct);

        // A missing certificate, or one that belongs to another professional, is ignored rather
        // than reported, so a repeated delete succeeds without recalculating KYC.
        if (entity is null)
            return;

        _db.ProfessionalCertificates.Remove(entity);
        await _db.SaveChangesAsync(ct);
        await RecalculateProfessionalKycStatusAsync(professionalId, ct);
    }

    private static void ValidateStatus(string status)
    {
        if (!new[] { "pending", "approved", "rejected" }.Contains(status))
            throw new AppException(400, "Invalid status value.");
    }

    private static void ValidateUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            throw new AppException(400, "Invalid certificate_url.");
    }

    private async Task<ProfessionalCertificateDto> MapAsync(ProfessionalCertificate c, CancellationToken ct)
    {
        // The stored value goes to file storage, which returns the URL the client reads. A null
        // IssuedBy becomes an empty string.
        var certificateUrl = await _fileStorage.GetReadUrlAsync(c.CertificateUrl, ct);
        return new ProfessionalCertificateDto(
            c.Id,
            c.ProfessionalId,
            c.CertificateName,
            c.CertificateType,
            c.CertificateNumber,
            c.IssuedBy ?? string.Empty,
            c.IssueDate,
            c.ExpirationDate,
            certificateUrl,
            c.Status,
            c.CreatedAt,
            c.UpdatedAt
        );
    }

    private async Task RecalculateProfessionalKycStatusAsync(Guid professionalId, CancellationToken ct)
    {
        var profile = await _db.ProfessionalProfiles.FirstOrDefaultAsync(p => p.UserId == professionalId, ct);

        if (profile is null)
            return;

        // Required types are the global ones (CountryId null) plus those for the profile's
        // country.
        var requiredTypeIds = await _db.KycDocumentTypes.AsNoTracking()
            .Where(t => t.CountryId == null || t.CountryId == profile.CountryId)
            .Select(t => t.Id)
            .ToListAsync(ct);

        var approvedTypeIds = (await _db.ProfessionalKycDocuments.AsNoTracking()
            .Where(d => d.ProfessionalId == professionalId && d.Status == KycDocumentStatus.Approved)
            .Select(d => d.DocumentTypeId)
            .Distinct()
            .ToListAsync(ct))
            .ToHashSet();

        // With no required types, All returns true and only the certificate check decides. For
        // example, required {1,2} with approved {1} gives false.
        var hasAllRequiredKycDocuments = requiredTypeIds.All(approvedTypeIds.Contains);

        var hasApprovedCertificate = await _db.ProfessionalCertificates.AsNoTracking()
            .AnyAsync(c => c.ProfessionalId == professionalId && c.Status == "approved", ct);

        // Both checks must hold. Rejecting or deleting the only approved certificate therefore
        // sets Unverified.
        var nextStatus = hasAllRequiredKycDocuments && hasApprovedCertificate
            ? KycStatus.Verified
            : KycStatus.Unverified;

        // When the status is unchanged the method returns without saving, which keeps
        // KycVerifiedAt at the time the profile was first verified.
        if (profile.KycStatus == nextStatus)
            return;

        profile.KycStatus = nextStatus;
        // The verification time is stamped now and cleared when the profile falls back to
        // Unverified.
        profile.KycVerifiedAt = nextStatus == KycStatus.Verified ? DateTime.UtcNow : null;
        await _db.SaveChangesAsync(ct);
    }
}
