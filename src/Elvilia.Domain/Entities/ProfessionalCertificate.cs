namespace Elvilia.Domain.Entities;

/// <summary>
/// Certificate a professional uploads, with issuer, number, file URL and a free-text status.
/// </summary>
public class ProfessionalCertificate
{
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
    public string CertificateName { get; set; } = string.Empty;
    public string? CertificateType { get; set; }
    public string? CertificateNumber { get; set; }
    public string? IssuedBy { get; set; }
    /// <summary>
    /// Mapped to date columns in AppDbContext, so any time of day is lost when saved.
    /// </summary>
    public DateTime? IssueDate { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string CertificateUrl { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
