/*
 * Tests the professional's own profile, onboarding status, locations with opening hours,
 * cancellation policy versions and publishing, and the admin routes over the same data. Each test
 * makes an admin and a fresh place with its own country code, then creates a professional there
 * through the api fixture. It acts with either the professional's token or the admin's. Some
 * checks read database rows directly, for values the responses don't carry or rows a delete only
 * deactivates. Location builds the request body used for every location in the test's place.
 */
using System.Text.Json;
using Xunit;

namespace Elvilia.Tests;

[Collection("api")]
public class ProfessionalsTests(ApiFactory api)
{
    [Fact]
    public async Task Profile_get_update_as_json_and_with_image_personal_and_business()
    {
        var place = await api.Place(await api.Admin("geo-perfil@pro.test"), "PA");
        var (token, id) = await api.Professional("perfil@pro.test", place);
        var client = api.As(token);

        // The caller's own profile carries the email used to create the professional.
        var me = await client.GetAsync("/professionals/me").Json();
        Assert.Equal("perfil@pro.test", me.GetProperty("email").GetString());

        // The PUT carries only some profile fields, and the response shows them applied.
        var updated = await client.Put("/professionals/me", new { businessName = "Salón Luz", bio = "Hola", phoneNumber = "999" }).Json();
        Assert.Equal("Salón Luz", updated.GetProperty("businessName").GetString());

        // The form sends the profession as text and an image file. The stored image URL is
        // expected under profiles/professionals.
        using var form = new MultipartFormDataContent
        {
            { new StringContent("Estilista"), "Profession" },
            { Http.FileContent("image/png"), "ProfileImageFile", "banner.png" }
        };
        var uploaded = await client.PutAsync("/professionals/me/upload", form).Json();
        Assert.Equal("Estilista", uploaded.GetProperty("profession").GetString());
        Assert.Contains("profiles/professionals", api.Db(db => db.ProfessionalProfiles.Single(p => p.UserId == id).ProfileImageUrl));

        // fullAddress is sent with surrounding spaces and comes back trimmed.
        var personal = await client.Put($"/professionals/{id}/personal", new { fullName = "Luz María Paz", fullAddress = " Av. Nueva 5 " }).Json();
        Assert.Equal("Luz María Paz", personal.GetProperty("fullName").GetString());
        Assert.Equal("Av. Nueva 5", personal.GetProperty("fullAddress").GetString());

        var business = await client.Put($"/professionals/{id}/business", new { documentNumber = "123", profession = "Manicurista" }).Json();
        Assert.Equal("123", business.GetProperty("documentNumber").GetString());
    }

    [Fact]
    public async Task Onboarding_status_is_set_lowercase_and_refuses_active_or_unknown()
    {
        var place = await api.Place(await api.Admin("geo-onb@pro.test"), "PB");
        var client = api.As((await api.Professional("onb@pro.test", place)).Token);

        // " Services " is stored trimmed and lowercased as "services", and the later read returns
        // the same value.
        var set = await client.Patch("/professionals/me/onboarding", new { status = " Services " }).Json();
        Assert.Equal("services", set.GetProperty("status").GetString());
        Assert.Equal("services", (await client.GetAsync("/professionals/me/onboarding").Json()).GetProperty("status").GetString());

        // "active" cannot be set through this route; the publish test reaches it through publish
        // instead. An unknown status also gets 400.
        await client.Patch("/professionals/me/onboarding", new { status = "active" }).Json(400);
        await client.Patch("/professionals/me/onboarding", new { status = "otro" }).Json(400);
    }

