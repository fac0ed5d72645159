/*
 * Integration tests for the auth routes: customer and professional registration (JSON and
 * multipart with a photo), login, refresh rotation, logout, password reset by mailed token,
 * password change and admin-role enforcement. They share ApiFactory through the "api" collection
 * and give each test its own email addresses. Reset tokens are read from the MailBox that the
 * factory installs, and stored state is checked directly through api.Db. Role checks decode the
 * access token's role claims without validating its signature.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Elvilia.Tests;

[Collection("api")]
public class AuthTests(ApiFactory api)
{
    /// <summary>
    /// Equals the Customer helper's default password, so accounts made through that helper log in
    /// with this value.
    /// </summary>
    private const string Password = "Secreto123!";

    [Fact]
    public async Task Register_then_login_returns_tokens()
    {
        var client = api.CreateClient();
        var registered = await client.Post("/auth/register-customer",
            new { email = "login@example.com", password = Password, firstName = "Ana", lastName = "Ruiz" }).Json();
        Assert.False(string.IsNullOrEmpty(registered.GetProperty("refreshToken").GetString()));

        var login = await client.Post("/auth/login", new { email = "login@example.com", password = Password }).Json();
        // A JWT has three dot-separated parts: header, payload and signature.
        Assert.Equal(3, login.GetProperty("accessToken").GetString()!.Split('.').Length);
        // Each login issues a new refresh token instead of reusing the one from registration.
        Assert.NotEqual(registered.GetProperty("refreshToken").GetString(), login.GetProperty("refreshToken").GetString());

        // Registering an existing email is a 400, and logging in with a wrong password is a 401.
        await client.Post("/auth/register-customer", new { email = "login@example.com", password = Password }).Json(400);
        await client.Post("/auth/login", new { email = "login@example.com", password = "Otra123!" }).Json(401);
    }

    [Fact]
    public async Task Register_customer_with_photo_stores_it_in_s3()
    {
        // The multipart field names bind to the upload endpoint's form fields; the file part
        // carries the fixed PNG bytes with an image/png type.
        using var form = new MultipartFormDataContent
        {
            { new StringContent("foto@example.com"), "Email" },
            { new StringContent(Password), "Password" },
            { new StringContent("Ana Ruiz"), "FullName" },
            { Http.FileContent("image/png"), "ProfilePhotoFile", "yo.png" }
        };
        await api.CreateClient().PostAsync("/auth/register-customer/upload", form).Json();

        var url = api.Db(db => db.CustomerProfiles.Single(p => p.User.Email == "foto@example.com").ProfilePhotoUrl);
        // Only the profile path inside the stored URL is checked.
        Assert.Contains("profiles/customers", url);
    }

    [Fact]
    public async Task Register_professional_as_json_and_with_image()
    {
        var place = await api.Place(await api.Admin("geo-auth@example.com"), "AU");
        var (token, id) = await api.Professional("pro-json@example.com", place);
        Assert.Contains("professional", Roles(token));
        // The registration must store the given city on the professional profile.
        Assert.Equal(place.CityId, api.Db(db => db.ProfessionalProfiles.Single(p => p.UserId == id).CityId));

        using var form = new MultipartFormDataContent
        {
            { new StringContent("pro-foto@example.com"), "Email" },
            { new StringContent(Password), "Password" },
            { new StringContent(place.CountryId.ToString()), "CountryId" },
            { new StringContent(place.CityId.ToString()), "CityId" },
            { new StringContent("Av. Larco 123"), "FullAddress" },
            { new StringContent(place.CurrencyId.ToString()), "DefaultCurrencyId" },
            { new StringContent("Luz"), "FirstName" },
            { new StringContent("Paz"), "LastName" },
            { Http.FileContent("image/png"), "ProfileImageFile", "yo.png" }
        };
        await api.CreateClient().PostAsync("/auth/register-professional/upload", form).Json();
        var url = api.Db(db => db.ProfessionalProfiles.Single(p => p.User.Email == "pro-foto@example.com").ProfileImageUrl);
        Assert.Contains("profiles/professionals", url);
    }

    [Fact]
    public async Task Refresh_rotates_the_token_and_logout_revokes_it()
    {
        var client = api.CreateClient();
        var first = await client.Post("/auth/register-customer", new { email = "refresh@example.com", password = Password }).Json();
        var oldRefresh = first.GetProperty("refreshToken").GetString()!;

        // Refresh rotates: the new token works, and replaying the old one afterwards gives 401.
        var second = await client.Post("/auth/refresh", new { refreshToken = oldRefresh }).Json();
        var newRefresh = second.GetProperty("refreshToken").GetString()!;
        await client.Post("/auth/refresh", new { refreshToken = oldRefresh }).Json(401);

        var third = await client.Post("/auth/login", new { email = "refresh@example.com", password = Password }).Json();
        var loggedIn = api.As(third.GetProperty("accessToken").GetString());
        var refresh = third.GetProperty("refreshToken").GetString()!;
        // Logout uses the access token and revokes the refresh token it is given; the test also
        // expects the earlier rotated token to be refused afterwards.
        await loggedIn.Post("/auth/logout", new { refreshToken = refresh }).Json();
        await client.Post("/auth/refresh", new { refreshToken = refresh }).Json(401);
        await client.Post("/auth/refresh", new { refreshToken = newRefresh }).Json(401);

        var last = (await client.Post("/auth/login", new { email = "refresh@example.com", password = Password }).Json()).GetProperty("refreshToken").GetString();
        // Deactivating the user directly in the database makes even a fresh refresh token fail.
        api.Db(db => db.Users.Where(u => u.Email == "refresh@example.com").ExecuteUpdate(u => u.SetProperty(x => x.IsActive, false)));
        await client.Post("/auth/refresh", new { refreshToken = last }).Json(401);
    }

    [Fact]
    public async Task Forgot_then_reset_password_with_the_mailed_token()
    {
        var client = api.CreateClient();
        await api.Customer("olvido@example.com");
        await client.Post("/auth/forgot-password", new { email = "olvido@example.com" }).Json(204);
        var body = api.Mails.Sent.Last(m => m.To == "olvido@example.com").Body;
        // The mailed body is expected to carry the token right after "contrasena: ", captured up
        // to the next whitespace.
        var token = Regex.Match(body, @"contrasena: (\S+)").Groups[1].Value;

        // A wrong token gives 400, the right one resets the password, and reusing it gives 400
        // again, so a token works once.
        await client.Post("/auth/reset-password", new { email = "olvido@example.com", token = "otro", newPassword = "Nueva123!" }).Json(400);
        await client.Post("/auth/reset-password", new { email = "olvido@example.com", token, newPassword = "Nueva123!" }).Json(204);
        await client.Post("/auth/reset-password", new { email = "olvido@example.com", token, newPassword = "Otra123!" }).Json(400);

        await client.Post("/auth/login", new { email = "olvido@example.com", password = Password }).Json(401);
        await client.Post("/auth/login", new { email = "olvido@example.com", password = "Nueva123!" }).Json();
    }

    [Fact]
    public async Task Expired_reset_token_is_refused()
    {
        var client = api.CreateClient();
        await api.Customer("caduca@example.com");
        await client.Post("/auth/forgot-password", new { email = "caduca@example.com" }).Json(204);
        var token = Regex.Match(api.Mails.Sent.Last(m => m.To == "caduca@example.com").Body, @"contrasena: (\S+)").Groups[1].Value;
        api.Db(db =>
        {
            // Backdates every reset token in the table by a minute, which covers the one just
            // mailed.
            foreach (var t in db.PasswordResetTokens) t.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1);
            return db.SaveChanges();
        });

        await client.Post("/auth/reset-password", new { email = "caduca@example.com", token, newPassword = "Nueva123!" }).Json(400);
    }

    [Fact]
    public async Task Change_password_replaces_the_old_one()
    {
        var client = api.As(await api.Customer("cambio@example.com"));
        // A wrong current password gives 401, not 400.
        await client.Post("/auth/change-password", new { currentPassword = "Mala123!", newPassword = "Nueva123!" }).Json(401);
        await client.Post("/auth/change-password", new { currentPassword = Password, newPassword = "Nueva123!" }).Json(204);

        await client.Post("/auth/login", new { email = "cambio@example.com", password = Password }).Json(401);
        await client.Post("/auth/login", new { email = "cambio@example.com", password = "Nueva123!" }).Json();
    }

    [Fact]
    public async Task Admin_routes_need_the_admin_role()
    {
        var customer = await api.Customer("rol@example.com");
        // A customer token gets 403 on an admin route, while no token at all gets 401.
        Assert.Equal(403, (int)(await api.As(customer).GetAsync("/admin/geo/currencies")).StatusCode);
        Assert.Equal(401, (int)(await api.CreateClient().GetAsync("/admin/geo/currencies")).StatusCode);

        // Runs the README statement and logs in again, the same path the Admin helper takes.
        api.Db(db => db.Database.ExecuteSqlRaw(Readme.AdminStatement.Replace("ana@example.com", "rol@example.com")));
        var login = await api.CreateClient().Post("/auth/login", new { email = "rol@example.com", password = Password }).Json();
        var admin = login.GetProperty("accessToken").GetString()!;
        Assert.Contains("admin", Roles(admin));
        await api.As(admin).GetAsync("/admin/geo/currencies").Json();
    }

    /// <summary>
    /// Reads the claims of type role without validating the token; a user with several roles yields
    /// several entries.
    /// </summary>
    private static string[] Roles(string token)
        => new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(token)
            .Claims.Where(c => c.Type == "role").Select(c => c.Value).ToArray();
}
