/*
 * Declares a customer's profile and address book, with every call keyed by the user id. Addresses
 * are identified by a long addressId together with that user id.
 */
using Elvilia.Application.Customers.DTOs;
using Elvilia.Application.Customers.Requests;

namespace Elvilia.Application.Customers;

public interface ICustomerService
{
    Task<CustomerProfileDto> GetProfileAsync(Guid userId, CancellationToken ct);

    Task<CustomerProfileDto> UpdateProfileAsync(
        Guid userId,
        UpdateCustomerProfileRequest request,
        CancellationToken ct);

    Task<IReadOnlyList<CustomerAddressDto>> GetAddressesAsync(Guid userId, CancellationToken ct);

    Task<CustomerAddressDto> CreateAddressAsync(
        Guid userId,
        CreateCustomerAddressRequest request,
        CancellationToken ct);

    Task<CustomerAddressDto> UpdateAddressAsync(Guid userId, long addressId, UpdateCustomerAddressRequest request, CancellationToken ct);

    /// <summary>
    /// Takes an explicit bool isDefault rather than a fixed action, so the same call carries either
    /// value.
    /// </summary>
    Task<CustomerAddressDto> SetDefaultAddressAsync(
        Guid userId,
        long addressId,
        bool isDefault,
        CancellationToken ct);

    Task DeleteAddressAsync(Guid userId, long addressId, CancellationToken ct);
}
