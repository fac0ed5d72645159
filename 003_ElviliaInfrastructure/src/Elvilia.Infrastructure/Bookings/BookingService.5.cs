using Amazon.S3;
using Elvilia.Application.Bookings;
using Elvilia.Application.Bookings.DTOs;
using Elvilia.Common;
using Elvilia.Core.Interfaces;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Identity;
using Elvilia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Elvilia.Infrastructure.Bookings;

public partial class BookingService : IBookingService
{
    public async Task<AdminBookingListResponseDto> GetAllBookingsAsync(int page, int pageSize, CancellationToken cancellationToken)
    {
        var totalCount = await _context.Bookings.CountAsync(cancellationToken);
        var bookings = await _context.Bookings
            .OrderByDescending(b => b.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        var customerIds = bookings.Select(b => b.CustomerId).Distinct().ToList();
        var customers = await _context.Users
            .Where(u => customerIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, cancellationToken);

        var dtos = new List<AdminBookingResponseDto>();
        foreach (var b in bookings)
        {
            dtos.Add(new AdminBookingResponseDto
            {
                Id = b.Id,
                CustomerId = b.CustomerId,
                CustomerDisplayName = customers.TryGetValue(b.CustomerId, out var name) ? name : "Unknown",
                BookingDate = b.BookingDate,
                ScheduledTime = b.ScheduledStartTime.ToString(@"hh\:mm"),
                Status = b.Status.ToString(),
                CreatedAt = b.CreatedAt
            });
        }

        return new AdminBookingListResponseDto
        {
            Bookings = dtos,
            TotalCount = totalCount,
            Page = page,
            PageSize = pageSize
        };
    }

    public async Task<BookingDto> GetBookingByIdForUserAsync(Guid bookingId, Guid userId, CancellationToken ct)
    {
        var booking = await _context.Bookings.FirstOrDefaultAsync(b => b.Id == bookingId, ct);
        if (booking == null) throw new InvalidOperationException("Booking not found.");

        if (booking.CustomerId != userId)
        {
            var pId = await _context.Professionals.Where(p => p.UserId == userId).Select(p => p.Id).FirstOrDefaultAsync(ct);
            if (pId == Guid.Empty || booking.ProfessionalId != pId)
                throw new UnauthorizedAccessException("Not authorized to view this booking.");
        }

        string proc = "", prof = "", foto = "", ciu = "", par = "";
        var rev = await _context.Reviews.AnyAsync(r => r.BookingId == bookingId, ct);

        var prof0 = await _context.BookingSnapshotProfessional.Where(s => s.BookingId == bookingId).FirstOrDefaultAsync(ct);
        if (prof0 != null)
        {
            prof = prof0.DisplayName;
            foto = prof0.ProfilePhotoUrl;
        }
        var ns = await _context.BookingSnapshotServices.Where(s => s.BookingId == bookingId).ToListAsync(ct);
        if (ns.Any())
        {
            proc = string.Join(", ", ns.Select(s => s.Name));
            var l = ns.First();
            ciu = l.City;
            par = l.Parish;
        }

        var svcs = await GetBookingServicesAsync(bookingId, ct);
        var ps = await _context.BookingSnapshotProfessionalServices.Where(s => s.BookingId == bookingId).ToListAsync(ct);
        
        return MapToDto(booking, svcs, ps, proc, prof, foto, ciu, par, rev);
    }

    private async Task<BookingProfessionalLocationDto?> ReadSnapshotProfessionalLocationAsync(Guid bookingId, CancellationToken ct)
    {
        var prof = await _context.BookingSnapshotProfessional
            .Where(p => p.BookingId == bookingId)
            .Join(_context.BookingSnapshotProfessionalServices.Where(s => s.BookingId == bookingId), p => p.BookingSnapshotId,
                s => s.BookingSnapshotId, (p, s) => new BookingProfessionalLocationDto
                {
                    ProfessionalId = p.ProfessionalId,
                    StreetName = p.StreetName,
                    StreetNumber = p.StreetNumber,
                    Neighborhood = p.Neighborhood,
                    City = p.City,
                    Parish = p.Parish,
                    PostalCode = p.PostalCode,
                    Latitude = p.Latitude,
                    Longitude = p.Longitude
                })
            .FirstOrDefaultAsync(ct);

        if (prof == null) return null;
        prof.ProfessionalServiceId = await _context.BookingSnapshotProfessionalServices
            .Where(s => s.BookingId == bookingId)
            .Select(s => (Guid?)s.ProfessionalServiceId)
            .FirstOrDefaultAsync(ct);
        return prof;
    }
}
