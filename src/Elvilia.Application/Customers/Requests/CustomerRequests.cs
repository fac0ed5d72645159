/*
 * Request bodies for editing a customer's profile and saved addresses. The create and update
 * shapes differ in nullability: the create address request makes AddressLine1, CountryId and
 * IsDefault non-nullable, while the update requests make every property nullable, so an omitted
 * field binds as null rather than as a default value.
 */
namespace Elvilia.Application.Customers.Requests;

public class UpdateCustomerProfileRequest
{
    public string? FullName { get; set; }
    public string? ProfilePhotoUrl { get; set; }
    public string? PhoneNumber { get; set; }
    public string? PhoneCountryIso { get; set; }
    public string? PhoneCountryCode { get; set; }
    public int? CountryId { get; set; }
    public int? PreferredCurrencyId { get; set; }
    public string? PreferredLocale { get; set; }
    public int? DefaultCityId { get; set; }
    /// <summary>
    /// DefaultCityId and CityId are separate properties, and nothing here links one to the other.
    /// </summary>
    public int? CityId { get; set; }
    public string? FullAddress { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Bio { get; set; }
    /// <summary>
    /// DateOnly carries no time of day or time zone, so a birthdate cannot shift by a day through a
    /// UTC conversion.
    /// </summary>
    public DateOnly? Birthdate { get; set; }
    public string? Gender { get; set; }
}

public class CreateCustomerAddressRequest
{
    public string? Label { get; set; }
    public string? RecipientName { get; set; }
    public string? RecipientPhone { get; set; }
    public string AddressLine1 { get; set; } = string.Empty;
    public string? AddressLine2 { get; set; }
    public string? Reference { get; set; }
    /// <summary>
    /// An omitted CountryId binds as 0, not as null.
    /// </summary>
    public int CountryId { get; set; }
    public int? RegionId { get; set; }
    public int? CityId { get; set; }
    public int? ZoneId { get; set; }
    public string? PostalCode { get; set; }
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public bool IsDefault { get; set; }
}

public class UpdateCustomerAddressRequest
{
    public string? Label { get; set; }
    public string? RecipientName { get; set; }
    public string? RecipientPhone { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? Reference { get; set; }
    public int? CountryId { get; set; }
    public int? RegionId { get; set; }
    public int? CityId { get; set; }
    public int? ZoneId { get; set; }
    public string? PostalCode { get; set; }
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    /// <summary>
    /// This is nullable, so the body can carry true, false or no value at all, unlike the bool in
    /// the create request.
    /// </summary>
    public bool? IsDefault { get; set; }
}

public class SetDefaultCustomerAddressRequest
{
    public bool IsDefault { get; set; }
}
