namespace Elvilia.Domain.Entities;

// Composite key (CountryId, CurrenciesId): configured in AppDbContext.
public class CountryCurrency
{
    public int CountryId { get; set; }
    public int CurrenciesId { get; set; }
    public bool IsActive { get; set; }
}
