/*
 * Cancels bookings, runs the refund workflow and reports a booking's money totals, working on the
 * shared `_db` context. `CancelAsync` and the "request" refund action check who is acting, get a
 * quote from `BuildCancellationQuoteAsync`, change the booking status and write a status-history
 * row. The approve, reject and process actions are admin-only and act on the booking's newest
 * refund transaction. Each write path stages all its changes and calls the referral commission
 * handler before one `SaveChangesAsync`, so the handler sees the new status before anything is
 * saved. Reads go through `BuildFinancialSummaryAsync`, which counts only refunds whose status is
 * "processed".
 */
using Elvilia.Application.Bookings;
using Elvilia.Application.Bookings.DTOs;
using Elvilia.Application.Bookings.Requests;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Referrals;
using Elvilia.Application.Notifications;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Bookings;

public partial class BookingService : IBookingService
{
    /// <summary>
    /// Adds up `Quantity` over the booking's items. Casting to int? lets a booking with no items
    /// come back as null instead of failing, and any null, zero or negative total falls back to 1.
    /// For example, items of 2 and 3 give 5, and no items give 1.
    /// </summary>
    private async Task<int> GetBookingQuantityAsync(Guid bookingId, CancellationToken ct)
    {
        int? totalQty = await _db.BookingItems.AsNoTracking()
            .Where(i => i.BookingId == bookingId)
            .SumAsync(i => (int?)i.Quantity, ct);
        return totalQty is > 0 ? totalQty.Value : 1;
    }

    /// <summary>
    /// Looks up each user's email separately and sends the same subject and body to the customer
    /// first, then the professional, skipping a blank address. The catch swallows every exception,
    /// cancellation included. If the customer send throws, the professional's email is never
    /// attempted.
    /// </summary>
    private async Task SendBookingAdminChangeEmailsAsync(Guid customerId, Guid professionalId, string subject, string body, CancellationToken ct)
    {
        try
        {
            var customerEmail = await _db.Users.AsNoTracking()
                .Where(u => u.Id == customerId)
                .Select(u => u.Email)
                .FirstOrDefaultAsync(ct);

            if (!string.IsNullOrWhiteSpace(customerEmail))
            {
                await _emailSender.SendAsync(customerEmail, subject, body, ct);
            }

            var professionalEmail = await _db.Users.AsNoTracking()
                .Where(u => u.Id == professionalId)
                .Select(u => u.Email)
                .FirstOrDefaultAsync(ct);

            if (!string.IsNullOrWhiteSpace(professionalEmail))
            {
                await _emailSender.SendAsync(professionalEmail, subject, body, ct);
            }
        }
        catch
        {
            // Email sending errors should not block admin status updates.
        }
    }

