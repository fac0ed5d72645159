namespace Elvilia.Domain.Entities;

/// <summary>
/// City under a Region, with optional latitude, longitude and an active flag.
/// </summary>
public class City
{
    public int Id { get; set; }
    public int RegionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public bool IsActive { get; set; }
}
