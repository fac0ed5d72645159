/*
 * Records referral commissions when bookings change status, and serves admin reads and updates of
 * the commission settings and the commission ledger. HandleBookingStatusTransitionAsync sends a
 * completed booking to creation and a cancelled, refunded, failed, expired or rejected booking to
 * reversal. Creation and reversal only stage ledger and conversion changes on the injected
 * AppDbContext and never call SaveChangesAsync, so they persist only when that context is saved
 * afterwards. The settings are the single ReferralCommissionConfigs row with the highest Id.
 * GetOrCreateConfigAsync inserts and saves a default row when none exists, but commission creation
 * only reads the row and skips when it is missing.
 */
using Microsoft.EntityFrameworkCore;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Referrals;
using Elvilia.Application.Referrals.DTOs;
using Elvilia.Application.Referrals.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;

namespace Elvilia.Infrastructure.Referrals
{
    public class ReferralCommissionService : IReferralCommissionService
    {
        private readonly AppDbContext _db;

        public ReferralCommissionService(AppDbContext db)
        {
            _db = db;
        }

        public async Task HandleBookingStatusTransitionAsync(Booking booking, BookingStatus oldStatus, BookingStatus newStatus, Guid actorId, string reason, CancellationToken ct)
        {
            // Returning on an unchanged status means a repeated call with the same status neither
            // creates nor reverses a commission.
            if (oldStatus == newStatus)
                return;

            if (newStatus == BookingStatus.completed)
            {
                await CreateCommissionIfEligibleAsync(booking, ct);
                return;
            }

            // Statuses outside completed and these five fall through and leave the ledger
            // untouched.
            if (newStatus is BookingStatus.cancelled or BookingStatus.refunded or BookingStatus.failed or BookingStatus.expired or BookingStatus.rejected)
            {
                await ReverseCommissionForBookingAsync(booking, actorId, reason, ct);
            }
        }

        public async Task<ReferralCommissionConfigDto> GetConfigAsync(CancellationToken ct)
        {
            // Even this read can insert and save a default config row when the table is empty.
            var config = await GetOrCreateConfigAsync(ct);
            return MapConfig(config);
        }

        public async Task<ReferralCommissionConfigDto> UpdateConfigAsync(Guid adminId, UpdateReferralCommissionConfigRequest request, CancellationToken ct)
        {
            // Validating before loading means a rejected request never triggers the default-row
            // insert in GetOrCreateConfigAsync.
            ValidateConfigRequest(request);
            var config = await GetOrCreateConfigAsync(ct);
            config.IsActive = request.IsActive;
            // The type is stored trimmed and lowercased because CalculateCommission and the
            // currency choice compare it to "fixed" exactly.
            config.CommissionType = request.CommissionType.Trim().ToLowerInvariant();
            config.CommissionValue = request.CommissionValue;
            // A currency sent in percent mode is stored anyway but is read only when the type is
            // "fixed".
            config.FixedCurrencyId = request.FixedCurrencyId;
            config.MaxCommissionAmount = request.MaxCommissionAmount;
            config.FirstCompletedBookingOnly = request.FirstCompletedBookingOnly;
            config.HoldHours = request.HoldHours;
            config.UpdatedBy = adminId;
            config.UpdatedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
            return MapConfig(config);
        }