    /// <summary>
    /// Cancels a booking for its customer, its professional or an admin. Booking, history, optional
    /// wallet credit and optional refund are all committed by the single save at the end.
    /// </summary>
    public async Task<BookingDto> CancelAsync(
        Guid bookingId,
        Guid actorId,
        bool isProfessional,
        bool isAdmin,
        CancelBookingRequest request,
        CancellationToken ct)
    {
        var booking = await _db.Bookings.FirstOrDefaultAsync(b => b.Id == bookingId, ct)
            ?? throw new AppException(StatusCodes.Status404NotFound, "Booking not found.");

        // Admins skip the ownership check. A professional must own the booking, and anyone else is
        // treated as the customer and must be its customer.
        if (!isAdmin)
        {
            if (isProfessional && booking.ProfessionalId != actorId)
                throw new AppException(StatusCodes.Status403Forbidden, "No puedes modificar esta reserva.");
            if (!isProfessional && booking.CustomerId != actorId)
                throw new AppException(StatusCodes.Status403Forbidden, "No puedes modificar esta reserva.");
        }

        if (booking.Status == BookingStatus.completed)
            throw new AppException(StatusCodes.Status400BadRequest, "No se puede cancelar una reserva completada.");
        // Any sign of an earlier cancellation blocks a second one: a set `CancelledAt`, plain
        // cancelled or refunded, or any per-actor cancelled status.
        if (booking.CancelledAt.HasValue || booking.Status is BookingStatus.cancelled or BookingStatus.refunded || IsCancellationStatus(booking.Status))
            throw new AppException(StatusCodes.Status400BadRequest, "La reserva ya está cancelada.");

        var oldStatus = booking.Status;
        var now = DateTime.UtcNow;
        var actorType = isAdmin ? "admin" : isProfessional ? "professional" : "customer";
        var nextStatus = isAdmin
            ? BookingStatus.cancelled_admin
            : isProfessional
                ? BookingStatus.cancelled_professional
                : BookingStatus.cancelled_customer;

        // Passes true when a professional or admin cancels, and false for a customer. The quote's
        // penalty and refund amounts are used below.
        var quote = await BuildCancellationQuoteAsync(booking, isProfessional || isAdmin, now, ct);

        // When a refund is requested, the status becomes refund_requested instead of the per-actor
        // cancelled status. `CancelledAt` and `CancellationActorType` are still set, which lets a
        // later rejection in `RefundAsync` restore the right cancelled status.
        booking.Status = request.RequestRefund ? BookingStatus.refund_requested : nextStatus;
        booking.CancelledAt = now;
        booking.CancelledBy = actorId;
        booking.CancellationActorType = actorType;
        booking.CancellationReason = request.Reason;
        booking.CancellationFeeAmount = quote.PenaltyAmount;
        // The fee currency is stored only when a penalty is actually charged, so a zero fee leaves
        // it null.
        booking.CancellationFeeCurrencyId = quote.PenaltyAmount > 0 ? quote.PenaltyCurrencyId : null;
        booking.UpdatedAt = now;

        _db.BookingStatusHistories.Add(new BookingStatusHistory
        {
            BookingId = booking.Id,
            OldStatus = oldStatus,
            NewStatus = booking.Status,
            ChangedBy = actorId,
            Reason = BuildCancellationAuditReason(request.Reason, quote, actorType),
            CreatedAt = now
        });

        // Compensation applies only when a professional cancels, not an admin. It uses the
        // professional's active policy with the latest `EffectiveFrom`, with ties broken by the
        // higher Id. If no policy is found or the value is not positive, nothing is credited.
        if (isProfessional && !isAdmin)
        {
            var comp = await _db.ProfessionalCancellationPolicyVersions.AsNoTracking()
                .Where(p => p.ProfessionalId == booking.ProfessionalId && p.IsActive)
                .OrderByDescending(p => p.EffectiveFrom)
                .ThenByDescending(p => p.Id)
                .Select(p => p.ProfessionalCancelCompensation)
                .FirstOrDefaultAsync(ct);

            if (comp > 0)
            {
                _db.WalletLedgers.Add(new WalletLedger
                {
                    UserId = booking.CustomerId,
                    BookingId = booking.Id,
                    EntryType = "credit",
                    SourceType = "professional_cancel_compensation",
                    Amount = comp,
                    CurrencyId = booking.TotalCurrencyId,
                    MetadataJson = "{\"auto\":true}",
                    CreatedAt = now
                });
            }
        }

        // A refund transaction is created only for a positive quoted refund. The booking still
        // moves to refund_requested even when the quote allows nothing.
        if (request.RequestRefund)
        {
            var refundAmount = quote.RefundAmount;
            if (refundAmount > 0)
            {
                _db.RefundTransactions.Add(new RefundTransaction
                {
                    BookingId = booking.Id,
                    Amount = refundAmount,
                    CurrencyId = booking.TotalCurrencyId,
                    Status = "pending",
                    Reason = request.Reason,
                    CreatedBy = actorId,
                    CreatedAt = now,
                    UpdatedAt = now
                });
            }
        }

        // Awaited before the save, with the old and new status, so commission handling runs
        // against the same unsaved changes.
        await _referralCommissionService.HandleBookingStatusTransitionAsync(booking, oldStatus, booking.Status, actorId, request.Reason, ct);

        await _db.SaveChangesAsync(ct);
        // Reloads the booking through the shared read path after saving.
        return await GetByIdInternal(booking.Id, ct);
    }

