/*
 * Tests the public catalog and the admin routes that maintain it. That covers categories, services
 * and their per-locale names, background image uploads, listings of services and professionals
 * with filters and paging, and search. MakeOffer builds the shared setup through the API alone: a
 * category and a service named in Spanish and English, and a professional in a new place. The
 * professional offers the service at 40 for 50 minutes, has a schedule for day 1 from 09:00 to
 * 18:00, and is published. The helpers at the end read ids and counts out of the JSON so
 * assertions compare plain arrays.
 */
using System.Text.Json;
using Xunit;

namespace Elvilia.Tests;

[Collection("api")]
public class CatalogTests(ApiFactory api)
{
    /// <summary>
    /// Admin is an authorised client, not a token. CategoryId and ServiceId are catalog ids, and
    /// ProfessionalId is the professional making the offer.
    /// </summary>
    private record Offer(HttpClient Admin, Place Place, int CategoryId, int ServiceId, Guid ProfessionalId);

    [Fact]
    public async Task Categories_are_listed_read_updated_and_deleted()
    {
        var admin = api.As(await api.Admin("categorias@geo.test"));
        // Category gives every category the English name "Leaves", which the locale=en read below
        // relies on.
        var parent = await Category(admin, "hcat", "Hojas");
        var child = Id(await admin.Post("/service-categories", new { parentId = parent, slug = "hcat-hija", isActive = true }).Json(201));
        // An unknown parent is refused with 400, not 404.
        Assert.Equal(400, await Code(admin.Post("/service-categories", new { parentId = 999999, slug = "x" })));
        var client = api.CreateClient();

        Assert.Equal("Hojas", Find(await client.GetAsync("/service-categories?locale=es").Json(), parent).GetProperty("name").GetString());
        Assert.Equal("Leaves", Find(await client.GetAsync("/categories?locale=en").Json(), parent).GetProperty("name").GetString());
        // Both the /service-categories and /categories routes are read; parentId narrows the list
        // to the one child.
        Assert.Equal(new[] { child }, Ids(await client.GetAsync($"/categories?parentId={parent}").Json()));
        Assert.Equal("Hojas", (await client.GetAsync($"/service-categories/{parent}?locale=es").Json()).GetProperty("name").GetString());
        Assert.Equal("hcat", (await client.GetAsync($"/categories/{parent}").Json()).GetProperty("slug").GetString());
        await client.GetAsync("/categories/999999").Json(404);

        // Making a category its own parent is 400, and updating an unknown id is 404.
        Assert.Equal(400, await Code(admin.Put($"/service-categories/{child}", new { parentId = child, slug = "y" })));
        await admin.Put("/service-categories/999999", new { slug = "y" }).Json(404);
        // Omitting parentId from the update clears it, so the child becomes top-level with a null
        // parent.
        var updated = await admin.Put($"/service-categories/{child}", new { slug = "hcat-suelta", icon = "leaf", isActive = true }).Json();
        Assert.Equal(JsonValueKind.Null, updated.GetProperty("parentId").ValueKind);

        // After deletion the category is gone from the default list but still appears, marked
        // inactive, with activeOnly=false.
        await admin.DeleteAsync($"/service-categories/{child}").Json(204);
        Assert.DoesNotContain(child, Ids(await client.GetAsync("/categories").Json()));
        Assert.False(Find(await client.GetAsync("/categories?activeOnly=false").Json(), child).GetProperty("isActive").GetBoolean());
    }

