namespace Elvilia.Domain.Entities;

/// <summary>
/// Zone inside a city, optionally outlined by GeoJSON text.
/// </summary>
public class Zone
{
    public int Id { get; set; }
    public int CityId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? GeoJson { get; set; }
    public bool IsActive { get; set; }
}