        public async Task<PagedCommissionLedgerDto> GetCommissionsAsync(string? status, int page, int pageSize, CancellationToken ct)
        {
            // Example: page 0 becomes 1, pageSize -5 becomes 20, and pageSize 500 is capped at
            // 200.
            if (page <= 0) page = 1;
            if (pageSize <= 0) pageSize = 20;
            pageSize = Math.Min(pageSize, 200);

            // Lowercasing the filter matches the lowercase statuses this class writes, so
            // "Pending" finds "pending" rows.
            var normalizedStatus = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToLowerInvariant();
            var query = _db.CommissionLedgers.AsNoTracking().AsQueryable();
            if (!string.IsNullOrWhiteSpace(normalizedStatus))
                query = query.Where(x => x.Status == normalizedStatus);

            // The count runs on the filtered query before paging, so Total is the full number of
            // matches rather than the page size.
            var total = await query.CountAsync(ct);
            // Rows are ordered newest first. Page 3 with size 20 skips 40 rows and takes the next
            // 20.
            var rows = await query.OrderByDescending(x => x.CreatedAt)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(x => new
                {
                    x.Id,
                    x.ReferrerUserId,
                    x.ReferredUserId,
                    x.ReferralConversionId,
                    x.BookingId,
                    x.Amount,
                    x.CurrencyId,
                    x.Status,
                    x.Reason,
                    x.ReviewedBy,
                    x.ReviewedAt,
                    x.PaidAt,
                    x.CreatedAt,
                    x.UpdatedAt
                })
                .ToListAsync(ct);

            // Referrers and referred users are gathered into one distinct id list so that a single
            // query fetches every name on the page.
            var userIds = rows.Select(x => x.ReferrerUserId).Concat(rows.Select(x => x.ReferredUserId)).Distinct().ToArray();
            // The name falls back to first and last name when FullName is blank. A null part
            // concatenates as empty and the result is trimmed, so a missing last name leaves no
            // trailing space.
            var users = await _db.Users.AsNoTracking()
                .Where(u => userIds.Contains(u.Id))
                .Select(u => new
                {
                    u.Id,
                    u.FullName,
                    u.FirstName,
                    u.LastName,
                    u.Email
                })
                .ToDictionaryAsync(
                    u => u.Id,
                    u => new
                    {
                        Name = string.IsNullOrWhiteSpace(u.FullName) ? (u.FirstName + " " + u.LastName).Trim() : u.FullName,
                        u.Email
                    },
                    ct);

            var items = rows.Select(x =>
            {
                // A user missing from the dictionary leaves these lookups null, so the DTO gets
                // null names and emails instead of throwing.
                users.TryGetValue(x.ReferrerUserId, out var referrer);
                users.TryGetValue(x.ReferredUserId, out var referred);
                return new CommissionLedgerDto
                {
                    Id = x.Id,
                    ReferrerUserId = x.ReferrerUserId,
                    ReferrerName = referrer?.Name,
                    ReferrerEmail = referrer?.Email,
                    ReferredUserId = x.ReferredUserId,
                    ReferredName = referred?.Name,
                    ReferredEmail = referred?.Email,
                    ReferralConversionId = x.ReferralConversionId,
                    BookingId = x.BookingId,
                    Amount = x.Amount,
                    CurrencyId = x.CurrencyId,
                    Status = x.Status,
                    Reason = x.Reason,
                    ReviewedBy = x.ReviewedBy,
                    ReviewedAt = x.ReviewedAt,
                    PaidAt = x.PaidAt,
                    CreatedAt = x.CreatedAt,
                    UpdatedAt = x.UpdatedAt
                };
            }).ToList();

            return new PagedCommissionLedgerDto
            {
                Page = page,
                PageSize = pageSize,
                Total = total,
                Items = items
            };
        }

        private async Task CreateCommissionIfEligibleAsync(Booking booking, CancellationToken ct)
        {
            // The config is read untracked and never created here, so an empty settings table or
            // an inactive config yields no commission.
            var config = await _db.ReferralCommissionConfigs
                .AsNoTracking()
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync(ct);
            if (config is null || !config.IsActive)
                return;

            // The conversion is tracked because it may be promoted to qualified below. The first
            // non-cancelled conversion for the booking's customer is used.
            var conversion = await _db.ReferralConversions
                .FirstOrDefaultAsync(x => x.ReferredUserId == booking.CustomerId && x.Status != "cancelled", ct);
            if (conversion is null)
                return;

            if (config.FirstCompletedBookingOnly)
            {
                // The current booking is excluded by Id so that it does not count as its own
                // earlier completion.
                var hasPrevCompleted = await _db.Bookings
                    .AsNoTracking()
                    .AnyAsync(x => x.CustomerId == booking.CustomerId
                                   && x.Id != booking.Id
                                   && x.Status == BookingStatus.completed, ct);
                if (hasPrevCompleted)
                    return;
            }

            // Only a non-reversed row blocks a duplicate, so a booking whose commission was
            // reversed can earn a new row if it completes again.
            var alreadyCreated = await _db.CommissionLedgers.AnyAsync(
                x => x.BookingId == booking.Id
                     && x.ReferralConversionId == conversion.Id
                     && x.Status != "reversed", ct);
            if (alreadyCreated)
                return;

            var amount = CalculateCommission(config, booking.TotalAmount);
            // A zero result is skipped, for example a percent commission on a booking whose total
            // is 0.
            if (amount <= 0m)
                return;

            var now = DateTime.UtcNow;
            // Only fixed mode with a configured currency uses that currency. Percent mode always
            // pays in the booking's currency.
            var currencyId = config.CommissionType == "fixed" && config.FixedCurrencyId.HasValue
                ? config.FixedCurrencyId.Value
                : booking.TotalCurrencyId;
            // The row is only added to the context here and is written by a later SaveChangesAsync
            // on the same context.
            _db.CommissionLedgers.Add(new CommissionLedger
            {
                ReferrerUserId = conversion.ReferrerUserId,
                ReferredUserId = conversion.ReferredUserId,
                ReferralConversionId = conversion.Id,
                BookingId = booking.Id,
                Amount = amount,
                CurrencyId = currencyId,
                Status = config.HoldHours > 0 ? "pending" : "approved",
                Reason = "booking_completed_referral_commission",
                CreatedAt = now,
                UpdatedAt = now
            });

            // Only a pending conversion is promoted and tied to this booking. A conversion that is
            // already qualified keeps its original FirstBookingId.
            if (conversion.Status == "pending")
            {
                conversion.Status = "qualified";
                conversion.FirstBookingId = booking.Id;
                conversion.QualifiedAt = now;
            }
        }

