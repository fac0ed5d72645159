namespace Elvilia.Domain.Entities;

/// <summary>
/// Saved user address with recipient details, optional location ids down to zone, coordinates and a
/// default flag.
/// </summary>
public class UserAddress
{
    public long Id { get; set; }
    public Guid UserId { get; set; }
    public string? Label { get; set; }
    public string? RecipientName { get; set; }
    public string? RecipientPhone { get; set; }
    public string AddressLine1 { get; set; } = string.Empty;
    public string? AddressLine2 { get; set; }
    public string? Reference { get; set; }
    public int? CountryId { get; set; }
    public int? RegionId { get; set; }
    public int? CityId { get; set; }
    public int? ZoneId { get; set; }
    public string? PostalCode { get; set; }
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>
    /// The initializer runs when the object is constructed, so the value is the construction time
    /// in UTC, not the save time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow; // CustomerService never sets it
}
