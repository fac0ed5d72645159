/*
 * Holds the bodies and query models the booking endpoints bind to: quoting, booking, listing,
 * status changes, cancellation, refunds and reassignment. It also has two admin-named reassign and
 * reschedule shapes.
 */
using Elvilia.Domain.Enums;

namespace Elvilia.Application.Bookings.Requests;

/// <summary>
/// Has the same fields as CreateBookingRequest. When the JSON omits them, Timezone is "UTC" and
/// Quantity is 1 rather than empty or 0.
/// </summary>
public class CreateBookingQuoteRequest
{
    public Guid ProfessionalId { get; set; }
    public long ProfessionalServiceId { get; set; }
    public ServiceLocationType ServiceLocationType { get; set; }
    public long? CustomerAddressId { get; set; }
    public long? ProfessionalLocationId { get; set; }
    public DateTime ScheduledStartUtc { get; set; }
    public string Timezone { get; set; } = "UTC";
    public int Quantity { get; set; } = 1;
}

public class CreateBookingRequest
{
    public Guid ProfessionalId { get; set; }
    public long ProfessionalServiceId { get; set; }
    public ServiceLocationType ServiceLocationType { get; set; }
    public long? CustomerAddressId { get; set; }
    public long? ProfessionalLocationId { get; set; }
    public DateTime ScheduledStartUtc { get; set; }
    public string Timezone { get; set; } = "UTC";
    public int Quantity { get; set; } = 1;
}

/// <summary>
/// Bound from the query string by GetMine. Page and PageSize are 0 when absent and reach the
/// service unchanged, and Status is a free string rather than the enum.
/// </summary>
public class BookingListQueryRequest
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public string? Status { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}

public class UpdateBookingStatusRequest
{
    public BookingStatus NewStatus { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// RequestRefund stays false unless the body sets it.
/// </summary>
public class CancelBookingRequest
{
    public string? Reason { get; set; }
    public bool RequestRefund { get; set; }
}

/// <summary>
/// Action is a free-form string, and Amount is nullable, so a request can leave it out.
/// </summary>
public class BookingRefundRequest
{
    public string? Action { get; set; }
    public decimal? Amount { get; set; }
    public string? Reason { get; set; }
    public string? EvidenceUrl { get; set; }
}

public class ReassignBookingRequest
{
    public Guid ProfessionalId { get; set; }
    public long ProfessionalServiceId { get; set; }
    /// <summary>
    /// Every field except the professional and service ids is nullable, so a reassignment can leave
    /// the time, place and timezone unset.
    /// </summary>
    public DateTime? ScheduledStartUtc { get; set; }
    public string? Timezone { get; set; }
    public ServiceLocationType? ServiceLocationType { get; set; }
    public long? CustomerAddressId { get; set; }
    public long? ProfessionalLocationId { get; set; }
    public string? Reason { get; set; }
}

public class ReassignBookingAsAdminRequest
{
    public Guid ProfessionalId { get; set; }
    public long ProfessionalServiceId { get; set; }
    public DateTime? ScheduledStartUtc { get; set; }
    public string? Timezone { get; set; }
    public ServiceLocationType? ServiceLocationType { get; set; }
    public long? CustomerAddressId { get; set; }
    public long? ProfessionalLocationId { get; set; }
    public string? Reason { get; set; }
}

public class RescheduleBookingAsAdminRequest
{
    /// <summary>
    /// ScheduledStartUtc is not nullable here, unlike in the reassign types, so an omitted value
    /// binds as DateTime.MinValue.
    /// </summary>
    public DateTime ScheduledStartUtc { get; set; }
    public string? Timezone { get; set; }
    public ServiceLocationType? ServiceLocationType { get; set; }
    public long? CustomerAddressId { get; set; }
    public long? ProfessionalLocationId { get; set; }
    public string? Reason { get; set; }
}
