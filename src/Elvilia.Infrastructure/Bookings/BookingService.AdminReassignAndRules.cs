/*
 * Handles admin reassignment of a booking and holds the shared booking rules for cancellation
 * pricing, availability, status parsing, status transitions and reference validation.
 * ReassignAsAdminAsync loads the booking and rejects finished or cancelled ones. It re-prices
 * through CreateQuoteAsync, taking each request value or falling back to the booking's current
 * one, then copies the quote onto the booking and its item and adds a history row. It then calls
 * the referral commission service, saves once and sends emails. The other helpers only read
 * through _db; most signal failure by throwing AppException with an HTTP-style status code.
 */
using Elvilia.Application.Bookings;
using Elvilia.Application.Bookings.DTOs;
using Elvilia.Application.Bookings.Requests;
using Elvilia.Application.Exceptions;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Bookings;

public partial class BookingService : IBookingService
{
    /// <summary>
    /// Replaces the professional, service, location and time of an existing booking and re-prices
    /// it. Quoting happens before the booking is touched, so a quote that throws leaves the tracked
    /// entity unchanged.
    /// </summary>
    public async Task<BookingDto> ReassignAsAdminAsync(
        Guid bookingId,
        Guid actorId,
        ReassignBookingAsAdminRequest request,
        CancellationToken ct)
    {
        Booking? booking = await _db.Bookings.FirstOrDefaultAsync(b => b.Id == bookingId, ct);
        if (booking is null)
        {
            throw new AppException(404, "Booking not found.");
        }

        BookingStatus oldStatus = booking.Status;
        // Completed and cancelled bookings are rejected, and so is any status that
        // IsCancellationStatus accepts.
        if (booking.Status is BookingStatus.completed or BookingStatus.cancelled || IsCancellationStatus(booking.Status))
        {
            throw new AppException(400, "No se puede reasignar una reserva finalizada o cancelada.");
        }

        // The existing quantity is reused, so a reassignment never changes how many units are
        // booked.
        int bookingQuantity = await GetBookingQuantityAsync(booking.Id, ct);
        // A location id that does not match the chosen type becomes null. Switching to
        // professional_location therefore clears CustomerAddressId on the booking.
        ServiceLocationType locationType = request.ServiceLocationType ?? booking.ServiceLocationType;
        long? customerAddressId = locationType == ServiceLocationType.customer_address
            ? request.CustomerAddressId ?? booking.CustomerAddressId
            : null;
        long? professionalLocationId = locationType == ServiceLocationType.professional_location
            ? request.ProfessionalLocationId ?? booking.ProfessionalLocationId
            : null;
        var scheduledStartUtc = request.ScheduledStartUtc ?? booking.ScheduledStartUtc;

        // The quote is built for the booking's own customer with the new professional and service,
        // so its result drives every amount copied below.
        var quote = await CreateQuoteAsync(
            booking.CustomerId,
            new CreateBookingQuoteRequest
            {
                ProfessionalId = request.ProfessionalId,
                ProfessionalServiceId = request.ProfessionalServiceId,
                ServiceLocationType = locationType,
                CustomerAddressId = customerAddressId,
                ProfessionalLocationId = professionalLocationId,
                ScheduledStartUtc = scheduledStartUtc,
                Timezone = string.IsNullOrWhiteSpace(request.Timezone) ? booking.Timezone : request.Timezone.Trim(),
                Quantity = bookingQuantity
            },
            ct);

        // The previous professional is kept before the overwrite so that they can be told
        // separately after saving.
        Guid oldProfessionalId = booking.ProfessionalId;
        booking.ProfessionalId = request.ProfessionalId;
        booking.ProfessionalServiceId = request.ProfessionalServiceId;
        // Country comes from the new professional's profile; a missing profile throws 404 here.
        booking.CountryId = await GetProfessionalCountryId(request.ProfessionalId, ct);
        // City is looked up from whichever location reference survived above and can be null.
        booking.CityId = await GetBookingCityId(
            locationType,
            customerAddressId,
            professionalLocationId,
            ct);
        booking.ServiceLocationType = locationType;
        booking.CustomerAddressId = customerAddressId;
        booking.ProfessionalLocationId = professionalLocationId;
        // Start, end and timezone are taken from the quote rather than from the request, so
        // whatever CreateQuoteAsync settled on is what gets stored.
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
        // The status becomes reassigned whatever it was before, e.g. confirmed or
        // awaiting_confirmation.
        booking.Status = BookingStatus.reassigned;
        // The base currency is set to the total's currency with a rate of 1, so BaseTotalAmount
        // always equals TotalAmount after a reassignment.
        booking.BaseCurrencyId = quote.TotalCurrencyId;
        booking.BaseTotalAmount = quote.TotalAmount;
        booking.FxRateToBase = 1m;
        booking.UpdatedAt = DateTime.UtcNow;

        // Only the first item found for the booking is updated; if there is none, no item is
        // changed.
        BookingItem? currentItem = await _db.BookingItems
            .FirstOrDefaultAsync(i => i.BookingId == booking.Id, ct);
        if (currentItem is not null)
        {
            currentItem.ProfessionalServiceId = request.ProfessionalServiceId;
            currentItem.Quantity = quote.Quantity;
            // Unit price is the subtotal spread over the quantity, e.g. 90 / 3 = 30. The quantity
            // must be non-zero here, because decimal division by zero throws.
            currentItem.UnitPriceAmount = quote.SubtotalAmount / quote.Quantity;
            currentItem.UnitPriceCurrencyId = quote.SubtotalCurrencyId;
            currentItem.TotalAmount = quote.SubtotalAmount;
        }

        // A blank request reason is stored as "admin_reassign" in the history row.
        _db.BookingStatusHistories.Add(new BookingStatusHistory
        {
            BookingId = booking.Id,
            OldStatus = oldStatus,
            NewStatus = booking.Status,
            ChangedBy = actorId,
            Reason = string.IsNullOrWhiteSpace(request.Reason) ? "admin_reassign" : request.Reason,
            CreatedAt = DateTime.UtcNow
        });

        // Runs before SaveChangesAsync and receives both the old status and the new reassigned
        // status.
        await _referralCommissionService.HandleBookingStatusTransitionAsync(
            booking,
            oldStatus,
            booking.Status,
            actorId,
            request.Reason,
            ct);

        // A single save persists the booking, the item and the history row together.
        await _db.SaveChangesAsync(ct);

        // Emails are sent only after the save succeeds. The reason is appended only when one was
        // given.
        await SendBookingAdminChangeEmailsAsync(
            booking.CustomerId,
            booking.ProfessionalId,
            "Reserva reasignada",
            $"Tu reserva {booking.Id} fue reasignada a un nuevo profesional para {booking.ScheduledStartUtc:u}." +
            (string.IsNullOrWhiteSpace(request.Reason) ? string.Empty : " Motivo: " + request.Reason),
            ct);

        // The old professional is notified only when the professional actually changed; a
        // time-only change sends just the first email.
        if (oldProfessionalId != booking.ProfessionalId)
        {
            await SendBookingAdminChangeEmailsAsync(
                booking.CustomerId,
                oldProfessionalId,
                "Reserva reasignada",
                $"La reserva {booking.Id} ya no esta asignada a tu agenda.",
                ct);
        }

        // Re-reads the booking so the returned DTO reflects the saved state.
        return await GetByIdInternal(booking.Id, ct);
    }

