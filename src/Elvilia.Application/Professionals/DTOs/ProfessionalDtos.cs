/*
 * Profile, location, service, catalog and appointment shapes for professionals. Positional records
 * bind by argument order, while the classes rely on object initializers and start their lists
 * empty. ProfessionalCatalogItemDto supports both styles, and its positional constructor fills
 * only its first eight properties, leaving the rest at their defaults.
 */
using Elvilia.Domain.Enums;

namespace Elvilia.Application.Professionals.DTOs;

/// <summary>
/// With 21 positional parameters, swapping two of the same type, such as FullName and BusinessName,
/// still compiles, so every call site must follow this order exactly.
/// </summary>
public record ProfessionalProfileDto(
    string? FirstName,
    string? LastName,
    string? Email,
    string? PhoneNumber,
    string? PhoneCountryIso,
    string? PhoneCountryCode,
    string? FullName,
    string ProfilePhotoUrl,
    Guid UserId,
    string? BusinessName,
    string? Profession,
    bool IsIndividual,
    int CountryId,
    int DefaultCurrencyId,
    string? Bio,
    string ProfileImageUrl,
    string? DocumentNumber,
    int? CityId,
    string? FullAddress,
    string OnboardingStatus,
    KycStatus KycStatus);

public record OnboardingStatusDto(string Status);

/// <summary>
/// DayOfWeek is a short and the times are strings, so this type enforces no time format.
/// </summary>
public record ProfessionalLocationOpeningHourDto(
    long Id,
    short DayOfWeek,
    string? OpenTime,
    string? CloseTime,
    bool IsClosed);

/// <summary>
/// OpeningHours is nullable, so a location can be sent with no hours list at all, which is distinct
/// from an empty one.
/// </summary>
public record ProfessionalLocationDto(
    long Id,
    int CountryId,
    int? RegionId,
    int? CityId,
    string AddressLine1,
    string? AddressLine2,
    string? PostalCode,
    decimal? Lat,
    decimal? Lng,
    bool IsPrimary,
    bool IsActive,
    IEnumerable<ProfessionalLocationOpeningHourDto>? OpeningHours);

/// <summary>
/// Every field is non-nullable, so a value of zero and an unset value look the same.
/// </summary>
public class ProfessionalCancellationPolicyDto
{
    public int FreeCancellationHours { get; set; }
    public string LateCancellationPenaltyType { get; set; } = string.Empty;
    public decimal LateCancellationPenaltyValue { get; set; }
    public decimal NoShowPenaltyValue { get; set; }
    public decimal ProfessionalCancelCompensation { get; set; }
}

public class ProfessionalCategoryDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public class ProfessionalPublicServiceDto
{
    public long ProfessionalServiceId { get; set; }
    public int ServiceId { get; set; }
    public int CategoryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int DurationMin { get; set; }
    public decimal PriceAmount { get; set; }
    public string? CurrencyCode { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
    public bool IsHomeService { get; set; }
    public bool IsInSalon { get; set; }
}

public class ProfessionalPublicCertificateDto
{
    public long Id { get; set; }
    public string CertificateName { get; set; } = string.Empty;
}

public class WeeklyAvailabilityDto
{
    public short DayOfWeek { get; set; }
    /// <summary>
    /// OpenTime and CloseTime default to empty strings rather than null.
    /// </summary>
    public string OpenTime { get; set; } = string.Empty;
    public string CloseTime { get; set; } = string.Empty;
    public bool IsClosed { get; set; }
}

public class ProfessionalPublicLocationDto
{
    public long Id { get; set; }
    public int CountryId { get; set; }
    public string? CountryName { get; set; }
    public int? RegionId { get; set; }
    public string? RegionName { get; set; }
    public int? CityId { get; set; }
    public string? CityName { get; set; }
    public string AddressLine1 { get; set; } = string.Empty;
    public string? AddressLine2 { get; set; }
    public string? PostalCode { get; set; }
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// Every list starts empty, so a profile with no services or certificates serializes [] instead of
/// null.
/// </summary>
public class ProfessionalPublicProfileDto
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string ProfilePhotoUrl { get; set; } = string.Empty;
    public string? Bio { get; set; }
    public decimal RatingAvg { get; set; }
    public int RatingCount { get; set; }
    public string? SatisfactionLabel { get; set; }
    public int? ResponseTimeMin { get; set; }
    public int? ExperienceYears { get; set; }
    public string? AvailabilitySummary { get; set; }
    public List<ProfessionalPublicServiceDto> Services { get; set; } = new List<ProfessionalPublicServiceDto>();
    public List<ProfessionalCategoryDto> Categories { get; set; } = new List<ProfessionalCategoryDto>();
    public List<ProfessionalPublicCertificateDto> Certificates { get; set; } = new List<ProfessionalPublicCertificateDto>();
    public List<WeeklyAvailabilityDto> WeeklyAvailability { get; set; } = new List<WeeklyAvailabilityDto>();
    /// <summary>
    /// Locations and Addresses share one element type, and nothing here relates their contents.
    /// </summary>
    public List<ProfessionalPublicLocationDto> Locations { get; set; } = new List<ProfessionalPublicLocationDto>();
    public List<ProfessionalPublicLocationDto> Addresses { get; set; } = new List<ProfessionalPublicLocationDto>();
}

public class ProfessionalServiceDto
{
    public long ProfessionalServiceId { get; set; }
    public int ServiceId { get; set; }
    public string ServiceName { get; set; } = string.Empty;
    public int CategoryId { get; set; }
    public int DurationMin { get; set; }
    public decimal PriceAmount { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public bool IsHomeService { get; set; }
    public bool IsInSalon { get; set; }
    public bool IsActive { get; set; }
}

// Built positionally by ProfessionalsCatalogController and with an object initializer by SearchController.
public class ProfessionalCatalogItemDto
{
    /// <summary>
    /// Leaves every property at its default, so Categories is an empty list and Services, Schedule
    /// and Timezone are null.
    /// </summary>
    public ProfessionalCatalogItemDto()
    {
    }

