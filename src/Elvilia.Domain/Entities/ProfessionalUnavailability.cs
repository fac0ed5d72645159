namespace Elvilia.Domain.Entities;

/// <summary>
/// Blocked time span for a professional in UTC, with an optional reason.
/// </summary>
public class ProfessionalUnavailability
{
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string? Reason { get; set; }
}