    /// <summary>
    /// Computes penalty and refund for cancelling a booking at nowUtc. It prefers the policy stored
    /// on the booking and falls back to the professional's current policy only when the stored one
    /// is entirely empty.
    /// </summary>
    private async Task<BookingCancellationQuoteDto> BuildCancellationQuoteAsync(
        Booking booking,
        bool isProfessional,
        DateTime nowUtc,
        CancellationToken ct)
    {
        int freeCancellationHours = booking.CancellationPolicyFreeHours;
        string penaltyType = NormalizePenaltyType(booking.CancellationPolicyPenaltyType);
        decimal penaltyValue = Math.Max(0m, booking.CancellationPolicyPenaltyValue);

        // The raw type is tested here because penaltyType has already been normalized to "percent"
        // when blank. Zero hours, zero value and a blank type together mean no policy was stored.
        if (freeCancellationHours == 0 && penaltyValue == 0m && string.IsNullOrWhiteSpace(booking.CancellationPolicyPenaltyType))
        {
            (freeCancellationHours, penaltyType, penaltyValue) =
                await GetProfessionalCancellationPolicySnapshotAsync(booking.ProfessionalId, ct);
        }

        // A percentage above 100 is capped, so a customer never loses more than the total.
        if (penaltyType == "percent" && penaltyValue > 100m)
        {
            penaltyValue = 100m;
        }

        // Professionals always cancel for free. A customer is free when the hours left until the
        // start are at least the window: with a 24-hour window, 30 hours ahead is free and 10
        // hours ahead is not. Once the start has passed, the hours are negative, so even a zero
        // window is not free.
        bool isFreeCancellation =
            isProfessional ||
            (booking.ScheduledStartUtc - nowUtc).TotalHours >= freeCancellationHours;
        decimal penaltyAmount = 0m;

        if (!isProfessional && !isFreeCancellation)
        {
            // A fixed penalty is used as is. A percent penalty is rounded to cents away from zero,
            // e.g. 10% of 45.25 = 4.525 becomes 4.53.
            penaltyAmount = penaltyType == "fixed"
                ? penaltyValue
                : Math.Round(booking.TotalAmount * (penaltyValue / 100m), 2, MidpointRounding.AwayFromZero);

            if (penaltyAmount < 0m)
            {
                penaltyAmount = 0m;
            }

            // The penalty is clamped into the range from 0 to the total, so a fixed penalty of 120
            // on a total of 100 becomes 100.
            if (penaltyAmount > booking.TotalAmount)
            {
                penaltyAmount = booking.TotalAmount;
            }
        }

        // The refund is whatever the penalty leaves, e.g. 45.25 - 4.53 = 40.72. Both amounts use
        // the booking's total currency.
        decimal refundAmount = booking.TotalAmount - penaltyAmount;
        if (refundAmount < 0m)
        {
            refundAmount = 0m;
        }

        return new BookingCancellationQuoteDto
        {
            BookingId = booking.Id,
            CustomerId = booking.CustomerId,
            ProfessionalId = booking.ProfessionalId,
            ScheduledStartUtc = booking.ScheduledStartUtc,
            RequestedAtUtc = nowUtc,
            IsFreeCancellation = isFreeCancellation,
            FreeCancellationHours = freeCancellationHours,
            LateCancellationPenaltyType = penaltyType,
            LateCancellationPenaltyValue = penaltyValue,
            PenaltyAmount = penaltyAmount,
            PenaltyCurrencyId = booking.TotalCurrencyId,
            RefundAmount = refundAmount,
            RefundCurrencyId = booking.TotalCurrencyId
        };
    }

