/*
 * Shapes the booking data returned to clients: priced quotes, the booking with its items and salon
 * location, cancellation and refund figures, replacement candidates, paged lists and admin detail
 * views. Several types nest others, such as BookingDto inside AdminBookingDetailDto and
 * BookingQuoteDto inside BookingPrecheckResultDto, so changing an inner type alters every response
 * that embeds it. BookingStatus and ServiceLocationType fields are written as enum names because
 * Program registers JsonStringEnumConverter.
 */
using Elvilia.Domain.Enums;

namespace Elvilia.Application.Bookings.DTOs;

/// <summary>
/// Priced offer for one professional service at a time slot, returned by both the quote and
/// reassign-quote endpoints. Unlike in BookingDto, its end time and service id are value types and
/// cannot be null.
/// </summary>
public class BookingQuoteDto
{
    public Guid ProfessionalId { get; set; }
    public long ProfessionalServiceId { get; set; }
    public int ServiceId { get; set; }
    public string ServiceName { get; set; } = string.Empty;
    public bool IsHomeService { get; set; }
    public bool IsInSalon { get; set; }
    public ServiceLocationType ServiceLocationType { get; set; }
    public long? CustomerAddressId { get; set; }
    public long? ProfessionalLocationId { get; set; }
    public DateTime ScheduledStartUtc { get; set; }
    public DateTime ScheduledEndUtc { get; set; }
    public string Timezone { get; set; } = string.Empty;
    public int Quantity { get; set; }
    /// <summary>
    /// Subtotal, platform fee, discount and total each carry their own currency id, so nothing here
    /// ties them to one currency. The discount's currency id is nullable.
    /// </summary>
    public decimal SubtotalAmount { get; set; }
    public int SubtotalCurrencyId { get; set; }
    public decimal FeePlatformAmount { get; set; }
    public int FeePlatformCurrencyId { get; set; }
    public decimal DiscountAmount { get; set; }
    public int? DiscountCurrencyId { get; set; }
    public decimal TotalAmount { get; set; }
    public int TotalCurrencyId { get; set; }
}

