namespace Elvilia.Domain.Entities;

// Keyed by (ProfessionalLocationId, ProfessionalServiceId), configured in AppDbContext.
public class ProfessionalLocationService
{
    public long ProfessionalLocationId { get; set; }
    public long ProfessionalServiceId { get; set; }
    /// <summary>
    /// IsActive switches the service off at this location while keeping the link row.
    /// </summary>
    public bool IsActive { get; set; }
}
