/*
 * Country reference row with 2- and 3-letter ISO codes, a default currency id and an optional
 * timezone.
 */
namespace Elvilia.Domain.Entities;

public class Country
{
    public int Id { get; set; }
    public string Iso2 { get; set; } = string.Empty;
    public string Iso3 { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int DefaultCurrencyId { get; set; }
    public string? DefaultTimezone { get; set; }
    public bool IsActive { get; set; }
}