    [Fact]
    public async Task My_locations_create_list_update_primary_status_hours_delete()
    {
        var place = await api.Place(await api.Admin("geo-loc@pro.test"), "PC");
        var client = api.As((await api.Professional("loc@pro.test", place)).Token);

        // The first location becomes primary on its own, and the second does not.
        var first = await client.Post("/professionals/me/locations", Location(place, "Calle A 1")).Json();
        Assert.True(first.GetProperty("isPrimary").GetBoolean());
        var second = await client.Post("/professionals/me/locations", Location(place, "Calle B 2")).Json();
        Assert.False(second.GetProperty("isPrimary").GetBoolean());
        long a = first.GetProperty("id").GetInt64(), b = second.GetProperty("id").GetInt64();

        var updated = await client.Put($"/professionals/me/locations/{b}", Location(place, "Calle B 22")).Json();
        Assert.Equal("Calle B 22", updated.GetProperty("addressLine1").GetString());

        // PATCH with no body makes b the primary location.
        Assert.True((await client.PatchAsync($"/professionals/me/locations/{b}/primary", null).Json()).GetProperty("isPrimary").GetBoolean());
        // Deactivating b also clears its primary flag. The list below then shows a as the only
        // primary, so the flag moves to the remaining active location.
        var off = await client.Patch($"/professionals/me/locations/{b}/status", new { isActive = false }).Json();
        Assert.False(off.GetProperty("isPrimary").GetBoolean());

        // Two days are sent out of order, and the closed day carries no times.
        var hours = await client.Put($"/professionals/me/locations/{a}/opening-hours", new
        {
            items = new object[] { new { dayOfWeek = 1, openTime = "09:00", closeTime = "18:00" }, new { dayOfWeek = 0, isClosed = true } }
        }).Json();
        Assert.Equal(2, hours.GetArrayLength());

        var list = await client.GetAsync("/professionals/me/locations").Json();
        var primary = list.EnumerateArray().Single(l => l.GetProperty("isPrimary").GetBoolean());
        Assert.Equal(a, primary.GetProperty("id").GetInt64());
        // openingHours[1] holds day 1's opening at 09:00, so the entries come back ordered by
        // dayOfWeek with day 0 first.
        Assert.Equal("09:00", primary.GetProperty("openingHours")[1].GetProperty("openTime").GetString());

        await client.DeleteAsync($"/professionals/me/locations/{a}").Json(204);
        // The delete only deactivates: the row is still there with IsActive false.
        Assert.False(api.Db(db => db.ProfessionalLocations.Single(l => l.Id == a).IsActive));
    }

    [Fact]
    public async Task Location_errors_other_professional_bad_hours_and_customer_token()
    {
        var place = await api.Place(await api.Admin("geo-locerr@pro.test"), "PD");
        var owner = api.As((await api.Professional("duena@pro.test", place)).Token);
        var other = api.As((await api.Professional("ajena@pro.test", place)).Token);
        var id = (await owner.Post("/professionals/me/locations", Location(place, "Calle A 1")).Json()).GetProperty("id").GetInt64();

        // Another professional's location id gets 404 rather than 403, for both the update and the
        // primary change.
        await other.Put($"/professionals/me/locations/{id}", Location(place, "Robada")).Json(404);
        await other.PatchAsync($"/professionals/me/locations/{id}/primary", null).Json(404);
        // A close time earlier than the open time is refused with 400.
        await owner.Put($"/professionals/me/locations/{id}/opening-hours", new
        {
            items = new[] { new { dayOfWeek = 1, openTime = "18:00", closeTime = "09:00" } }
        }).Json(400);

        var customer = api.As(await api.Customer("cliente@pro.test"));
        // A customer token is refused with 403 on the professional's own profile route.
        Assert.Equal(403, (int)(await customer.GetAsync("/professionals/me")).StatusCode);
    }

    [Fact]
    public async Task Cancellation_policy_update_writes_a_new_active_version()
    {
        var place = await api.Place(await api.Admin("geo-pol@pro.test"), "PE");
        var (token, id) = await api.Professional("pol@pro.test", place);
        var client = api.As(token);

        await client.Put("/professionals/me/cancellation-policy", new
        {
            freeCancellationHours = 24, lateCancellationPenaltyType = "Percent", lateCancellationPenaltyValue = 50, professionalCancelCompensation = 10
        }).Json();
        // This PUT changes only freeCancellationHours. The next PUT has an unknown penalty type
        // and is refused without writing a version.
        await client.Put("/professionals/me/cancellation-policy", new { freeCancellationHours = 12 }).Json();
        await client.Put("/professionals/me/cancellation-policy", new { lateCancellationPenaltyType = "otro" }).Json(400);

        // The active policy has the new hours and keeps the penalty type from the first version,
        // stored as "percent" after being sent as "Percent".
        var policy = await client.GetAsync("/professionals/me/cancellation-policy").Json();
        Assert.Equal(12, policy.GetProperty("freeCancellationHours").GetInt32());
        Assert.Equal("percent", policy.GetProperty("lateCancellationPenaltyType").GetString());
        // Ordered by id there are only two versions: the old one inactive and the new one active.
        // The first keeps its compensation of 10.
        var versions = api.Db(db => db.ProfessionalCancellationPolicyVersions.Where(v => v.ProfessionalId == id).OrderBy(v => v.Id).ToList());
        Assert.Equal([false, true], versions.Select(v => v.IsActive));
        Assert.Equal(10, versions[0].ProfessionalCancelCompensation);
    }

