using Elvilia.Application.Bookings;
using Elvilia.Application.Bookings.Booking.DTOs;
using Elvilia.Application.Bookings.Booking.Requests;
using Elvilia.Application.Bookings.DTOs;
using Elvilia.Application.Bookings.Requests;
using Elvilia.Domain.Constants;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Elvilia.Application.Common;
using Elvilia.Domain.Common;
using Microsoft.AspNetCore.Http;

namespace Elvilia.Infrastructure.Bookings;

public partial class BookingService : IBookingService
{
    public async Task<IReadOnlyList<BookingReplacementOptionDto>> GetReplacementOptionsAsync(
    BookingReplacementOptionsRequest request, CancellationToken cancellationToken)
    {
        if (request.ServiceIds is null || request.ServiceIds.Count == 0)
            return Array.Empty<BookingReplacementOptionDto>();

        var serviceIds = request.ServiceIds.Distinct().ToList();

        var servicesQuery = _db.Services.AsNoTracking()
            .Where(s => serviceIds.Contains(s.Id) && s.IsActive);

        var services = await servicesQuery
            .Select(s => new
            {
                s.Id,
                Availability = s.Availability
            })
            .ToListAsync(cancellationToken);

        if (services.Count != serviceIds.Count)
            return Array.Empty<BookingReplacementOptionDto>();

        var availabilities = services
            .Select(x => x.Availability)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .Distinct()
            .ToList();

        var category = availabilities.Count == 0
            ? BookingReplacementAvailabilityCategory.Flexible
            : availabilities.Count == 1
                ? availabilities[0] switch
                {
                    ServiceAvailabilityModeValues.Indoor => BookingReplacementAvailabilityCategory.IndoorOnly,
                    ServiceAvailabilityModeValues.Outdoor => BookingReplacementAvailabilityCategory.OutdoorOnly,
                    _ => BookingReplacementAvailabilityCategory.Mixed
                }
                : BookingReplacementAvailabilityCategory.Mixed;

        var linkedIdsPerService = new Dictionary<long, HashSet<long>>();
        foreach (var serviceId in serviceIds)
        {
            var linked = await _db.ServicesLinkages.AsNoTracking()
                .Where(l => l.ParentServiceId == serviceId)
                .Select(l => l.ChildServiceId)
                .ToListAsync(cancellationToken);

            linkedIdsPerService[serviceId] = linked.ToHashSet();
        }

        var bookingQuery =
            _db.Bookings.AsNoTracking()
                .Where(b =>
                    b.EndTime > request.WindowUtcStart &&
                    b.StartTime < request.WindowUtcEnd &&
                    (b.Status == BookingStatus.Active ||
                     b.Status == BookingStatus.Completed ||
                     b.Status == BookingStatus.Missed));
        if (request.ExcludeBookingId.HasValue)
            bookingQuery = bookingQuery.Where(b => b.Id != request.ExcludeBookingId.Value);

        var bookingLinks = await bookingQuery
            .SelectMany(
                b => _db.BookingsLinkages.AsNoTracking().Where(l => l.BookingId == b.Id),
                (b, l) => new { b.Id, l.ServiceId })
            .ToListAsync(cancellationToken);

        var busyBookingIds = new HashSet<long>();
        if (bookingLinks.Count > 0)
        {
            var bookingMap = bookingLinks
                .GroupBy(x => x.Id)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(x => x.ServiceId).ToHashSet());

            foreach (var (bookingId, bookedServiceIds) in bookingMap)
            {
                var isConflicting = false;

                foreach (var requestedServiceId in serviceIds)
                {
                    if (bookedServiceIds.Contains(requestedServiceId))
                    {
                        isConflicting = true;
                        break;
                    }

                    var left = linkedIdsPerService[requestedServiceId];
                    // глобальная логика: если есть пересечение с linked — конфликт
                    if (left.Overlaps(bookedServiceIds))
                    {
                        isConflicting = true;
                        break;
                    }
                }

                if (isConflicting)
                    busyBookingIds.Add(bookingId);
            }
        }

        var slotsQuery = _db.TimeSlots.AsNoTracking()
            .Where(ts =>
                ts.IsActive &&
                (ts.LocationId == request.LocationId || ts.LocationId == null));

