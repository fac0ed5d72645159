/*
 * Request bodies for uploading and reviewing KYC documents, setting a professional's overall KYC
 * status, managing document types and submitting certificates.
 */
using Elvilia.Domain.Enums;

namespace Elvilia.Application.Professionals.Requests;

/// <summary>
/// This is a positional record, so a missing DocumentTypeId binds as 0.
/// </summary>
public record UploadProfessionalKycDocumentRequest(int DocumentTypeId, string StorageUrl);

public class ReviewProfessionalKycDocumentRequest
{
    public KycDocumentStatus Status { get; set; }
    /// <summary>
    /// This is nullable, and this type does not tie it to Status.
    /// </summary>
    public string? RejectionReason { get; set; }
}

public class AdminSetProfessionalKycStatusRequest
{
    public KycStatus Status { get; set; }
    public string? Provider { get; set; }
}

public class AdminCreateKycDocumentTypeRequest
{
    public int? CountryId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class AdminUpdateKycDocumentTypeRequest
{
    public int? CountryId { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}

public record CreateCertificateRequest(
    string CertificateName,
    string? CertificateType,
    string? CertificateNumber,
    string? IssuedBy,
    DateTime? IssueDate,
    DateTime? ExpirationDate,
    string CertificateUrl);

/// <summary>
/// Status is a free string with an empty default, so an omitted value arrives as "" rather than
/// null.
/// </summary>
public class ProfessionalCertificateStatusRequest
{
    public string Status { get; set; } = string.Empty;
}