    [Fact]
    public async Task Category_and_service_i18n_is_read_written_and_deleted_per_locale()
    {
        var admin = api.As(await api.Admin("i18n@geo.test"));
        var category = await Category(admin, "hi18n", "Hierbas");
        var service = await Service(admin, category, "hi18n-srv", "Hierba");
        // The same checks run for a category and for a service. The helpers already wrote es and
        // en, so adding pt and overwriting es gives three locales, listed en, es, pt, with es at
        // index 1.
        foreach (var url in new[] { $"/service-categories/{category}", $"/services/{service}" })
        {
            await admin.Put($"{url}/i18n/pt", new { name = "Ervas" }).Json();
            await admin.Put($"{url}/i18n/es", new { name = "Hierbas finas" }).Json();
            var items = await api.CreateClient().GetAsync($"{url}/i18n").Json();
            Assert.Equal(new[] { "en", "es", "pt" }, items.EnumerateArray().Select(i => i.GetProperty("locale").GetString()).ToArray());
            Assert.Equal("Hierbas finas", items[1].GetProperty("name").GetString());

            // A second delete of pt is 404, and two locales remain.
            await admin.DeleteAsync($"{url}/i18n/pt").Json(204);
            await admin.DeleteAsync($"{url}/i18n/pt").Json(404);
            Assert.Equal(2, (await api.CreateClient().GetAsync($"{url}/i18n").Json()).GetArrayLength());
        }
        // Unknown owners give 404 both for writing and for reading names.
        foreach (var url in new[] { "/service-categories/999999", "/services/999999" })
        {
            await admin.Put($"{url}/i18n/es", new { name = "x" }).Json(404);
            await admin.GetAsync($"{url}/i18n").Json(404);
        }
    }

    [Fact]
    public async Task Background_images_go_to_s3_and_other_files_are_refused()
    {
        var admin = api.As(await api.Admin("imagenes@geo.test"));
        var category = await Category(admin, "himg", "Imágenes");
        var service = await Service(admin, category, "himg-srv", "Imagen");
        using var s3 = new HttpClient();
        foreach (var (url, folder) in new[] { ($"/service-categories/{category}", "catalog/categories"), ($"/services/{service}", "catalog/services") })
        {
            // Each owner stores under its own folder. The returned https URL is fetched over http
            // and must hold exactly the uploaded PNG bytes, while a text/plain upload is refused
            // with 400.
            var read = (await admin.PostAsync($"{url}/background-image/upload", Upload("image/png")).Json()).GetProperty("backgroundImageUrl").GetString()!;
            Assert.Contains(folder, read);
            Assert.Equal(Http.Png, await s3.GetByteArrayAsync(read.Replace("https://", "http://")));
            await admin.PostAsync($"{url}/background-image/upload", Upload("text/plain")).Json(400);
        }
        await admin.PostAsync("/services/999999/background-image/upload", Upload("image/png")).Json(404);
        await admin.PostAsync("/service-categories/999999/background-image/upload", Upload("image/png")).Json(404);
    }

    [Fact]
    public async Task Services_are_listed_featured_and_read_with_professionals()
    {
        var offer = await MakeOffer("HA", "servicios@geo.test");
        var client = api.CreateClient();
        // An inactive service in the same category: it is left out of the default listing and
        // appears after the active one with activeOnly=false.
        var off = Id(await offer.Admin.Post("/services", new { categoryId = offer.CategoryId, slug = "ha-off", isActive = false }).Json(201));

        var listed = await client.GetAsync($"/services?categoryId={offer.CategoryId}&locale=en").Json();
        Assert.Equal(new[] { offer.ServiceId }, Ids(listed));
        // locale=en returns the English name that Service writes, "Hydration".
        Assert.Equal("Hydration", listed[0].GetProperty("name").GetString());
        Assert.Equal(new[] { offer.ServiceId, off }, Ids(await client.GetAsync($"/services?categoryId={offer.CategoryId}&activeOnly=false").Json()));
        Assert.Single((await client.GetAsync("/services/featured?limit=1").Json()).EnumerateArray());

        var detail = await client.GetAsync($"/services/{offer.ServiceId}?locale=es").Json();
        Assert.Equal("Hidratación", detail.GetProperty("name").GetString());
        var pro = Assert.Single(detail.GetProperty("professionals").EnumerateArray());
        Assert.Equal(offer.ProfessionalId, pro.GetProperty("professionalId").GetGuid());
        // Price 40 comes from OfferService, and the currency code follows the "HA" place.
        Assert.Equal(40m, pro.GetProperty("priceAmount").GetDecimal());
        Assert.Equal("HAD", pro.GetProperty("currencyCode").GetString());
        await client.GetAsync("/services/999999").Json(404);
    }

