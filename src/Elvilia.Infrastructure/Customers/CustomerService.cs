/*
 * Reads and edits a customer's profile, which is split across the user row and the customer
 * profile row. It also manages that user's saved addresses, all through the shared AppDbContext.
 * Partial updates copy only the request fields that are not null, checking any referenced country,
 * city, currency or geo ids first, then save and map the result to DTOs. Address writes save the
 * row before any default handling. SetDefaultAddressAsync clears the user's other defaults, and
 * DeleteAddressAsync promotes the newest remaining address when the deleted one was the default.
 */
using Microsoft.EntityFrameworkCore;
using Elvilia.Application.Customers;
using Elvilia.Application.Customers.DTOs;
using Elvilia.Application.Customers.Requests;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;

namespace Elvilia.Infrastructure.Customers;

/// <summary>
/// Every public method is scoped by userId, so an address id that belongs to another user behaves
/// as if it did not exist.
/// </summary>
public class CustomerService : ICustomerService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Used only in MapProfileAsync to turn the stored photo value into the URL returned to
    /// callers.
    /// </summary>
    private readonly IFileStorageService _fileStorage;

    public CustomerService(AppDbContext db, IFileStorageService fileStorage)
    {
        _db = db;
        _fileStorage = fileStorage;
    }

    /// <summary>
    /// Both rows are loaded untracked because nothing is written; the result goes through
    /// MapProfileAsync, so it includes the resolved photo read URL.
    /// </summary>
    public async Task<CustomerProfileDto> GetProfileAsync(Guid userId, CancellationToken ct)
    {
        var profile = await _db.CustomerProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);

        var user = await _db.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == userId, ct);

        // A user without a profile row, or a profile without a user row, is reported as the same
        // 404.
        if (profile is null || user is null)
            throw new AppException(404, "Perfil de cliente no encontrado.");

        return await MapProfileAsync(user, profile, ct);
    }

    public async Task<CustomerProfileDto> UpdateProfileAsync(
        Guid userId,
        UpdateCustomerProfileRequest request,
        CancellationToken ct)
    {
        // Loaded with tracking so the single SaveChangesAsync further down persists changes on
        // both entities.
        var profile = await _db.CustomerProfiles.FirstOrDefaultAsync(p => p.UserId == userId, ct);
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);

        if (profile is null || user is null)
            throw new AppException(404, "Perfil de cliente no encontrado.");

        // Each id is validated before it is assigned, and SaveChangesAsync comes last, so a 400
        // from any check means nothing from this request is saved.
        if (request.CountryId is not null)
        {
            await EnsureCountryExists(request.CountryId.Value, ct);
            user.CountryId = request.CountryId;
        }

        // DefaultCityId and CityId both use EnsureCityExists, so an invalid CityId is also
        // reported with the "DefaultCityId inválido." message.
        if (request.DefaultCityId is not null)
        {
            await EnsureCityExists(request.DefaultCityId.Value, ct);
            profile.DefaultCityId = request.DefaultCityId;
        }

        if (request.CityId is not null)
        {
            await EnsureCityExists(request.CityId.Value, ct);
            profile.CityId = request.CityId;
        }

        if (request.PreferredCurrencyId is not null)
        {
            await EnsureCurrencyExists(request.PreferredCurrencyId.Value, ct);
            user.PreferredCurrencyId = request.PreferredCurrencyId;
        }

        // Null means "leave unchanged", so this method cannot clear a field back to null; an empty
        // string is written as given.
        if (request.FullName is not null)
            profile.FullName = request.FullName;
        // Stored as sent; MapProfileAsync later converts it into a read URL for the response.
        if (request.ProfilePhotoUrl is not null)
            profile.ProfilePhotoUrl = request.ProfilePhotoUrl;
        if (request.PhoneNumber is not null)
            profile.PhoneNumber = request.PhoneNumber;
        if (request.PhoneCountryIso is not null)
            profile.PhoneCountryIso = request.PhoneCountryIso;
        if (request.PhoneCountryCode is not null)
            profile.PhoneCountryCode = request.PhoneCountryCode;
        if (request.PreferredLocale is not null)
            user.PreferredLocale = request.PreferredLocale;
        if (request.Birthdate is not null)
            profile.Birthdate = request.Birthdate;
        if (request.Gender is not null)
            profile.Gender = request.Gender;
        if (request.FullAddress is not null)
            profile.FullAddress = request.FullAddress;
        if (request.DocumentNumber is not null)
            profile.DocumentNumber = request.DocumentNumber;
        if (request.Bio is not null)
            profile.Bio = request.Bio;

        // Set on every call, even when only profile fields change or the request carries no fields
        // at all.
        user.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
        return await MapProfileAsync(user, profile, ct);
    }

    /// <summary>
    /// Returns an empty list, not a 404, when the user has no addresses.
    /// </summary>
    public async Task<IReadOnlyList<CustomerAddressDto>> GetAddressesAsync(Guid userId, CancellationToken ct)
    {
        // Sorting IsDefault descending puts the default first, then newest first; e.g. default A
        // (oldest), B, C (newest) come back as A, C, B.
        var entities = await _db.UserAddresses
            .AsNoTracking()
            .Where(a => a.UserId == userId)
            .OrderByDescending(a => a.IsDefault)
            .ThenByDescending(a => a.CreatedAt)
            .ToListAsync(ct);

        return entities.Select(MapAddress).ToList();
    }

    public async Task<CustomerAddressDto> CreateAddressAsync(
        Guid userId,
        CreateCustomerAddressRequest request,
        CancellationToken ct)
    {
        // Geo ids are validated before anything is inserted, so a bad id throws a 400 with no row
        // created.
        await EnsureGeoExists(request.CountryId, request.RegionId, request.CityId, request.ZoneId, ct);

        // The address is always inserted as non-default; the default flag is applied afterwards
        // through SetDefaultAddressAsync so other defaults get cleared.
        var entity = new UserAddress
        {
            UserId = userId,
            Label = request.Label,
            RecipientName = request.RecipientName,
            RecipientPhone = request.RecipientPhone,
            AddressLine1 = request.AddressLine1,
            AddressLine2 = request.AddressLine2,
            Reference = request.Reference,
            CountryId = request.CountryId,
            RegionId = request.RegionId,
            CityId = request.CityId,
            ZoneId = request.ZoneId,
            PostalCode = request.PostalCode,
            Lat = request.Lat,
            Lng = request.Lng,
            IsDefault = false
        };

        _db.UserAddresses.Add(entity);
        // This first save gives the new row the Id that SetDefaultAddressAsync looks up; if the
        // later default step fails, the address stays stored as non-default.
        await _db.SaveChangesAsync(ct);

        if (request.IsDefault)
            return await SetDefaultAddressAsync(userId, entity.Id, true, ct);

        return MapAddress(entity);
    }

    public async Task<CustomerAddressDto> UpdateAddressAsync(
        Guid userId,
        long addressId,
        UpdateCustomerAddressRequest request,
        CancellationToken ct)
    {
        // Matching on both Id and UserId makes another user's address id a 404.
        var entity = await _db.UserAddresses
            .FirstOrDefaultAsync(a => a.Id == addressId && a.UserId == userId, ct);

        if (entity is null)
            throw new AppException(404, "Dirección no encontrada.");

        // Validation uses merged values, request first and stored value otherwise; e.g. sending
        // only ZoneId 7 on an address with CityId 3 requires zone 7 to belong to city 3.
        if (request.CountryId is not null || request.RegionId is not null || request.CityId is not null || request.ZoneId is not null)
        {
            var countryId = request.CountryId ?? entity.CountryId;
            // Only reachable when neither the request nor the stored address has a country.
            if (countryId is null)
                throw new AppException(400, "countryId es requerido para validar ubicación.");

            await EnsureGeoExists(countryId.Value, request.RegionId ?? entity.RegionId, request.CityId ?? entity.CityId, request.ZoneId ?? entity.ZoneId, ct);
        }

        // Same null-means-unchanged rule as the profile update; fields cannot be cleared here.
        if (request.Label is not null) entity.Label = request.Label;
        if (request.RecipientName is not null) entity.RecipientName = request.RecipientName;
        if (request.RecipientPhone is not null) entity.RecipientPhone = request.RecipientPhone;
        if (request.AddressLine1 is not null) entity.AddressLine1 = request.AddressLine1;
        if (request.AddressLine2 is not null) entity.AddressLine2 = request.AddressLine2;
        if (request.Reference is not null) entity.Reference = request.Reference;
        if (request.CountryId is not null) entity.CountryId = request.CountryId;
        if (request.RegionId is not null) entity.RegionId = request.RegionId;
        if (request.CityId is not null) entity.CityId = request.CityId;
        if (request.ZoneId is not null) entity.ZoneId = request.ZoneId;
        if (request.PostalCode is not null) entity.PostalCode = request.PostalCode;
        if (request.Lat is not null) entity.Lat = request.Lat;
        if (request.Lng is not null) entity.Lng = request.Lng;

        await _db.SaveChangesAsync(ct);

        // IsDefault false only unsets this address; no other address is promoted in its place.
        if (request.IsDefault is not null)
            return await SetDefaultAddressAsync(userId, addressId, request.IsDefault.Value, ct);

        return MapAddress(entity);
    }

    /// <summary>
    /// Setting true leaves at most one default for the user; setting false can leave the user with
    /// no default at all.
    /// </summary>
    public async Task<CustomerAddressDto> SetDefaultAddressAsync(
        Guid userId,
        long addressId,
        bool isDefault,
        CancellationToken ct)
    {
        var entity = await _db.UserAddresses
            .FirstOrDefaultAsync(a => a.Id == addressId && a.UserId == userId, ct);

        if (entity is null)
            throw new AppException(404, "Dirección no encontrada.");

        if (isDefault)
        {
            // Loaded with tracking so the cleared flags are written by the same SaveChangesAsync
            // as the new default.
            var others = await _db.UserAddresses
                .Where(a => a.UserId == userId && a.Id != addressId && a.IsDefault)
                .ToListAsync(ct);

            foreach (var other in others)
                other.IsDefault = false;
        }

        entity.IsDefault = isDefault;
        await _db.SaveChangesAsync(ct);

        return MapAddress(entity);
    }

    /// <summary>
    /// A missing address, or one owned by another user, is ignored silently, so repeated deletes
    /// succeed.
    /// </summary>
    public async Task DeleteAddressAsync(Guid userId, long addressId, CancellationToken ct)
    {
        var entity = await _db.UserAddresses
            .FirstOrDefaultAsync(a => a.Id == addressId && a.UserId == userId, ct);

        if (entity is null)
            return;

        // Read before removal, since the entity is gone from the query results after the save.
        var wasDefault = entity.IsDefault;

        _db.UserAddresses.Remove(entity);
        await _db.SaveChangesAsync(ct);

        if (wasDefault)
        {
            // The newest remaining address by CreatedAt becomes the default, written in a second
            // save; if none remain, the user simply has no default.
            var next = await _db.UserAddresses
                .Where(a => a.UserId == userId)
                .OrderByDescending(a => a.CreatedAt)
                .FirstOrDefaultAsync(ct);

            if (next is not null)
            {
                next.IsDefault = true;
                await _db.SaveChangesAsync(ct);
            }
        }
    }

    private async Task<CustomerProfileDto> MapProfileAsync(AppUser user, CustomerProfile profile, CancellationToken ct)
    {
        // A null photo is passed as an empty string, and whatever GetReadUrlAsync returns is
        // placed in the DTO as is.
        var url = await _fileStorage.GetReadUrlAsync(profile.ProfilePhotoUrl ?? string.Empty, ct);
        return new CustomerProfileDto
        {
            UserId = user.Id,
            Email = user.Email,
            FullName = profile.FullName,
            ProfilePhotoUrl = url,
            PhoneNumber = profile.PhoneNumber,
            PhoneCountryIso = profile.PhoneCountryIso,
            PhoneCountryCode = profile.PhoneCountryCode,
            CountryId = user.CountryId,
            PreferredCurrencyId = user.PreferredCurrencyId,
            PreferredLocale = user.PreferredLocale,
            DefaultCityId = profile.DefaultCityId,
            CityId = profile.CityId,
            FullAddress = profile.FullAddress,
            DocumentNumber = profile.DocumentNumber,
            Bio = profile.Bio,
            Birthdate = profile.Birthdate,
            Gender = profile.Gender,
            IsActive = user.IsActive
        };
    }

    /// <summary>
    /// Label, RecipientName and RecipientPhone are stored on the entity but not copied into this
    /// DTO.
    /// </summary>
    private static CustomerAddressDto MapAddress(UserAddress entity)
    {
        return new CustomerAddressDto
        {
            Id = entity.Id,
            UserId = entity.UserId,
            CountryId = entity.CountryId,
            RegionId = entity.RegionId,
            CityId = entity.CityId,
            ZoneId = entity.ZoneId,
            AddressLine1 = entity.AddressLine1,
            AddressLine2 = entity.AddressLine2,
            Reference = entity.Reference,
            PostalCode = entity.PostalCode,
            Lat = entity.Lat,
            Lng = entity.Lng,
            IsDefault = entity.IsDefault,
            CreatedAt = entity.CreatedAt
        };
    }

    /// <summary>
    /// These Ensure helpers throw AppException 400 on an unknown id and return normally otherwise.
    /// </summary>
    private async Task EnsureCountryExists(int countryId, CancellationToken ct)
    {
        var exists = await _db.Countries.AsNoTracking().AnyAsync(c => c.Id == countryId, ct);
        if (!exists) throw new AppException(400, "CountryId inválido.");
    }

    private async Task EnsureCityExists(int cityId, CancellationToken ct)
    {
        var exists = await _db.Cities.AsNoTracking().AnyAsync(c => c.Id == cityId, ct);
        // The message names DefaultCityId whichever field was being checked.
        if (!exists) throw new AppException(400, "DefaultCityId inválido.");
    }

    private async Task EnsureCurrencyExists(int currencyId, CancellationToken ct)
    {
        var exists = await _db.Currencies.AsNoTracking().AnyAsync(c => c.Id == currencyId, ct);
        if (!exists) throw new AppException(400, "PreferredCurrencyId inválido.");
    }

    /// <summary>
    /// Checks run country, region, city, zone, and the first failure throws.
    /// </summary>
    private async Task EnsureGeoExists(int countryId, int? regionId, int? cityId, int? zoneId, CancellationToken ct)
    {
        await EnsureCountryExists(countryId, ct);

        if (regionId is not null)
        {
            // A region must belong to the given country, not just exist.
            var ok = await _db.Regions.AsNoTracking().AnyAsync(r => r.Id == regionId.Value && r.CountryId == countryId, ct);
            if (!ok) throw new AppException(400, "RegionId inválido para el país indicado.");
        }

        if (cityId is not null)
        {
            // A city is tied to its region only when a region is given; with no region it only has
            // to exist, even in another country.
            if (regionId is not null)
            {
                var ok = await _db.Cities.AsNoTracking().AnyAsync(c => c.Id == cityId.Value && c.RegionId == regionId.Value, ct);
                if (!ok) throw new AppException(400, "CityId inválido para la región indicada.");
            }
            else
            {
                var ok = await _db.Cities.AsNoTracking().AnyAsync(c => c.Id == cityId.Value, ct);
                if (!ok) throw new AppException(400, "CityId inválido.");
            }
        }

        if (zoneId is not null)
        {
            // Likewise, a zone is checked against its city only when a city id is present;
            // otherwise it only has to exist.
            if (cityId is not null)
            {
                var ok = await _db.Zones.AsNoTracking().AnyAsync(z => z.Id == zoneId.Value && z.CityId == cityId.Value, ct);
                if (!ok) throw new AppException(400, "ZoneId inválido para la ciudad indicada.");
            }
            else
            {
                var ok = await _db.Zones.AsNoTracking().AnyAsync(z => z.Id == zoneId.Value, ct);
                if (!ok) throw new AppException(400, "ZoneId inválido.");
            }
        }
    }
}