    /// <summary>
    /// Handles the refund actions "request", "approve", "reject" and "process". Any booking party
    /// may request a refund, but only an admin can take the other three actions.
    /// </summary>
    public async Task<BookingFinancialSummaryDto> RefundAsync(Guid bookingId, Guid actorId, bool isProfessional, bool isAdmin, BookingRefundRequest request, CancellationToken ct)
    {
        var booking = await _db.Bookings.FirstOrDefaultAsync(b => b.Id == bookingId, ct)
            ?? throw new AppException(StatusCodes.Status404NotFound, "Booking not found.");

        if (!isAdmin)
        {
            if (isProfessional && booking.ProfessionalId != actorId)
                throw new AppException(StatusCodes.Status403Forbidden, "No puedes operar esta reserva.");
            if (!isProfessional && booking.CustomerId != actorId)
                throw new AppException(StatusCodes.Status403Forbidden, "No puedes operar esta reserva.");
        }

        // A missing or blank action defaults to "request". Other values are trimmed and
        // lower-cased, so " Approve " matches "approve".
        var action = string.IsNullOrWhiteSpace(request.Action) ? "request" : request.Action.Trim().ToLowerInvariant();
        var now = DateTime.UtcNow;

        if (action == "request")
        {
            if (booking.Status is BookingStatus.refund_requested or BookingStatus.refunded)
                throw new AppException(StatusCodes.Status400BadRequest, "La reserva ya tiene un reembolso solicitado o procesado.");
            var quote = await BuildCancellationQuoteAsync(booking, isProfessional || isAdmin, now, ct);
            // The amount defaults to the quoted refund and may not exceed it. With a quote of 80,
            // a null amount gives 80, 50 is accepted, and 0 or 100 is rejected.
            var amount = request.Amount ?? quote.RefundAmount;
            if (amount <= 0)
                throw new AppException(StatusCodes.Status400BadRequest, "No hay monto reembolsable.");
            if (amount > quote.RefundAmount)
                throw new AppException(StatusCodes.Status400BadRequest, "El monto excede el monto reembolsable.");

            _db.RefundTransactions.Add(new RefundTransaction
            {
                BookingId = booking.Id,
                Amount = amount,
                CurrencyId = booking.TotalCurrencyId,
                Status = "pending",
                Reason = request.Reason,
                EvidenceUrl = request.EvidenceUrl,
                CreatedBy = actorId,
                CreatedAt = now,
                UpdatedAt = now
            });
            // The status before the request is recorded in history. A later reject reads that row
            // back to restore a booking that was never cancelled.
            var oldStatusReq = booking.Status;
            booking.Status = BookingStatus.refund_requested;
            booking.UpdatedAt = now;
            _db.BookingStatusHistories.Add(new BookingStatusHistory
            {
                BookingId = booking.Id,
                OldStatus = oldStatusReq,
                NewStatus = BookingStatus.refund_requested,
                ChangedBy = actorId,
                Reason = $"refund_requested:{request.Reason}",
                CreatedAt = now
            });
            await _referralCommissionService.HandleBookingStatusTransitionAsync(booking, oldStatusReq, booking.Status, actorId, request.Reason, ct);
            await _db.SaveChangesAsync(ct);
            return await BuildFinancialSummaryAsync(booking.Id, ct);
        }

        // This check comes after the request branch, so a non-admin can reach only "request".
        if (!isAdmin)
            throw new AppException(StatusCodes.Status403Forbidden, "Solo admin puede aprobar/rechazar/procesar reembolsos.");

        // The newest refund is loaded with tracking, so the edits below are saved by the final
        // `SaveChangesAsync`.
        var refund = await _db.RefundTransactions
            .Where(r => r.BookingId == bookingId)
            .OrderByDescending(r => r.CreatedAt)
            .FirstOrDefaultAsync(ct);
        if (refund == null) throw new AppException(StatusCodes.Status404NotFound, "No hay reembolso para esta reserva.");

        var oldStatus = booking.Status;

        switch (action)
        {
            // Approving changes only the refund row. The booking status stays the same, so the
            // referral handler is not called.
            case "approve":
                refund.Status = "approved";
                refund.ApprovedBy = actorId;
                refund.UpdatedAt = now;
                break;
            case "reject":
                refund.Status = "rejected";
                refund.ApprovedBy = actorId;
                refund.UpdatedAt = now;
                if (booking.Status == BookingStatus.refund_requested)
                {
                    // A booking that was never cancelled goes back to the status it had before the refund request.
                    var statusBeforeRequest = booking.CancelledAt.HasValue ? null : await _db.BookingStatusHistories
                        .Where(h => h.BookingId == booking.Id && h.NewStatus == BookingStatus.refund_requested)
                        .OrderByDescending(h => h.CreatedAt).Select(h => h.OldStatus).FirstOrDefaultAsync(ct);
                    // If the booking was cancelled, `statusBeforeRequest` is null and the status
                    // comes from the stored actor type. The same fallback applies when no matching
                    // history row exists.
                    booking.Status = statusBeforeRequest ?? ResolveCancelledStatusByActor(booking.CancellationActorType);
                    booking.UpdatedAt = now;
                }
                break;
            // Processing is allowed from either pending or approved, so the approve step can be
            // skipped.
            case "process":
                if (refund.Status is not "approved" and not "pending")
                    throw new AppException(StatusCodes.Status400BadRequest, "El reembolso debe estar pending o approved para procesar.");
                refund.Status = "processed";
                refund.ApprovedBy = actorId;
                refund.UpdatedAt = now;
                booking.Status = BookingStatus.refunded;
                booking.RefundedAt = now;
                // `RefundedAmount` adds up across processed refunds instead of being overwritten.
                // The currency comes from the refund being processed.
                booking.RefundedAmount += refund.Amount;
                booking.RefundedCurrencyId = refund.CurrencyId;
                booking.UpdatedAt = now;

                // Credits the customer's wallet with the refunded amount, and the metadata holds
                // the refund transaction id.
                _db.WalletLedgers.Add(new WalletLedger
                {
                    UserId = booking.CustomerId,
                    BookingId = booking.Id,
                    EntryType = "credit",
                    SourceType = "refund",
                    Amount = refund.Amount,
                    CurrencyId = refund.CurrencyId,
                    MetadataJson = $"{{\"refundTransactionId\":{refund.Id}}}",
                    CreatedAt = now
                });
                break;
            default:
                throw new AppException(StatusCodes.Status400BadRequest, "Accion de refund invalida. Usa request|approve|reject|process.");
        }

        // Referral handling runs only when the action actually changed the booking status, which
        // happens on reject or process.
        if (booking.Status != oldStatus)
        {
            await _referralCommissionService.HandleBookingStatusTransitionAsync(booking, oldStatus, booking.Status, actorId, request.Reason, ct);
        }

        await _db.SaveChangesAsync(ct);
        return await BuildFinancialSummaryAsync(booking.Id, ct);
    }

