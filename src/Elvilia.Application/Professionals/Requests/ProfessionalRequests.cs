/*
 * Request bodies a professional uses to edit their profile, business data, onboarding state,
 * locations and opening hours, cancellation policy and services. Partial-update shapes use
 * nullable properties, so omitted fields bind as null. Full-update shapes such as
 * UpdateLocationRequest and UpdateProfessionalServiceRequest use non-nullable properties, so
 * omitted fields bind as 0, false or an empty string.
 */
namespace Elvilia.Application.Professionals.Requests;

/// <summary>
/// Every parameter is nullable and there is no CountryId, so this request cannot carry a country
/// change.
/// </summary>
public record UpdateProfessionalProfileRequest(
    string? FirstName,
    string? LastName,
    string? PhoneNumber,
    string? PhoneCountryIso,
    string? PhoneCountryCode,
    string? BusinessName,
    string? Profession,
    bool? IsIndividual,
    int? DefaultCurrencyId,
    string? Bio,
    string? ProfileImageUrl,
    string? DocumentNumber,
    string? FullName,
    string? ProfilePhotoUrl,
    int? CityId,
    string? FullAddress);

public class UpdatePersonalDataRequest
{
    public string? FullName { get; set; }
    public string? ProfilePhotoUrl { get; set; }
    public int? CityId { get; set; }
    public string? FullAddress { get; set; }
}

public class UpdateBusinessDataRequest
{
    public string? Bio { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Profession { get; set; }
}

public class SetOnboardingStatusRequest
{
    /// <summary>
    /// Status is a free string that defaults to "", not an enum.
    /// </summary>
    public string Status { get; set; } = string.Empty;
}

public class CreateLocationRequest
{
    public int CountryId { get; set; }
    public int? RegionId { get; set; }
    public int? CityId { get; set; }
    public string AddressLine1 { get; set; } = string.Empty;
    public string? AddressLine2 { get; set; }
    public string? PostalCode { get; set; }
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// This has the same shape as CreateLocationRequest with non-nullable fields. An omitted CountryId
/// arrives as 0 and an omitted IsActive as false, which cannot be told apart from values that were
/// actually sent.
/// </summary>
public class UpdateLocationRequest
{
    public int CountryId { get; set; }
    public int? RegionId { get; set; }
    public int? CityId { get; set; }
    public string AddressLine1 { get; set; } = string.Empty;
    public string? AddressLine2 { get; set; }
    public string? PostalCode { get; set; }
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsActive { get; set; }
}

public class SetLocationStatusRequest
{
    public bool IsActive { get; set; }
}

// Item of SetOpeningHoursRequest.Items.
public class SetOpeningHourItem
{
    public short DayOfWeek { get; set; }
    /// <summary>
    /// The times are strings and both are nullable, so a closed day can omit them.
    /// </summary>
    public string? OpenTime { get; set; }
    public string? CloseTime { get; set; }
    public bool IsClosed { get; set; }
}

public class SetOpeningHoursRequest
{
    /// <summary>
    /// This list is nullable, so a missing Items property arrives as null, which is distinct from
    /// an empty list [].
    /// </summary>
    public List<SetOpeningHourItem>? Items { get; set; }
}

public class UpdateProfessionalCancellationPolicyRequest
{
    /// <summary>
    /// This mirrors ProfessionalCancellationPolicyDto field by field but with nullable types, so a
    /// body can carry any subset of the fields.
    /// </summary>
    public int? FreeCancellationHours { get; set; }
    public string? LateCancellationPenaltyType { get; set; }
    public decimal? LateCancellationPenaltyValue { get; set; }
    public decimal? NoShowPenaltyValue { get; set; }
    public decimal? ProfessionalCancelCompensation { get; set; }
}

public class CreateProfessionalServiceItem
{
    public int ServiceId { get; set; }
    public int DurationMin { get; set; }
    public decimal PriceAmount { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
    public bool IsHomeService { get; set; }
    public bool IsInSalon { get; set; }
}

public class CreateProfessionalServicesRequest
{
    public List<CreateProfessionalServiceItem>? Services { get; set; }
}

public class UpdateProfessionalServiceRequest
{
    /// <summary>
    /// Every field is non-nullable, so an omitted DurationMin binds as 0 and omitted flags bind as
    /// false. PatchProfessionalServiceRequest is the nullable counterpart.
    /// </summary>
    public int DurationMin { get; set; }
    public decimal PriceAmount { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
    public bool IsHomeService { get; set; }
    public bool IsInSalon { get; set; }
    public bool IsActive { get; set; }
}

public class PatchProfessionalServiceRequest
{
    public int? DurationMin { get; set; }
    public decimal? PriceAmount { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
    public bool? IsHomeService { get; set; }
    public bool? IsInSalon { get; set; }
    public bool? IsActive { get; set; }
}

public class SetProfessionalServiceStatusRequest
{
    public bool IsActive { get; set; }
}

public class SetLocationServicesRequest
{
    /// <summary>
    /// These ids have the same long type as ProfessionalServiceDto.ProfessionalServiceId. A null
    /// list and an empty list arrive as different values.
    /// </summary>
    public List<long>? ProfessionalServiceIds { get; set; }
}

public class AdminSetProfessionalUserStatusRequest
{
    public bool IsActive { get; set; }
}
