/*
 * Serves admin-role HTTP endpoints for bookings. Listing, status history and the lookups of people
 * and currency read the database directly without change tracking, while detail, cancel, refund,
 * financial summary, status changes, reschedule, reassign, replacement options and quoting go
 * through IBookingService. Actions that change or summarise a booking pass the caller's "sub"
 * claim as the actor id, together with isAdmin true and isProfessional false. Stored profile photo
 * values are never returned as they are; each is converted through the file storage service into a
 * read URL.
 */
using System.Linq;
using Elvilia.Application.Bookings;
using Elvilia.Application.Bookings.DTOs;
using Elvilia.Application.Bookings.Requests;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Api.Controllers;

/// <summary>
/// The class-level Authorize applies to every action here, so each endpoint requires a caller in
/// the "admin" role.
/// </summary>
[ApiController]
[Route("admin/bookings")]
[Authorize(Roles = "admin")]
[Tags("AdminBookings")]
public class AdminBookingsController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly IBookingService _bookingService;
    private readonly IFileStorageService _fileStorage;

    public AdminBookingsController(
        AppDbContext db,
        IBookingService bookingService,
        IFileStorageService fileStorage)
    {
        _db = db;
        _bookingService = bookingService;
        _fileStorage = fileStorage;
    }

    [HttpGet]
    public async Task<ActionResult<AdminBookingListResponseDto>> GetAll(
        [FromQuery] string? status = null,
        [FromQuery] Guid? professionalId = null,
        [FromQuery] Guid? customerId = null,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        // Out-of-range paging is clamped instead of rejected: page 0 becomes 1, pageSize 0 falls
        // back to 20 rather than 1, and pageSize 500 is capped at 100.
        if (page < 1) page = 1;
        if (pageSize < 1) pageSize = 20;
        if (pageSize > 100) pageSize = 100;

        BookingStatus? parsedStatus = null;
        // A null, empty or whitespace status means no status filter; any other text that cannot be
        // parsed gives 400.
        if (!string.IsNullOrWhiteSpace(status))
        {
            if (!TryParseBookingStatus(status, out var parsed))
                return BadRequest("Invalid status.");

            parsedStatus = parsed;
        }

        var query = _db.Bookings.AsNoTracking();

        if (parsedStatus.HasValue)
            query = query.Where(b => b.Status == parsedStatus.Value);
        if (professionalId.HasValue)
            query = query.Where(b => b.ProfessionalId == professionalId.Value);
        if (customerId.HasValue)
            query = query.Where(b => b.CustomerId == customerId.Value);
        // Both bounds are inclusive and apply only to ScheduledStartUtc, so a booking starting
        // exactly at "to" is included; the query values are compared as given, with no time zone
        // conversion here.
        if (from.HasValue)
            query = query.Where(b => b.ScheduledStartUtc >= from.Value);
        if (to.HasValue)
            query = query.Where(b => b.ScheduledStartUtc <= to.Value);

        // The count runs on the filtered query before Skip/Take, so Total reflects every match,
        // not just this page.
        var total = await query.CountAsync(ct);

        // Rows are ordered by CreatedAt, newest first, not by scheduled time; with page 3 and
        // pageSize 20 the query skips 40 rows and takes the next 20.
        var rows = await query
            .OrderByDescending(b => b.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(b => new
            {
                Booking = b,
                Customer = _db.Users
                    .Where(u => u.Id == b.CustomerId)
                    .Select(u => new { u.FullName, u.Email, u.ProfilePhotoUrl })
                    .FirstOrDefault(),
                Professional = _db.Users
                    .Where(u => u.Id == b.ProfessionalId)
                    .Select(u => new { u.FullName, u.ProfilePhotoUrl })
                    .FirstOrDefault(),
                CurrencyCode = _db.Currencies
                    .Where(c => c.Id == b.TotalCurrencyId)
                    .Select(c => c.Code)
                    .FirstOrDefault()
            })
            .ToListAsync(ct);

        var items = new List<AdminBookingListItemDto>(rows.Count);
        // Photo URLs are resolved one at a time, two awaited storage calls per row; an empty
        // string is passed when the user or their photo is absent, and the result then depends on
        // the storage service.
        foreach (var row in rows)
        {
            var b = row.Booking;
            items.Add(new AdminBookingListItemDto
            {
                Id = b.Id,
                Status = b.Status,
                ScheduledStartUtc = b.ScheduledStartUtc,
                ScheduledEndUtc = b.ScheduledEndUtc,
                Timezone = b.Timezone,
                TotalAmount = b.TotalAmount,
                CurrencyCode = row.CurrencyCode,
                CustomerId = b.CustomerId,
                CustomerName = row.Customer?.FullName,
                CustomerProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(row.Customer?.ProfilePhotoUrl ?? string.Empty, ct),
                CustomerEmail = row.Customer?.Email,
                ProfessionalId = b.ProfessionalId,
                ProfessionalName = row.Professional?.FullName,
                ProfessionalProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(row.Professional?.ProfilePhotoUrl ?? string.Empty, ct),
                CreatedAt = b.CreatedAt
            });
        }

        return Ok(new AdminBookingListResponseDto
        {
            Page = page,
            PageSize = pageSize,
            Total = total,
            Items = items
        });
    }

    [HttpGet("{id:guid}")]
    public async Task<ActionResult<AdminBookingDetailDto>> GetById(Guid id, CancellationToken ct)
    {
        // The booking comes from the service first because the lookups below need its CustomerId,
        // ProfessionalId and TotalCurrencyId.
        var booking = await _bookingService.GetByIdAsAdminAsync(id, ct);

        var customer = await _db.Users.AsNoTracking()
            .Where(u => u.Id == booking.CustomerId)
            .Select(u => new { u.FullName, u.Email, u.ProfilePhotoUrl })
            .FirstOrDefaultAsync(ct);

        var professional = await _db.Users.AsNoTracking()
            .Where(u => u.Id == booking.ProfessionalId)
            .Select(u => new { u.FullName, u.Email, u.ProfilePhotoUrl })
            .FirstOrDefaultAsync(ct);

        var currencyCode = await _db.Currencies.AsNoTracking()
            .Where(c => c.Id == booking.TotalCurrencyId)
            .Select(c => c.Code)
            .FirstOrDefaultAsync(ct);

        // Unlike the list item, the detail also carries the professional's email, and the booking
        // itself is the service DTO rather than the entity.
        var detail = new AdminBookingDetailDto
        {
            Booking = booking,
            CustomerName = customer?.FullName,
            CustomerProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(customer?.ProfilePhotoUrl ?? string.Empty, ct),
            CustomerEmail = customer?.Email,
            ProfessionalName = professional?.FullName,
            ProfessionalProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(professional?.ProfilePhotoUrl ?? string.Empty, ct),
            ProfessionalEmail = professional?.Email,
            CurrencyCode = currencyCode
        };

        return Ok(detail);
    }

    [HttpPost("{id:guid}/cancel")]
    public async Task<ActionResult<BookingDto>> Cancel(
        Guid id,
        [FromBody] CancelBookingRequest request,
        CancellationToken ct)
    {
        // The actor id comes from the "sub" claim; when the claim is missing or is not a valid
        // Guid, Guid.Empty is passed on as the actor. The same pattern is repeated in the other
        // write actions below.
        var adminUserId = User.FindFirst("sub")?.Value is { } sub && Guid.TryParse(sub, out var adminId)
            ? adminId
            : Guid.Empty;

        // The flags tell the service that the caller acts as an admin and not as the booking's
        // professional.
        var result = await _bookingService.CancelAsync(
            bookingId: id,
            actorId: adminUserId,
            isProfessional: false,
            isAdmin: true,
            request: request,
            ct: ct);

        return Ok(result);
    }

    [HttpPost("{id:guid}/refund")]
    public async Task<ActionResult<BookingFinancialSummaryDto>> Refund(
        Guid id,
        [FromBody] BookingRefundRequest request,
        CancellationToken ct)
    {
        var adminUserId = User.FindFirst("sub")?.Value is { } sub && Guid.TryParse(sub, out var adminId)
            ? adminId
            : Guid.Empty;

        // Refund returns the booking's financial summary, not the booking DTO.
        var result = await _bookingService.RefundAsync(
            bookingId: id,
            actorId: adminUserId,
            isProfessional: false,
            isAdmin: true,
            request: request,
            ct: ct);

        return Ok(result);
    }

    [HttpGet("{id:guid}/financial-summary")]
    public async Task<ActionResult<BookingFinancialSummaryDto>> FinancialSummary(Guid id, CancellationToken ct)
    {
        var adminUserId = User.FindFirst("sub")?.Value is { } sub && Guid.TryParse(sub, out var adminId)
            ? adminId
            : Guid.Empty;

        // Reading the summary also passes the actor and role flags, like the write actions.
        var result = await _bookingService.GetFinancialSummaryAsync(
            bookingId: id,
            actorId: adminUserId,
            isProfessional: false,
            isAdmin: true,
            ct: ct);
        return Ok(result);
    }

    [HttpPut("{id:guid}/status")]
    public async Task<ActionResult<BookingDto>> UpdateStatus(
        Guid id,
        [FromBody] UpdateBookingStatusRequest request,
        CancellationToken ct)
    {
        var adminUserId = User.FindFirst("sub")?.Value is { } sub && Guid.TryParse(sub, out var adminId)
            ? adminId
            : Guid.Empty;

        // The service receives the admin id so it can attribute the change.
        var result = await _bookingService.UpdateStatusAsAdminAsync(id, adminUserId, request, ct);
        return Ok(result);
    }

    [HttpPost("precheck")]
    public async Task<ActionResult<BookingPrecheckResultDto>> Precheck(
        [FromBody] AdminBookingPrecheckRequest request,
        CancellationToken ct)
    {
        // A quote is computed for a specific customer, so an empty customer id is rejected up
        // front with a 400 instead of being sent on to the service.
        if (request.CustomerId == Guid.Empty)
            return BadRequest("customerId es obligatorio.");

        try
        {
            // Creating a quote serves as the availability test: if it completes, the slot is
            // reported as available and the quote is returned with it.
            var quote = await _bookingService.CreateQuoteAsync(
                request.CustomerId,
                new CreateBookingQuoteRequest
                {
                    ProfessionalId = request.ProfessionalId,
                    ProfessionalServiceId = request.ProfessionalServiceId,
                    ServiceLocationType = request.ServiceLocationType,
                    CustomerAddressId = request.CustomerAddressId,
                    ProfessionalLocationId = request.ProfessionalLocationId,
                    ScheduledStartUtc = request.ScheduledStartUtc,
                    Timezone = request.Timezone,
                    Quantity = request.Quantity
                },
                ct);

            return Ok(new BookingPrecheckResultDto
            {
                IsAvailable = true,
                Message = "Disponible para reservar.",
                Quote = quote
            });
        }
        catch (AppException ex)
        {
            // An AppException is turned into a 200 response with IsAvailable false, its message,
            // and its StatusCode as ErrorCode; any other exception type is not caught here.
            return Ok(new BookingPrecheckResultDto
            {
                IsAvailable = false,
                Message = ex.Message,
                ErrorCode = ex.StatusCode
            });
        }
    }

    [HttpPost("{id:guid}/reschedule")]
    public async Task<ActionResult<BookingDto>> Reschedule(
        Guid id,
        [FromBody] RescheduleBookingAsAdminRequest request,
        CancellationToken ct)
    {
        var adminUserId = User.FindFirst("sub")?.Value is { } sub && Guid.TryParse(sub, out var adminId)
            ? adminId
            : Guid.Empty;

        // The request body is passed through to the service unchanged, and any checks on it are
        // left to the service.
        var result = await _bookingService.RescheduleAsAdminAsync(id, adminUserId, request, ct);
        return Ok(result);
    }

    [HttpPost("{id:guid}/reassign")]
    public async Task<ActionResult<BookingDto>> Reassign(
        Guid id,
        [FromBody] ReassignBookingAsAdminRequest request,
        CancellationToken ct)
    {
        var adminUserId = User.FindFirst("sub")?.Value is { } sub && Guid.TryParse(sub, out var adminId)
            ? adminId
            : Guid.Empty;

        var result = await _bookingService.ReassignAsAdminAsync(id, adminUserId, request, ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/replacement-options")]
    public async Task<ActionResult<IReadOnlyList<BookingReplacementOptionDto>>> GetReplacementOptions(
        Guid id,
        [FromQuery] int limit = 10,
        CancellationToken ct = default)
    {
        // The limit defaults to 10 and is passed on unclamped, unlike the paging in GetAll.
        var result = await _bookingService.GetReplacementOptionsAsAdminAsync(id, limit, ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/status-history")]
    public async Task<ActionResult<List<BookingStatusHistoryItemDto>>> GetStatusHistory(Guid id, CancellationToken ct)
    {
        // Checking existence first gives 404 for an unknown booking, while a known booking with no
        // history returns an empty list.
        var exists = await _db.Bookings.AsNoTracking().AnyAsync(b => b.Id == id, ct);
        if (!exists)
            return NotFound("Booking not found.");

        // History entries are returned newest first, projected straight into DTOs in the query.
        var history = await _db.BookingStatusHistories
            .AsNoTracking()
            .Where(h => h.BookingId == id)
            .OrderByDescending(h => h.CreatedAt)
            .Select(h => new BookingStatusHistoryItemDto
            {
                Id = h.Id,
                OldStatus = h.OldStatus,
                NewStatus = h.NewStatus,
                ChangedBy = h.ChangedBy,
                Reason = h.Reason,
                CreatedAt = h.CreatedAt
            })
            .ToListAsync(ct);

        return Ok(history);
    }

    /// <summary>
    /// Accepts a status name without regard to case, and also forms that differ only by
    /// underscores, hyphens or spaces.
    /// </summary>
    private static bool TryParseBookingStatus(string input, out BookingStatus status)
    {
        // The standard case-insensitive parse is tried first; Enum.TryParse also accepts numeric
        // strings.
        if (Enum.TryParse(input, true, out status))
            return true;

        // Underscores, hyphens and spaces are stripped from the input, and each enum name is
        // compared with its own underscores stripped: "a-b c" becomes "abc" and would match a
        // member named ABC or A_BC.
        var normalized = input.Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim();
        foreach (var value in Enum.GetNames<BookingStatus>())
        {
            if (!string.Equals(value.Replace("_", string.Empty), normalized, StringComparison.OrdinalIgnoreCase))
                continue;

            // The value is parsed from the matched member name, so the result is always a declared
            // member.
            status = Enum.Parse<BookingStatus>(value, true);
            return true;
        }

        // On failure the out value is reset to default, because the first TryParse may have left
        // it set.
        status = default;
        return false;
    }
}