    /// <summary>
    /// Read-only access uses the same ownership rules as the write paths, then delegates to the
    /// shared summary builder.
    /// </summary>
    public async Task<BookingFinancialSummaryDto> GetFinancialSummaryAsync(Guid bookingId, Guid actorId, bool isProfessional, bool isAdmin, CancellationToken ct)
    {
        var booking = await _db.Bookings.AsNoTracking().FirstOrDefaultAsync(b => b.Id == bookingId, ct)
            ?? throw new AppException(StatusCodes.Status404NotFound, "Booking not found.");
        if (!isAdmin)
        {
            if (isProfessional && booking.ProfessionalId != actorId)
                throw new AppException(StatusCodes.Status403Forbidden, "No puedes acceder a esta reserva.");
            if (!isProfessional && booking.CustomerId != actorId)
                throw new AppException(StatusCodes.Status403Forbidden, "No puedes acceder a esta reserva.");
        }
        return await BuildFinancialSummaryAsync(bookingId, ct);
    }

    /// <summary>
    /// Reads the booking again without tracking. `FirstAsync` throws if the booking is missing, and
    /// every caller here has already loaded it.
    /// </summary>
    private async Task<BookingFinancialSummaryDto> BuildFinancialSummaryAsync(Guid bookingId, CancellationToken ct)
    {
        var booking = await _db.Bookings.AsNoTracking().FirstAsync(b => b.Id == bookingId, ct);
        var currencyCode = await _db.Currencies.AsNoTracking()
            .Where(c => c.Id == booking.TotalCurrencyId)
            .Select(c => c.Code)
            .FirstOrDefaultAsync(ct);

        // Refunds are sorted newest first, so the first entry supplies `LastRefundStatus`.
        var refunds = await _db.RefundTransactions.AsNoTracking()
            .Where(r => r.BookingId == bookingId)
            .OrderByDescending(r => r.CreatedAt)
            .Select(r => new RefundTransactionDto
            {
                Id = r.Id,
                Amount = r.Amount,
                CurrencyId = r.CurrencyId,
                Status = r.Status,
                Reason = r.Reason,
                EvidenceUrl = r.EvidenceUrl,
                CreatedBy = r.CreatedBy,
                ApprovedBy = r.ApprovedBy,
                CreatedAt = r.CreatedAt,
                UpdatedAt = r.UpdatedAt
            })
            .ToListAsync(ct);

        // Only processed refunds count toward the refunded and net amounts, while pending and
        // approved ones are still listed.
        var processedRefunds = refunds.Where(r => r.Status == "processed").Sum(r => r.Amount);

        // `NetAmount` is the total minus the cancellation fee minus processed refunds. For
        // example, 100 − 20 − 30 = 50.
        return new BookingFinancialSummaryDto
        {
            BookingId = bookingId,
            CurrencyCode = currencyCode,
            BookingTotalAmount = booking.TotalAmount,
            CancellationFeeAmount = booking.CancellationFeeAmount,
            RefundedAmount = processedRefunds,
            NetAmount = booking.TotalAmount - booking.CancellationFeeAmount - processedRefunds,
            BookingStatus = booking.Status.ToString(),
            LastRefundStatus = refunds.FirstOrDefault()?.Status,
            Refunds = refunds
        };
    }