    [Fact]
    public async Task Publish_needs_an_address_then_public_profiles_show_it()
    {
        var place = await api.Place(await api.Admin("geo-pub@pro.test"), "PF");
        var (token, id) = await api.Professional("pub@pro.test", place);
        var client = api.As(token);

        // A whitespace-only address counts as missing, so publish is refused with this message.
        await client.Put("/professionals/me", new { fullAddress = " " }).Json();
        var refused = await client.PostAsync($"/professionals/{id}/publish", null).Json(400);
        Assert.Equal("Falta completar datos de ciudad o dirección principal.", refused.GetProperty("message").GetString());

        await client.Put("/professionals/me", new { fullAddress = "Av. Larco 123", bio = "Uñas" }).Json();
        // Once an address is set, publish moves the onboarding status to active.
        var published = await client.PostAsync($"/professionals/{id}/publish", null).Json();
        Assert.Equal("active", published.GetProperty("onboardingStatus").GetString());

        // An anonymous client reads both public profile routes. The full one is requested with
        // locale es and includes the full name and the first location's city.
        var anonymous = api.CreateClient();
        Assert.Equal("Uñas", (await anonymous.GetAsync($"/professionals/{id}/public-profile").Json()).GetProperty("bio").GetString());
        var full = await anonymous.GetAsync($"/professionals/{id}/public-profile-full?locale=es").Json();
        Assert.Equal("Luz Paz", full.GetProperty("fullName").GetString());
        Assert.Equal("Ciudad PF", full.GetProperty("locations")[0].GetProperty("cityName").GetString());
    }

    [Fact]
    public async Task Admin_lists_with_filters_reads_detail_checks_status_publish_and_policy()
    {
        var admin = await api.Admin("adm-lista@pro.test");
        var place = await api.Place(admin, "PG");
        var (_, id) = await api.Professional("lista@pro.test", place);
        var client = api.As(admin);

        // q=LISTA matches the lowercase email, and the new professional is expected under
        // kycStatus Pending. The Verified filter in the same country returns a total of 0.
        var list = await client.GetAsync($"/admin/professionals?q=LISTA&countryId={place.CountryId}&kycStatus=Pending").Json();
        Assert.Equal(id.ToString(), list.GetProperty("items")[0].GetProperty("id").GetString());
        Assert.Equal(0, (await client.GetAsync($"/admin/professionals?countryId={place.CountryId}&kycStatus=Verified").Json()).GetProperty("total").GetInt32());

        Assert.Equal("lista@pro.test", (await client.GetAsync($"/admin/professionals/{id}").Json()).GetProperty("email").GetString());
        // The checks report a main address present, but the profile is not yet ready to publish.
        var checks = await client.GetAsync($"/admin/professionals/{id}/publish-checks").Json();
        Assert.True(checks.GetProperty("hasMainAddress").GetBoolean());
        Assert.False(checks.GetProperty("isReadyToPublish").GetBoolean());

        var blocked = await client.Patch($"/admin/professionals/{id}/user-status", new { isActive = false }).Json();
        Assert.False(blocked.GetProperty("isActive").GetBoolean());

        // Blocking the user through user-status does not stop the admin publish, which still
        // returns active.
        Assert.Equal("active", (await client.PostAsync($"/admin/professionals/{id}/publish", null).Json()).GetProperty("onboardingStatus").GetString());
        // A schedule row is inserted straight into the database so the full profile and the
        // schedules list have data. An EndTime of 13 hours is expected back as "13:00".
        api.Db(db =>
        {
            db.ProfessionalSchedules.Add(new() { ProfessionalId = id, DayOfWeek = 2, StartTime = TimeSpan.FromHours(9), EndTime = TimeSpan.FromHours(13), IsActive = true });
            return db.SaveChanges();
        });
        var full = await client.GetAsync($"/admin/professionals/{id}/full").Json();
        Assert.Equal("13:00", full.GetProperty("weeklyAvailability")[0].GetProperty("closeTime").GetString());
        await client.GetAsync($"/admin/professionals/{id}/services").Json();
        Assert.Equal(2, (await client.GetAsync($"/admin/professionals/{id}/schedules").Json())[0].GetProperty("dayOfWeek").GetInt32());

        // The admin writes and then reads the professional's policy through the admin routes.
        await client.Put($"/admin/professionals/{id}/cancellation-policy", new { freeCancellationHours = 48 }).Json();
        Assert.Equal(48, (await client.GetAsync($"/admin/professionals/{id}/cancellation-policy").Json()).GetProperty("freeCancellationHours").GetInt32());
    }

