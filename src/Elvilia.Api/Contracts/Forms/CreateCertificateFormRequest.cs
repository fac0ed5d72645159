/*
 * Carries the fields of a certificate creation form, including an optional uploaded file.
 */
using Microsoft.AspNetCore.Http;

namespace Elvilia.Api.Contracts.Forms;

public class CreateCertificateFormRequest
{
    /// <summary>
    /// The empty-string defaults mean an omitted form value leaves these non-null.
    /// </summary>
    public string CertificateName { get; set; } = string.Empty;
    public string IssuedBy { get; set; } = string.Empty;
    public string? CertificateType { get; set; }
    public string? CertificateNumber { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public IFormFile? CertificateFile { get; set; } // Support uploading the underlying file
}
