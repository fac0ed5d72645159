/*
 * Collects a customer sign-up sent as a form, so the profile photo can arrive as an uploaded file
 * beside the text fields. Apart from Email and Password, every field stays null when the form
 * leaves it out.
 */
using Microsoft.AspNetCore.Http;

namespace Elvilia.Api.Contracts.Forms;

public class RegisterCustomerFormRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public int? CountryId { get; set; }
    public int? DefaultCityId { get; set; }
    public int? CityId { get; set; }
    public string? FullName { get; set; }
    /// <summary>
    /// RegisterCustomerRequest holds a ProfilePhotoUrl string where this form holds the file.
    /// </summary>
    public IFormFile? ProfilePhotoFile { get; set; }
    public string? PhoneNumber { get; set; }
    public string? PhoneCountryIso { get; set; }
    public string? PhoneCountryCode { get; set; }
    public string? FullAddress { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Bio { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
}
