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
        var place = await api.Place(token, "GA");
        var region = await admin.Post($"/admin/geo/countries/{place.CountryId}/regions", new { name = "Apagada", isActive = false }).Json(201);
        await admin.Post($"/admin/geo/regions/{place.RegionId}/cities", new { name = "Apagada", isActive = false }).Json(201);
        await admin.Post($"/admin/geo/cities/{place.CityId}/zones", new { name = "Centro", geoJson = "{}", isActive = true }).Json(201);
        await admin.Post($"/admin/geo/cities/{place.CityId}/zones", new { name = "Apagada", isActive = false }).Json(201);
        var client = api.CreateClient();

        Assert.Contains("GAD", Values(await client.GetAsync("/geo/currencies").Json(), "code"));
        Assert.Contains("GA", Values(await client.GetAsync("/geo/countries").Json(), "iso2"));
        Assert.Equal(new[] { "Región GA" }, Values(await client.GetAsync($"/geo/countries/{place.CountryId}/regions").Json(), "name"));
        Assert.Equal(new[] { "Apagada", "Región GA" },
            Values(await client.GetAsync($"/geo/countries/{place.CountryId}/regions?activeOnly=false").Json(), "name"));
        Assert.Equal(new[] { "Ciudad GA" }, Values(await client.GetAsync($"/geo/regions/{place.RegionId}/cities").Json(), "name"));
        Assert.Equal(2, (await client.GetAsync($"/geo/regions/{place.RegionId}/cities?activeOnly=false").Json()).GetArrayLength());
        Assert.Equal(new[] { "Centro" }, Values(await client.GetAsync($"/geo/cities/{place.CityId}/zones").Json(), "name"));
        Assert.Equal(2, (await client.GetAsync($"/geo/cities/{place.CityId}/zones?activeOnly=false").Json()).GetArrayLength());
        // the admin lists default to all
        Assert.Equal(2, (await admin.GetAsync($"/admin/geo/countries/{place.CountryId}/regions").Json()).GetArrayLength());
        Assert.False(region.GetProperty("isActive").GetBoolean());
    }

    [Fact]
    public async Task Admin_geo_routes_update_read_and_delete()
    {
        var token = await api.Admin("admin@geo.test");
        var admin = api.As(token);
        var place = await api.Place(token, "GB");

        var currency = await admin.Put($"/admin/geo/currencies/{place.CurrencyId}", new { name = "Nuevo Sol", code = "gbz" }).Json();
        Assert.Equal("GBZ", currency.GetProperty("code").GetString());
        Assert.Equal("Nuevo Sol", currency.GetProperty("name").GetString());
        var country = await admin.Put($"/admin/geo/countries/{place.CountryId}", new { defaultTimezone = "America/Lima" }).Json();
        Assert.Equal("America/Lima", country.GetProperty("defaultTimezone").GetString());
        await admin.Put($"/admin/geo/regions/{place.RegionId}", new { code = "N", type = "departamento" }).Json();
        await admin.Put($"/admin/geo/cities/{place.CityId}", new { name = "Lima", lat = -12.1m }).Json();

        var region = await admin.GetAsync($"/admin/geo/regions/{place.RegionId}").Json();
        Assert.Equal("departamento", region.GetProperty("type").GetString());
        var city = await admin.GetAsync($"/admin/geo/cities/{place.CityId}").Json();
        Assert.Equal("Lima", city.GetProperty("name").GetString());
        Assert.Equal(-12.1m, city.GetProperty("lat").GetDecimal());
        await admin.GetAsync("/admin/geo/regions/999999").Json(404);
        await admin.GetAsync("/admin/geo/cities/999999").Json(404);

        var zone = await admin.Post($"/admin/geo/cities/{place.CityId}/zones", new { name = "Norte", isActive = true }).Json(201);
        var zoneId = zone.GetProperty("id").GetInt32();
        Assert.Equal("Sur", (await admin.Put($"/admin/geo/zones/{zoneId}", new { name = "Sur" }).Json()).GetProperty("name").GetString());
        await admin.DeleteAsync($"/admin/geo/zones/{zoneId}").Json(204);
        await admin.DeleteAsync($"/admin/geo/cities/{place.CityId}").Json(204);
        await admin.DeleteAsync($"/admin/geo/regions/{place.RegionId}").Json(204);
        var zones = await admin.GetAsync($"/admin/geo/cities/{place.CityId}/zones").Json();
        Assert.False(zones[0].GetProperty("isActive").GetBoolean());
        Assert.False((await admin.GetAsync($"/admin/geo/cities/{place.CityId}").Json()).GetProperty("isActive").GetBoolean());
        Assert.False((await admin.GetAsync($"/admin/geo/regions/{place.RegionId}").Json()).GetProperty("isActive").GetBoolean());

        var other = await admin.Post("/admin/geo/currencies", new { code = "GBY", name = "Otra", decimalDigits = 0 }).Json(201);
        await admin.DeleteAsync($"/admin/geo/currencies/{other.GetProperty("id").GetInt32()}").Json(204);
        Assert.DoesNotContain("GBY", Values(await admin.GetAsync("/admin/geo/currencies").Json(), "code"));
    }

    [Fact]
    public async Task Deleting_a_country_with_regions_deactivates_it_and_keeps_its_regions()
    {
        var token = await api.Admin("borra@geo.test");
        var place = await api.Place(token, "GC");
        await api.As(token).DeleteAsync($"/admin/geo/countries/{place.CountryId}").Json(204);

        var client = api.CreateClient();
        Assert.DoesNotContain("GC", Values(await client.GetAsync("/geo/countries").Json(), "iso2"));
        Assert.Contains("GC", Values(await client.GetAsync("/geo/countries?activeOnly=false").Json(), "iso2"));
        Assert.Single(Values(await client.GetAsync($"/geo/countries/{place.CountryId}/regions").Json(), "name"));
    }

    [Fact]
    public async Task Geo_controller_admin_routes_write_places_for_admins_only()
    {
        var admin = api.As(await api.Admin("public@geo.test"));
        var currency = await admin.Post("/admin/geo/currencies", new { code = "GDD", name = "Moneda GD", decimalDigits = 2 }).Json(201);
        var country = await admin.Post("/geo/countries",
            new { iso2 = "GD", iso3 = "GDX", name = "País GD", defaultCurrencyId = currency.GetProperty("id").GetInt32(), isActive = true }).Json(201);
        var countryId = country.GetProperty("id").GetInt32();
        var regionId = (await admin.Post($"/geo/countries/{countryId}/regions", new { name = "R", isActive = true }).Json(201)).GetProperty("id").GetInt32();
        var city = await admin.Post($"/geo/regions/{regionId}/cities", new { name = "C", isActive = true }).Json(201);
        var cityId = city.GetProperty("id").GetInt32();
        Assert.Equal(regionId, city.GetProperty("regionId").GetInt32());
        var zoneId = (await admin.Post($"/geo/cities/{cityId}/zones", new { name = "Z", isActive = true }).Json(201)).GetProperty("id").GetInt32();

        Assert.Equal("País D", (await admin.Put($"/geo/countries/{countryId}", new { name = "País D" }).Json()).GetProperty("name").GetString());
        Assert.Equal("R2", (await admin.Put($"/geo/regions/{regionId}", new { name = "R2" }).Json()).GetProperty("name").GetString());
        Assert.Equal("C2", (await admin.Put($"/geo/cities/{cityId}", new { name = "C2" }).Json()).GetProperty("name").GetString());
        Assert.Equal("Z2", (await admin.Put($"/geo/zones/{zoneId}", new { name = "Z2" }).Json()).GetProperty("name").GetString());
        await admin.DeleteAsync($"/geo/zones/{zoneId}").Json(204);
        await admin.DeleteAsync($"/geo/cities/{cityId}").Json(204);
        await admin.DeleteAsync($"/geo/regions/{regionId}").Json(204);
        await admin.DeleteAsync($"/geo/countries/{countryId}").Json(204);
        Assert.Empty(Values(await admin.GetAsync($"/geo/cities/{cityId}/zones").Json(), "name"));
        Assert.Empty(Values(await admin.GetAsync($"/geo/regions/{regionId}/cities").Json(), "name"));
        Assert.Empty(Values(await admin.GetAsync($"/geo/countries/{countryId}/regions").Json(), "name"));

        var customer = api.As(await api.Customer("cliente@geo.test"));
        await customer.Post($"/geo/countries/{countryId}/regions", new { name = "X", isActive = true }).Json(403);
        await api.CreateClient().Post($"/geo/cities/{cityId}/zones", new { name = "X", isActive = true }).Json(401);
    }

    private static string?[] Values(JsonElement list, string name)
        => list.EnumerateArray().Select(e => e.GetProperty(name).GetString()).ToArray();
}