    /// <summary>
    /// Maps "amount" to "fixed" and any unknown or blank value to "percent", ignoring case and
    /// spaces, so " Fixed " becomes "fixed".
    /// </summary>
    private static string NormalizePenaltyType(string? value)
    {
        string candidate = (value ?? string.Empty).Trim().ToLowerInvariant();
        return candidate is "fixed" or "percent" ? candidate : candidate == "amount" ? "fixed" : "percent";
    }

    /// <summary>
    /// Builds a single semicolon-separated key=value string for audit records. Numbers use at most
    /// two decimals in the current culture's format, and a blank reason becomes "n/a".
    /// </summary>
    private static string BuildCancellationAuditReason(
        string? baseReason,
        BookingCancellationQuoteDto quote,
        string actorType)
    {
        string normalizedReason = string.IsNullOrWhiteSpace(baseReason)
            ? "n/a"
            : baseReason.Trim();

        return
            $"cancelled_by={actorType}; free_window_hours={quote.FreeCancellationHours}; is_free={quote.IsFreeCancellation}; " +
            $"penalty_type={quote.LateCancellationPenaltyType}; penalty_value={quote.LateCancellationPenaltyValue:0.##}; " +
            $"penalty_amount={quote.PenaltyAmount:0.##}; refund_amount={quote.RefundAmount:0.##}; reason={normalizedReason}";
    }

