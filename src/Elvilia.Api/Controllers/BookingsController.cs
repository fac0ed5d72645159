/*
 * Exposes booking actions over HTTP to signed-in customers and professionals, and returns the
 * result with 200. Each action makes a single IBookingService call. The caller's id comes from the
 * token's sub claim and the role flag from the professional role. Both are handed to the service
 * on every call about an existing booking, and this controller makes no ownership check of its
 * own. Creating quotes and bookings is open only to customers.
 */
using Elvilia.Application.Bookings;
using Elvilia.Application.Bookings.DTOs;
using Elvilia.Application.Bookings.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers;

/// <summary>
/// [ApiController] answers invalid bodies with 400 before an action runs. The class-level role list
/// lets in a token that carries either role.
/// </summary>
[ApiController]
[Route("bookings")]
[Authorize(Roles = "customer,professional")]
[Tags("Bookings")]
public class BookingsController : ControllerBase
{
    private readonly IBookingService _bookingService;

    public BookingsController(IBookingService bookingService)
    {
        _bookingService = bookingService;
    }

    /// <summary>
    /// Reads the sub claim, which keeps that name because Program turns inbound claim mapping off.
    /// A missing claim throws on the null dereference, and a non-Guid value makes Guid.Parse throw
    /// FormatException. CartController instead throws UnauthorizedAccessException.
    /// </summary>
    private Guid UserId => Guid.Parse(User.FindFirst("sub")!.Value);

    /// <summary>
    /// A token holding both roles counts as professional, so GetMine and every call that takes this
    /// flag treat that caller as the professional side.
    /// </summary>
    private bool IsProfessional => User.IsInRole("professional");

    /// <summary>
    /// This method attribute adds to the class-level one, so only tokens with the customer role can
    /// quote. A token with only the professional role gets 403.
    /// </summary>
    [HttpPost("quote")]
    [Authorize(Roles = "customer")]
    public async Task<ActionResult<BookingQuoteDto>> Quote([FromBody] CreateBookingQuoteRequest request, CancellationToken ct)
        => Ok(await _bookingService.CreateQuoteAsync(UserId, request, ct));

    [HttpPost]
    [Authorize(Roles = "customer")]
    public async Task<ActionResult<BookingDto>> Create([FromBody] CreateBookingRequest request, CancellationToken ct)
        => Ok(await _bookingService.CreateBookingAsync(UserId, request, ct));

    [HttpGet("me")]
    public async Task<ActionResult<AdminBookingListResponseDto>> GetMine([FromQuery] BookingListQueryRequest request, CancellationToken ct)
        => Ok(IsProfessional
            ? await _bookingService.GetProfessionalBookingsAsync(UserId, request, ct)
            : await _bookingService.GetCustomerBookingsAsync(UserId, request, ct));

    /// <summary>
    /// Because of the {id:guid} constraint, a non-Guid id matches no route and yields 404 before
    /// any service call.
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<ActionResult<BookingDto>> GetById(Guid id, CancellationToken ct)
        => Ok(await _bookingService.GetByIdAsync(id, UserId, IsProfessional, ct));

    [HttpPut("{id:guid}/status")]
    public async Task<ActionResult<BookingDto>> UpdateStatus(Guid id, [FromBody] UpdateBookingStatusRequest request, CancellationToken ct)
        => Ok(await _bookingService.UpdateStatusAsync(id, UserId, IsProfessional, request, ct));

    [HttpGet("{id:guid}/cancellation-quote")]
    public async Task<ActionResult<BookingCancellationQuoteDto>> CancellationQuote(Guid id, CancellationToken ct)
        => Ok(await _bookingService.GetCancellationQuoteAsync(id, UserId, IsProfessional, ct));

    /// <summary>
    /// Cancel, Refund and FinancialSummary pass a literal false as the fourth argument, the same
    /// value for every caller of this controller.
    /// </summary>
    [HttpPost("{id:guid}/cancel")]
    public async Task<ActionResult<BookingDto>> Cancel(Guid id, [FromBody] CancelBookingRequest request, CancellationToken ct)
        => Ok(await _bookingService.CancelAsync(id, UserId, IsProfessional, false, request, ct));

    [HttpPost("{id:guid}/refund")]
    public async Task<ActionResult<BookingFinancialSummaryDto>> Refund(Guid id, [FromBody] BookingRefundRequest request, CancellationToken ct)
        => Ok(await _bookingService.RefundAsync(id, UserId, IsProfessional, false, request, ct));

    [HttpGet("{id:guid}/financial-summary")]
    public async Task<ActionResult<BookingFinancialSummaryDto>> FinancialSummary(Guid id, CancellationToken ct)
        => Ok(await _bookingService.GetFinancialSummaryAsync(id, UserId, IsProfessional, false, ct));

    /// <summary>
    /// limit falls back to 10 when the query omits it, and it reaches the service without any
    /// bounds check here.
    /// </summary>
    [HttpGet("{id:guid}/replacement-options")]
    public async Task<ActionResult<IReadOnlyList<BookingReplacementOptionDto>>> ReplacementOptions(Guid id, [FromQuery] int limit = 10, CancellationToken ct = default)
        => Ok(await _bookingService.GetReplacementOptionsAsync(id, UserId, IsProfessional, limit, ct));

    [HttpPost("{id:guid}/reassign-quote")]
    public async Task<ActionResult<BookingQuoteDto>> ReassignQuote(Guid id, [FromBody] ReassignBookingRequest request, CancellationToken ct)
        => Ok(await _bookingService.GetReassignQuoteAsync(id, UserId, IsProfessional, request, ct));

    [HttpPost("{id:guid}/reassign")]
    public async Task<ActionResult<BookingDto>> Reassign(Guid id, [FromBody] ReassignBookingRequest request, CancellationToken ct)
        => Ok(await _bookingService.ReassignAsync(id, UserId, IsProfessional, request, ct));
}
