/*
 * Exercises the geography API over HTTP. Each test builds its own country tree through the api
 * fixture, writes through admin routes, then reads public and admin lists to check active
 * filtering, partial updates and deletion that only deactivates. Tests in the "api" collection
 * share one fixture instance, so each test picks its own admin email and two-letter country code
 * to keep its rows apart. Values and Id pull single fields out of the JSON responses the
 * assertions compare.
 */
using System.Text.Json;
using Xunit;

namespace Elvilia.Tests;

[Collection("api")]
public class GeoTests(ApiFactory api)
{
    [Fact]
    public async Task Public_lists_show_only_active_places_unless_asked()
    {
        var token = await api.Admin("lista@geo.test");
        var admin = api.As(token);
        var p = await api.Place(token, "GA");
        // The inactive region, city and zone added here sit next to the active ones under the
        // place. Each list checked below then holds exactly one active entry and one inactive
        // entry named "Apagada".
        await admin.Post($"/admin/geo/countries/{p.CountryId}/regions", new { name = "Apagada", isActive = false }).Json(201);
        await admin.Post($"/admin/geo/regions/{p.RegionId}/cities", new { name = "Apagada", isActive = false }).Json(201);
        await admin.Post($"/admin/geo/cities/{p.CityId}/zones", new { name = "Centro", geoJson = "{}", isActive = true }).Json(201);
        await admin.Post($"/admin/geo/cities/{p.CityId}/zones", new { name = "Apagada", isActive = false }).Json(201);
        var client = api.CreateClient();

        // An anonymous client is expected to see the currency and country that were created for
        // this place.
        Assert.Contains("GAD", Values(await client.GetAsync("/geo/currencies").Json(), "code"));
        Assert.Contains("GA", Values(await client.GetAsync("/geo/countries").Json(), "iso2"));
        // Each tuple pairs a list path with the single active name that list should show by
        // default.
        foreach (var (url, active) in new[] { ($"countries/{p.CountryId}/regions", "Región GA"), ($"regions/{p.RegionId}/cities", "Ciudad GA"), ($"cities/{p.CityId}/zones", "Centro") })
        {
            Assert.Equal(new[] { active }, Values(await client.GetAsync($"/geo/{url}").Json(), "name"));
            // With activeOnly=false both entries come back with "Apagada" first. In all three
            // lists that is also the alphabetical order of the two names.
            Assert.Equal(new[] { "Apagada", active }, Values(await client.GetAsync($"/geo/{url}?activeOnly=false").Json(), "name"));
            Assert.Equal(2, (await admin.GetAsync($"/admin/geo/{url}").Json()).GetArrayLength()); // admin lists default to all
        }
    }

    [Fact]
    public async Task Admin_geo_routes_update_read_and_delete()
    {
        var token = await api.Admin("admin@geo.test");
        var admin = api.As(token);
        var p = await api.Place(token, "GB");

        // The lowercase code "gbz" is expected back as "GBZ". A PUT that carries only some fields
        // is expected to change just those fields.
        var currency = await admin.Put($"/admin/geo/currencies/{p.CurrencyId}", new { name = "Nuevo Sol", code = "gbz" }).Json();
        Assert.Equal("GBZ", currency.GetProperty("code").GetString());
        var country = await admin.Put($"/admin/geo/countries/{p.CountryId}", new { defaultTimezone = "America/Lima" }).Json();
        Assert.Equal("America/Lima", country.GetProperty("defaultTimezone").GetString());
        await admin.Put($"/admin/geo/regions/{p.RegionId}", new { type = "departamento" }).Json();
        await admin.Put($"/admin/geo/cities/{p.CityId}", new { name = "Lima", lat = -12.1m }).Json();
        Assert.Equal("departamento", (await admin.GetAsync($"/admin/geo/regions/{p.RegionId}").Json()).GetProperty("type").GetString());
        Assert.Equal(-12.1m, (await admin.GetAsync($"/admin/geo/cities/{p.CityId}").Json()).GetProperty("lat").GetDecimal());
        // Region and city reads with an id that does not exist answer 404.
        await admin.GetAsync("/admin/geo/regions/999999").Json(404);
        await admin.GetAsync("/admin/geo/cities/999999").Json(404);

        var zone = (await admin.Post($"/admin/geo/cities/{p.CityId}/zones", new { name = "Norte", isActive = true }).Json(201)).GetProperty("id").GetInt32();
        Assert.Equal("Sur", (await admin.Put($"/admin/geo/zones/{zone}", new { name = "Sur" }).Json()).GetProperty("name").GetString());
        // deletes deactivate; a country that has regions too, and its regions stay
        foreach (var url in new[] { $"zones/{zone}", $"cities/{p.CityId}", $"countries/{p.CountryId}" })
            await admin.DeleteAsync($"/admin/geo/{url}").Json(204);
        // Index 0 is the renamed zone, the only one this test puts under the city, and it is now
        // inactive.
        Assert.False((await admin.GetAsync($"/admin/geo/cities/{p.CityId}/zones").Json())[0].GetProperty("isActive").GetBoolean());
        Assert.False((await admin.GetAsync($"/admin/geo/cities/{p.CityId}").Json()).GetProperty("isActive").GetBoolean());
        // The deactivated country drops out of the public country list, yet its region still shows
        // in the public region list. Deleting a country does not cascade to its children.
        Assert.DoesNotContain("GB", Values(await api.CreateClient().GetAsync("/geo/countries").Json(), "iso2"));
        Assert.Single((await api.CreateClient().GetAsync($"/geo/countries/{p.CountryId}/regions").Json()).EnumerateArray());
        await admin.DeleteAsync($"/admin/geo/regions/{p.RegionId}").Json(204);
        // Deleting the region deactivates it, so the admin read still finds the row with isActive
        // false.
        Assert.False((await admin.GetAsync($"/admin/geo/regions/{p.RegionId}").Json()).GetProperty("isActive").GetBoolean());

        // A currency deleted here no longer appears even in the admin currency list, unlike the
        // places above, which stay listed as inactive.
        var other = await admin.Post("/admin/geo/currencies", new { code = "GBY", name = "Otra", decimalDigits = 0 }).Json(201);
        await admin.DeleteAsync($"/admin/geo/currencies/{other.GetProperty("id").GetInt32()}").Json(204);
        Assert.DoesNotContain("GBY", Values(await admin.GetAsync("/admin/geo/currencies").Json(), "code"));
    }