    [Fact]
    public async Task Services_are_created_updated_and_deleted_by_admins()
    {
        var admin = api.As(await api.Admin("adminserv@geo.test"));
        var category = await Category(admin, "hserv", "Higiene");
        var id = await Service(admin, category, "hserv-uno", "Higiene facial");

        // body has a name but no locale, and updating with it is 400. Adding locale pt makes it
        // succeed, setting the duration to 30 and writing the name under pt.
        var body = new { categoryId = category, slug = "hserv-1", defaultDurationMin = 30, isActive = true, name = "Higiene" };
        Assert.Equal(400, await Code(admin.Put($"/services/{id}", body)));
        Assert.Equal(30, (await admin.Put($"/services/{id}", new { body.categoryId, body.slug, body.defaultDurationMin, body.isActive, body.name, locale = "pt" }).Json()).GetProperty("defaultDurationMin").GetInt32());
        Assert.Equal("Higiene", (await api.CreateClient().GetAsync($"/services/{id}?locale=pt").Json()).GetProperty("name").GetString());
        await admin.Put("/services/999999", body).Json(404);

        await admin.DeleteAsync($"/services/{id}").Json(204);
        await admin.DeleteAsync("/services/999999").Json(404);
        // After deletion the category lists no services.
        Assert.Empty(Ids(await api.CreateClient().GetAsync($"/services?categoryId={category}").Json()));
    }

    [Fact]
    public async Task Category_services_list_their_professionals_filtered_by_price_and_duration()
    {
        var offer = await MakeOffer("HB", "catserv@geo.test");
        var client = api.CreateClient();
        var url = $"/categories/{offer.CategoryId}/services";

        var service = Assert.Single((await client.GetAsync($"{url}?locale=es").Json()).EnumerateArray());
        Assert.Equal("Hidratación", service.GetProperty("name").GetString());
        Assert.Equal(offer.ProfessionalId, service.GetProperty("professionals")[0].GetProperty("professionalId").GetGuid());
        // OfferService sets price 40 and 50 minutes, so bounds equal to those match. Moving any
        // bound by one, or naming a random professional, still lists the service but with zero
        // professionals, which Pros counts at index 0.
        Assert.Equal(1, Pros(await client.GetAsync($"{url}?minPrice=40&maxPrice=40&durationMin=50&durationMax=50&professionalId={offer.ProfessionalId}").Json()));
        foreach (var filter in new[] { "minPrice=41", "maxPrice=39", "durationMin=51", "durationMax=49", $"professionalId={Guid.NewGuid()}" })
            Assert.Equal(0, Pros(await client.GetAsync($"{url}?{filter}").Json()));
        // includeProfessionals=false returns professionals as null, not as an empty array.
        Assert.Equal(JsonValueKind.Null, (await client.GetAsync($"{url}?includeProfessionals=false").Json())[0].GetProperty("professionals").ValueKind);
        await client.GetAsync("/categories/999999/services").Json(404);
    }

