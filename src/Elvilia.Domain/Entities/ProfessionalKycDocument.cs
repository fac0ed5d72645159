using Elvilia.Domain.Enums;

namespace Elvilia.Domain.Entities;

/// <summary>
/// Identity document a professional uploads for a KycDocumentType, with storage URL, review status,
/// reviewer id and optional rejection reason.
/// </summary>
public class ProfessionalKycDocument
{
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
    public int DocumentTypeId { get; set; }
    public string StorageUrl { get; set; } = string.Empty;
    public KycDocumentStatus Status { get; set; }
    public DateTime UploadedAt { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public Guid? ReviewerId { get; set; }
    public string? RejectionReason { get; set; }
}
