/*
 * Shapes customer data for two audiences: the customer's own profile and saved addresses, and the
 * Admin-prefixed views. Those views hold paged lists and a detail record that joins addresses, a
 * per-status booking tally and recent bookings, plus status toggles. The admin detail and admin
 * address types add resolved country, city and zone names next to ids that the other types carry
 * alone.
 */
using Elvilia.Domain.Enums;

namespace Elvilia.Application.Customers.DTOs;

/// <summary>
/// Customer profile in which every field except UserId and IsActive is nullable, like the optional
/// fields of RegisterCustomerRequest.
/// </summary>
public class CustomerProfileDto
{
    public Guid UserId { get; set; }
    public string? Email { get; set; }
    public string? FullName { get; set; }
    public string? ProfilePhotoUrl { get; set; }
    public string? PhoneNumber { get; set; }
    public string? PhoneCountryIso { get; set; }
    public string? PhoneCountryCode { get; set; }
    public int? CountryId { get; set; }
    public int? PreferredCurrencyId { get; set; }
    public string? PreferredLocale { get; set; }
    public int? DefaultCityId { get; set; }
    public int? CityId { get; set; }
    public string? FullAddress { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Bio { get; set; }
    public DateOnly? Birthdate { get; set; }
    public string? Gender { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// Saved address tied to UserId. Every geographic id and both coordinates are nullable, so an
/// address can consist of AddressLine1 text alone.
/// </summary>
public class CustomerAddressDto
{
    public long Id { get; set; }
    public Guid UserId { get; set; }
    public int? CountryId { get; set; }
    public int? RegionId { get; set; }
    public int? CityId { get; set; }
    public int? ZoneId { get; set; }
    public string AddressLine1 { get; set; } = string.Empty;
    public string? AddressLine2 { get; set; }
    public string? Reference { get; set; }
    public string? PostalCode { get; set; }
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public bool IsDefault { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Page wrapper for the admin customer list, with Page, PageSize and Total beside the items.
/// </summary>
public class AdminCustomerListResponseDto
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int Total { get; set; }
    public List<AdminCustomerListItemDto> Items { get; set; } = new List<AdminCustomerListItemDto>();
}

public class AdminCustomerListItemDto
{
    public Guid Id { get; set; }
    public string? Email { get; set; }
    public bool IsActive { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    /// <summary>
    /// FullName is non-null and starts empty, while FirstName and LastName stay nullable, so a row
    /// can show a blank FullName.
    /// </summary>
    public string FullName { get; set; } = string.Empty;
    public string? ProfilePhotoUrl { get; set; }
    public string? PhoneCountryCode { get; set; }
    public string? PhoneNumber { get; set; }
    public string? DocumentNumber { get; set; }
    public int? CountryId { get; set; }
    public int? CityId { get; set; }
    public int? DefaultCityId { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Full admin record for one customer. It resolves country and city names and keeps the user's own
/// creation and update times in UserCreatedAt and UserUpdatedAt, apart from CreatedAt. It also
/// attaches addresses, a booking summary and recent bookings.
/// </summary>
public class AdminCustomerDetailDto
{
    public Guid Id { get; set; }
    public bool IsActive { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? ProfilePhotoUrl { get; set; }
    public string? PhoneCountryCode { get; set; }
    public string? PhoneCountryIso { get; set; }
    public string? PhoneNumber { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Bio { get; set; }
    public string? Gender { get; set; }
    public DateOnly? Birthdate { get; set; }
    public string? FullAddress { get; set; }
    public int? CountryId { get; set; }
    public string? CountryName { get; set; }
    public int? CityId { get; set; }
    public string? CityName { get; set; }
    public int? DefaultCityId { get; set; }
    public string? DefaultCityName { get; set; }
    public int? PreferredCurrencyId { get; set; }
    public string? PreferredLocale { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UserCreatedAt { get; set; }
    public DateTime UserUpdatedAt { get; set; }
    public List<AdminCustomerAddressDto> Addresses { get; set; } = new List<AdminCustomerAddressDto>();
    /// <summary>
    /// Marked null!, so whoever builds the detail has to set it, whereas the two lists start empty
    /// instead.
    /// </summary>
    public AdminCustomerBookingSummaryDto BookingSummary { get; set; } = null!;
    public List<AdminCustomerRecentBookingDto> RecentBookings { get; set; } = new List<AdminCustomerRecentBookingDto>();
}

/// <summary>
/// Address as the admin detail shows it, with names for the country, region, city and zone next to
/// each nullable id.
/// </summary>
public class AdminCustomerAddressDto
{
    public long Id { get; set; }
    public int? CountryId { get; set; }
    public string? CountryName { get; set; }
    public int? RegionId { get; set; }
    public string? RegionName { get; set; }
    public int? CityId { get; set; }
    public string? CityName { get; set; }
    public int? ZoneId { get; set; }
    public string? ZoneName { get; set; }
    public string AddressLine1 { get; set; } = string.Empty;
    public string? AddressLine2 { get; set; }
    public string? Reference { get; set; }
    public string? PostalCode { get; set; }
    public decimal? Lat { get; set; }
    public decimal? Lng { get; set; }
    public bool IsDefault { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Booking counts for one customer: a Total plus a count under each of five named statuses.
/// LastBookingAt is nullable.
/// </summary>
public class AdminCustomerBookingSummaryDto
{
    public int Total { get; set; }
    public int Pending { get; set; }
    public int Accepted { get; set; }
    public int InProgress { get; set; }
    public int Completed { get; set; }
    public int Cancelled { get; set; }
    public DateTime? LastBookingAt { get; set; }
}

/// <summary>
/// Short booking row for the admin detail, naming the professional and giving the amount with a
/// currency code.
/// </summary>
public class AdminCustomerRecentBookingDto
{
    public Guid Id { get; set; }
    public BookingStatus Status { get; set; }
    public DateTime ScheduledStartUtc { get; set; }
    public DateTime? ScheduledEndUtc { get; set; }
    public decimal TotalAmount { get; set; }
    public string? CurrencyCode { get; set; }
    public Guid ProfessionalId { get; set; }
    public string? ProfessionalName { get; set; }
}

/// <summary>
/// Pairs a customer id with its IsActive flag.
/// </summary>
public class AdminCustomerStatusDto
{
    public Guid Id { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// Body for switching a customer's account on or off. IsActive is false when the JSON omits it.
/// </summary>
public class AdminSetCustomerUserStatusRequest
{
    public bool IsActive { get; set; }
}