        if (category == BookingReplacementAvailabilityCategory.IndoorOnly)
            slotsQuery = slotsQuery.Where(ts => ts.IsIndoor);
        else if (category == BookingReplacementAvailabilityCategory.OutdoorOnly)
            slotsQuery = slotsQuery.Where(ts => !ts.IsIndoor);

        var slots = await slotsQuery.ToListAsync(cancellationToken);

        var freeSlots = slots.Where(ts => !busyBookingIds.Contains(ts.Id)).ToList();
        if (freeSlots.Count == 0)
            return Array.Empty<BookingReplacementOptionDto>();

        var maxResults = request.MaxResults <= 0 ? 5 : Math.Min(request.MaxResults, 20);

        var options = freeSlots
            .Select(ts =>
            {
                var utc = BookingTimeHelper.SlotToUtcDateTime(request.Date, ts);
                var local = BookingTimeHelper.ToLocationDateTimeOffset(utc);

                return new BookingReplacementOptionDto
                {
                    TimeSlotId = ts.Id,
                    Date = request.Date,
                    StartTimeUtc = utc,
                    EndTimeUtc = utc.AddMinutes(ts.DurationMinutes),
                    StartTimeLocal = local.ToString("O"),
                    IsNextDay = false,
                    IsIndoor = ts.IsIndoor,
                    AvailabilityCategory = category
                };
            })
            .OrderBy(x => x.StartTimeUtc)
            .Take(maxResults)
            .ToList();