    /// <summary>
    /// Returns false instead of throwing. Unlike ValidateProfessionalSchedule, it also treats
    /// overlapping active bookings as conflicts.
    /// </summary>
    private async Task<bool> IsProfessionalAvailableAsync(
        Guid professionalId,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken ct)
    {
        // Overlap is strict on both ends, so a block ending at 10:00 does not clash with a request
        // starting at 10:00.
        bool hasUnavailability = await _db.ProfessionalUnavailabilities
            .AsNoTracking()
            .AnyAsync(u => u.ProfessionalId == professionalId &&
                           u.EndUtc > startUtc && u.StartUtc < endUtc, ct);
        if (hasUnavailability)
        {
            return false;
        }

        // Only awaiting_confirmation, confirmed and in_progress bookings block the slot.
        // Reassigned, completed and cancelled ones do not, and neither do bookings without an end
        // time.
        var hasBooked = await _db.Bookings
            .AsNoTracking()
            .AnyAsync(b => b.ProfessionalId == professionalId &&
                           (b.Status == BookingStatus.awaiting_confirmation ||
                            b.Status == BookingStatus.confirmed ||
                            b.Status == BookingStatus.in_progress) &&
                           b.ScheduledEndUtc.HasValue &&
                           b.ScheduledStartUtc < endUtc && b.ScheduledEndUtc.Value > startUtc, ct);
        if (hasBooked)
        {
            return false;
        }

        // The weekday is taken from the UTC start cast to short (Sunday is 0), and slot times are
        // added to the UTC date.
        var day = (short)startUtc.DayOfWeek;
        var schedules = await _db.ProfessionalSchedules
            .AsNoTracking()
            .Where(s => s.ProfessionalId == professionalId && s.DayOfWeek == day && s.IsActive)
            .ToListAsync(ct);

        // A professional with no active schedule on that weekday counts as available all day.
        if (schedules.Count == 0)
        {
            return true;
        }

        // The request must fit inside a single slot. With a 09:00–13:00 slot, 12:30–13:30 fails
        // even if another slot starts at 13:00.
        return schedules.Any(s =>
        {
            DateTime slotStart = startUtc.Date.Add(s.StartTime);
            DateTime slotEnd = startUtc.Date.Add(s.EndTime);
            return startUtc >= slotStart && endUtc <= slotEnd;
        });
    }

    /// <summary>
    /// First tries an ordinary case-insensitive parse, which also accepts numeric strings. It then
    /// compares the input, stripped of underscores, dashes and spaces, against the enum names
    /// without underscores, so "In Progress" matches in_progress.
    /// </summary>
    private static bool TryParseBookingStatus(string input, out BookingStatus status)
    {
        if (Enum.TryParse(input, true, out status))
        {
            return true;
        }

        string normalized = input
            .Replace("_", string.Empty)
            .Replace("-", string.Empty)
            .Replace(" ", string.Empty)
            .Trim();

        string[] names = Enum.GetNames(typeof(BookingStatus));
        foreach (string name in names)
        {
            if (string.Equals(name.Replace("_", string.Empty), normalized, StringComparison.OrdinalIgnoreCase))
            {
                status = Enum.Parse<BookingStatus>(name, true);
                return true;
            }
        }

        // On failure the out value is awaiting_confirmation, but callers must rely on the false
        // result.
        status = BookingStatus.awaiting_confirmation;
        return false;
    }

