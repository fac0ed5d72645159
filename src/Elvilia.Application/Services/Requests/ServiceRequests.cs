/*
 * Inputs for creating and updating catalog services and categories. Create requests take a list of
 * translations, so a new item can arrive with several locales at once. The service update request
 * holds the base columns and at most one locale's text. The Upsert requests carry text for a
 * single locale and have no Locale field, so the locale must come from somewhere other than the
 * body.
 */
using Elvilia.Application.Services.DTOs;

namespace Elvilia.Application.Services.Requests;

public class CreateServiceRequest
{
    public int CategoryId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? BackgroundImageUrl { get; set; }
    public int DefaultDurationMin { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Starts as an empty list, so a body that omits translations gives zero entries instead of
    /// null.
    /// </summary>
    public List<ServiceI18nDto> I18n { get; set; } = new List<ServiceI18nDto>();
}

public class UpdateServiceRequest
{
    public int CategoryId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? BackgroundImageUrl { get; set; }
    public int DefaultDurationMin { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Names the locale that Name, Description and Specifications belong to; all four are nullable.
    /// </summary>
    public string? Locale { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
}

public class UpsertServiceI18nRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
}

public class CreateServiceCategoryRequest
{
    public int? ParentId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public string? BackgroundImageUrl { get; set; }
    public bool IsActive { get; set; }
    public List<ServiceCategoryI18nDto> I18n { get; set; } = new List<ServiceCategoryI18nDto>();
}

/// <summary>
/// Holds no translated fields; category text goes in UpsertServiceCategoryI18nRequest.
/// </summary>
public class UpdateServiceCategoryRequest
{
    public int? ParentId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public string? BackgroundImageUrl { get; set; }
    public bool IsActive { get; set; }
}

public class UpsertServiceCategoryI18nRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
}
