namespace Elvilia.Domain.Entities;

/// <summary>
/// Subdivision of a country with optional code and type text and an active flag.
/// </summary>
public class Region
{
    public int Id { get; set; }
    public int CountryId { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Type { get; set; }
    public bool IsActive { get; set; }
}
