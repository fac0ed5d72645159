/*
 * Loads one booking by id and flattens it into a BookingDto for the caller. Related rows (the two
 * users, the line items with their service names, the currency code and an optional professional
 * location) are each read in separate no-tracking queries, awaited one after another on the shared
 * _db context. Only a missing booking raises an error. Missing related rows leave their DTO fields
 * null instead. Photo paths from both users are passed through _fileStorage while the result is
 * being built.
 */
namespace Elvilia.Infrastructure.Bookings
{
    using Elvilia.Application.Bookings;
    using Elvilia.Application.Bookings.DTOs;
    using Elvilia.Application.Common;
    using Elvilia.Application.Exceptions;
    using Elvilia.Domain.Entities;
    using Elvilia.Infrastructure.Data;
    using Microsoft.EntityFrameworkCore;

    public partial class BookingService : IBookingService
    {
        /// <summary>
        /// Reads the booking and its related data without tracking changes, so the returned DTO is
        /// detached from the context.
        /// </summary>
        private async Task<BookingDto> GetByIdInternal(Guid bookingId, CancellationToken ct)
        {
            // The booking row is fetched first because every later query keys off its CustomerId,
            // ProfessionalId, TotalCurrencyId and ProfessionalLocationId.
            var booking = await _db.Bookings
                .AsNoTracking()
                .FirstOrDefaultAsync(b => b.Id == bookingId, ct);

            // This is the only failure path: an unknown id raises AppException with code 404, and
            // no further queries run.
            if (booking is null)
                throw new AppException(404, "Booking not found.");

            // The queries are awaited one at a time because EF Core does not allow concurrent
            // operations on one DbContext. FullName wins when set; otherwise first and last name
            // are joined and trimmed, e.g. FirstName "Ana" with LastName "" gives "Ana". A missing
            // user leaves customer null.
            var customer = await _db.Users
                .AsNoTracking()
                .Where(u => u.Id == booking.CustomerId)
                .Select(u => new
                {
                    Name = u.FullName ?? (u.FirstName + " " + u.LastName).Trim(),
                    u.ProfilePhotoUrl
                })
                .FirstOrDefaultAsync(ct);

            // Same projection as the customer query. A missing professional leaves professional
            // null, so the name is null and the photo lookup gets an empty string.
            var professional = await _db.Users
                .AsNoTracking()
                .Where(u => u.Id == booking.ProfessionalId)
                .Select(u => new
                {
                    Name = u.FullName ?? (u.FirstName + " " + u.LastName).Trim(),
                    u.ProfilePhotoUrl
                })
                .FirstOrDefaultAsync(ct);

            // Both joins are inner joins, so an item whose professional service or service row is
            // missing is dropped from the result. The service name is the translation with the
            // lowest Locale in the database's ordering, e.g. "en" before "it". Slug is used when
            // no translation exists.
            var items = await _db.BookingItems
                .AsNoTracking()
                .Where(i => i.BookingId == bookingId)
                .Join(
                    _db.ProfessionalServices.AsNoTracking(),
                    i => i.ProfessionalServiceId,
                    ps => ps.Id,
                    (i, ps) => new { i, ps })
                .Join(
                    _db.Services.AsNoTracking(),
                    x => x.ps.ServiceId,
                    s => s.Id,
                    (x, s) => new
                    {
                        x.i,
                        x.ps,
                        ServiceId = s.Id,
                        ServiceName = _db.ServicesI18n
                                          .Where(t => t.ServiceId == s.Id)
                                          .OrderBy(t => t.Locale)
                                          .Select(t => t.Name)
                                          .FirstOrDefault()
                                          ?? s.Slug
                    })
                .ToListAsync(ct);

            // Stays null when the booking has no location id or the id matches no row.
            BookingProfessionalLocationDto? professionalLocation = null;

            // Null when no currency matches TotalCurrencyId; the amount and id are still returned.
            string? currencyCode = await _db.Currencies
                .AsNoTracking()
                .Where(c => c.Id == booking.TotalCurrencyId)
                .Select(c => c.Code)
                .FirstOrDefaultAsync(ct);

            // The location query only runs when the booking references a location, which avoids
            // querying with an empty key.
            if (booking.ProfessionalLocationId != null)
            {
                // Country, region and city names come from correlated subqueries. The HasValue
                // guards make a null RegionId or CityId yield a null name rather than matching a
                // row. Opening hours are sorted by DayOfWeek, and a time with no value becomes
                // null instead of a formatted string.
                professionalLocation = await _db.ProfessionalLocations
                    .AsNoTracking()
                    .Where(l => l.Id == booking.ProfessionalLocationId.Value)
                    .Select(l => new BookingProfessionalLocationDto
                    {
                        Id = l.Id,
                        ProfessionalId = l.ProfessionalId,
                        CountryId = l.CountryId,
                        CountryName =
                            _db.Countries
                                .Where(c => c.Id == l.CountryId)
                                .Select(c => c.Name)
                                .FirstOrDefault(),
                        RegionId = l.RegionId,
                        RegionName =
                            _db.Regions
                                .Where(r => l.RegionId.HasValue && r.Id == l.RegionId.Value)
                                .Select(r => r.Name)
                                .FirstOrDefault(),
                        CityId = l.CityId,
                        CityName =
                            _db.Cities
                                .Where(c => l.CityId.HasValue && c.Id == l.CityId.Value)
                                .Select(c => c.Name)
                                .FirstOrDefault(),
                        AddressLine1 = l.AddressLine1,
                        AddressLine2 = l.AddressLine2,
                        PostalCode = l.PostalCode,
                        Lat = l.Lat,
                        Lng = l.Lng,
                        IsPrimary = l.IsPrimary,
                        IsActive = l.IsActive,

                        OpeningHours = _db.ProfessionalLocationOpeningHours
                            .Where(h => h.ProfessionalLocationId == l.Id)
                            .OrderBy(h => h.DayOfWeek)
                            .Select(h => new BookingProfessionalLocationOpeningHourDto
                            {
                                Id = h.Id,
                                DayOfWeek = h.DayOfWeek,
                                OpenTime = h.OpenTime.HasValue ? h.OpenTime.Value.ToString(@"hh\:mm") : null,
                                CloseTime = h.CloseTime.HasValue ? h.CloseTime.Value.ToString(@"hh\:mm") : null,
                                IsClosed = h.IsClosed
                            })
                            .ToList()
                    })
                    .FirstOrDefaultAsync(ct);
            }

            // Items are projected in memory from the already loaded list. The two photo URLs are
            // awaited inside the initializer, in order. An empty string is passed when a user or
            // their photo path is missing.
            return new BookingDto
            {
                Id = booking.Id,

                CustomerId = booking.CustomerId,
                CustomerName = customer?.Name,
                CustomerProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(
        customer?.ProfilePhotoUrl ?? string.Empty, ct),

                ProfessionalId = booking.ProfessionalId,
                ProfessionalName = professional?.Name,
                ProfessionalProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(
        professional?.ProfilePhotoUrl ?? string.Empty, ct),

                ProfessionalServiceId = booking.ProfessionalServiceId,
                Status = booking.Status,
                ServiceLocationType = booking.ServiceLocationType,

                CustomerAddressId = booking.CustomerAddressId,
                ProfessionalLocationId = booking.ProfessionalLocationId,

                ProfessionalLocation = professionalLocation,

                ScheduledStartUtc = booking.ScheduledStartUtc,
                ScheduledEndUtc = booking.ScheduledEndUtc,
                Timezone = booking.Timezone,

                TotalAmount = booking.TotalAmount,
                TotalCurrencyId = booking.TotalCurrencyId,

                CurrencyCode = currencyCode,

                SubtotalAmount = booking.SubtotalAmount,
                SubtotalCurrencyId = booking.SubtotalCurrencyId,

                FeePlatformAmount = booking.FeePlatformAmount,
                FeePlatformCurrencyId = booking.FeePlatformCurrencyId,

                DiscountAmount = booking.DiscountAmount,
                DiscountCurrencyId = booking.DiscountCurrencyId,

                BaseCurrencyId = booking.BaseCurrencyId,
                BaseTotalAmount = booking.BaseTotalAmount,
                FxRateToBase = booking.FxRateToBase,

                CancellationFeeAmount = booking.CancellationFeeAmount,
                CancellationFeeCurrencyId = booking.CancellationFeeCurrencyId,

                CreatedAt = booking.CreatedAt,
                UpdatedAt = booking.UpdatedAt,

                Items = items
                    .Select(i => new BookingItemDto
                    {
                        Id = i.i.Id,
                        ProfessionalServiceId = i.i.ProfessionalServiceId,
                        ServiceId = i.ServiceId,
                        ServiceName = i.ServiceName,

                        IsHomeService = i.ps.IsHomeService,
                        IsInSalon = i.ps.IsInSalon,

                        Quantity = i.i.Quantity,

                        UnitPriceAmount = i.i.UnitPriceAmount,
                        UnitPriceCurrencyId = i.i.UnitPriceCurrencyId,

                        TotalAmount = i.i.TotalAmount
                    })
                    .ToList()
            };
        }
    }
}
