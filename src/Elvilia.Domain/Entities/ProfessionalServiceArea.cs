namespace Elvilia.Domain.Entities;

/// <summary>
/// Area a professional serves, given by a nullable Zone id, GeoJSON text, or both.
/// </summary>
public class ProfessionalServiceArea
{
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
    public int? ZoneId { get; set; }
    public string? GeoJson { get; set; }
    public bool IsActive { get; set; }
}
