/*
 * Keeps one shopping cart per user in the database, and on adds ties the cart to the professional
 * whose services it holds. Each public method loads the user's cart with its items by user id. The
 * write paths save their change first and then pass the cart through CleanupInvalidItemsAsync,
 * which deletes items whose professional service or base service is inactive, and deletes the cart
 * too when no item survives. A surviving cart goes to MapCartAsync, which adds service details and
 * a localized name. A missing or fully cleaned cart comes back as an empty CartDto rather than an
 * error.
 */
using Elvilia.Application.Cart;
using Elvilia.Application.Cart.DTOs;
using Elvilia.Application.Cart.Requests;
using Elvilia.Application.Exceptions;
using Elvilia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Cart;

public class CartService : ICartService
{
    private readonly AppDbContext _db;

    public CartService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<CartDto> GetAsync(Guid userId, string locale, CancellationToken ct = default)
    {
        var cart = await _db.Carts
            .Include(c => c.Items)
            .FirstOrDefaultAsync(c => c.UserId == userId, ct);

        if (cart is null)
        {
            return new CartDto();
        }

        // Even this read can write: the cleanup deletes stale items and saves, so a cart may
        // shrink or disappear just by being viewed.
        var cleaned = await CleanupInvalidItemsAsync(cart, ct);
        if (cleaned is null)
        {
            return new CartDto();
        }

        return await MapCartAsync(cleaned, locale, ct);
    }

