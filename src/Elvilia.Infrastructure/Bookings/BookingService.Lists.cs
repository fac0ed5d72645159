/*
 * Builds one page of a filtered booking list for admin-style responses. The caller's filter
 * narrows the booking set. Optional status and scheduled-start bounds are added, the full match
 * count is taken, and one page is loaded newest-created first with customer, professional and
 * currency fields from subqueries. A second query loads reserved-service summaries for the
 * distinct service ids on that page. Photo paths become read URLs through file storage before the
 * items are assembled.
 */
namespace Elvilia.Infrastructure.Bookings;

using Elvilia.Application.Bookings;
using Elvilia.Application.Bookings.DTOs;
using Elvilia.Application.Bookings.Requests;
using Elvilia.Application.Exceptions;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

public partial class BookingService : IBookingService
{
    /// <summary>
    /// The filter receives an untracked query over all bookings and must return a query over the
    /// same set; it runs before any request filter.
    /// </summary>
    private async Task<AdminBookingListResponseDto> GetBookingsListAsync(Func<IQueryable<Booking>, IQueryable<Booking>> filter, CancellationToken ct, BookingListQueryRequest request)
    {
        // Clamps paging: Page 0 becomes 1, PageSize 0 becomes 20 and PageSize 250 becomes 100.
        var page = request.Page < 1 ? 1 : request.Page;
        var pageSize = request.PageSize < 1 ? 20 : request.PageSize;
        if (pageSize > 100)
            pageSize = 100;

        BookingStatus? parsedStatus = null;
        if (!string.IsNullOrWhiteSpace(request.Status))
        {
            // A blank status means no status filter; an unparsable one throws a 400 before any
            // database query runs.
            if (!TryParseBookingStatus(request.Status, out var s))
                throw new AppException(400, "Invalid status.");
            parsedStatus = s;
        }

        var baseFilter = filter(_db.Bookings.AsNoTracking());
        if (parsedStatus.HasValue)
            baseFilter = baseFilter.Where(b => (int)b.Status == (int)parsedStatus.Value);

        // Both bounds are inclusive and apply to the scheduled start, not the creation time.
        if (request.From.HasValue)
            baseFilter = baseFilter.Where(b => b.ScheduledStartUtc >= request.From.Value);

        if (request.To.HasValue)
            baseFilter = baseFilter.Where(b => b.ScheduledStartUtc <= request.To.Value);

        // The total is counted before Skip/Take, so it covers every match and not just this page.
        var total = await baseFilter.CountAsync(ct);

        // With page 3 and size 20, the first 40 rows are skipped.
        var pageQuery = baseFilter
            .OrderByDescending(b => b.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize);

        // The FirstOrDefault subqueries keep a booking whose user or currency row is missing,
        // giving null there instead of dropping the booking.
        var rows = await pageQuery
            .Select(b => new
            {
                Booking = b,
                Customer = _db.Users.Where(u => u.Id == b.CustomerId)
                    .Select(u => new { u.FullName, u.Email, u.ProfilePhotoUrl })
                    .FirstOrDefault(),
                Professional = _db.Users.Where(u => u.Id == b.ProfessionalId)
                    .Select(u => new { u.FullName, u.ProfilePhotoUrl })
                    .FirstOrDefault(),
                CurrencyCode = _db.Currencies.Where(c => c.Id == b.TotalCurrencyId).Select(c => c.Code).FirstOrDefault()
            })
            .ToListAsync(ct);

        var professionalServiceIds = rows
            .Where(r => r.Booking.ProfessionalServiceId != null)
            .Select(r => r.Booking.ProfessionalServiceId!.Value)
            .Distinct()
            .ToList();

        Dictionary<long, BookingReservedServiceSummaryDto> reservedByPsId;
        // An empty page, or bookings without a service id, skips the second query entirely.
        if (professionalServiceIds.Count == 0)
        {
            reservedByPsId = new Dictionary<long, BookingReservedServiceSummaryDto>();
        }
        else
        {
            // These are inner joins, so a service lacking its service, profile or currency row is
            // absent from the dictionary.
            reservedByPsId = await (
                    from ps in _db.ProfessionalServices.AsNoTracking()
                    where professionalServiceIds.Contains(ps.Id)
                    join s in _db.Services.AsNoTracking() on ps.ServiceId equals s.Id
                    join p in _db.ProfessionalProfiles.AsNoTracking() on ps.ProfessionalId equals p.UserId
                    join c in _db.Currencies.AsNoTracking() on p.DefaultCurrencyId equals c.Id
                    select new BookingReservedServiceSummaryDto
                    {
                        ProfessionalServiceId = ps.Id,
                        ServiceId = s.Id,
                        CategoryId = s.CategoryId,
                        ServiceName = _db.ServicesI18n.Where(i => i.ServiceId == s.Id).OrderBy(i => i.Locale).Select(i => i.Name).FirstOrDefault()
                            ?? s.Slug,
                        ServiceCurrencyCode = c.Code,
                        DurationMin = ps.DurationMin,
                        PriceAmount = ps.PriceAmount,
                        Description = ps.Description,
                        Specifications = ps.Specifications,
                        IsHomeService = ps.IsHomeService,
                        IsInSalon = ps.IsInSalon,
                        IsActive = ps.IsActive
                    })
                .ToDictionaryAsync(x => x.ProfessionalServiceId, ct);
        }

        var items = new List<AdminBookingListItemDto>(rows.Count);
        foreach (var row in rows)
        {
            var b = row.Booking;
            // A missing user or photo passes an empty string; two storage calls are awaited in
            // turn for each row.
            var customerPhoto = await _fileStorage.GetReadUrlAsync(row.Customer?.ProfilePhotoUrl ?? string.Empty, ct);
            var profPhoto = await _fileStorage.GetReadUrlAsync(row.Professional?.ProfilePhotoUrl ?? string.Empty, ct);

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
                CustomerProfilePhotoUrl = customerPhoto,
                CustomerEmail = row.Customer?.Email,
                ProfessionalId = b.ProfessionalId,
                ProfessionalName = row.Professional?.FullName,
                ProfessionalProfilePhotoUrl = profPhoto,
                CreatedAt = b.CreatedAt,
                ReservedService = b.ProfessionalServiceId.HasValue
                    && reservedByPsId.TryGetValue(b.ProfessionalServiceId.Value, out var rs)
                    ? rs
                    : null
            });
        }

        // The clamped page and size are returned, not the raw request values.
        return new AdminBookingListResponseDto
        {
            Page = page,
            PageSize = pageSize,
            Total = total,
            Items = items
        };
    }
}
