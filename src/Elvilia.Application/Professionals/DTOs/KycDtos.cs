/*
 * Immutable positional records for KYC document types, a professional's uploaded KYC documents and
 * certificates. Values bind by position, so constructor arguments must follow the parameter order.
 */
using Elvilia.Domain.Enums;

namespace Elvilia.Application.Professionals.DTOs;

public record KycDocumentTypeDto(
    int Id,
    int? CountryId,
    string Code,
    string Name,
    string? Description);

public record ProfessionalKycDocumentDto(
    long Id,
    int DocumentTypeId,
    string DocumentTypeCode,
    string DocumentTypeName,
    string StorageUrl,
    KycDocumentStatus Status,
    DateTime UploadedAt,
    DateTime? ReviewedAt,
    Guid? ReviewerId,
    string? RejectionReason);

/// <summary>
/// IssuedBy is non-nullable here, although CreateCertificateRequest accepts it as nullable. Status
/// is a string rather than an enum.
/// </summary>
public record ProfessionalCertificateDto(
    long Id,
    Guid ProfessionalId,
    string CertificateName,
    string? CertificateType,
    string? CertificateNumber,
    string IssuedBy,
    DateTime? IssueDate,
    DateTime? ExpirationDate,
    string CertificateUrl,
    string Status,
    DateTime CreatedAt,
    DateTime UpdatedAt);
