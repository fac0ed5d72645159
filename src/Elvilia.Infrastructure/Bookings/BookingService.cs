/*
 * Creates, quotes, reads and changes service bookings stored through AppDbContext, with access
 * checks for the customer, the professional or an admin. Pricing and slot checks live in
 * CreateQuoteAsync, which booking creation, admin rescheduling and reassignment quotes all call,
 * so each path runs the same customer, service, location, quantity and schedule checks.
 * UpdateStatusAsync, UpdateStatusAsAdminAsync and RescheduleAsAdminAsync each add a
 * BookingStatusHistory row and call the referral commission service before a single
 * SaveChangesAsync. Writes end by re-reading the booking through GetByIdInternal. Admin methods
 * skip ownership checks, and admin cancellations store no fee.
 */
using System.Linq.Expressions;
using Elvilia.Application.Bookings;
using Elvilia.Application.Bookings.DTOs;
using Elvilia.Application.Bookings.Requests;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Elvilia.Application.Notifications;
using Elvilia.Application.Referrals;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Bookings;

public partial class BookingService : IBookingService
{
    /// <summary>
    /// Shared database context. Methods that edit a booking load it tracked and rely on the context
    /// keeping it until SaveChangesAsync writes the changes.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IEmailSender _emailSender;
    private readonly IFileStorageService _fileStorage;
    private readonly IReferralCommissionService _referralCommissionService;

    public BookingService(
        AppDbContext db,
        IEmailSender emailSender,
        IFileStorageService fileStorage,
        IReferralCommissionService referralCommissionService)
    {
        _db = db;
        _emailSender = emailSender;
        _fileStorage = fileStorage;
        _referralCommissionService = referralCommissionService;
    }

    /// <summary>
    /// Builds a price quote from the request and the professional's service data without adding
    /// anything to the context here. Customer, service, location type, location references,
    /// quantity and schedule are checked in that order before any amount is computed.
    /// </summary>
    public async Task<BookingQuoteDto> CreateQuoteAsync(Guid customerId, CreateBookingQuoteRequest request, CancellationToken ct)
    {
        await EnsureCustomerExists(customerId, ct);

        var professionalService = await GetProfessionalService(request.ProfessionalId, request.ProfessionalServiceId, ct);
        var serviceName = await GetServicePublicNameAsync(professionalService.ServiceId, ct);
        ValidateLocationType(request.ServiceLocationType, professionalService);

        await ValidateLocationRefs(customerId, request.ProfessionalId, request.ServiceLocationType, request.CustomerAddressId, request.ProfessionalLocationId, ct);

        // Zero or negative quantities give 400. Because CreateBookingAsync always goes through
        // this method, its unit-price division can never be by zero.
        if (request.Quantity <= 0)
        {
            throw new AppException(StatusCodes.Status400BadRequest, "Quantity must be greater than zero.");
        }

        // The end is the start plus the service duration. For example, a 10:00 start with
        // DurationMin 90 gives 11:30. The schedule check receives this computed end, not one taken
        // from the request.
        var scheduledEnd = request.ScheduledStartUtc.AddMinutes(professionalService.DurationMin);
        await ValidateProfessionalSchedule(request.ProfessionalId, request.ScheduledStartUtc, scheduledEnd, ct);

        var currencyId = await GetProfessionalCurrencyId(request.ProfessionalId, ct);
        // Price times quantity, for example 25.00 × 2 = 50.00. The total below equals this
        // subtotal because the platform fee and discount are fixed at 0 and the discount has no
        // currency.
        var subtotal = professionalService.PriceAmount * request.Quantity;

        return new BookingQuoteDto
        {
            ProfessionalId = request.ProfessionalId,
            ProfessionalServiceId = request.ProfessionalServiceId,
            ServiceId = professionalService.ServiceId,
            ServiceName = serviceName,
            IsHomeService = professionalService.IsHomeService,
            IsInSalon = professionalService.IsInSalon,
            ServiceLocationType = request.ServiceLocationType,
            CustomerAddressId = request.CustomerAddressId,
            ProfessionalLocationId = request.ProfessionalLocationId,
            ScheduledStartUtc = request.ScheduledStartUtc,
            ScheduledEndUtc = scheduledEnd,
            Timezone = request.Timezone,
            Quantity = request.Quantity,
            SubtotalAmount = subtotal,
            SubtotalCurrencyId = currencyId,
            FeePlatformAmount = 0m,
            FeePlatformCurrencyId = currencyId,
            DiscountAmount = 0m,
            DiscountCurrencyId = null,
            TotalAmount = subtotal,
            TotalCurrencyId = currencyId
        };
    }