    /// <summary>
    /// Covers the four per-actor cancelled statuses. The plain cancelled status is checked
    /// separately in `CancelAsync`.
    /// </summary>
    private static bool IsCancellationStatus(BookingStatus status)
    {
        return status is BookingStatus.cancelled_customer
            or BookingStatus.cancelled_professional
            or BookingStatus.cancelled_other
            or BookingStatus.cancelled_admin;
    }

    /// <summary>
    /// Counts completed, the per-actor cancelled statuses, refunded, refund_rejected and no_show as
    /// terminal. refund_requested and the plain cancelled status are not terminal.
    /// </summary>
    private static bool IsTerminalStatus(BookingStatus status)
    {
        return status is BookingStatus.completed
            or BookingStatus.cancelled_customer
            or BookingStatus.cancelled_professional
            or BookingStatus.cancelled_other
            or BookingStatus.cancelled_admin
            or BookingStatus.refunded
            or BookingStatus.refund_rejected
            or BookingStatus.no_show;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Admin " gives cancelled_admin. A null or
    /// unrecognised value falls back to cancelled_customer.
    /// </summary>
    private static BookingStatus ResolveCancelledStatusByActor(string? actorType)
    {
        return (actorType?.Trim().ToLowerInvariant()) switch
        {
            "professional" => BookingStatus.cancelled_professional,
            "admin" => BookingStatus.cancelled_admin,
            _ => BookingStatus.cancelled_customer
        };
    }

    /// <summary>
    /// Holds a location's Id, its professional and its address lines, and only the first address
    /// line defaults to an empty string.
    /// </summary>
    private sealed class ReplacementLocationInfo
    {
        public Guid ProfessionalId { get; set; }
        public long Id { get; set; }
        public string AddressLine1 { get; set; } = string.Empty;
        public string? AddressLine2 { get; set; }
    }
}
