namespace Elvilia.Domain.Entities;

/// <summary>
/// Place where a professional works, with address, optional coordinates, primary and active flags,
/// and its opening hours.
/// </summary>
public class ProfessionalLocation
{
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
    public int CountryId { get; set; }
    public int? RegionId { get; set; }
    public int? CityId { get; set; }
    public string AddressLine1 { get; set; } = string.Empty;
    public string? AddressLine2 { get; set; }
    public string? PostalCode { get; set; }
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Starts as an empty list, so hours can be added without a null check.
    /// </summary>
    public ICollection<ProfessionalLocationOpeningHours> OpeningHours { get; set; } = new List<ProfessionalLocationOpeningHours>();
}