        return options;
    }
    public async Task FixMissingReservedServicesForDayAsync(
        long locationId,
        DateOnly day,
        CancellationToken cancellationToken)
    {
        // 1) локация
        var location = await _db.Locations.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == locationId && x.IsActive, cancellationToken);

        if (location is null)
            throw new KeyNotFoundException("Locations.NotFound");

        // 2) границы суток в UTC
        var (startUtc, endUtc) = BookingTimeHelper.GetDayUtcRange(location.TimeZoneIana, day);

        // 3) все брони локации в этом окне
        var bookings = await _db.Bookings
            .AsNoTracking()
            .Where(b =>
                b.LocationId == locationId &&
                b.StartTime >= startUtc &&
                b.StartTime < endUtc)
            .ToListAsync(cancellationToken);

        if (bookings.Count == 0)
            return;

        var bookingIds = bookings.Select(x => x.Id).ToList();

        // 4) какие брони уже имеют хотя бы одну BookingServicesLinkage
        var bookingIdsWithLinkages = await _db.BookingServicesLinkages
            .AsNoTracking()
            .Where(l => bookingIds.Contains(l.BookingId))
            .Select(l => l.BookingId)
            .Distinct()
            .ToListAsync(cancellationToken);

        var bookingIdsWithLinkagesSet = bookingIdsWithLinkages.ToHashSet();

        var candidateBookings = bookings
            .Where(b => !bookingIdsWithLinkagesSet.Contains(b.Id))
            .ToList();

        if (candidateBookings.Count == 0)
            return;

        // 5) берем фактические линки, чтобы понять, какая услуга реально была в брони
        var bookingLinkages = await _db.BookingsLinkages
            .AsNoTracking()
            .Where(l => candidateBookings.Select(x => x.Id).Contains(l.BookingId))
            .Select(l => new
            {
                l.BookingId,
                l.ServiceId
            })
            .ToListAsync(cancellationToken);

        if (bookingLinkages.Count == 0)
            return;

        var actualServiceIds = bookingLinkages
            .Select(x => x.ServiceId)
            .Distinct()
            .ToList();
        
        // 6) подтягиваем сами услуги
        var services = await _db.Services
            .AsNoTracking()
            .Where(x => actualServiceIds.Contains(x.Id))
            .ToListAsync(cancellationToken);

        if (services.Count == 0)
            return;

        var serviceMap = services.ToDictionary(x => x.Id);
        // 7) создаем недостающие линки
        foreach (var booking in candidateBookings)
        {
            var currentBookingLinkages = bookingLinkages
                .Where(x => x.BookingId == booking.Id)
                .ToList();

    
            var resourceIdsForInsert = currentBookingLinkages
                .Where(x => serviceMap.ContainsKey(x.ServiceId))
                .Select(x => x.ServiceId)
                .Distinct()
                .ToList();

            if (resourceIdsForInsert.Count == 0)
                continue;

            foreach (var resourceId in resourceIdsForInsert)
            {
                try
                {
                    var newLinkage = new BookingServicesLinkage
                    {
                        Guid = Guid.NewGuid(),
                        CreatedAt = DateTimeOffset.UtcNow,
                        AssignedBy = BookingServiceLinkageValues.System,
                        BookingId = booking.Id,
                        ServiceId = resourceId
                    };
                    await _db.BookingServicesLinkages.AddAsync(newLinkage, cancellationToken);
                }
                catch (Npgsql.PostgresException ex) when (ex.SqlState == "23505")
                {
                    continue;
                }
            }
        }

        await _db.SaveChangesAsync(cancellationToken);
    }

    private readonly AppDbContext _db;
    private readonly ITimeZoneService _timeZoneService;

    public BookingService(AppDbContext db, ITimeZoneService timeZoneService)
    {
        _db = db;
        _timeZoneService = timeZoneService;
    }

    public async Task<AdminBookingListResponseDto> GetAdminBookingsAsync(
        BookingListQueryRequest request,
        Func<IQueryable<Booking>, IQueryable<Booking>>? baseFilter,
        CancellationToken ct)
    {
        var tz = await _timeZoneService.GetTimeZoneAsync(request.LocationId, ct);

        var (startUtc, endUtcExclusive) = BookingTimeHelper.GetDayUtcRange(tz, request.Date);

        IQueryable<Booking> q = _db.Bookings
            .AsNoTracking()
            .Where(b => b.StartTime >= startUtc && b.StartTime < endUtcExclusive);

        if (!string.IsNullOrWhiteSpace(request.Status) &&
            Enum.TryParse<BookingStatus>(request.Status, true, out var st))
        {
            q = q.Where(x => x.Status == st);
        }

        q = q.OrderBy(x => x.StartTime);

        // 1) считаем total без take/skip
        var total = await q.CountAsync(ct);

        // 2) достаём страницу
        var pageRows = await q
            .Skip((request.Page - 1) * request.ContentPerPage)
            .Take(request.ContentPerPage)
            .Select(x => new
            {
                Booking = x,
                Customer = _db.Customers.AsNoTracking().FirstOrDefault(c => c.Id == x.CustomerId),
                ResourcePath = _db.Resources
                    .AsNoTracking()
                    .Where(r => r.Id == x.ResourceId)
                    .Select(r => _db.Resources
                        .AsNoTracking()
                        .Where(parent => parent.Id == r.ParentResourceId)
                        .Select(parent => parent.Name)
                        .FirstOrDefault())
                    .FirstOrDefault(),
                ResourceName = _db.Resources
                    .AsNoTracking()
                    .Where(r => r.Id == x.ResourceId)
                    .Select(r => r.Name)
                    .FirstOrDefault(),
                LocationName = _db.Locations
                    .AsNoTracking()
                    .Where(l => l.Id == x.LocationId)
                    .Select(l => l.Name)
                    .FirstOrDefault()
            })
            .ToListAsync(ct);

        var bookingServices = await GetReservedServicesMapAsync(
            pageRows.Select(x => x.Booking.Id).ToList(),
            ct);

        var items = new List<AdminBookingListItemDto>();

        foreach (var row in pageRows)
        {
            var startLocal = BookingTimeHelper.ToLocationDateTimeOffset(row.Booking.StartTime, tz);
            var endLocal = BookingTimeHelper.ToLocationDateTimeOffset(row.Booking.EndTime, tz);
            var customerName = string.Join(" ",
                    new[] { row.Customer?.LastName, row.Customer?.FirstName }
                        .Where(s => !string.IsNullOrWhiteSpace(s)))
                .Trim();
            
            bookingServices.TryGetValue(row.Booking.Id, out var reservedServices);

            items.Add(new AdminBookingListItemDto
            {
                BookingId = row.Booking.Id,
                Status = row.Booking.Status.ToString(),
                StartTimeLocal = startLocal.ToString("O"),
                EndTimeLocal = endLocal.ToString("O"),
                Date = request.Date,
                ResourceType = row.ResourcePath,
                ResourceName = row.ResourceName,
                LocationId = row.Booking.LocationId,
                LocationName = row.LocationName,
                CustomerId = row.Booking.CustomerId,
                CustomerName = customerName.Length == 0 ? null : customerName,
                Phone = row.Customer?.Phone,
                PeopleCount = row.Booking.PeopleCount,
                Comment = row.Booking.Comment,
                CreatedAtUtc = row.Booking.CreatedAt,
                Service = reservedServices
            });
        }

        // 3) если baseFilter задан — аккуратно считаем Pending/Active по агрегату
        var cutoffUtc = BookingTimeHelper.GetPendingActiveCutoffUtc(
            date: request.Date,
            timeZone: tz,
            location: request.LocationTime
        );

        BookingPendingActiveCountsDto counts;

        if (baseFilter is not null)
        {
            // базовый запрос без status-фильтра (чтобы не выбить Pending/Active)
            IQueryable<Booking> baseCountsQuery = _db.Bookings
                .AsNoTracking()
                .Where(b => b.StartTime >= startUtc && b.StartTime < endUtcExclusive);

            // применяем набор условий роли/доступа
            baseCountsQuery = baseFilter(baseCountsQuery);

            var grouped = await baseCountsQuery
                .GroupBy(x => 1)
                .Select(g => new
                {
                    Pending = g.Count(x =>
                        x.Status == BookingStatus.Pending &&
                        x.UpdatedAt >= cutoffUtc),

                    Active = g.Count(x =>
                        x.Status == BookingStatus.Active &&
                        x.UpdatedAt >= cutoffUtc),

                    EarliestCutoffUtc = g.Min(x =>
                        x.Status == BookingStatus.Pending || x.Status == BookingStatus.Active
                            ? (DateTime?)x.UpdatedAt
                            : null)
                })
                .FirstOrDefaultAsync(ct);

            counts = grouped is null
                ? new BookingPendingActiveCountsDto()
                : new BookingPendingActiveCountsDto
                {
                    Pending = grouped.Pending,
                    Active = grouped.Active,
                    EarliestCutoffUtc = grouped.EarliestCutoffUtc
                };
        }
        else
        {
            // считаем от текущего q, но без пересчёта total
            var grouped = await q
                .GroupBy(x => 1)
                .Select(g => new
                {
                    Pending = g.Count(x =>
                        x.Status == BookingStatus.Pending &&
                        x.UpdatedAt >= cutoffUtc),

                    Active = g.Count(x =>
                        x.Status == BookingStatus.Active &&
                        x.UpdatedAt >= cutoffUtc)
                })
                .FirstOrDefaultAsync(ct);

            counts = grouped is null
                ? new BookingPendingActiveCountsDto()
                : new BookingPendingActiveCountsDto
                {
                    Pending = grouped.Pending,
                    Active = grouped.Active
                };
        }

        return new AdminBookingListResponseDto
        {
            PendingActiveCounts = counts,
            TotalCount = total,
            Page = request.Page,
            ContentPerPage = request.ContentPerPage,
            Items = items
        };
    }
    
    private async Task<string> GenerateOrderNumberAsync(CancellationToken ct)
    {
        // 1) Получаем последний заказ по CreatedAt
        var lastOrderNumber = await _db.Bookings
            .AsNoTracking()
            .OrderByDescending(o => o.CreatedAt)
            .Select(o => o.OrderNumber)
            .FirstOrDefaultAsync(ct);

        // 2) Если заказов нет — генерим формат: SYVEREL-FECHA-PEDIDOS[00000099]
        if (string.IsNullOrWhiteSpace(lastOrderNumber))
            return $"SYVEREL-FECHA-PEDIDOS[{99:D8}]";

        // 3) Достаём последние 8 цифр из [00000001]
        const string prefix = "SYVEREL-FECHA-PEDIDOS[";
        var startIndex = lastOrderNumber.IndexOf('[', StringComparison.Ordinal);
        var endIndex = lastOrderNumber.IndexOf(']', StringComparison.Ordinal);

        if (startIndex < 0 || endIndex <= startIndex)
        {
            // если формат неожиданно изменился — фоллбек на 100
            return $"{prefix}{100:D8}]";
        }

        var digits = lastOrderNumber.Substring(startIndex + 1, endIndex - startIndex - 1);

        if (!long.TryParse(digits, out var numeric))
        {
            // фоллбек, если формат внутри [] оказался не чисто-числовым
            return $"{prefix}{100:D8}]";
        }

        // 4) Инкремент
        var next = numeric + 1;

        // 5) Возвращаем в формате [00000002]
        return $"{prefix}{next:D8}]";
    }
}
