/*
 * Shared test infrastructure. ApiFactory boots the API in memory against its own PostgreSQL
 * database and replaces email delivery with an in-memory MailBox; the static helpers register
 * users, build places and unwrap responses. Tests get clients through As, seed data through
 * extension methods that call the real HTTP routes, and reach the database directly with Db, which
 * opens a new DI scope per call. Admin rights come from running the first sql block of the README
 * against the database. Disposing the factory drops the database.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Elvilia.Application.Notifications;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvilia.Tests;

/// <summary>The API on a fresh PostgreSQL database (setting ELVILIA_TEST_DATABASE, else a new name) and the local S3 server.</summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Without ELVILIA_TEST_DATABASE, each factory gets a new name from a GUID without dashes; a
    /// database named by the variable is still dropped on dispose.
    /// </summary>
    public readonly string Database = Environment.GetEnvironmentVariable("ELVILIA_TEST_DATABASE")
                                      ?? $"elvilia_tests_{Guid.NewGuid():N}";
    public readonly MailBox Mails = new();

    public ApiFactory()
    {
        // Keeps an S3 endpoint already set in the environment and otherwise points at a local
        // server on port 5055; the region is always overwritten.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3",
            Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3") ?? "http://127.0.0.1:5055");
        Environment.SetEnvironmentVariable("AWS_REGION", "us-east-1");
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Overrides the configured connection string with local credentials and this factory's
        // database name.
        builder.UseSetting("ConnectionStrings:DefaultConnection",
            $"Host=localhost;Port=5432;Database={Database};Username=postgres;Password=postgres");
        builder.ConfigureServices(services =>
        {
            // MailBox is one singleton and IEmailSender resolves to that same instance, so mail
            // sent in any request lands in Mails for the test to read.
            services.AddSingleton(Mails);
            services.AddScoped<IEmailSender>(sp => sp.GetRequiredService<MailBox>());
        });
    }

    public T Db<T>(Func<AppDbContext, T> action)
    {
        // Each call gets its own scope, and the context is disposed when it ends, so any query
        // result must be materialised inside action, as the ToList calls in the tests do.
        using var scope = Services.CreateScope();
        return action(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    public override async ValueTask DisposeAsync()
    {
        // Dropping the database needs the host's services, so it runs before base.DisposeAsync
        // tears them down.
        Db(db => db.Database.EnsureDeleted());
        await base.DisposeAsync();
    }
}

/// <summary>Keeps the mails the API sends, so a test can read a reset token.</summary>
public class MailBox : IEmailSender
{
    /// <summary>
    /// Additions are made under a lock because several requests may send mail at once.
    /// </summary>
    public readonly List<(string To, string Subject, string Body)> Sent = new();

    /// <summary>A recipient whose mail fails, as an unreachable server would.</summary>
    public string? FailFor;

    public Task SendAsync(string toEmail, string subject, string body, CancellationToken ct = default)
    {
        // When FailFor is null, no non-null recipient matches, so every send succeeds.
        if (toEmail == FailFor) throw new InvalidOperationException("SMTP caído");
        lock (Sent) Sent.Add((toEmail, subject, body));
        return Task.CompletedTask;
    }
}

/// <summary>
/// Ties the "api" collection name to ApiFactory, so xUnit builds one factory for every class in
/// that collection and disposes it after them.
/// </summary>
[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFactory>;

public static class Http
{
    /// <summary>
    /// Awaits the response and asserts its status, 200 by default, with the status and body in the
    /// failure message. It parses the body only when it starts with { or [; for an empty or
    /// plain-text body it returns default, an undefined JsonElement.
    /// </summary>
    public static async Task<JsonElement> Json(this Task<HttpResponseMessage> pending, int expected = 200)
    {
        var response = await pending;
        var text = await response.Content.ReadAsStringAsync();
        Assert.True((int)response.StatusCode == expected, $"{(int)response.StatusCode} {text}");
        // Clone copies the root out of the parsed document so the returned element stands on its
        // own.
        return text.Length == 0 || text[0] is not ('{' or '[') ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public static Task<HttpResponseMessage> Post(this HttpClient client, string url, object body)
        => client.PostAsJsonAsync(url, body);

    public static Task<HttpResponseMessage> Put(this HttpClient client, string url, object body)
        => client.PutAsJsonAsync(url, body);

    public static Task<HttpResponseMessage> Patch(this HttpClient client, string url, object body)
        => client.PatchAsJsonAsync(url, body);

    /// <summary>The bytes every uploaded test file holds (a PNG signature).</summary>
    public static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>A file part for a multipart form, with the given content type.</summary>
    public static ByteArrayContent FileContent(string contentType)
    {
        var content = new ByteArrayContent(Png);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        return content;
    }

    /// <summary>
    /// Each call creates a new client; a null token gives an anonymous one.
    /// </summary>
    public static HttpClient As(this ApiFactory factory, string? token)
    {
        var client = factory.CreateClient();
        if (token is not null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>Registers a customer and returns its access token.</summary>
    public static async Task<string> Customer(this ApiFactory factory, string email, string password = "Secreto123!")
    {
        var auth = await factory.CreateClient().Post("/auth/register-customer",
            new { email, password, firstName = "Ana", lastName = "Ruiz" }).Json();
        return auth.GetProperty("accessToken").GetString()!;
    }

    /// <summary>Gives the user the admin role as the README's statement does, and logs in again.</summary>
    public static async Task<string> Admin(this ApiFactory factory, string email, string password = "Secreto123!")
    {
        // Registers as a customer first so the admin statement has a user row to update.
        await factory.Customer(email, password);
        // The README statement names a fixed example address, which plain text replacement swaps
        // for this email.
        factory.Db(db => db.Database.ExecuteSqlRaw(Readme.AdminStatement.Replace("ana@example.com", email)));
        // Logging in again after the role change yields a token that carries the admin role.
        var auth = await factory.CreateClient().Post("/auth/login", new { email, password }).Json();
        return auth.GetProperty("accessToken").GetString()!;
    }
}

public record Place(int CurrencyId, int CountryId, int RegionId, int CityId);

public static class Setup
{
    /// <summary>Creates a currency, an active country, region and city through the admin geo routes.</summary>
    public static async Task<Place> Place(this ApiFactory factory, string adminToken, string iso2)
    {
        var client = factory.As(adminToken);
        // The codes derive from the two letters: with SA the currency code becomes SAD and iso3
        // becomes SAX.
        var currency = await client.Post("/admin/geo/currencies",
            new { code = iso2 + "D", name = "Moneda " + iso2, symbol = "$", decimalDigits = 2 }).Json(201);
        var currencyId = currency.GetProperty("id").GetInt32();
        var country = await client.Post("/admin/geo/countries",
            new { iso2, iso3 = iso2 + "X", name = "País " + iso2, defaultCurrencyId = currencyId, isActive = true }).Json(201);
        var countryId = country.GetProperty("id").GetInt32();
        var region = await client.Post($"/admin/geo/countries/{countryId}/regions", new { name = "Región " + iso2, isActive = true }).Json(201);
        var regionId = region.GetProperty("id").GetInt32();
        var city = await client.Post($"/admin/geo/regions/{regionId}/cities",
            new { name = "Ciudad " + iso2, lat = -12.05m, lng = -77.04m, isActive = true }).Json(201);
        return new Place(currencyId, countryId, regionId, city.GetProperty("id").GetInt32());
    }

    /// <summary>Registers a professional in the place; returns its access token and user id.</summary>
    public static async Task<(string Token, Guid Id)> Professional(this ApiFactory factory, string email, Place place)
    {
        var auth = await factory.CreateClient().Post("/auth/register-professional", new
        {
            email, password = "Secreto123!", countryId = place.CountryId, cityId = place.CityId,
            fullAddress = "Av. Larco 123", defaultCurrencyId = place.CurrencyId, isIndividual = true,
            firstName = "Luz", lastName = "Paz"
        }).Json();
        var token = auth.GetProperty("accessToken").GetString()!;
        // The id comes from the token's sub claim, not from the response body.
        return (token, factory.UserId(token));
    }

    /// <summary>The user id (claim sub) of an access token.</summary>
    public static Guid UserId(this ApiFactory factory, string token)
        => Guid.Parse(new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(token).Subject);
}

public static class Readme
{
    /// <summary>The README's SQL statement that makes ana@example.com an admin.</summary>
    public static string AdminStatement
    {
        get
        {
            // Starts at the test binary's directory and climbs through parent directories until
            // one holds README.md.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "README.md"))) dir = dir.Parent!;
            var text = File.ReadAllText(Path.Combine(dir.FullName, "README.md"));
            // Skips the six characters of the first ```sql fence and takes the text up to the next
            // ``` fence, so the statement is the README's first sql block.
            var start = text.IndexOf("```sql", StringComparison.Ordinal) + 6;
            return text[start..text.IndexOf("```", start, StringComparison.Ordinal)];
        }
    }
}
