/*
 * Serves admin-only HTTP endpoints over customer profiles: a paged and filtered listing, a
 * detailed view with addresses and booking figures, a switch for the account's active flag, and an
 * address list. Reads go straight to AppDbContext as no-tracking queries projected into DTOs,
 * while the address list is handed to the customer service. Stored photo paths become readable
 * URLs through the file storage service before they are returned. Contact and name fields prefer
 * the customer profile's value and fall back to the linked user's, and a missing profile raises an
 * AppException carrying 404.
 */
using System.Linq.Expressions;
using Elvilia.Application.Customers;
using Elvilia.Application.Customers.DTOs;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("admin/customers")]
[Authorize(Roles = "admin")]
[Tags("AdminCustomers")]
public class AdminCustomersController : ControllerBase
{
    /// <summary>
    /// Used directly by every action except GetAddresses, for both the read queries and the status
    /// write.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ICustomerService _customerService;
    /// <summary>
    /// Turns stored photo paths into read URLs, called once per listed customer in GetAll and once
    /// in GetById.
    /// </summary>
    private readonly IFileStorageService _fileStorage;

    public AdminCustomersController(
        AppDbContext db,
        ICustomerService customerService,
        IFileStorageService fileStorage)
    {
        _db = db;
        _customerService = customerService;
        _fileStorage = fileStorage;
    }

