/*
 * Collects a professional sign-up sent as a form, with the profile image as an uploaded file
 * beside the text fields. Unlike the customer form, the location, address, currency and name
 * fields are not nullable.
 */
using Microsoft.AspNetCore.Http;

namespace Elvilia.Api.Contracts.Forms;

public class RegisterProfessionalFormRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// These are non-nullable ints, so CountryId, CityId and DefaultCurrencyId stay at the default
    /// 0 when the form does not bind them.
    /// </summary>
    public int CountryId { get; set; }
    public int CityId { get; set; }
    public string FullAddress { get; set; } = string.Empty;
    public int DefaultCurrencyId { get; set; }
    public bool IsIndividual { get; set; }
    public string? PhoneNumber { get; set; }
    public string? PhoneCountryIso { get; set; }
    public string? PhoneCountryCode { get; set; }
    public string? BusinessName { get; set; }
    public string? Profession { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? Bio { get; set; }
    public IFormFile? ProfileImageFile { get; set; }
    public string? DocumentNumber { get; set; }
}
