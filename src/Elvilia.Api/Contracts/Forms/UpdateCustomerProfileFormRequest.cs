/*
 * Carries a customer profile update form in which every value is nullable, plus an optional
 * profile photo upload.
 */
using Microsoft.AspNetCore.Http;

namespace Elvilia.Api.Contracts.Forms;

public class UpdateCustomerProfileFormRequest
{
    public string? FullName { get; set; }
    public IFormFile? ProfilePhotoFile { get; set; }
    
    // Phone details
    public string? PhoneNumber { get; set; }
    public string? PhoneCountryIso { get; set; }
    public string? PhoneCountryCode { get; set; }
    
    // Address details
    public int? CountryId { get; set; }
    public int? PreferredCurrencyId { get; set; }
    public string? PreferredLocale { get; set; }
    /// <summary>
    /// DefaultCityId and CityId are separate values, each bound on its own.
    /// </summary>
    public int? DefaultCityId { get; set; }
    public int? CityId { get; set; }
    public string? FullAddress { get; set; }
    
    // Profile details
    public string? DocumentNumber { get; set; }
    public string? Bio { get; set; }
    /// <summary>
    /// DateOnly keeps the birthdate without any time of day.
    /// </summary>
    public DateOnly? Birthdate { get; set; }
    public string? Gender { get; set; }
}