    [Fact]
    public async Task Admin_manages_a_professionals_locations()
    {
        var admin = await api.Admin("adm-loc@pro.test");
        var place = await api.Place(admin, "PH");
        var (_, id) = await api.Professional("adm-loc-pro@pro.test", place);
        var client = api.As(admin);
        var url = $"/admin/professionals/{id}/locations";

        // Creates a and b, renames b, makes b primary, deactivates a, sets b's hours and deletes
        // a.
        var a = (await client.Post(url, Location(place, "Calle A")).Json()).GetProperty("id").GetInt64();
        var b = (await client.Post(url, Location(place, "Calle B")).Json()).GetProperty("id").GetInt64();
        Assert.Equal("Calle B2", (await client.Put($"{url}/{b}", Location(place, "Calle B2")).Json()).GetProperty("addressLine1").GetString());
        Assert.True((await client.PatchAsync($"{url}/{b}/primary", null).Json()).GetProperty("isPrimary").GetBoolean());
        Assert.False((await client.Patch($"{url}/{a}/status", new { isActive = false }).Json()).GetProperty("isActive").GetBoolean());
        await client.Put($"{url}/{b}/opening-hours", new { items = new[] { new { dayOfWeek = 2, openTime = "10:00", closeTime = "14:00" } } }).Json();
        await client.DeleteAsync($"{url}/{a}").Json(204);

        var list = await client.GetAsync(url).Json();
        // The deleted location is still listed, giving 2 entries. list[0] carries b's 10:00
        // opening, so b is expected first.
        Assert.Equal(2, list.GetArrayLength());
        Assert.Equal("10:00", list[0].GetProperty("openingHours")[0].GetProperty("openTime").GetString());
    }

    [Fact]
    public async Task Admin_reads_certificates_and_kyc_documents_and_sets_their_status()
    {
        var admin = await api.Admin("adm-cert@pro.test");
        var place = await api.Place(admin, "PI");
        var (token, id) = await api.Professional("cert@pro.test", place);
        var client = api.As(admin);
        var pro = api.As(token);

        var certificateId = (await pro.Post($"/professionals/{id}/certificates", new
        {
            certificateName = "Cosmetología", issuedBy = "Instituto", certificateUrl = "https://example.com/c.pdf"
        }).Json()).GetProperty("id").GetInt64();
        var typeId = (await client.Post("/admin/kyc/document-types", new { countryId = place.CountryId, code = "dni-pi", name = "DNI" }).Json(201))
            .GetProperty("id").GetInt32();
        // The professional reports one document of the new type through the JSON route.
        await pro.Post("/professionals/me/kyc-documents", new { documentTypeId = typeId, storageUrl = "https://example.com/dni.pdf" }).Json();

        // A new certificate starts pending, and the KYC document list shows its type's name.
        Assert.Equal("pending", (await client.GetAsync($"/admin/professionals/{id}/certificates").Json())[0].GetProperty("status").GetString());
        Assert.Equal("DNI", (await client.GetAsync($"/admin/professionals/{id}/kyc-documents").Json())[0].GetProperty("documentTypeName").GetString());

        var approved = await client.Put($"/admin/professionals/{id}/certificates/{certificateId}/status", new { status = "approved" }).Json();
        Assert.Equal("approved", approved.GetProperty("status").GetString());
        // The uppercase status filter still matches, and each item carries the professional's
        // email.
        var listed = await client.GetAsync($"/admin/certificates?status=APPROVED&professionalId={id}").Json();
        Assert.Equal("cert@pro.test", listed.GetProperty("items")[0].GetProperty("professionalEmail").GetString());

        // The admin sets the KYC status directly, and the response returns it as kycStatus
        // together with the provider.
        var kyc = await client.Put($"/admin/professionals/{id}/kyc/status", new { status = "Verified", provider = "manual" }).Json();
        Assert.Equal("Verified", kyc.GetProperty("kycStatus").GetString());
        Assert.Equal("manual", kyc.GetProperty("kycProvider").GetString());
    }

    /// <summary>
    /// Builds an active location at the given address, using the ids of the place's country, region
    /// and city.
    /// </summary>
    private static object Location(Place place, string address)
        => new { countryId = place.CountryId, regionId = place.RegionId, cityId = place.CityId, addressLine1 = address, isActive = true };
}
