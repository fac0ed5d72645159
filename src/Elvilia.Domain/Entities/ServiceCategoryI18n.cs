namespace Elvilia.Domain.Entities;

// Composite key (CategoryId, Locale): configured in AppDbContext.
public class ServiceCategoryI18n
{
    public int CategoryId { get; set; }
    public string Locale { get; set; } = string.Empty;
    /// <summary>
    /// Name and Description may be null for a given locale row.
    /// </summary>
    public string? Name { get; set; }
    public string? Description { get; set; }
}
