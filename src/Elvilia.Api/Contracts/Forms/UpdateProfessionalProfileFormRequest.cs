/*
 * Carries a professional profile update form whose values are all nullable, with two separate
 * optional image uploads.
 */
using Microsoft.AspNetCore.Http;

namespace Elvilia.Api.Contracts.Forms;
public class UpdateProfessionalProfileFormRequest
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? PhoneCountryIso { get; set; }
    public string? PhoneCountryCode { get; set; }
    public string? BusinessName { get; set; }
    public string? Profession { get; set; }
    /// <summary>
    /// Nullable, so an omitted value stays null rather than becoming false.
    /// </summary>
    public bool? IsIndividual { get; set; }
    public int? DefaultCurrencyId { get; set; }
    public string? Bio { get; set; }
    public string? DocumentNumber { get; set; }
    public string? FullName { get; set; }
    public int? CityId { get; set; }
    public string? FullAddress { get; set; }
    public IFormFile? ProfilePhotoFile { get; set; }
    /// <summary>
    /// Bound apart from ProfilePhotoFile, so a request may send either, both or neither.
    /// </summary>
    public IFormFile? ProfileImageFile { get; set; }
}