    /// <summary>
    /// Keeping the same status is always allowed. Professionals move awaiting_confirmation →
    /// confirmed → in_progress → completed and may cancel before in_progress; others may only
    /// cancel from awaiting_confirmation or confirmed. No path leaves reassigned except to itself.
    /// </summary>
    private static bool IsStatusTransitionAllowed(BookingStatus current, BookingStatus next, bool isProfessional)
    {
        if (current == next)
        {
            return true;
        }

        if (isProfessional)
        {
            return current switch
            {
                BookingStatus.awaiting_confirmation => next is BookingStatus.confirmed or BookingStatus.cancelled,
                BookingStatus.confirmed => next is BookingStatus.in_progress or BookingStatus.cancelled,
                BookingStatus.in_progress => next is BookingStatus.completed,
                _ => false
            };
        }

        return current switch
        {
            BookingStatus.awaiting_confirmation => next is BookingStatus.cancelled,
            BookingStatus.confirmed => next is BookingStatus.cancelled,
            _ => false
        };
    }

    /// <summary>
    /// A customer is identified by a CustomerProfile whose UserId matches; anything else is 404.
    /// </summary>
    private async Task EnsureCustomerExists(Guid customerId, CancellationToken ct)
    {
        bool exists = await _db.CustomerProfiles
            .AsNoTracking()
            .AnyAsync(c => c.UserId == customerId, ct);

        if (!exists)
        {
            throw new AppException(404, "Customer not found.");
        }
    }

    /// <summary>
    /// The service must belong to the given professional and be active; an inactive service is
    /// reported as not found.
    /// </summary>
    private async Task<ProfessionalService> GetProfessionalService(Guid professionalId, long professionalServiceId, CancellationToken ct)
    {
        ProfessionalService? service = await _db.ProfessionalServices
            .AsNoTracking()
            .FirstOrDefaultAsync(
                ps => ps.Id == professionalServiceId && ps.ProfessionalId == professionalId && ps.IsActive, ct);

        if (service is null)
        {
            throw new AppException(404, "Professional service not found.");
        }

        return service;
    }

    /// <summary>
    /// Home visits need IsHomeService and salon visits need IsInSalon; any other location type
    /// passes unchecked.
    /// </summary>
    private static void ValidateLocationType(ServiceLocationType locationType, ProfessionalService service)
    {
        if (locationType == ServiceLocationType.customer_address && !service.IsHomeService)
        {
            throw new AppException(400, "El servicio no está disponible a domicilio.");
        }

        if (locationType == ServiceLocationType.professional_location && !service.IsInSalon)
        {
            throw new AppException(400, "El servicio no está disponible en salón.");
        }
    }

    /// <summary>
    /// An address must belong to the customer, and a location must belong to the professional and
    /// be active. A missing id gives 400 and an unmatched one gives 404.
    /// </summary>
    private async Task ValidateLocationRefs(
        Guid customerId,
        Guid professionalId,
        ServiceLocationType locationType,
        long? customerAddressId,
        long? professionalLocationId,
        CancellationToken ct)
    {
        if (locationType == ServiceLocationType.customer_address)
        {
            if (!customerAddressId.HasValue)
            {
                throw new AppException(400, "CustomerAddressId es requerido para servicio a domicilio.");
            }

            bool addressOk = await _db.UserAddresses
                .AsNoTracking()
                .AnyAsync(a => a.Id == customerAddressId.Value && a.UserId == customerId, ct);

            if (!addressOk)
            {
                throw new AppException(404, "Dirección del cliente no encontrada.");
            }
        }

        if (locationType == ServiceLocationType.professional_location)
        {
            if (!professionalLocationId.HasValue)
            {
                throw new AppException(400, "ProfessionalLocationId es requerido para servicio en salón.");
            }

            bool locationOk = await _db.ProfessionalLocations
                .AsNoTracking()
                .AnyAsync(l => l.Id == professionalLocationId.Value && l.ProfessionalId == professionalId && l.IsActive, ct);

            if (!locationOk)
            {
                throw new AppException(404, "Sucursal no encontrada.");
            }
        }
    }

