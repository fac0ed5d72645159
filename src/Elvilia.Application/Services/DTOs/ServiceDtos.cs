/*
 * Read models for the service catalog. ServiceCatalogDto and ServiceCategoryCatalogDto repeat
 * their entity's columns plus one set of translated text and the Locale it belongs to.
 * ServiceI18nDto and ServiceCategoryI18nDto each hold one translation and are reused as list items
 * in the create requests.
 */
namespace Elvilia.Application.Services.DTOs;

public class ServiceCatalogDto
{
    public int Id { get; set; }
    public int CategoryId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? BackgroundImageUrl { get; set; }
    public int DefaultDurationMin { get; set; }
    public bool IsActive { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
    public string? Locale { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null unless filled, unlike the I18n lists in the create
    /// requests, which start empty.
    /// </summary>
    public List<ServiceProfessionalDto>? Professionals { get; set; }
}

public class ServiceProfessionalDto
{
    /// <summary>
    /// Id of the ProfessionalService offer row; ProfessionalId is the professional's user id, the
    /// key of ProfessionalProfile.
    /// </summary>
    public long ProfessionalServiceId { get; set; }
    public Guid ProfessionalId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? ProfilePhotoUrl { get; set; }
    public decimal RatingAvg { get; set; }
    public int RatingCount { get; set; }
    /// <summary>
    /// Price of this professional's offer, which can differ between professionals for the same
    /// service.
    /// </summary>
    public decimal PriceAmount { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
    /// <summary>
    /// Currency as its code text, not the numeric currency id the entities store.
    /// </summary>
    public string CurrencyCode { get; set; } = string.Empty;
    public int DurationMin { get; set; }
    public bool IsHomeService { get; set; }
    public bool IsInSalon { get; set; }
}

public class ServiceI18nDto
{
    public string Locale { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
}

public class ServiceCategoryCatalogDto
{
    public int Id { get; set; }
    public int? ParentId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public string? BackgroundImageUrl { get; set; }
    public bool IsActive { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Locale { get; set; }
}

public class ServiceCategoryI18nDto
{
    public string Locale { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Description { get; set; }
}
