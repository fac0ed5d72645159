namespace Elvilia.Domain.Entities;

// Composite key (ServiceId, Locale): configured in AppDbContext.
public class ServiceI18n
{
    public int ServiceId { get; set; }
    public string Locale { get; set; } = string.Empty;
    /// <summary>
    /// Any localized field may be null for a given locale.
    /// </summary>
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
}
