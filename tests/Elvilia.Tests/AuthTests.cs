using Xunit;

namespace Elvilia.Tests;

[Collection("api")]
public class AuthTests(ApiFactory api)
{
    [Fact]
    public async Task Register_then_login_returns_tokens()
    {
        var client = api.CreateClient();
        var registered = await client.Post("/auth/register-customer",
            new { email = "login@example.com", password = "Secreto123!", firstName = "Ana", lastName = "Ruiz" }).Json();
        Assert.False(string.IsNullOrEmpty(registered.GetProperty("refreshToken").GetString()));

        var login = await client.Post("/auth/login", new { email = "login@example.com", password = "Secreto123!" }).Json();
        Assert.Equal(3, login.GetProperty("accessToken").GetString()!.Split('.').Length);
        Assert.NotEqual(registered.GetProperty("refreshToken").GetString(), login.GetProperty("refreshToken").GetString());
    }
}