    [Fact]
    public async Task Geo_controller_admin_routes_write_places_for_admins_only()
    {
        var token = await api.Admin("public@geo.test");
        var admin = api.As(token);
        var currency = (await admin.Post("/admin/geo/currencies", new { code = "GDD", name = "M", decimalDigits = 2 }).Json(201)).GetProperty("id").GetInt32();
        // The country, region, city and zone are created through /geo routes rather than
        // /admin/geo, using an admin token.
        var country = Id(await admin.Post("/geo/countries", new { iso2 = "GD", iso3 = "GDX", name = "País GD", defaultCurrencyId = currency, isActive = true }).Json(201));
        var region = Id(await admin.Post($"/geo/countries/{country}/regions", new { name = "R", isActive = true }).Json(201));
        var city = Id(await admin.Post($"/geo/regions/{region}/cities", new { name = "C", isActive = true }).Json(201));
        var zone = Id(await admin.Post($"/geo/cities/{city}/zones", new { name = "Z", isActive = true }).Json(201));

        foreach (var url in new[] { $"countries/{country}", $"regions/{region}", $"cities/{city}", $"zones/{zone}" })
        {
            // A PUT with only a name renames each entity, and its DELETE is then expected to
            // answer 204.
            Assert.Equal("Nuevo", (await admin.Put($"/geo/{url}", new { name = "Nuevo" }).Json()).GetProperty("name").GetString());
            await admin.DeleteAsync($"/geo/{url}").Json(204);
        }
        Assert.DoesNotContain("GD", Values(await admin.GetAsync("/geo/countries").Json(), "iso2"));
        // Every public list under the deleted parents comes back empty, because the loop also
        // deleted each child.
        Assert.Empty(Values(await admin.GetAsync($"/geo/countries/{country}/regions").Json(), "name"));
        Assert.Empty(Values(await admin.GetAsync($"/geo/regions/{region}/cities").Json(), "name"));
        Assert.Empty(Values(await admin.GetAsync($"/geo/cities/{city}/zones").Json(), "name"));

        // A customer token gets 403 and an anonymous client gets 401. These write routes need the
        // admin role, not just a login.
        await api.As(await api.Customer("cliente@geo.test")).Post($"/geo/countries/{country}/regions", new { name = "X" }).Json(403);
        await api.CreateClient().Post($"/geo/cities/{city}/zones", new { name = "X" }).Json(401);
    }

    /// <summary>
    /// GetInt32 throws if the id is missing or does not fit 32 bits, which fails the test at that
    /// point.
    /// </summary>
    private static int Id(JsonElement e) => e.GetProperty("id").GetInt32();

    /// <summary>
    /// GetProperty throws KeyNotFoundException when an element lacks the property, so a missing
    /// field fails the test instead of producing null. A JSON null value is returned as null.
    /// </summary>
    private static string?[] Values(JsonElement list, string name)
        => list.EnumerateArray().Select(e => e.GetProperty(name).GetString()).ToArray();
}
