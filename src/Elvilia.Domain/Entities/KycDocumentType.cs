/*
 * KYC document type with a code, a name and an optional country id.
 */
namespace Elvilia.Domain.Entities;

public class KycDocumentType
{
    public int Id { get; set; }
    public int? CountryId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}