    /// <summary>
    /// Same unavailability and weekly-slot rules as IsProfessionalAvailableAsync, but it throws 409
    /// and does not look at existing bookings.
    /// </summary>
    private async Task ValidateProfessionalSchedule(Guid professionalId, DateTime startUtc, DateTime endUtc, CancellationToken ct)
    {
        bool hasUnavailability = await _db.ProfessionalUnavailabilities
            .AsNoTracking()
            .AnyAsync(u => u.ProfessionalId == professionalId &&
                           u.EndUtc > startUtc && u.StartUtc < endUtc, ct);

        if (hasUnavailability)
        {
            throw new AppException(409, "El profesional no está disponible en el horario solicitado.");
        }

        var day = (short)startUtc.DayOfWeek;
        var schedules = await _db.ProfessionalSchedules
            .AsNoTracking()
            .Where(s => s.ProfessionalId == professionalId && s.DayOfWeek == day && s.IsActive)
            .ToListAsync(ct);

        if (schedules.Count == 0)
        {
            return;
        }

        bool fitsSchedule = schedules.Any(s =>
        {
            DateTime slotStart = startUtc.Date.Add(s.StartTime);
            DateTime slotEnd = startUtc.Date.Add(s.EndTime);
            return startUtc >= slotStart && endUtc <= slotEnd;
        });

        if (!fitsSchedule)
        {
            throw new AppException(409, "El horario solicitado está fuera de disponibilidad.");
        }
    }

    /// <summary>
    /// FirstOrDefaultAsync yields 0 when no profile exists, so 0 is treated as missing and throws
    /// 404.
    /// </summary>
    private async Task<int> GetProfessionalCurrencyId(Guid professionalId, CancellationToken ct)
    {
        var currencyId = await _db.ProfessionalProfiles
            .AsNoTracking()
            .Where(p => p.UserId == professionalId)
            .Select(p => p.DefaultCurrencyId)
            .FirstOrDefaultAsync(ct);

        if (currencyId == 0)
        {
            throw new AppException(404, "Moneda del profesional no encontrada.");
        }

        return currencyId;
    }

    /// <summary>
    /// As with the currency, a missing profile surfaces as 0 and throws 404.
    /// </summary>
    private async Task<int> GetProfessionalCountryId(Guid professionalId, CancellationToken ct)
    {
        var countryId = await _db.ProfessionalProfiles
            .AsNoTracking()
            .Where(p => p.UserId == professionalId)
            .Select(p => p.CountryId)
            .FirstOrDefaultAsync(ct);

        if (countryId == 0)
        {
            throw new AppException(404, "País del profesional no encontrado.");
        }

        return countryId;
    }

    /// <summary>
    /// Neither lookup filters by owner or IsActive. The result is null when the type and id do not
    /// pair up.
    /// </summary>
    private async Task<int?> GetBookingCityId(
        ServiceLocationType locationType,
        long? customerAddressId,
        long? professionalLocationId,
        CancellationToken ct)
    {
        if (locationType == ServiceLocationType.customer_address && customerAddressId.HasValue)
        {
            return await _db.UserAddresses
                .AsNoTracking()
                .Where(a => a.Id == customerAddressId.Value)
                .Select(a => a.CityId)
                .FirstOrDefaultAsync(ct);
        }

        if (locationType == ServiceLocationType.professional_location && professionalLocationId.HasValue)
        {
            return await _db.ProfessionalLocations
                .AsNoTracking()
                .Where(l => l.Id == professionalLocationId.Value)
                .Select(l => l.CityId)
                .FirstOrDefaultAsync(ct);
        }

        return null;
    }
}