        private async Task ReverseCommissionForBookingAsync(Booking booking, Guid actorId, string reason, CancellationToken ct)
        {
            // Every non-reversed row for the booking is loaded tracked, whether pending or
            // approved, so the status edits below are persisted on the caller's save.
            var ledgerEntries = await _db.CommissionLedgers
                .Where(x => x.BookingId == booking.Id && x.Status != "reversed")
                .ToListAsync(ct);
            if (ledgerEntries.Count == 0)
                return;

            var now = DateTime.UtcNow;
            foreach (var ledger in ledgerEntries)
            {
                ledger.Status = "reversed";
                // The caller's reason is appended after a colon, for example "no_show" gives
                // "booking_refunded_or_cancelled:no_show".
                ledger.Reason = string.IsNullOrWhiteSpace(reason) ? "booking_refunded_or_cancelled" : "booking_refunded_or_cancelled:" + reason;
                ledger.ReviewedBy = actorId;
                ledger.ReviewedAt = now;
                ledger.UpdatedAt = now;

                if (ledger.ReferralConversionId.HasValue)
                {
                    // This runs one query per ledger row that carries a conversion id.
                    var conversion = await _db.ReferralConversions
                        .FirstOrDefaultAsync(x => x.Id == ledger.ReferralConversionId.Value, ct);
                    // The conversion is cancelled only when this booking is the one that qualified
                    // it, so a reversal on a later booking leaves it intact.
                    if (conversion is not null && conversion.FirstBookingId == booking.Id)
                    {
                        conversion.Status = "cancelled";
                    }
                }
            }
        }

        private async Task<ReferralCommissionConfig> GetOrCreateConfigAsync(CancellationToken ct)
        {
            // The row is tracked so that UpdateConfigAsync can modify it in place. Rows other than
            // the highest Id are ignored.
            var config = await _db.ReferralCommissionConfigs
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync(ct);
            if (config is not null)
                return config;

            var now = DateTime.UtcNow;
            // The default is active, 10 percent, first completed booking only, with no hold and no
            // cap.
            config = new ReferralCommissionConfig
            {
                IsActive = true,
                CommissionType = "percent",
                CommissionValue = 10m,
                FirstCompletedBookingOnly = true,
                HoldHours = 0,
                CreatedAt = now,
                UpdatedAt = now
            };
            _db.ReferralCommissionConfigs.Add(config);
            // It is saved immediately so that the returned config carries its database-assigned
            // values.
            await _db.SaveChangesAsync(ct);
            return config;
        }

        /// <summary>
        /// Example: percent 10 on a total of 250 gives 25, and a cap of 20 lowers it to 20. Fixed
        /// mode ignores the total, and a negative result is clamped to 0.
        /// </summary>
        private static decimal CalculateCommission(ReferralCommissionConfig config, decimal bookingTotalAmount)
        {
            decimal amount;
            if (config.CommissionType == "fixed")
            {
                amount = config.CommissionValue;
            }
            else
            {
                // The amount is not rounded, so it keeps the decimal precision of the
                // multiplication.
                amount = bookingTotalAmount * (config.CommissionValue / 100m);
            }

            if (config.MaxCommissionAmount.HasValue)
                amount = Math.Min(amount, config.MaxCommissionAmount.Value);

            return Math.Max(0m, amount);
        }

        private static void ValidateConfigRequest(UpdateReferralCommissionConfigRequest request)
        {
            // This uses the same normalization as UpdateConfigAsync, so " Fixed " is accepted as
            // "fixed".
            var normalized = request.CommissionType.Trim().ToLowerInvariant();
            if (normalized != "percent" && normalized != "fixed")
                throw new AppException(400, "commissionType debe ser 'percent' o 'fixed'.");

            // Zero is rejected. In percent mode the accepted range is above 0 up to and including
            // 100.
            if (request.CommissionValue <= 0m)
                throw new AppException(400, "commissionValue debe ser mayor a cero.");

            if (normalized == "percent" && request.CommissionValue > 100m)
                throw new AppException(400, "En modo percent, commissionValue no puede ser mayor a 100.");

            // A cap is optional, but when one is given it must be positive.
            if (request.MaxCommissionAmount.HasValue && request.MaxCommissionAmount.Value <= 0m)
                throw new AppException(400, "maxCommissionAmount debe ser mayor a cero si se indica.");

            if (request.HoldHours < 0)
                throw new AppException(400, "holdHours no puede ser negativo.");

            // A currency is required only in fixed mode, because percent commissions take the
            // booking's currency.
            if (normalized == "fixed" && !request.FixedCurrencyId.HasValue)
                throw new AppException(400, "fixedCurrencyId es obligatorio cuando commissionType es 'fixed'.");
        }

        private static ReferralCommissionConfigDto MapConfig(ReferralCommissionConfig x)
            => new()
            {
                Id = x.Id,
                IsActive = x.IsActive,
                CommissionType = x.CommissionType,
                CommissionValue = x.CommissionValue,
                FixedCurrencyId = x.FixedCurrencyId,
                MaxCommissionAmount = x.MaxCommissionAmount,
                FirstCompletedBookingOnly = x.FirstCompletedBookingOnly,
                HoldHours = x.HoldHours,
                UpdatedBy = x.UpdatedBy,
                CreatedAt = x.CreatedAt,
                UpdatedAt = x.UpdatedAt
            };
    }
}
