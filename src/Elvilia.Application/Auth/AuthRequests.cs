/*
 * Defines the inputs to the sign-up, login, token refresh and password flows of IAuthService. The
 * two sign-up types are positional records, while the others are classes whose strings default to
 * empty.
 */
namespace Elvilia.Application.Auth;

public record RegisterCustomerRequest(
    string Email,
    string Password,
    int? CountryId,
    int? DefaultCityId,
    int? CityId,
    string? FullName,
    string? ProfilePhotoUrl,
    string? PhoneNumber,
    string? PhoneCountryIso,
    string? PhoneCountryCode,
    string? FullAddress,
    string? DocumentNumber,
    string? Bio,
    string? FirstName,
    string? LastName);

/// <summary>
/// Unlike the customer record, country, city, address, currency and both names are required values.
/// The image field is named ProfileImageUrl rather than ProfilePhotoUrl.
/// </summary>
public record RegisterProfessionalRequest(
    string Email,
    string Password,
    int CountryId,
    int CityId,
    string FullAddress,
    int DefaultCurrencyId,
    bool IsIndividual,
    string? PhoneNumber,
    string? PhoneCountryIso,
    string? PhoneCountryCode,
    string? BusinessName,
    string? Profession,
    string FirstName,
    string LastName,
    string? Bio,
    string? ProfileImageUrl,
    string? DocumentNumber);

public class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class RefreshRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}

public class ForgotPasswordRequest
{
    public string Email { get; set; } = string.Empty;
}

/// <summary>
/// IAuthService.ResetPasswordAsync takes this whole object, whereas ForgotPasswordAsync takes only
/// an email string.
/// </summary>
public class ResetPasswordRequest
{
    public string Email { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

public class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}
