/*
 * Records users' reports of offline bank transfers as pending requests, lists them for the
 * reporting user and for an admin inbox, and lets an admin approve or reject each pending request
 * once. CreateAsync checks the type, amount, currency and booking access before it saves a
 * "pending" row. When an admin approves a request, ReviewAsync credits a wallet top-up to the
 * ledger, or records an approved payment transaction for a booking payment and links its id back
 * to the request. Every method returns DTOs built by ToDtoAsync, which adds the user's name and
 * email, the currency code and a read URL for the evidence.
 */
using System.Text.Json;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Elvilia.Application.Payments;
using Elvilia.Application.Payments.DTOs;
using Elvilia.Application.Payments.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Payments;

public class OfflinePaymentService : IOfflinePaymentService
{
    /// <summary>
    /// Only these two request types are accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "wallet_topup",
        "booking_payment"
    };

    private readonly AppDbContext _db;
    private readonly IFileStorageService _fileStorage;

    public OfflinePaymentService(AppDbContext db, IFileStorageService fileStorage)
    {
        _db = db;
        _fileStorage = fileStorage;
    }

    public async Task<OfflinePaymentRequestDto> CreateAsync(Guid userId, CreateOfflinePaymentRequest request, CancellationToken ct)
    {
        // A missing or blank type becomes wallet_topup, so leaving the type out never fails this
        // check.
        var type = NormalizeType(request.RequestType);
        if (!AllowedTypes.Contains(type))
        {
            throw new AppException(400, "requestType invalido. Usa wallet_topup o booking_payment.");
        }

        if (request.Amount <= 0)
        {
            throw new AppException(400, "El monto debe ser mayor a cero.");
        }

        var hasCurrency = await _db.Currencies.AsNoTracking()
            .AnyAsync(c => c.Id == request.CurrencyId, ct);
        if (!hasCurrency)
        {
            throw new AppException(400, "Moneda invalida.");
        }

        // Only booking_payment requires a booking, but a wallet_topup that carries a bookingId is
        // still checked below.
        if (type == "booking_payment" && !request.BookingId.HasValue)
        {
            throw new AppException(400, "bookingId invalido en solicitud booking_payment.");
        }

        // Any booking that is supplied must exist (404) and must list the caller as its customer
        // or professional (403).
        if (request.BookingId.HasValue)
        {
            var booking = await _db.Bookings.AsNoTracking()
                .FirstOrDefaultAsync(b => b.Id == request.BookingId.Value, ct);
            if (booking == null)
            {
                throw new AppException(404, "Booking not found.");
            }

            if (booking.CustomerId != userId && booking.ProfessionalId != userId)
            {
                throw new AppException(403, "No puedes reportar pago para esta reserva.");
            }
        }

        var now = DateTime.UtcNow;
        // A new request always starts as pending on the offline_transfer channel, and Clean turns
        // blank optional text into null.
        var entity = new OfflinePaymentRequest
        {
            UserId = userId,
            BookingId = request.BookingId,
            RequestType = type,
            Amount = request.Amount,
            CurrencyId = request.CurrencyId,
            Status = "pending",
            SourceChannel = "offline_transfer",
            TransferReference = Clean(request.TransferReference),
            BankName = Clean(request.BankName),
            TransferredAt = request.TransferredAt,
            EvidenceUrl = Clean(request.EvidenceUrl),
            Notes = Clean(request.Notes),
            CreatedAt = now,
            UpdatedAt = now
        };

        _db.OfflinePaymentRequests.Add(entity);
        await _db.SaveChangesAsync(ct);

        return await ToDtoAsync(entity, ct);
    }

    public async Task<PagedOfflinePaymentRequestsDto> GetMyAsync(Guid userId, string status, int page, int pageSize, CancellationToken ct)
    {
        // Out-of-range paging is clamped rather than rejected: page 0 becomes 1, pageSize 0
        // becomes 20 and 500 becomes 100. For example, page 3 with pageSize 20 skips 40 rows.
        if (page < 1) page = 1;
        if (pageSize < 1) pageSize = 20;
        if (pageSize > 100) pageSize = 100;

        var query = _db.OfflinePaymentRequests.AsNoTracking()
            .Where(x => x.UserId == userId);

        // The status filter is trimmed and lowercased, then matched exactly, which fits the
        // lowercase statuses this class stores.
        if (!string.IsNullOrWhiteSpace(status))
        {
            var normalized = status.Trim().ToLowerInvariant();
            query = query.Where(x => x.Status == normalized);
        }

        // Total counts every matching row before paging, so it can be larger than the number of
        // items returned.
        var total = await query.CountAsync(ct);
        var rows = await query
            .OrderByDescending(x => x.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        var items = new List<OfflinePaymentRequestDto>(rows.Count);
        // DTOs are built one at a time, and each one runs its own user and currency queries plus a
        // storage call.
        foreach (var row in rows)
        {
            items.Add(await ToDtoAsync(row, ct));
        }

        return new PagedOfflinePaymentRequestsDto
        {
            Page = page,
            PageSize = pageSize,
            Total = total,
            Items = items
        };
    }

    /// <summary>
    /// Works like GetMyAsync with no user filter and an optional request-type filter.
    /// </summary>
    public async Task<PagedOfflinePaymentRequestsDto> GetAdminInboxAsync(string status, string requestType, int page, int pageSize, CancellationToken ct)
    {
        if (page < 1) page = 1;
        if (pageSize < 1) pageSize = 20;
        if (pageSize > 100) pageSize = 100;

        var query = _db.OfflinePaymentRequests.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(status))
        {
            var normalized = status.Trim().ToLowerInvariant();
            query = query.Where(x => x.Status == normalized);
        }

        if (!string.IsNullOrWhiteSpace(requestType))
        {
            // A blank type is skipped by the guard above, so here NormalizeType only trims and
            // lowercases, and the wallet_topup default never applies.
            var normalizedType = NormalizeType(requestType);
            query = query.Where(x => x.RequestType == normalizedType);
        }

        var total = await query.CountAsync(ct);
        var rows = await query
            .OrderByDescending(x => x.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        var items = new List<OfflinePaymentRequestDto>(rows.Count);
        foreach (var row in rows)
        {
            items.Add(await ToDtoAsync(row, ct));
        }

        return new PagedOfflinePaymentRequestsDto
        {
            Page = page,
            PageSize = pageSize,
            Total = total,
            Items = items
        };
    }

    public async Task<OfflinePaymentRequestDto> ReviewAsync(long id, Guid adminId, ReviewOfflinePaymentRequest request, CancellationToken ct)
    {
        // The entity is tracked, so the field changes below are saved by SaveChangesAsync.
        var entity = await _db.OfflinePaymentRequests.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity == null)
        {
            throw new AppException(404, "Solicitud de pago no encontrada.");
        }

        // A request that is already approved or rejected cannot be reviewed again, which stops a
        // second credit or payment for the same transfer.
        if (!string.Equals(entity.Status, "pending", StringComparison.OrdinalIgnoreCase))
        {
            throw new AppException(400, "La solicitud ya fue revisada.");
        }

        // A null action is treated as empty and is rejected as invalid.
        var action = (request.Action ?? string.Empty).Trim().ToLowerInvariant();
        if (action != "approve" && action != "reject")
        {
            throw new AppException(400, "Accion invalida. Usa approve o reject.");
        }

        // The reviewer, time and notes are recorded for both approval and rejection.
        var now = DateTime.UtcNow;
        entity.ReviewedBy = adminId;
        entity.ReviewedAt = now;
        entity.AdminNotes = Clean(request.AdminNotes);
        entity.UpdatedAt = now;

        if (action == "approve")
        {
            entity.Status = "approved";
            // The side effects are staged before the final save, so a wallet credit and the status
            // change are written together.
            await ApplyApprovalSideEffectsAsync(entity, ct);
        }
        else
        {
            entity.Status = "rejected";
        }

        await _db.SaveChangesAsync(ct);

        return await ToDtoAsync(entity, ct);
    }

    private async Task ApplyApprovalSideEffectsAsync(OfflinePaymentRequest entity, CancellationToken ct)
    {
        // The credit goes to the user who reported the transfer, using the request's amount and
        // currency, and keeps any booking id.
        if (string.Equals(entity.RequestType, "wallet_topup", StringComparison.OrdinalIgnoreCase))
        {
            _db.WalletLedgers.Add(new WalletLedger
            {
                UserId = entity.UserId,
                BookingId = entity.BookingId,
                EntryType = "credit",
                SourceType = "offline_topup",
                Amount = entity.Amount,
                CurrencyId = entity.CurrencyId,
                MetadataJson = BuildMetadata(entity),
                CreatedAt = DateTime.UtcNow
            });
            return;
        }

        if (string.Equals(entity.RequestType, "booking_payment", StringComparison.OrdinalIgnoreCase))
        {
            // The booking is checked again at approval, because it may have been removed since the
            // request was created.
            if (!entity.BookingId.HasValue)
            {
                throw new AppException(400, "bookingId invalido en solicitud booking_payment.");
            }

            var booking = await _db.Bookings.FirstOrDefaultAsync(b => b.Id == entity.BookingId.Value, ct);
            if (booking == null)
            {
                throw new AppException(404, "Booking asociado no encontrado.");
            }

            // The customer and professional are copied from the booking, not from the user who
            // reported the payment.
            var payment = new PaymentTransaction
            {
                BookingId = booking.Id,
                CustomerId = booking.CustomerId,
                ProfessionalId = booking.ProfessionalId,
                Amount = entity.Amount,
                CurrencyId = entity.CurrencyId,
                Status = "approved",
                Provider = "offline_transfer",
                ProviderReference = entity.TransferReference,
                EvidenceUrl = entity.EvidenceUrl,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            _db.PaymentTransactions.Add(payment);
            // This early save gives the payment its Id for the link below. It also writes the
            // tracked changes to the request that are already pending, and the final save in
            // ReviewAsync then stores PaymentTransactionId.
            await _db.SaveChangesAsync(ct);

            entity.PaymentTransactionId = payment.Id;
        }
    }

    private async Task<OfflinePaymentRequestDto> ToDtoAsync(OfflinePaymentRequest entity, CancellationToken ct)
    {
        var user = await _db.Users.AsNoTracking()
            .Where(u => u.Id == entity.UserId)
            .Select(u => new
            {
                u.FullName,
                u.FirstName,
                u.LastName,
                u.Email
            })
            .FirstOrDefaultAsync(ct);

        // The name falls back from FullName to the non-blank parts of the first and last names
        // joined by a space. A user with only a first name gets just that name, and a user with no
        // name parts, or no user row, gets null.
        var userName = user?.FullName;
        if (string.IsNullOrWhiteSpace(userName))
        {
            userName = string.Join(" ", new[] { user?.FirstName, user?.LastName }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        }

        // The currency code is null if the currency row no longer exists.
        var currencyCode = await _db.Currencies.AsNoTracking()
            .Where(c => c.Id == entity.CurrencyId)
            .Select(c => c.Code)
            .FirstOrDefaultAsync(ct);

        var dto = new OfflinePaymentRequestDto
        {
            Id = entity.Id,
            UserId = entity.UserId,
            UserFullName = string.IsNullOrWhiteSpace(userName) ? null : userName,
            UserEmail = user?.Email,
            BookingId = entity.BookingId,
            RequestType = entity.RequestType,
            Amount = entity.Amount,
            CurrencyId = entity.CurrencyId,
            CurrencyCode = currencyCode,
            Status = entity.Status,
            SourceChannel = entity.SourceChannel,
            TransferReference = entity.TransferReference,
            BankName = entity.BankName,
            TransferredAt = entity.TransferredAt
        };

        // Storage receives an empty string when there is no evidence, and whatever it returns for
        // that becomes the DTO's EvidenceUrl.
        dto.EvidenceUrl = await _fileStorage.GetReadUrlAsync(entity.EvidenceUrl ?? string.Empty, ct);
        dto.Notes = entity.Notes;
        dto.AdminNotes = entity.AdminNotes;
        dto.ReviewedBy = entity.ReviewedBy;
        dto.ReviewedAt = entity.ReviewedAt;
        dto.PaymentTransactionId = entity.PaymentTransactionId;
        dto.CreatedAt = entity.CreatedAt;
        dto.UpdatedAt = entity.UpdatedAt;

        return dto;
    }

    /// <summary>
    /// Blank input defaults to wallet_topup, and anything else is trimmed and lowercased, so "
    /// Booking_Payment " becomes "booking_payment".
    /// </summary>
    private static string NormalizeType(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "wallet_topup" : value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Turns null or whitespace into null and trims everything else.
    /// </summary>
    private static string? Clean(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Builds the JSON stored with a wallet ledger credit, so the entry can be traced back to its
    /// request and transfer details.
    /// </summary>
    private static string BuildMetadata(OfflinePaymentRequest entity)
    {
        var payload = new
        {
            offlineRequestId = entity.Id,
            transferReference = entity.TransferReference,
            bankName = entity.BankName,
            transferredAt = entity.TransferredAt,
            requestType = entity.RequestType
        };

        return JsonSerializer.Serialize(payload);
    }
}
