/*
 * Declares the booking operations: quoting and creating bookings for a customer, reading and
 * listing them, changing status, cancelling, refunding, reassigning and rescheduling. Most methods
 * take the booking id along with the caller's id and role flags: isProfessional on all of them,
 * and isAdmin as well on cancel, financial summary and refund. The methods ending in AsAdmin drop
 * the role flags. The read-only ones among them also drop the caller id, while the ones that
 * change a booking keep an actorId. Results come back as DTOs, and every method takes a
 * CancellationToken with no default.
 */
using Elvilia.Application.Bookings.DTOs;
using Elvilia.Application.Bookings.Requests;

namespace Elvilia.Application.Bookings;

public interface IBookingService
{
    Task<BookingQuoteDto> CreateQuoteAsync(Guid customerId, CreateBookingQuoteRequest request, CancellationToken ct);
    Task<BookingDto> CreateBookingAsync(Guid customerId, CreateBookingRequest request, CancellationToken ct);
    Task<BookingCancellationQuoteDto> GetCancellationQuoteAsync(Guid bookingId, Guid requesterId, bool isProfessional, CancellationToken ct);
    Task<IReadOnlyList<BookingReplacementOptionDto>> GetReplacementOptionsAsync(
        Guid bookingId,
        Guid requesterId,
        bool isProfessional,
        int limit,
        CancellationToken ct);
    Task<IReadOnlyList<BookingReplacementOptionDto>> GetReplacementOptionsAsAdminAsync(Guid bookingId, int limit, CancellationToken ct);
    /// <summary>
    /// The customer and professional listings take the same BookingListQueryRequest and return the
    /// same AdminBookingListResponseDto type, so one query shape serves both sides.
    /// </summary>
    Task<AdminBookingListResponseDto> GetCustomerBookingsAsync(Guid customerId, BookingListQueryRequest request, CancellationToken ct);
    Task<AdminBookingListResponseDto> GetProfessionalBookingsAsync(Guid professionalId, BookingListQueryRequest request, CancellationToken ct);
    Task<BookingDto> GetByIdAsync(Guid bookingId, Guid requesterId, bool isProfessional, CancellationToken ct);
    Task<BookingDto> UpdateStatusAsync(Guid bookingId, Guid actorId, bool isProfessional, UpdateBookingStatusRequest request, CancellationToken ct);
    Task<BookingDto> CancelAsync(Guid bookingId, Guid actorId, bool isProfessional, bool isAdmin, CancelBookingRequest request, CancellationToken ct);
    Task<BookingFinancialSummaryDto> GetFinancialSummaryAsync(Guid bookingId, Guid actorId, bool isProfessional, bool isAdmin, CancellationToken ct);
    Task<BookingFinancialSummaryDto> RefundAsync(Guid bookingId, Guid actorId, bool isProfessional, bool isAdmin, BookingRefundRequest request, CancellationToken ct);
    Task<BookingDto> ReassignAsync(Guid bookingId, Guid actorId, bool isProfessional, ReassignBookingRequest request, CancellationToken ct);
    /// <summary>
    /// GetReassignQuoteAsync takes the same ReassignBookingRequest as ReassignAsync and returns the
    /// BookingQuoteDto type that CreateQuoteAsync returns, so one request object can be sent to
    /// both.
    /// </summary>
    Task<BookingQuoteDto> GetReassignQuoteAsync(Guid bookingId, Guid actorId, bool isProfessional, ReassignBookingRequest request, CancellationToken ct);
    Task<BookingDto> GetByIdAsAdminAsync(Guid bookingId, CancellationToken ct);
    Task<BookingDto> UpdateStatusAsAdminAsync(Guid bookingId, Guid actorId, UpdateBookingStatusRequest request, CancellationToken ct);
    Task<BookingDto> RescheduleAsAdminAsync(Guid bookingId, Guid actorId, RescheduleBookingAsAdminRequest request, CancellationToken ct);
    Task<BookingDto> ReassignAsAdminAsync(Guid bookingId, Guid actorId, ReassignBookingAsAdminRequest request, CancellationToken ct);
}