/// <summary>
/// Full booking returned by create, get, status change, cancel and reassign. It adds customer and
/// professional display data, base-currency figures and the cancellation fee to the amounts a quote
/// has.
/// </summary>
public class BookingDto
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerProfilePhotoUrl { get; set; }
    public Guid ProfessionalId { get; set; }
    public string? ProfessionalName { get; set; }
    public string? ProfessionalProfilePhotoUrl { get; set; }
    /// <summary>
    /// Nullable here, unlike in BookingQuoteDto; Items lists each booked service with its own
    /// ProfessionalServiceId.
    /// </summary>
    public long? ProfessionalServiceId { get; set; }
    public BookingStatus Status { get; set; }
    public ServiceLocationType ServiceLocationType { get; set; }
    public long? CustomerAddressId { get; set; }
    public long? ProfessionalLocationId { get; set; }
    public BookingProfessionalLocationDto? ProfessionalLocation { get; set; }
    public DateTime ScheduledStartUtc { get; set; }
    public DateTime? ScheduledEndUtc { get; set; }
    public string Timezone { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public int TotalCurrencyId { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal SubtotalAmount { get; set; }
    public int SubtotalCurrencyId { get; set; }
    public decimal FeePlatformAmount { get; set; }
    public int FeePlatformCurrencyId { get; set; }
    public decimal DiscountAmount { get; set; }
    public int? DiscountCurrencyId { get; set; }
    public int BaseCurrencyId { get; set; }
    public decimal BaseTotalAmount { get; set; }
    public decimal FxRateToBase { get; set; }
    public decimal CancellationFeeAmount { get; set; }
    public int? CancellationFeeCurrencyId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Starts as an empty list, so a booking serialized without items yields [] rather than null.
    /// </summary>
    public List<BookingItemDto> Items { get; set; } = new List<BookingItemDto>();
}

/// <summary>
/// One service line of a booking. TotalAmount has no currency id of its own; only the unit price
/// has UnitPriceCurrencyId beside it.
/// </summary>
public class BookingItemDto
{
    public long Id { get; set; }
    public long ProfessionalServiceId { get; set; }
    public int ServiceId { get; set; }
    public string ServiceName { get; set; } = string.Empty;
    public bool IsHomeService { get; set; }
    public bool IsInSalon { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPriceAmount { get; set; }
    public int UnitPriceCurrencyId { get; set; }
    public decimal TotalAmount { get; set; }
}

/// <summary>
/// Salon address nested in BookingDto.ProfessionalLocation, with names next to the country, region
/// and city ids and the weekly hours attached.
/// </summary>
public class BookingProfessionalLocationDto
{
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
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
    public List<BookingProfessionalLocationOpeningHourDto> OpeningHours { get; set; } = new List<BookingProfessionalLocationOpeningHourDto>();
}

/// <summary>
/// DayOfWeek is a short and the open and close times are strings, so the day numbering and time
/// format are set by whatever code fills them.
/// </summary>
public class BookingProfessionalLocationOpeningHourDto
{
    public long Id { get; set; }
    public short DayOfWeek { get; set; }
    public string? OpenTime { get; set; }
    public string? CloseTime { get; set; }
    public bool IsClosed { get; set; }
}

/// <summary>
/// Figures for cancelling one booking at RequestedAtUtc compared with ScheduledStartUtc. It gives
/// the free window in hours and the late penalty as a type string plus a value. PenaltyAmount and
/// RefundAmount each carry their own currency id.
/// </summary>
public class BookingCancellationQuoteDto
{
    public Guid BookingId { get; set; }
    public Guid CustomerId { get; set; }
    public Guid ProfessionalId { get; set; }
    public DateTime ScheduledStartUtc { get; set; }
    public DateTime RequestedAtUtc { get; set; }
    public bool IsFreeCancellation { get; set; }
    public int FreeCancellationHours { get; set; }
    public string LateCancellationPenaltyType { get; set; } = string.Empty;
    public decimal LateCancellationPenaltyValue { get; set; }
    public decimal PenaltyAmount { get; set; }
    public int PenaltyCurrencyId { get; set; }
    public decimal RefundAmount { get; set; }
    public int RefundCurrencyId { get; set; }
}

/// <summary>
/// A candidate professional and service for taking over a booking, listed by the
/// replacement-options endpoint. Its price carries a CurrencyCode instead of an id, and both
/// location fields are nullable.
/// </summary>
public class BookingReplacementOptionDto
{
    public Guid ProfessionalId { get; set; }
    public string? ProfessionalName { get; set; }
    public string? ProfessionalProfession { get; set; }
    public string? ProfessionalProfilePhotoUrl { get; set; }
    public decimal RatingAvg { get; set; }
    public int RatingCount { get; set; }
    public long ProfessionalServiceId { get; set; }
    public int ServiceId { get; set; }
    public decimal PriceAmount { get; set; }
    public int DurationMin { get; set; }
    public string? CurrencyCode { get; set; }
    public bool IsHomeService { get; set; }
    public bool IsInSalon { get; set; }
    public long? ProfessionalLocationId { get; set; }
    public string? ProfessionalLocationAddress { get; set; }
}

/// <summary>
/// Paged booking list. Despite the Admin prefix, BookingsController.GetMine also returns it to
/// customers and professionals.
/// </summary>
public class AdminBookingListResponseDto
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int Total { get; set; }
    public List<AdminBookingListItemDto> Items { get; set; } = new List<AdminBookingListItemDto>();
}

public class AdminBookingListItemDto
{
    public Guid Id { get; set; }
    public BookingStatus Status { get; set; }
    public DateTime ScheduledStartUtc { get; set; }
    public DateTime? ScheduledEndUtc { get; set; }
    public string Timezone { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public string? CurrencyCode { get; set; }
    public Guid CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerProfilePhotoUrl { get; set; }
    public string? CustomerEmail { get; set; }
    public Guid ProfessionalId { get; set; }
    public string? ProfessionalName { get; set; }
    public string? ProfessionalProfilePhotoUrl { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Nullable, so a list item can carry no service summary at all.
    /// </summary>
    public BookingReservedServiceSummaryDto? ReservedService { get; set; }
}

public class BookingReservedServiceSummaryDto
{
    public long ProfessionalServiceId { get; set; }
    public int ServiceId { get; set; }
    public int CategoryId { get; set; }
    public string ServiceName { get; set; } = string.Empty;
    public string ServiceCurrencyCode { get; set; } = string.Empty;
    public int DurationMin { get; set; }
    public decimal PriceAmount { get; set; }
    public string? Description { get; set; }
    public string? Specifications { get; set; }
    public bool IsHomeService { get; set; }
    public bool IsInSalon { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// Wraps a full BookingDto with both parties' names, photos and emails. Booking is marked null!, so
/// whoever builds the object has to set it.
/// </summary>
public class AdminBookingDetailDto
{
    public BookingDto Booking { get; set; } = null!;
    public string? CustomerName { get; set; }
    public string? CustomerProfilePhotoUrl { get; set; }
    public string? CustomerEmail { get; set; }
    public string? ProfessionalName { get; set; }
    public string? ProfessionalProfilePhotoUrl { get; set; }
    public string? ProfessionalEmail { get; set; }
    public string? CurrencyCode { get; set; }
}

/// <summary>
/// Quote and ErrorCode are both nullable, so a result can carry either, both or neither alongside
/// IsAvailable and Message.
/// </summary>
public class BookingPrecheckResultDto
{
    public bool IsAvailable { get; set; }
    public string Message { get; set; } = string.Empty;
    public BookingQuoteDto? Quote { get; set; }
    public int? ErrorCode { get; set; }
}

/// <summary>
/// One entry in a booking's status history. OldStatus is nullable, so an entry can record a new
/// status with no prior one.
/// </summary>
public class BookingStatusHistoryItemDto
{
    public long Id { get; set; }
    public BookingStatus? OldStatus { get; set; }
    public BookingStatus NewStatus { get; set; }
    public Guid ChangedBy { get; set; }
    public string? Reason { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Money view of one booking with its refund records. BookingStatus here is a plain string rather
/// than the enum, so JsonStringEnumConverter has no part in its format.
/// </summary>
public class BookingFinancialSummaryDto
{
    public Guid BookingId { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal BookingTotalAmount { get; set; }
    public decimal CancellationFeeAmount { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal NetAmount { get; set; }
    public string BookingStatus { get; set; } = string.Empty;
    public string? LastRefundStatus { get; set; }
    public List<RefundTransactionDto> Refunds { get; set; } = new List<RefundTransactionDto>();
}

/// <summary>
/// One refund record with its own status string, the id of who created it and an optional approver
/// id.
/// </summary>
public class RefundTransactionDto
{
    public long Id { get; set; }
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public string? EvidenceUrl { get; set; }
    public Guid CreatedBy { get; set; }
    public Guid? ApprovedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
