namespace Elvilia.Domain.Entities;

/// <summary>
/// Catalog category; the nullable ParentId lets categories nest, and names live in
/// ServiceCategoryI18n.
/// </summary>
public class ServiceCategory
{
    public int Id { get; set; }
    public int? ParentId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public string? BackgroundImageUrl { get; set; }
    public bool IsActive { get; set; }
}