    [Fact]
    public async Task Professionals_catalog_filters_pages_and_adds_services_and_schedule()
    {
        var offer = await MakeOffer("HC", "catalogo@geo.test");
        // A second professional in the same place offers the first service and a new one in the
        // same category; it too counts in the city listing.
        var (otherToken, otherId) = await api.Professional("catalogo2@geo.test", offer.Place);
        var second = await Service(offer.Admin, offer.CategoryId, "hc-segundo", "Segundo");
        await OfferService(api.As(otherToken), otherId, offer.ServiceId, second);
        var client = api.CreateClient();
        var city = $"/professionals?cityId={offer.Place.CityId}";

        // With services and schedule included, the first professional has one service at 40 in
        // currency HCD and one schedule row opening at 09:00.
        var all = await client.GetAsync($"{city}&includeServices=true&includeSchedule=true&locale=es").Json();
        Assert.Equal(2, all.GetProperty("totalCount").GetInt32());
        var item = all.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetGuid() == offer.ProfessionalId);
        var service = Assert.Single(item.GetProperty("services").EnumerateArray());
        Assert.Equal("Hidratación", service.GetProperty("name").GetString());
        Assert.Equal(40m, service.GetProperty("priceAmount").GetDecimal());
        Assert.Equal("HCD", service.GetProperty("currencyCode").GetString());
        Assert.Equal("09:00", Assert.Single(item.GetProperty("schedule").EnumerateArray()).GetProperty("openTime").GetString());
        Assert.Equal(offer.CategoryId, item.GetProperty("categories")[0].GetProperty("id").GetInt32());
        // The other professional offers two services of one category, yet that category appears
        // once.
        var other = all.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetGuid() == otherId);
        Assert.Equal("Hidratación HC", Assert.Single(other.GetProperty("categories").EnumerateArray()).GetProperty("name").GetString());

        // Page 2 with size 1 gives two pages; services are null when includeServices is not asked
        // for.
        var page = await client.GetAsync($"{city}&page=2&pageSize=1").Json();
        Assert.Equal(2, page.GetProperty("totalPages").GetInt32());
        Assert.Equal(JsonValueKind.Null, Assert.Single(page.GetProperty("items").EnumerateArray()).GetProperty("services").ValueKind);
        // serviceId matches only the professional offering it, and a query matching nobody or an
        // unknown category returns no items.
        Assert.Equal(new[] { otherId }, ProIds(await client.GetAsync($"{city}&serviceId={second}").Json()));
        Assert.Equal(2, ProIds(await client.GetAsync($"/categories/{offer.CategoryId}/professionals?cityId={offer.Place.CityId}&q=luz").Json()).Length);
        Assert.Empty(ProIds(await client.GetAsync($"{city}&q=nadie").Json()));
        Assert.Empty(ProIds(await client.GetAsync($"{city}&categoryId=999999").Json()));
    }

    [Fact]
    public async Task Search_finds_categories_services_and_published_professionals_in_a_locale()
    {
        var offer = await MakeOffer("HD", "busca@geo.test");
        var (_, hidden) = await api.Professional("busca2@geo.test", offer.Place);
        // Both professionals get the same full name, but only the one published by MakeOffer is
        // expected in the results.
        api.Db(db =>
        {
            foreach (var u in db.Users.Where(u => u.Id == offer.ProfessionalId || u.Id == hidden)) u.FullName = "Hermenegilda Paz";
            return db.SaveChanges();
        });
        var client = api.CreateClient();

        // "hidrat" matches the Spanish names "Hidratación ..." but neither English name ("Leaves",
        // "Hydration"), so the en search must not return them.
        var es = await client.GetAsync("/search?q=hidrat&locale=es").Json();
        Assert.Contains(offer.CategoryId, Ids(es.GetProperty("categories")));
        Assert.Contains(offer.ServiceId, Ids(es.GetProperty("services")));
        var en = await client.GetAsync("/search?q=hidrat&locale=en").Json();
        Assert.DoesNotContain(offer.CategoryId, Ids(en.GetProperty("categories")));
        Assert.DoesNotContain(offer.ServiceId, Ids(en.GetProperty("services")));

        var found = Assert.Single((await client.GetAsync("/search?q=hermenegilda").Json()).GetProperty("professionals").EnumerateArray());
        Assert.Equal(offer.ProfessionalId, found.GetProperty("id").GetGuid());
        Assert.Equal("Ciudad HD", found.GetProperty("cityName").GetString());
        // An empty query is refused with 400.
        await client.GetAsync("/search?q=").Json(400);
    }

    /// <summary>
    /// Built only through the API, in order: admin and place, category and service, professional
    /// and offer, schedule, then publishing. The professional's e-mail is "pro-" plus the admin's.
    /// </summary>
    private async Task<Offer> MakeOffer(string iso2, string email)
    {
        var token = await api.Admin(email);
        var admin = api.As(token);
        var place = await api.Place(token, iso2);
        var category = await Category(admin, iso2 + "-cat", "Hidratación " + iso2);
        var service = await Service(admin, category, iso2 + "-srv", "Hidratación");
        var (proToken, proId) = await api.Professional("pro-" + email, place);
        var pro = api.As(proToken);
        await OfferService(pro, proId, service);
        await pro.Post($"/professionals/{proId}/schedules", new { dayOfWeek = 1, startTime = "09:00:00", endTime = "18:00:00", isActive = true }).Json(201);
        await pro.PostAsync($"/professionals/{proId}/publish", null).Json();
        return new Offer(admin, place, category, service, proId);
    }

    /// <summary>
    /// Offers each given catalog service at 40 for 50 minutes as a home service; params lets one
    /// call offer several services.
    /// </summary>
    private static Task OfferService(HttpClient pro, Guid proId, params int[] serviceIds)
        => pro.Post($"/professionals/{proId}/services",
            new { services = serviceIds.Select(serviceId => new { serviceId, durationMin = 50, priceAmount = 40m, isHomeService = true }) }).Json(201);

    /// <summary>
    /// Creates an active category with the given Spanish name and the English name "Leaves", and
    /// returns its id.
    /// </summary>
    private static async Task<int> Category(HttpClient admin, string slug, string name)
        => Id(await admin.Post("/service-categories", new
        {
            slug, isActive = true,
            i18n = new[] { new { locale = "es", name }, new { locale = "en", name = "Leaves" } }
        }).Json(201));

    /// <summary>
    /// Creates an active 45-minute service with the given Spanish name and the English name
    /// "Hydration", and returns its id.
    /// </summary>
    private static async Task<int> Service(HttpClient admin, int categoryId, string slug, string name)
        => Id(await admin.Post("/services", new
        {
            categoryId, slug, defaultDurationMin = 45, isActive = true,
            i18n = new[] { new { locale = "es", name }, new { locale = "en", name = "Hydration" } }
        }).Json(201));

    /// <summary>
    /// The file goes under the field BackgroundImageFile and is always named fondo.png, so only the
    /// content type differs between accepted and refused uploads.
    /// </summary>
    private static MultipartFormDataContent Upload(string type)
    {
        return new MultipartFormDataContent { { Http.FileContent(type), "BackgroundImageFile", "fondo.png" } };
    }

    /// <summary>
    /// Returns the status code without checking it, for calls where only the code matters.
    /// </summary>
    private static async Task<int> Code(Task<HttpResponseMessage> pending) => (int)(await pending).StatusCode;
    private static int Id(JsonElement e) => e.GetProperty("id").GetInt32();
    /// <summary>
    /// Single throws when the id is missing or appears more than once.
    /// </summary>
    private static JsonElement Find(JsonElement list, int id) => list.EnumerateArray().Single(e => Id(e) == id);
    private static int[] Ids(JsonElement list) => list.EnumerateArray().Select(Id).ToArray();
    private static Guid[] ProIds(JsonElement page) => page.GetProperty("items").EnumerateArray().Select(e => e.GetProperty("id").GetGuid()).ToArray();
    /// <summary>
    /// Counts the professionals of the first service only; callers expect a single service in the
    /// list.
    /// </summary>
    private static int Pros(JsonElement services) => services[0].GetProperty("professionals").GetArrayLength();
}