    /// <summary>
    /// Retrieves a paginated list of customers with optional search, status,
    /// and location filters.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<AdminCustomerListResponseDto>> GetAll(
        [FromQuery] string? q = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        [FromQuery] bool? isActive = null,
        [FromQuery] int? countryId = null,
        [FromQuery] int? cityId = null,
        CancellationToken ct = default)
    {
        // Out-of-range paging is corrected rather than rejected: page 0 becomes 1, pageSize 0
        // falls back to 20 and pageSize 500 is capped at 100.
        if (page < 1) page = 1;
        if (pageSize < 1) pageSize = 20;
        if (pageSize > 100) pageSize = 100;

        // User is included because the filters and the projection read user columns.
        var query = _db.CustomerProfiles
            .AsNoTracking()
            .Include(c => c.User)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(q))
        {
            var search = q.Trim().ToLowerInvariant();

            query = query.Where(c =>
                (c.User.Email != null && c.User.Email.ToLower().Contains(search)) ||
                (c.User.FullName != null && c.User.FullName.ToLower().Contains(search)) ||
                (c.User.FirstName != null && c.User.FirstName.ToLower().Contains(search)) ||
                (c.User.LastName != null && c.User.LastName.ToLower().Contains(search)) ||
                (c.FullName != null && c.FullName.ToLower().Contains(search)) ||
                (c.DocumentNumber != null && c.DocumentNumber.ToLower().Contains(search)) ||
                (c.PhoneNumber != null && c.PhoneNumber.ToLower().Contains(search)));
        }

        // A null isActive applies no filter, so active and inactive customers both appear.
        if (isActive.HasValue)
            query = query.Where(c => c.User.IsActive == isActive.Value);

        if (countryId.HasValue)
            query = query.Where(c => c.User.CountryId == countryId.Value);

        // Either city field can match, so a customer with CityId 5 and DefaultCityId 7 is returned
        // for cityId 5 or 7.
        if (cityId.HasValue)
            query = query.Where(c => c.CityId == cityId.Value ||
                                      c.DefaultCityId == cityId.Value);

        // Counted after filtering but before paging, so Total covers every match and stays the
        // same when a page past the end returns no items.
        var total = await query.CountAsync(ct);

        // Newest profiles come first; page 3 with pageSize 20 skips 40 rows and takes 20. The ??
        // fallbacks are null-only, so an empty profile value still hides the user's value.
        var filtered = await query
            .OrderByDescending(c => c.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(c => new
            {
                c.UserId,
                c.User.Email,
                c.User.IsActive,
                c.User.FirstName,
                c.User.LastName,
                FullName = c.FullName ?? c.User.FullName,
                ProfilePhotoUrl = c.ProfilePhotoUrl ?? c.User.ProfilePhotoUrl,
                PhoneCountryCode = c.PhoneCountryCode ?? c.User.PhoneCountryCode,
                PhoneNumber = c.PhoneNumber ?? c.User.PhoneNumber,
                c.DocumentNumber,
                c.CityId,
                c.DefaultCityId,
                c.User.CountryId,
                c.CreatedAt,
            })
            .ToListAsync(ct);

        var list = new List<AdminCustomerListItemDto>(filtered.Count);
        foreach (var c in filtered)
        {
            // A non-blank projected full name wins; otherwise the non-blank first and last names
            // are joined, so "Ana" and null give "Ana", and two blanks give an empty string.
            var name = !string.IsNullOrWhiteSpace(c.FullName)
                ? c.FullName!
                : string.Join(' ', new[] { c.FirstName, c.LastName }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));

            // The read URL is awaited inside the loop, one storage call per item in turn, and a
            // missing photo is passed as an empty string.
            list.Add(new AdminCustomerListItemDto
            {
                Id = c.UserId,
                Email = c.Email,
                IsActive = c.IsActive,
                FirstName = c.FirstName,
                LastName = c.LastName,
                FullName = name,
                ProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(
                    c.ProfilePhotoUrl ?? string.Empty, ct),
                PhoneCountryCode = c.PhoneCountryCode,
                PhoneNumber = c.PhoneNumber,
                DocumentNumber = c.DocumentNumber,
                CountryId = c.CountryId,
                CityId = c.CityId,
                DefaultCityId = c.DefaultCityId,
                CreatedAt = c.CreatedAt,
            });
        }

        // Echoes the corrected page and pageSize, not the raw query values.
        return Ok(new AdminCustomerListResponseDto
        {
            Page = page,
            PageSize = pageSize,
            Total = total,
            Items = list,
        });
    }

    /// <summary>
    /// Gets the complete profile of a customer including addresses and
    /// booking summary.
    /// </summary>
    [HttpGet("{customerId:guid}")]
    public async Task<ActionResult<AdminCustomerDetailDto>> GetById(
        Guid customerId,
        CancellationToken ct)
    {
        // customerId is the user's id, matched against the profile's UserId.
        var profile = await _db.CustomerProfiles
            .AsNoTracking()
            .Include(c => c.User)
            .FirstOrDefaultAsync(c => c.UserId == customerId, ct);

        if (profile == null)
            throw new AppException(404, "Cliente no encontrado.");

        var user = profile.User;

        // The default address sorts first, then the newest. Place names come from correlated
        // subqueries in the same query and are null when the id is null or has no match.
        var addresses = await _db.UserAddresses
            .AsNoTracking()
            .Where(a => a.UserId == customerId)
            .OrderByDescending(a => a.IsDefault)
            .ThenByDescending(a => a.CreatedAt)
            .Select(a => new AdminCustomerAddressDto
            {
                Id = a.Id,
                CountryId = a.CountryId,
                CountryName = _db.Countries
                    .Where(c => c.Id == a.CountryId)
                    .Select(c => c.Name)
                    .FirstOrDefault(),
                RegionId = a.RegionId,
                RegionName = _db.Regions
                    .Where(r => a.RegionId.HasValue && r.Id == a.RegionId.Value)
                    .Select(r => r.Name)
                    .FirstOrDefault(),
                CityId = a.CityId,
                CityName = _db.Cities
                    .Where(c => a.CityId.HasValue && c.Id == a.CityId.Value)
                    .Select(c => c.Name)
                    .FirstOrDefault(),
                ZoneId = a.ZoneId,
                ZoneName = _db.Zones
                    .Where(z => a.ZoneId.HasValue && z.Id == a.ZoneId.Value)
                    .Select(z => z.Name)
                    .FirstOrDefault(),
                AddressLine1 = a.AddressLine1,
                AddressLine2 = a.AddressLine2,
                Reference = a.Reference,
                PostalCode = a.PostalCode,
                Lat = a.Lat,
                Lng = a.Lng,
                IsDefault = a.IsDefault,
                CreatedAt = a.CreatedAt,
            })
            .ToListAsync(ct);

        // Grouping on a constant folds all of the customer's bookings into one row of counts. With
        // no bookings there is no group, so the query yields null and an empty summary is used.
        // Cancelled adds up all five cancellation statuses, and LastBookingAt is the newest
        // creation time.
        var summary = await _db.Bookings
            .AsNoTracking()
            .Where(b => b.CustomerId == customerId)
            .GroupBy(_ => 1)
            .Select(g => new AdminCustomerBookingSummaryDto
            {
                Total = g.Count(),
                Pending = g.Count(x => x.Status == BookingStatus.pending),
                Accepted = g.Count(x => x.Status == BookingStatus.accepted),
                InProgress = g.Count(x => x.Status == BookingStatus.in_progress),
                Completed = g.Count(x => x.Status == BookingStatus.completed),
                Cancelled = g.Count(x => x.Status == BookingStatus.cancelled || x.Status == BookingStatus.cancelled_customer || x.Status == BookingStatus.cancelled_professional || x.Status == BookingStatus.cancelled_admin || x.Status == BookingStatus.cancelled_other),
                LastBookingAt = g.Max(x => x.CreatedAt),
            })
            .FirstOrDefaultAsync(ct) ?? new AdminCustomerBookingSummaryDto();

        // The ten most recently created bookings, with the currency code and professional name
        // looked up by subquery and null when nothing matches.
        var recentBookings = await _db.Bookings
            .AsNoTracking()
            .Where(b => b.CustomerId == customerId)
            .OrderByDescending(b => b.CreatedAt)
            .Take(10)
            .Select(b => new AdminCustomerRecentBookingDto
            {
                Id = b.Id,
                Status = b.Status,
                ScheduledStartUtc = b.ScheduledStartUtc,
                ScheduledEndUtc = b.ScheduledEndUtc,
                TotalAmount = b.TotalAmount,
                CurrencyCode = _db.Currencies
                    .Where(c => c.Id == b.TotalCurrencyId)
                    .Select(c => c.Code)
                    .FirstOrDefault(),
                ProfessionalId = b.ProfessionalId,
                ProfessionalName = _db.Users
                    .Where(u => u.Id == b.ProfessionalId)
                    .Select(u => u.FullName)
                    .FirstOrDefault(),
            })
            .ToListAsync(ct);

        // City, default city and country names each take a separate query, run only when the id is
        // present; otherwise the name is null.
        var cityName = profile.CityId.HasValue
            ? await _db.Cities
                .Where(c => c.Id == profile.CityId.Value)
                .Select(c => c.Name)
                .FirstOrDefaultAsync(ct)
            : null;

        var defaultCityName = profile.DefaultCityId.HasValue
            ? await _db.Cities
                .Where(c => c.Id == profile.DefaultCityId.Value)
                .Select(c => c.Name)
                .FirstOrDefaultAsync(ct)
            : null;

        var countryName = user.CountryId.HasValue
            ? await _db.Countries
                .Where(c => c.Id == user.CountryId.Value)
                .Select(c => c.Name)
                .FirstOrDefaultAsync(ct)
            : null;

        // The profile name is used unless it is null, then the user's name. If that pick is blank,
        // first and last names are joined, so an empty profile name skips the user's FullName
        // entirely.
        var fullName = !string.IsNullOrWhiteSpace(profile.FullName ?? user.FullName)
            ? (profile.FullName ?? user.FullName)!
            : string.Join(' ', new[] { user.FirstName, user.LastName }
                .Where(x => !string.IsNullOrWhiteSpace(x)));

        // Photo and phone fields fall back from profile to user, with the photo ending in an empty
        // string. CountryId comes from the user, while the city ids come from the profile.
        return Ok(new AdminCustomerDetailDto
        {
            Id = user.Id,
            IsActive = user.IsActive,
            Email = user.Email,
            FirstName = user.FirstName,
            LastName = user.LastName,
            FullName = fullName,
            ProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(
                profile.ProfilePhotoUrl ?? user.ProfilePhotoUrl ?? string.Empty, ct),
            PhoneCountryCode = profile.PhoneCountryCode ?? user.PhoneCountryCode,
            PhoneCountryIso = profile.PhoneCountryIso ?? user.PhoneCountryIso,
            PhoneNumber = profile.PhoneNumber ?? user.PhoneNumber,
            DocumentNumber = profile.DocumentNumber,
            Bio = profile.Bio,
            Gender = profile.Gender,
            Birthdate = profile.Birthdate,
            FullAddress = profile.FullAddress,
            CountryId = user.CountryId,
            CountryName = countryName,
            CityId = profile.CityId,
            CityName = cityName,
            DefaultCityId = profile.DefaultCityId,
            DefaultCityName = defaultCityName,
            PreferredCurrencyId = user.PreferredCurrencyId,
            PreferredLocale = user.PreferredLocale,
            CreatedAt = profile.CreatedAt,
            UserCreatedAt = user.CreatedAt,
            UserUpdatedAt = user.UpdatedAt,
            Addresses = addresses,
            BookingSummary = summary,
            RecentBookings = recentBookings,
        });
    }

    /// <summary>
    /// Activates or deactivates a customer account.
    /// </summary>
    [HttpPatch("{customerId:guid}/user-status")]
    public async Task<ActionResult<AdminCustomerStatusDto>> SetUserStatus(
        Guid customerId,
        [FromBody] AdminSetCustomerUserStatusRequest request,
        CancellationToken ct)
    {
        // Loaded with tracking, unlike the reads, so the change to User is picked up by
        // SaveChangesAsync.
        var profile = await _db.CustomerProfiles
            .Include(c => c.User)
            .FirstOrDefaultAsync(c => c.UserId == customerId, ct);

        if (profile == null)
            throw new AppException(404, "Cliente no encontrado.");

        // UpdatedAt is stamped in UTC even when IsActive already held the requested value.
        profile.User.IsActive = request.IsActive;
        profile.User.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);

        // Reports the values just saved.
        return Ok(new AdminCustomerStatusDto
        {
            Id = profile.UserId,
            IsActive = profile.User.IsActive,
        });
    }

    /// <summary>
    /// Gets all addresses of a specific customer.
    /// </summary>
    [HttpGet("{customerId:guid}/addresses")]
    public async Task<ActionResult<IReadOnlyList<CustomerAddressDto>>> GetAddresses(
        Guid customerId,
        CancellationToken ct)
    {
        // No profile check is made here, so what an unknown customerId returns is decided by the
        // customer service.
        var result = await _customerService.GetAddressesAsync(customerId, ct);
        return Ok(result);
    }
}
