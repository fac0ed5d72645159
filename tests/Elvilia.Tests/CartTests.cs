/*
 * Drives the cart routes as a customer: adding, updating, removing and clearing items. It also
 * checks the cart's rules on a single professional, on quantities of at least one, on inactive
 * services and on who may use the cart. Offerings come from the Offering extension, which creates
 * a catalog service and the professional's offer and returns the professional service id.
 */
using System.Net.Http.Json;
using Xunit;

namespace Elvilia.Tests;

[Collection("api")]
public class CartTests(ApiFactory api)
{
    [Fact]
    public async Task Customer_adds_updates_removes_and_clears_cart_items()
    {
        var admin = await api.Admin("admin-va@cart.test");
        var pro = await api.Professional("pro-va@cart.test", await api.Place(admin, "VA"));
        var ps1 = await api.Offering(admin, pro, "corte-va");
        var ps2 = await api.Offering(admin, pro, "tinte-va");
        var client = api.As(await api.Customer("ana-va@cart.test"));

        // With locale=es, items carry the Spanish name Offering gives, "Servicio " plus the slug;
        // item 0 is the first one added.
        await client.Post("/cart/items?locale=es", new { professionalServiceId = ps1, quantity = 1 }).Json();
        var cart = await client.Post("/cart/items?locale=es", new { professionalServiceId = ps2, quantity = 2 }).Json();
        Assert.Equal(pro.Id, cart.GetProperty("professionalId").GetGuid());
        var first = cart.GetProperty("items")[0];
        Assert.Equal("Servicio corte-va", first.GetProperty("serviceName").GetString());
        Assert.True(first.GetProperty("isInSalon").GetBoolean());

        var itemId = first.GetProperty("id").GetInt64();
        // The quantity goes from 1 to 3, so the update sets the value rather than adding to it
        // (which would give 4).
        cart = await client.Put($"/cart/items/{itemId}?locale=es", new { quantity = 3 }).Json();
        Assert.Equal(3, cart.GetProperty("items")[0].GetProperty("quantity").GetInt32());

        // Deleting the first item leaves only ps2, and clearing the cart leaves zero items.
        await client.DeleteAsync($"/cart/items/{itemId}").Json(204);
        cart = await client.GetAsync("/cart?locale=es").Json();
        Assert.Equal(ps2, Assert.Single(cart.GetProperty("items").EnumerateArray()).GetProperty("professionalServiceId").GetInt64());

        await client.DeleteAsync("/cart").Json(204);
        Assert.Equal(0, (await client.GetAsync("/cart").Json()).GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task Cart_keeps_one_professional_quantity_at_least_one_and_drops_inactive_services()
    {
        var admin = await api.Admin("admin-vb@cart.test");
        var place = await api.Place(admin, "VB");
        var proA = await api.Professional("pro-vb1@cart.test", place);
        var proB = await api.Professional("pro-vb2@cart.test", place);
        var psA = await api.Offering(admin, proA, "corte-vb");
        var psA2 = await api.Offering(admin, proA, "unas-vb");
        var psB = await api.Offering(admin, proB, "tinte-vb");
        var client = api.As(await api.Customer("ana-vb@cart.test"));

        // Quantity 0 is refused with 400 both on add and on update.
        await client.Post("/cart/items", new { professionalServiceId = psA, quantity = 0 }).Json(400);
        var cart = await client.Post("/cart/items", new { professionalServiceId = psA, quantity = 1 }).Json();
        await client.Post("/cart/items", new { professionalServiceId = psA2, quantity = 1 }).Json();
        // A second professional's service cannot join a cart holding proA's services (409).
        await client.Post("/cart/items", new { professionalServiceId = psB, quantity = 1 }).Json(409);
        var itemId = cart.GetProperty("items")[0].GetProperty("id").GetInt64();
        await client.Put($"/cart/items/{itemId}", new { quantity = 0 }).Json(400);

        // Deactivating psA drops it from the cart on the next read, leaving psA2, and psA can no
        // longer be added (404).
        await api.As(proA.Token).Patch($"/professionals/{proA.Id}/services/{psA}/status", new { isActive = false }).Json();
        cart = await client.GetAsync("/cart").Json();
        Assert.Equal(psA2, Assert.Single(cart.GetProperty("items").EnumerateArray()).GetProperty("professionalServiceId").GetInt64());
        await client.Post("/cart/items", new { professionalServiceId = psA, quantity = 1 }).Json(404);

        // A professional token gets 403 on the cart.
        await api.As(proA.Token).GetAsync("/cart").Json(403);
    }
}