    /// <summary>
    /// Reuses CreateQuoteAsync so a booking passes exactly the checks and gets exactly the amounts
    /// a quote would. It then stores the booking, its item and its first history row. Start, end,
    /// timezone and amounts come from the quote; ids and location come straight from the request.
    /// </summary>
    public async Task<BookingDto> CreateBookingAsync(Guid customerId, CreateBookingRequest request, CancellationToken ct)
    {
        var quote = await CreateQuoteAsync(
            customerId,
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
            ct
        );
        // The professional's cancellation policy is copied as plain values onto the new booking's
        // fields at creation time.
        var policySnapshot = await GetProfessionalCancellationPolicySnapshotAsync(request.ProfessionalId, ct);

        // New bookings start in awaiting_confirmation. The base currency and base total mirror the
        // quote's total with an exchange rate of 1.
        var booking = new Booking
        {
            Id = Guid.NewGuid(),
            CountryId = await GetProfessionalCountryId(request.ProfessionalId, ct),
            CityId = await GetBookingCityId(request.ServiceLocationType, request.CustomerAddressId, request.ProfessionalLocationId, ct),
            CustomerId = customerId,
            ProfessionalId = request.ProfessionalId,
            ProfessionalServiceId = request.ProfessionalServiceId,
            Status = BookingStatus.awaiting_confirmation,
            ServiceLocationType = request.ServiceLocationType,
            CustomerAddressId = request.CustomerAddressId,
            ProfessionalLocationId = request.ProfessionalLocationId,
            ScheduledStartUtc = quote.ScheduledStartUtc,
            ScheduledEndUtc = quote.ScheduledEndUtc,
            Timezone = quote.Timezone,
            SubtotalAmount = quote.SubtotalAmount,
            SubtotalCurrencyId = quote.SubtotalCurrencyId,
            FeePlatformAmount = quote.FeePlatformAmount,
            FeePlatformCurrencyId = quote.FeePlatformCurrencyId,
            DiscountAmount = quote.DiscountAmount,
            DiscountCurrencyId = quote.DiscountCurrencyId,
            TotalAmount = quote.TotalAmount,
            TotalCurrencyId = quote.TotalCurrencyId,
            BaseCurrencyId = quote.TotalCurrencyId,
            BaseTotalAmount = quote.TotalAmount,
            CancellationPolicyFreeHours = policySnapshot.Hours,
            CancellationPolicyPenaltyType = policySnapshot.PenaltyType,
            CancellationPolicyPenaltyValue = policySnapshot.PenaltyValue,
            FxRateToBase = 1m,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // The unit price is derived back from the subtotal, for example 50.00 / 2 = 25.00, and the
        // item total equals the booking subtotal.
        var item = new BookingItem
        {
            BookingId = booking.Id,
            ProfessionalServiceId = request.ProfessionalServiceId,
            Quantity = quote.Quantity,
            UnitPriceAmount = quote.SubtotalAmount / quote.Quantity,
            UnitPriceCurrencyId = quote.SubtotalCurrencyId,
            TotalAmount = quote.SubtotalAmount
        };

        // OldStatus null marks the first entry in the booking's history, attributed to the
        // customer.
        var historyEntry = new BookingStatusHistory
        {
            BookingId = booking.Id,
            OldStatus = null,
            NewStatus = BookingStatus.awaiting_confirmation,
            ChangedBy = customerId,
            Reason = "booking_created",
            CreatedAt = DateTime.UtcNow
        };

        _db.Bookings.Add(booking);
        _db.BookingItems.Add(item);
        _db.BookingStatusHistories.Add(historyEntry);
        // All three rows are added before one save, so they are written together.
        await _db.SaveChangesAsync(ct);

        // Re-reads the booking so the returned DTO is built the same way as on any other read.
        return await GetByIdInternal(booking.Id, ct);
    }

    /// <summary>
    /// Loads the booking untracked and builds the quote at the current UTC time without saving.
    /// When isProfessional is true the requester must be the booking's professional, otherwise its
    /// customer. A missing booking gives 404 and a mismatch gives 403.
    /// </summary>
    public async Task<BookingCancellationQuoteDto> GetCancellationQuoteAsync(Guid bookingId, Guid requesterId, bool isProfessional, CancellationToken ct)
    {
        var booking = await _db.Bookings
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == bookingId, ct);

        if (booking is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Booking not found.");
        }

        if (isProfessional && booking.ProfessionalId != requesterId)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "No puedes acceder a esta reserva.");
        }

        if (!isProfessional && booking.CustomerId != requesterId)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "No puedes acceder a esta reserva.");
        }

        return await BuildCancellationQuoteAsync(booking, isProfessional, DateTime.UtcNow, ct);
    }

    /// <summary>
    /// Uses the same 404 and 403 checks as the cancellation quote, then passes the untracked
    /// booking and the limit to BuildReplacementOptionsAsync.
    /// </summary>
    public async Task<IReadOnlyList<BookingReplacementOptionDto>> GetReplacementOptionsAsync(Guid bookingId, Guid requesterId, bool isProfessional, int limit, CancellationToken ct)
    {
        var booking = await _db.Bookings
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == bookingId, ct);

        if (booking is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Booking not found.");
        }

        if (isProfessional && booking.ProfessionalId != requesterId)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "No puedes acceder a esta reserva.");
        }

        if (!isProfessional && booking.CustomerId != requesterId)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "No puedes acceder a esta reserva.");
        }

        return await BuildReplacementOptionsAsync(booking, limit, ct);
    }

    /// <summary>
    /// The admin variant keeps only the 404 check; there is no ownership check.
    /// </summary>
    public async Task<IReadOnlyList<BookingReplacementOptionDto>> GetReplacementOptionsAsAdminAsync(Guid bookingId, int limit, CancellationToken ct)
    {
        var booking = await _db.Bookings
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == bookingId, ct);

        if (booking is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Booking not found.");
        }

        return await BuildReplacementOptionsAsync(booking, limit, ct);
    }

    /// <summary>
    /// Narrows the shared list query to this customer's bookings; the request is passed through
    /// unchanged.
    /// </summary>
    public Task<AdminBookingListResponseDto> GetCustomerBookingsAsync(Guid customerId, BookingListQueryRequest request, CancellationToken ct)
    {
        return GetBookingsListAsync(query => query.Where(b => b.CustomerId == customerId), ct, request);
    }

    /// <summary>
    /// Same as the customer list, but filtered on ProfessionalId.
    /// </summary>
    public Task<AdminBookingListResponseDto> GetProfessionalBookingsAsync(Guid professionalId, BookingListQueryRequest request, CancellationToken ct)
    {
        return GetBookingsListAsync(query => query.Where(b => b.ProfessionalId == professionalId), ct, request);
    }

    /// <summary>
    /// Ownership is checked on the loaded DTO rather than on the entity, using the same role rule
    /// as the other read methods.
    /// </summary>
    public async Task<BookingDto> GetByIdAsync(Guid bookingId, Guid requesterId, bool isProfessional, CancellationToken ct)
    {
        var booking = await GetByIdInternal(bookingId, ct);

        if (isProfessional && booking.ProfessionalId != requesterId)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "No puedes acceder a esta reserva.");
        }

        if (!isProfessional && booking.CustomerId != requesterId)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "No puedes acceder a esta reserva.");
        }

        return booking;
    }

    /// <summary>
    /// Loads the booking tracked because its fields are edited and saved here. Checks run in this
    /// order: 404, ownership 403, IsStatusTransitionAllowed for this role, then the guard that
    /// refuses cancelling a completed booking.
    /// </summary>
    public async Task<BookingDto> UpdateStatusAsync(Guid bookingId, Guid actorId, bool isProfessional, UpdateBookingStatusRequest request, CancellationToken ct)
    {
        var booking = await _db.Bookings.FirstOrDefaultAsync(b => b.Id == bookingId, ct);
        if (booking is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Booking not found.");
        }

        if (isProfessional && booking.ProfessionalId != actorId)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "No puedes modificar esta reserva.");
        }

        if (!isProfessional && booking.CustomerId != actorId)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "No puedes modificar esta reserva.");
        }

        if (!IsStatusTransitionAllowed(booking.Status, request.NewStatus, isProfessional))
        {
            throw new AppException(StatusCodes.Status400BadRequest, "Transicion de estado no permitida.");
        }

        if (request.NewStatus == BookingStatus.cancelled && booking.Status == BookingStatus.completed)
        {
            throw new AppException(StatusCodes.Status400BadRequest, "No se puede cancelar una reserva completada.");
        }

        // Captured before the overwrite, because both the history row and the referral call need
        // the previous status.
        var oldStatus = booking.Status;
        booking.Status = request.NewStatus;
        booking.UpdatedAt = DateTime.UtcNow;
        var historyReason = request.Reason;

        // A cancellation records who cancelled and when. The penalty is priced at the same instant
        // now that is stored in CancelledAt.
        if (request.NewStatus == BookingStatus.cancelled)
        {
            var now = DateTime.UtcNow;
            booking.CancelledAt = now;
            booking.CancelledBy = actorId;
            booking.CancellationReason = request.Reason;

            var quote = await BuildCancellationQuoteAsync(booking, isProfessional, now, ct);
            booking.CancellationFeeAmount = quote.PenaltyAmount;
            // A currency is stored only when there is a fee; a zero penalty leaves the currency
            // null.
            booking.CancellationFeeCurrencyId = quote.PenaltyAmount > 0m ? quote.PenaltyCurrencyId : null;
            // The audit reason combines the caller's reason, the quote and the acting side, and it
            // replaces the plain reason in the history row.
            historyReason = BuildCancellationAuditReason(request.Reason, quote, isProfessional ? "professional" : "customer");
        }

        var history = new BookingStatusHistory
        {
            BookingId = booking.Id,
            OldStatus = oldStatus,
            NewStatus = request.NewStatus,
            ChangedBy = actorId,
            Reason = historyReason,
            CreatedAt = DateTime.UtcNow
        };

        _db.BookingStatusHistories.Add(history);
        // Awaited before SaveChangesAsync, so the referral service sees the booking already
        // holding the new status and cancellation fields while they are still unsaved.
        await _referralCommissionService.HandleBookingStatusTransitionAsync(booking, oldStatus, request.NewStatus, actorId, request.Reason, ct);
        await _db.SaveChangesAsync(ct);

        return await GetByIdInternal(booking.Id, ct);
    }

    public Task<BookingDto> GetByIdAsAdminAsync(Guid bookingId, CancellationToken ct)
    {
        return GetByIdInternal(bookingId, ct);
    }

    /// <summary>
    /// The admin path has no ownership or transition-rule check; the only refused change is
    /// cancelling a completed booking.
    /// </summary>
    public async Task<BookingDto> UpdateStatusAsAdminAsync(Guid bookingId, Guid actorId, UpdateBookingStatusRequest request, CancellationToken ct)
    {
        var booking = await _db.Bookings.FirstOrDefaultAsync(b => b.Id == bookingId, ct);
        if (booking is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Booking not found.");
        }

        var oldStatus = booking.Status;
        // Setting the current status again changes nothing: there is no history row, no referral
        // call and no save.
        if (oldStatus == request.NewStatus)
        {
            return await GetByIdInternal(booking.Id, ct);
        }

        if (request.NewStatus == BookingStatus.cancelled && booking.Status == BookingStatus.completed)
        {
            throw new AppException(StatusCodes.Status400BadRequest, "No se puede cancelar una reserva completada.");
        }

        booking.Status = request.NewStatus;
        booking.UpdatedAt = DateTime.UtcNow;
        var historyReason = request.Reason;

        if (request.NewStatus == BookingStatus.cancelled)
        {
            var now = DateTime.UtcNow;
            booking.CancelledAt = now;
            booking.CancelledBy = actorId;
            booking.CancellationReason = request.Reason;

            // The quote is built from the professional side and used only for the audit text. The
            // stored fee is zero with no currency for every admin cancellation.
            var quote = await BuildCancellationQuoteAsync(booking, true, now, ct);
            booking.CancellationFeeAmount = 0m;
            booking.CancellationFeeCurrencyId = null;
            historyReason = BuildCancellationAuditReason(request.Reason, quote, "admin");
        }

        _db.BookingStatusHistories.Add(new BookingStatusHistory
        {
            BookingId = booking.Id,
            OldStatus = oldStatus,
            NewStatus = request.NewStatus,
            ChangedBy = actorId,
            Reason = historyReason,
            CreatedAt = DateTime.UtcNow
        });

        await _referralCommissionService.HandleBookingStatusTransitionAsync(booking, oldStatus, request.NewStatus, actorId, request.Reason, ct);
        await _db.SaveChangesAsync(ct);
        return await GetByIdInternal(booking.Id, ct);
    }

    /// <summary>
    /// Moves a booking to a new start, and optionally a new location, and reprices it through
    /// CreateQuoteAsync under the booking's own customer id and saved quantity. The status stays
    /// unchanged.
    /// </summary>
    public async Task<BookingDto> RescheduleAsAdminAsync(Guid bookingId, Guid actorId, RescheduleBookingAsAdminRequest request, CancellationToken ct)
    {
        var booking = await _db.Bookings.FirstOrDefaultAsync(b => b.Id == bookingId, ct);
        if (booking is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Booking not found.");
        }

        var oldStatus = booking.Status;
        // Refuses completed and cancelled bookings, and any status that IsCancellationStatus
        // accepts.
        if (booking.Status is BookingStatus.completed or BookingStatus.cancelled || IsCancellationStatus(booking.Status))
        {
            throw new AppException(StatusCodes.Status400BadRequest, "No se puede reprogramar una reserva finalizada o cancelada.");
        }

        // CreateQuoteAsync needs a professional service id, so bookings without one cannot be
        // repriced.
        if (!booking.ProfessionalServiceId.HasValue)
        {
            throw new AppException(StatusCodes.Status400BadRequest, "La reserva no tiene professionalServiceId.");
        }

        var quantity = await GetBookingQuantityAsync(booking.Id, ct);
        // Each request field falls back to the stored value. The id that does not match the chosen
        // location type is cleared; for example, switching to professional_location sets
        // CustomerAddressId to null.
        var locationType = request.ServiceLocationType ?? booking.ServiceLocationType;
        var customerAddressId = locationType == ServiceLocationType.customer_address
            ? (request.CustomerAddressId ?? booking.CustomerAddressId)
            : null;
        var professionalLocationId = locationType == ServiceLocationType.professional_location
            ? (request.ProfessionalLocationId ?? booking.ProfessionalLocationId)
            : null;

        // The timezone is trimmed when given, otherwise the stored one is kept. If any check
        // inside CreateQuoteAsync throws, the booking is left unchanged because none of its fields
        // has been assigned yet.
        var quote = await CreateQuoteAsync(booking.CustomerId, new CreateBookingQuoteRequest
        {
            ProfessionalId = booking.ProfessionalId,
            ProfessionalServiceId = booking.ProfessionalServiceId.Value,
            ServiceLocationType = locationType,
            CustomerAddressId = customerAddressId,
            ProfessionalLocationId = professionalLocationId,
            ScheduledStartUtc = request.ScheduledStartUtc,
            Timezone = string.IsNullOrWhiteSpace(request.Timezone) ? booking.Timezone : request.Timezone.Trim(),
            Quantity = quantity
        }, ct);

        booking.ServiceLocationType = locationType;
        booking.CustomerAddressId = customerAddressId;
        booking.ProfessionalLocationId = professionalLocationId;
        booking.ScheduledStartUtc = quote.ScheduledStartUtc;
        booking.ScheduledEndUtc = quote.ScheduledEndUtc;
        booking.Timezone = quote.Timezone;
        booking.SubtotalAmount = quote.SubtotalAmount;
        booking.SubtotalCurrencyId = quote.SubtotalCurrencyId;
        booking.FeePlatformAmount = quote.FeePlatformAmount;
        booking.FeePlatformCurrencyId = quote.FeePlatformCurrencyId;
        booking.DiscountAmount = quote.DiscountAmount;
        booking.DiscountCurrencyId = quote.DiscountCurrencyId;
        booking.TotalAmount = quote.TotalAmount;
        booking.TotalCurrencyId = quote.TotalCurrencyId;
        booking.BaseCurrencyId = quote.TotalCurrencyId;
        booking.BaseTotalAmount = quote.TotalAmount;
        booking.FxRateToBase = 1m;
        // The city is recomputed because the location type or reference may have changed.
        booking.CityId = await GetBookingCityId(locationType, customerAddressId, professionalLocationId, ct);
        booking.UpdatedAt = DateTime.UtcNow;

        // The history row holds the same status in both columns, recording the reschedule as an
        // event. The reason defaults to admin_reschedule when blank.
        _db.BookingStatusHistories.Add(new BookingStatusHistory
        {
            BookingId = booking.Id,
            OldStatus = oldStatus,
            NewStatus = booking.Status,
            ChangedBy = actorId,
            Reason = string.IsNullOrWhiteSpace(request.Reason) ? "admin_reschedule" : request.Reason,
            CreatedAt = DateTime.UtcNow
        });

        await _referralCommissionService.HandleBookingStatusTransitionAsync(booking, oldStatus, booking.Status, actorId, request.Reason, ct);
        // Saved before the emails are sent, so an email failure still leaves the reschedule
        // stored.
        await _db.SaveChangesAsync(ct);

        // The message shows the new start in the "u" universal sortable format and appends the
        // reason only when one is given.
        await SendBookingAdminChangeEmailsAsync(
            booking.CustomerId,
            booking.ProfessionalId,
            "Reserva reprogramada",
            $"Tu reserva {booking.Id} fue reprogramada para {booking.ScheduledStartUtc:u}." +
            (string.IsNullOrWhiteSpace(request.Reason) ? string.Empty : $" Motivo: {request.Reason}"),
            ct
        );

        return await GetByIdInternal(booking.Id, ct);
    }

    /// <summary>
    /// Only the customer who owns the booking can reassign it: professionals and other customers
    /// get 403. Only pending, awaiting_confirmation and confirmed bookings qualify. The booking is
    /// read untracked just for these checks; the change is handed to ReassignAsAdminAsync with the
    /// reason defaulting to customer_reassign.
    /// </summary>
    public async Task<BookingDto> ReassignAsync(Guid bookingId, Guid actorId, bool isProfessional, ReassignBookingRequest request, CancellationToken ct)
    {
        var booking = await _db.Bookings.AsNoTracking().FirstOrDefaultAsync(b => b.Id == bookingId, ct);
        if (booking is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Booking not found.");
        }

        if (isProfessional)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "Solo el cliente puede reasignar su reserva.");
        }

        if (booking.CustomerId != actorId)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "No puedes modificar esta reserva.");
        }

        if (booking.Status is not (BookingStatus.pending or BookingStatus.awaiting_confirmation or BookingStatus.confirmed))
        {
            throw new AppException(StatusCodes.Status400BadRequest, "La reserva no está en un estado permitido para reasignación.");
        }

        return await ReassignAsAdminAsync(bookingId, actorId, new ReassignBookingAsAdminRequest
        {
            ProfessionalId = request.ProfessionalId,
            ProfessionalServiceId = request.ProfessionalServiceId,
            ScheduledStartUtc = request.ScheduledStartUtc,
            Timezone = request.Timezone,
            ServiceLocationType = request.ServiceLocationType,
            CustomerAddressId = request.CustomerAddressId,
            ProfessionalLocationId = request.ProfessionalLocationId,
            Reason = request.Reason ?? "customer_reassign"
        }, ct);
    }

    /// <summary>
    /// Runs the same checks as ReassignAsync but only returns a quote for the requested
    /// professional and service, saving nothing. Start, timezone and location fall back to the
    /// booking's values, and the quantity comes from the booking.
    /// </summary>
    public async Task<BookingQuoteDto> GetReassignQuoteAsync(Guid bookingId, Guid actorId, bool isProfessional, ReassignBookingRequest request, CancellationToken ct)
    {
        var booking = await _db.Bookings.AsNoTracking().FirstOrDefaultAsync(b => b.Id == bookingId, ct);
        if (booking is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Booking not found.");
        }

        if (isProfessional)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "Solo el cliente puede reasignar su reserva.");
        }

        if (booking.CustomerId != actorId)
        {
            throw new AppException(StatusCodes.Status403Forbidden, "No puedes modificar esta reserva.");
        }

        if (booking.Status is not (BookingStatus.pending or BookingStatus.awaiting_confirmation or BookingStatus.confirmed))
        {
            throw new AppException(StatusCodes.Status400BadRequest, "La reserva no está en un estado permitido para reasignación.");
        }

        var quantity = await GetBookingQuantityAsync(booking.Id, ct);
        var locationType = request.ServiceLocationType ?? booking.ServiceLocationType;
        var customerAddressId = locationType == ServiceLocationType.customer_address
            ? (request.CustomerAddressId ?? booking.CustomerAddressId)
            : null;
        var professionalLocationId = locationType == ServiceLocationType.professional_location
            ? (request.ProfessionalLocationId ?? booking.ProfessionalLocationId)
            : null;
        var scheduledStartUtc = request.ScheduledStartUtc ?? booking.ScheduledStartUtc;

        return await CreateQuoteAsync(booking.CustomerId, new CreateBookingQuoteRequest
        {
            ProfessionalId = request.ProfessionalId,
            ProfessionalServiceId = request.ProfessionalServiceId,
            ServiceLocationType = locationType,
            CustomerAddressId = customerAddressId,
            ProfessionalLocationId = professionalLocationId,
            ScheduledStartUtc = scheduledStartUtc,
            Timezone = string.IsNullOrWhiteSpace(request.Timezone) ? booking.Timezone : request.Timezone.Trim(),
            Quantity = quantity
        }, ct);
    }
}
