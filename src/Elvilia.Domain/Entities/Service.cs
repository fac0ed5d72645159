namespace Elvilia.Domain.Entities;

/// <summary>
/// Catalog service under a category; its translated text lives in ServiceI18n rows keyed by service
/// and locale.
/// </summary>
public class Service
{
    public int Id { get; set; }
    public int CategoryId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? BackgroundImageUrl { get; set; }
    public int DefaultDurationMin { get; set; }
    public bool IsActive { get; set; }
}
