/*
 * Declares a per-user cart: read it, add, update and remove items, and clear it. Calls that return
 * the cart also take a locale string. RemoveItemAsync and ClearAsync return no cart and take no
 * locale.
 */
using Elvilia.Application.Cart.DTOs;
using Elvilia.Application.Cart.Requests;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Elvilia.Application.Cart
{
    public interface ICartService
    {
        Task<CartDto> GetAsync(Guid userId, string locale, CancellationToken ct = default);

        Task<CartDto> AddItemAsync(Guid userId, AddCartItemRequest request, string locale, CancellationToken ct = default);

        /// <summary>
        /// Items are addressed by a long itemId, passed together with the userId.
        /// </summary>
        Task<CartDto> UpdateItemAsync(Guid userId, long itemId, UpdateCartItemRequest request, string locale, CancellationToken ct = default);

        Task RemoveItemAsync(Guid userId, long itemId, CancellationToken ct = default);

        Task ClearAsync(Guid userId, CancellationToken ct = default);
    }
}