    /// <summary>
    /// Assigns only the first eight properties, so BusinessName, ProfilePhotoUrl, CityId, CityName,
    /// RatingAvg and RatingCount stay null or zero unless an initializer sets them. The categories
    /// argument replaces the default list, which means the caller's list object is shared rather
    /// than copied.
    /// </summary>
    public ProfessionalCatalogItemDto(
        Guid id,
        string? fullName,
        string? description,
        string? photoUrl,
        List<ProfessionalCategoryDto> categories,
        List<ProfessionalPublicServiceDto>? services,
        List<WeeklyAvailabilityDto>? schedule,
        string timezone)
    {
        Id = id;
        FullName = fullName;
        Description = description;
        PhotoUrl = photoUrl;
        Categories = categories;
        Services = services;
        Schedule = schedule;
        // Timezone is non-nullable as a parameter but nullable as a property, so only the
        // parameterless path leaves it null.
        Timezone = timezone;
    }

    public Guid Id { get; set; }
    public string? FullName { get; set; }
    public string? Description { get; set; }
    public string? PhotoUrl { get; set; }
    public List<ProfessionalCategoryDto> Categories { get; set; } = new List<ProfessionalCategoryDto>();
    public List<ProfessionalPublicServiceDto>? Services { get; set; }
    public List<WeeklyAvailabilityDto>? Schedule { get; set; }
    public string? Timezone { get; set; }
    public string? BusinessName { get; set; }
    /// <summary>
    /// PhotoUrl and ProfilePhotoUrl are separate properties, and the positional constructor sets
    /// only PhotoUrl.
    /// </summary>
    public string? ProfilePhotoUrl { get; set; }
    public int? CityId { get; set; }
    public string? CityName { get; set; }
    public decimal RatingAvg { get; set; }
    public int RatingCount { get; set; }
}

/// <summary>
/// TotalCount and TotalPages are both stored, not derived. For example, with TotalCount 45 and
/// PageSize 20, a consistent TotalPages is 3, because the last page holds the remaining 5 items.
/// </summary>
public record PagedProfessionalCatalogDto(
    int Page,
    int PageSize,
    int TotalCount,
    int TotalPages,
    List<ProfessionalCatalogItemDto> Items);

public class ProfessionalAppointmentServiceDto
{
    public int ServiceId { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// A nullable DurationMin lets an appointment's service omit its duration.
    /// </summary>
    public int? DurationMin { get; set; }
}

public class ProfessionalAppointmentDto
{
    public Guid BookingId { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public BookingStatus Status { get; set; }
    /// <summary>
    /// Service is nullable, so an appointment can be returned without service details.
    /// </summary>
    public ProfessionalAppointmentServiceDto? Service { get; set; }
}

public class ProfessionalAppointmentsResponseDto
{
    public Guid ProfessionalId { get; set; }
    /// <summary>
    /// FromUtc and ToUtc describe the window of the whole response, separately from each item's
    /// StartUtc and EndUtc.
    /// </summary>
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public List<ProfessionalAppointmentDto> Items { get; set; } = new List<ProfessionalAppointmentDto>();
}
