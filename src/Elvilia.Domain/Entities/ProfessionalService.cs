namespace Elvilia.Domain.Entities;

/// <summary>
/// A professional's offer of a catalog Service in one country, with its own duration and price; the
/// two flags allow home, in-salon or both.
/// </summary>
public class ProfessionalService
{
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
    public int ServiceId { get; set; }
    public int CountryId { get; set; }
    public int DurationMin { get; set; }
    public decimal PriceAmount { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
    public bool IsHomeService { get; set; }
    public bool IsInSalon { get; set; }
    public bool IsActive { get; set; }
}