    public async Task<CartDto> AddItemAsync(Guid userId, AddCartItemRequest request, string locale, CancellationToken ct = default)
    {
        // The check runs before any query, so a bad quantity never touches the database.
        if (request.Quantity < 1)
            throw new AppException(400, "Quantity debe ser mayor o igual a 1.");

        var professionalService = await _db.ProfessionalServices
            .AsNoTracking()
            .FirstOrDefaultAsync(ps => ps.Id == request.ProfessionalServiceId, ct);

        if (professionalService is null || !professionalService.IsActive)
            throw new AppException(404, "Servicio profesional no encontrado.");

        // Both the professional service and its base service must be active, which matches the
        // test the cleanup applies later, so a freshly added item is not removed straight away.
        var serviceIsActive = await _db.Services
            .AsNoTracking()
            .AnyAsync(s => s.Id == professionalService.ServiceId && s.IsActive, ct);

        if (!serviceIsActive)
            throw new AppException(400, "El servicio está inactivo.");

        var cart = await _db.Carts
            .Include(c => c.Items)
            .FirstOrDefaultAsync(c => c.UserId == userId, ct);

        // A new cart takes this professional. A cart left with zero items can be rebound to
        // another one. A cart that still has items only accepts services of its own professional
        // and returns 409 otherwise.
        if (cart is null)
        {
            cart = new Domain.Entities.Cart
            {
                UserId = userId,
                ProfessionalId = professionalService.ProfessionalId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            _db.Carts.Add(cart);
        }
        else if (cart.Items.Count == 0)
        {
            cart.ProfessionalId = professionalService.ProfessionalId;
        }
        else if (cart.ProfessionalId != professionalService.ProfessionalId)
        {
            throw new AppException(409, "El carrito ya está asociado a otro profesional.");
        }

        // A cart holds at most one item per professional service, and adding it again replaces the
        // quantity rather than summing it. For example, an item with quantity 2 re-added with 3
        // ends at 3, not 5.
        var existingItem = cart.Items.FirstOrDefault(i => i.ProfessionalServiceId == request.ProfessionalServiceId);
        if (existingItem is null)
        {
            cart.Items.Add(new Domain.Entities.CartItem
            {
                ProfessionalServiceId = request.ProfessionalServiceId,
                Quantity = request.Quantity,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
        }
        else
        {
            existingItem.Quantity = request.Quantity;
            existingItem.UpdatedAt = DateTime.UtcNow;
        }

        cart.UpdatedAt = DateTime.UtcNow;

        // The save comes before cleanup and mapping so that a new item has its database Id when it
        // is put in the returned DTO.
        await _db.SaveChangesAsync(ct);

        var cleanedCart = await CleanupInvalidItemsAsync(cart, ct);
        if (cleanedCart is null)
        {
            return new CartDto();
        }

        return await MapCartAsync(cleanedCart, locale, ct);
    }

    public async Task<CartDto> UpdateItemAsync(Guid userId, long itemId, UpdateCartItemRequest request, string locale, CancellationToken ct = default)
    {
        if (request.Quantity < 1)
            throw new AppException(400, "Quantity debe ser mayor o igual a 1.");

        var cart = await _db.Carts
            .Include(c => c.Items)
            .FirstOrDefaultAsync(c => c.UserId == userId, ct);

        if (cart is null)
            throw new AppException(404, "Carrito no encontrado.");

        // The item is looked up only inside the caller's cart, so an id from another user's cart
        // gives 404, just like an unknown id.
        var item = cart.Items.FirstOrDefault(i => i.Id == itemId);
        if (item is null)
            throw new AppException(404, "Item no encontrado.");

        item.Quantity = request.Quantity;
        item.UpdatedAt = DateTime.UtcNow;
        cart.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);

        var cleanedCart = await CleanupInvalidItemsAsync(cart, ct);
        if (cleanedCart is null)
        {
            return new CartDto();
        }

        return await MapCartAsync(cleanedCart, locale, ct);
    }

    /// <summary>
    /// Removing is quiet: a missing cart or item returns without error, so repeated calls do the
    /// same thing.
    /// </summary>
    public async Task RemoveItemAsync(Guid userId, long itemId, CancellationToken ct = default)
    {
        var cart = await _db.Carts
            .Include(c => c.Items)
            .FirstOrDefaultAsync(c => c.UserId == userId, ct);

        if (cart is null)
        {
            return;
        }

        var item = cart.Items.FirstOrDefault(i => i.Id == itemId);
        if (item is null)
        {
            return;
        }

        _db.CartItems.Remove(item);
        cart.UpdatedAt = DateTime.UtcNow;

        // The count here still includes the item just marked for deletion, so 1 means it was the
        // last item. The cart is then deleted in the same save, and no empty cart is left behind.
        if (cart.Items.Count == 1)
        {
            _db.Carts.Remove(cart);
        }

        await _db.SaveChangesAsync(ct);
    }

    public async Task ClearAsync(Guid userId, CancellationToken ct = default)
    {
        var cart = await _db.Carts
            .Include(c => c.Items)
            .FirstOrDefaultAsync(c => c.UserId == userId, ct);

        if (cart is null)
        {
            return;
        }

        // Items and cart are marked for deletion together and go to the database in a single
        // SaveChangesAsync call.
        _db.CartItems.RemoveRange(cart.Items);
        _db.Carts.Remove(cart);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns the same cart when nothing is invalid, or the cart minus its deleted items. Returns
    /// null when every item was invalid, in which case the cart itself was deleted. It saves only
    /// when something was removed.
    /// </summary>
    private async Task<Domain.Entities.Cart?> CleanupInvalidItemsAsync(Domain.Entities.Cart cart, CancellationToken ct)
    {
        if (cart.Items.Count == 0)
        {
            return cart;
        }

        var psIds = cart.Items.Select(i => i.ProfessionalServiceId).ToList();
        var validServices = await _db.ProfessionalServices
            .AsNoTracking()
            .Where(ps => psIds.Contains(ps.Id) && ps.IsActive)
            .Select(ps => new { ps.Id, ps.ServiceId })
            .ToListAsync(ct);

        var validServiceIds = validServices.Select(v => v.ServiceId).ToList();
        var activeServices = await _db.Services
            .AsNoTracking()
            .Where(s => validServiceIds.Contains(s.Id) && s.IsActive)
            .Select(s => s.Id)
            .ToListAsync(ct);

        // An item is kept only if its professional service is active and that service's base
        // service is active too. Example: items use professional services 5 (base service 1,
        // active) and 6 (inactive). validServices is {5}, activeServices is {1}, validSet is {5},
        // and the item for 6 is removed.
        var validSet = new HashSet<long>(validServices.Where(v => activeServices.Contains(v.ServiceId)).Select(v => v.Id));

        var invalidItems = cart.Items.Where(i => !validSet.Contains(i.ProfessionalServiceId)).ToList();
        if (invalidItems.Count == 0)
        {
            return cart;
        }

        _db.CartItems.RemoveRange(invalidItems);
        cart.UpdatedAt = DateTime.UtcNow;

        // Like the single-item removal, this count is taken before the save, so equal counts mean
        // no item survives.
        var removeCart = invalidItems.Count == cart.Items.Count;
        if (removeCart)
        {
            _db.Carts.Remove(cart);
        }

        await _db.SaveChangesAsync(ct);
        return removeCart ? null : cart;
    }

    private async Task<CartDto> MapCartAsync(Domain.Entities.Cart cart, string locale, CancellationToken ct)
    {
        if (cart.Items.Count == 0)
        {
            return new CartDto
            {
                Id = cart.Id,
                ProfessionalId = cart.ProfessionalId
            };
        }

        var psIds = cart.Items.Select(i => i.ProfessionalServiceId).ToList();
        // Because the join is inner, a professional service without a matching Service row is left
        // out of the map. The name is the first translation ordered by locale. With a locale set,
        // only that locale matches and the name is null if it has no translation. With a null
        // locale, the alphabetically first locale is used.
        var serviceMap = await _db.ProfessionalServices
            .AsNoTracking()
            .Where(ps => psIds.Contains(ps.Id))
            .Join(
                _db.Services,
                ps => ps.ServiceId,
                s => s.Id,
                (ps, s) => new
                {
                    ProfessionalServiceId = ps.Id,
                    ServiceId = s.Id,
                    ps.IsHomeService,
                    ps.IsInSalon,
                    Name = _db.ServicesI18n
                        .Where(i => i.ServiceId == s.Id && (locale == null || i.Locale == locale))
                        .OrderBy(i => i.Locale)
                        .Select(i => i.Name)
                        .FirstOrDefault()
                })
            .ToDictionaryAsync(x => x.ProfessionalServiceId, x => new { x.ServiceId, x.Name, x.IsHomeService, x.IsInSalon }, ct);

        return new CartDto
        {
            Id = cart.Id,
            ProfessionalId = cart.ProfessionalId,
            Items = (from i in cart.Items.OrderBy(i => i.Id)
                     select new CartItemDto
                     {
                         // Items are ordered by Id for a stable order. An item with no map entry
                         // gets ServiceId 0, a null name and false flags instead of failing.
                         Id = i.Id,
                         ProfessionalServiceId = i.ProfessionalServiceId,
                         ServiceId = serviceMap.TryGetValue(i.ProfessionalServiceId, out var svc) ? svc.ServiceId : 0,
                         ServiceName = serviceMap.TryGetValue(i.ProfessionalServiceId, out svc) ? svc.Name : null,
                         IsHomeService = serviceMap.TryGetValue(i.ProfessionalServiceId, out svc) && svc.IsHomeService,
                         IsInSalon = serviceMap.TryGetValue(i.ProfessionalServiceId, out svc) && svc.IsInSalon,
                         Quantity = i.Quantity
                     }).ToList()
        };
    }
}
