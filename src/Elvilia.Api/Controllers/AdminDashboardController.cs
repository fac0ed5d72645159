/*
 * Serves the admin-only summary endpoint by running many read-only EF Core queries one after
 * another on one injected context and packing their results into a single response object. Every
 * date range starts from today's UTC midnight and runs up to, but not including, tomorrow's
 * midnight. A query for customer user ids is built once and reused as a subquery by two later
 * queries. The daily chart is filled in memory with zero rows for days that have no bookings.
 * Localized service names are fetched last, for the top services only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Api.Controllers;

/// <summary>
/// Only callers in the "admin" role reach this action, and ApiController gives it automatic
/// model-state validation and binding inference.
/// </summary>
[ApiController]
[Route("admin/dashboard")]
[Authorize(Roles = "admin")]
[Tags("AdminDashboard")]
public class AdminDashboardController : ControllerBase
{
    /// <summary>
    /// The single context runs every query in GetSummary, and each one is awaited before the next
    /// starts, because a DbContext does not allow concurrent operations.
    /// </summary>
    private readonly AppDbContext _db;

    public AdminDashboardController(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Dashboard summary for the admin app.
    /// - Counters for technical professionals (by onboarding status) and total customers.
    /// - Interactive data for the last N days (bookings per day).
    /// - Latest registrations/activity.
    /// </summary>
    /// <param name="locale">Optional locale for service names (e.g. it, en).</param>
    /// <param name="topServices">Max number of top services in the response (1..20).</param>
    /// <param name="windowDays">Window size in days for the daily bookings chart (7..90).</param>
    /// <param name="topServicesWindowDays">Window size used for Top Services computation, in days (7..180).</param>
    [HttpGet("summary")]
    public async Task<ActionResult<AdminDashboardSummaryDto>> GetSummary(
        [FromQuery] string? locale,
        [FromQuery] int topServices = 5,
        [FromQuery] int windowDays = 14,
        [FromQuery] int topServicesWindowDays = 30,
        CancellationToken ct = default)
    {
        // Out-of-range values are clamped rather than rejected; for example, windowDays=3 becomes
        // 7 and topServicesWindowDays=365 becomes 180.
        if (windowDays < 7) windowDays = 7;
        if (windowDays > 90) windowDays = 90;
        if (topServicesWindowDays < 7) topServicesWindowDays = 7;
        if (topServicesWindowDays > 180) topServicesWindowDays = 180;

        // Dropping the time part makes every range whole UTC days; at 15:30 UTC, todayUtc is 00:00
        // that day and tomorrowUtc is 00:00 the next day, which serves as the exclusive end bound.
        var todayUtc = DateTime.UtcNow.Date;
        var yesterdayUtc = todayUtc.AddDays(-1);
        var tomorrowUtc = todayUtc.AddDays(1);
        // The "week" is the last seven days including today (today-6 through today), and the
        // previous week is the seven days before that, ending exclusively at weekStartUtc so the
        // two never overlap.
        var weekStartUtc = todayUtc.AddDays(-6);
        var prevWeekStartUtc = weekStartUtc.AddDays(-7);
        var prevWeekEndUtc = weekStartUtc;
        // Subtracting windowDays-1 keeps today inside the window; with windowDays=14 the start is
        // today-13, giving 14 calendar days.
        var windowStartUtc = todayUtc.AddDays(-(windowDays - 1));
        var topServicesFromUtc = todayUtc.AddDays(-(topServicesWindowDays - 1));

        // Clamped to 1..20 because it becomes the Take count for the top services query.
        if (topServices < 1) topServices = 1;
        if (topServices > 20) topServices = 20;

        // Customer role id (used to avoid counting technical professionals as customers).
        var customerRoleId = await _db.Roles
            .AsNoTracking()
            .Where(r => r.Name == "customer")
            .Select(r => (int?)r.Id)
            .FirstOrDefaultAsync(ct);

        // Not executed here: this stays an IQueryable and is embedded as a subquery in
        // customersTotal and latestCustomers. If no "customer" role exists, customerRoleId is
        // null, the predicate matches nothing, and both results come back zero or empty.
        var customerIds = _db.UserRoles
            .AsNoTracking()
            .Where(ur => customerRoleId != null && ur.RoleId == customerRoleId.Value)
            .Select(ur => ur.UserId);

        // Professionals counters per onboarding status.
        var professionalsTotal = await _db.ProfessionalProfiles.AsNoTracking().CountAsync(ct);
        // "Active" and "in review" split profiles on the literal "active": the second count takes
        // every other onboarding status.
        var professionalsActive = await _db.ProfessionalProfiles.AsNoTracking().CountAsync(p => p.OnboardingStatus == "active", ct);
        var professionalsInReview = await _db.ProfessionalProfiles.AsNoTracking().CountAsync(p => p.OnboardingStatus != "active", ct);

        // Customers total (user has "customer" role).
        var customersTotal = await _db.Users
            .AsNoTracking()
            .Where(u => customerIds.Contains(u.Id))
            .CountAsync(ct);

        // Bookings KPIs.
        var bookingsToday = await _db.Bookings
            .AsNoTracking()
            .Where(b => b.ScheduledStartUtc >= todayUtc && b.ScheduledStartUtc < tomorrowUtc)
            .CountAsync(ct);

        // Shares its range with the completed and cancelled week counts below, so those two are
        // subsets of this total.
        var bookingsWeek = await _db.Bookings
            .AsNoTracking()
            .Where(b => b.ScheduledStartUtc >= weekStartUtc && b.ScheduledStartUtc < tomorrowUtc)
            .CountAsync(ct);

        // Trend KPIs (Yesterday, PrevWeek).
        var bookingsYesterday = await _db.Bookings
            .AsNoTracking()
            .Where(b => b.ScheduledStartUtc >= yesterdayUtc && b.ScheduledStartUtc < todayUtc)
            .CountAsync(ct);

        // Compared with bookingsWeek to show a trend; the range uses the same seven-day length,
        // shifted back one week.
        var bookingsPrevWeek = await _db.Bookings
            .AsNoTracking()
            .Where(b => b.ScheduledStartUtc >= prevWeekStartUtc && b.ScheduledStartUtc < prevWeekEndUtc)
            .CountAsync(ct);

        // Completed/Cancelled (based on current week range).
        var bookingsCompletedWeek = await _db.Bookings
            .AsNoTracking()
            .Where(b => b.ScheduledStartUtc >= weekStartUtc && b.ScheduledStartUtc < tomorrowUtc && b.Status == BookingStatus.completed)
            .CountAsync(ct);

        // Five distinct cancelled statuses count as cancelled, and the daily aggregation repeats
        // the same list, so a new cancellation status must be added in both places.
        var bookingsCancelledWeek = await _db.Bookings
            .AsNoTracking()
            .Where(b => b.ScheduledStartUtc >= weekStartUtc && b.ScheduledStartUtc < tomorrowUtc && (b.Status == BookingStatus.cancelled || b.Status == BookingStatus.cancelled_customer || b.Status == BookingStatus.cancelled_professional || b.Status == BookingStatus.cancelled_admin || b.Status == BookingStatus.cancelled_other))
            .CountAsync(ct);

        // Operational buckets.
        var pendingKycDocuments = await _db.ProfessionalKycDocuments
            .AsNoTracking()
            .Where(d => d.Status == KycDocumentStatus.Pending)
            .CountAsync(ct);

        // Certificates are filtered on a status string, while KYC documents above use an enum
        // value.
        var pendingCertificates = await _db.ProfessionalCertificates
            .AsNoTracking()
            .Where(c => c.Status == "pending")
            .CountAsync(ct);

        // Latest professionals/customers.
        var latestProfessionals = await _db.ProfessionalProfiles
            .AsNoTracking()
            .Include(p => p.User)
            .OrderByDescending(p => p.CreatedAt)
            .Take(10)
            .Select(p => new AdminDashboardProfessionalItem
            {
                Id = p.UserId,
                FullName = p.User.FullName ?? (p.User.FirstName + " " + p.User.LastName).Trim(),
                Email = p.User.Email,
                OnboardingStatus = p.OnboardingStatus,
                KycStatus = p.KycStatus.ToString(),
                CreatedAt = p.CreatedAt,
            })
            .ToListAsync(ct);

        // Uses the same customer-id subquery as customersTotal and returns the ten newest customer
        // accounts by CreatedAt; FullName falls back to first and last name when it is null.
        var latestCustomers = await _db.Users
            .AsNoTracking()
            .Where(u => customerIds.Contains(u.Id))
            .OrderByDescending(u => u.CreatedAt)
            .Take(10)
            .Select(u => new AdminDashboardCustomerItem
            {
                Id = u.Id,
                FullName = u.FullName ?? (u.FirstName + " " + u.LastName).Trim(),
                Email = u.Email,
                CreatedAt = u.CreatedAt,
            })
            .ToListAsync(ct);

        // Ordered by when the booking was created, not when it is scheduled, and it returns only
        // customer and professional ids, with no names.
        var latestBookings = await _db.Bookings
            .AsNoTracking()
            .OrderByDescending(b => b.CreatedAt)
            .Take(10)
            .Select(b => new AdminDashboardBookingItem
            {
                Id = b.Id,
                Status = b.Status.ToString(),
                ScheduledStartUtc = b.ScheduledStartUtc,
                CustomerId = b.CustomerId,
                ProfessionalId = b.ProfessionalId,
                TotalAmount = b.TotalAmount,
                TotalCurrencyId = b.TotalCurrencyId,
            })
            .ToListAsync(ct);

        // Top services (TotalQuantity, TotalItems) from the booking_items of bookings in the window.
        var topAgg = await _db.BookingItems
            .AsNoTracking()
            .Join(_db.ProfessionalServices.AsNoTracking(), bi => bi.ProfessionalServiceId, ps => ps.Id, (bi, ps) => new { bi, ps })
            .Join(_db.Services.AsNoTracking(), x => x.ps.ServiceId, s => s.Id, (x, s) => new { x.bi, x.ps, s })
            .Join(_db.Bookings.AsNoTracking(), x => x.bi.BookingId, b => b.Id, (x, b) => new { x.bi, x.ps, x.s, b })
            .Where(x => x.b.ScheduledStartUtc >= topServicesFromUtc && x.b.ScheduledStartUtc < tomorrowUtc)
            .GroupBy(x => x.s.Id)
            .Select(g => new
            {
                ServiceId = g.Key,
                TotalQuantity = g.Sum(x => x.bi.Quantity),
                TotalItems = g.Count(),
            })
            .OrderByDescending(x => x.TotalQuantity)
            .ThenByDescending(x => x.TotalItems)
            .Take(topServices)
            .ToListAsync(ct);

        // Daily bookings for the configured window (and pad missing days with zeros).
        var dailyAgg = await _db.Bookings
            .AsNoTracking()
            .Where(b => b.ScheduledStartUtc >= windowStartUtc && b.ScheduledStartUtc < tomorrowUtc)
            .GroupBy(b => b.ScheduledStartUtc.Date)
            .Select(g => new
            {
                Date = g.Key,
                Total = g.Count(),
                Completed = g.Count(x => x.Status == BookingStatus.completed),
                Cancelled = g.Count(x => x.Status == BookingStatus.cancelled || x.Status == BookingStatus.cancelled_customer || x.Status == BookingStatus.cancelled_professional || x.Status == BookingStatus.cancelled_admin || x.Status == BookingStatus.cancelled_other),
            })
            .ToListAsync(ct);

        // Keys are the UTC date parts produced by grouping on ScheduledStartUtc.Date, so lookups
        // with the midnight values of d below match them exactly.
        var dailyMap = dailyAgg.ToDictionary(x => x.Date, x => x);
        // The loop runs from windowStartUtc through todayUtc inclusive, which yields exactly
        // windowDays entries (14 by default), so the capacity is exact.
        var dailyBookings = new List<AdminDashboardDailyBookingsItem>(windowDays);
        // Walks every calendar day in order, so the chart has no gaps and stays sorted even though
        // dailyAgg returns only days that have bookings, in no guaranteed order.
        for (var d = windowStartUtc; d <= todayUtc; d = d.AddDays(1))
        {
            // A day found in the aggregation copies its three counts.
            if (dailyMap.TryGetValue(d, out var v))
            {
                dailyBookings.Add(new AdminDashboardDailyBookingsItem
                {
                    DateUtc = d,
                    Total = v.Total,
                    Completed = v.Completed,
                    Cancelled = v.Cancelled,
                });
            }
            else
            {
                // A day without bookings still gets a row, with all counts set to zero.
                dailyBookings.Add(new AdminDashboardDailyBookingsItem
                {
                    DateUtc = d,
                    Total = 0,
                    Completed = 0,
                    Cancelled = 0,
                });
            }
        }

        // Service names (optional localization).
        var topServiceIds = topAgg.Select(x => x.ServiceId).ToList();
        // Picks one name per service: the row for the requested locale wins, and otherwise the
        // alphabetically first locale is used. For example, with locale "it" absent and rows for
        // "de" and "en", the "de" name is returned; with no locale given, the first locale
        // alphabetically is used.
        var serviceI18nRows = await _db.ServicesI18n
            .AsNoTracking()
            .Where(i => topServiceIds.Contains(i.ServiceId))
            .GroupBy(i => i.ServiceId)
            .Select(g => new
            {
                ServiceId = g.Key,
                Name = g
                    .OrderBy(i => (locale != null && i.Locale == locale) ? 0 : 1)
                    .ThenBy(i => i.Locale)
                    .Select(i => i.Name)
                    .FirstOrDefault()
            })
            .ToListAsync(ct);

        // Service ids are unique here because the query above grouped by ServiceId, so
        // ToDictionary cannot hit a duplicate key.
        var nameMap = serviceI18nRows.ToDictionary(x => x.ServiceId, x => x.Name);
        // Keeps topAgg's ranking order (quantity, then item count), and sets ServiceName to null
        // for a service with no i18n row.
        var topServicesDto = topAgg
            .Select(x => new AdminDashboardTopServiceItem
            {
                ServiceId = x.ServiceId,
                ServiceName = nameMap.TryGetValue(x.ServiceId, out var name) ? name : null,
                TotalQuantity = x.TotalQuantity,
                TotalItems = x.TotalItems,
            })
            .ToList();

        // The response gathers the counters, latest lists, top services and padded daily series
        // computed above; nothing is cached, so every call reruns all the queries.
        return Ok(new AdminDashboardSummaryDto
        {
            Metrics = new AdminDashboardMetrics
            {
                ProfessionalsTotal = professionalsTotal,
                ProfessionalsActive = professionalsActive,
                ProfessionalsInReview = professionalsInReview,
                CustomersTotal = customersTotal,
                BookingsToday = bookingsToday,
                BookingsWeek = bookingsWeek,
                BookingsYesterday = bookingsYesterday,
                BookingsPrevWeek = bookingsPrevWeek,
                BookingsCompletedWeek = bookingsCompletedWeek,
                BookingsCancelledWeek = bookingsCancelledWeek,
                PendingKycDocuments = pendingKycDocuments,
                PendingCertificates = pendingCertificates,
            },
            LatestProfessionals = latestProfessionals,
            LatestCustomers = latestCustomers,
            LatestBookings = latestBookings,
            TopServices = topServicesDto,
            DailyBookings = dailyBookings,
        });
    }
}
