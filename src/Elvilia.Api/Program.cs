/*
 * Builds and starts the web host: JSON controllers with enums as names, infrastructure services,
 * JWT bearer authentication, and a middleware that turns two exception types into JSON error
 * replies. The database schema is ensured once before serving.
 */
using System.Text;
using System.Text.Json.Serialization;
using Elvilia.Application.Exceptions;
using Elvilia.Infrastructure;
using Elvilia.Infrastructure.Auth;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers()
    .AddJsonOptions(o => o.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.AddInfrastructure(builder.Configuration);
builder.Services.AddHttpContextAccessor();

var jwt = builder.Configuration.GetSection(JwtOptions.SectionName).Get<JwtOptions>() ?? new JwtOptions();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o =>
    {
        // Keeps claim names as issued, so controllers can read sub with FindFirst. NameClaimType
        // makes the identity name the sub value, and RoleClaimType makes Authorize(Roles) and
        // IsInRole check the role claim.
        o.MapInboundClaims = false;
        o.TokenValidationParameters = new TokenValidationParameters
        {
            ValidIssuer = jwt.Issuer,
            ValidAudience = jwt.Audience,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt.Key)),
            NameClaimType = "sub",
            RoleClaimType = "role"
        };
    });
builder.Services.AddAuthorization();

var app = builder.Build();

// Registered first, so it wraps everything after it. An AppException sets its own status code and
// UnauthorizedAccessException becomes 403, each replying with a message object. Once the response
// has started, neither exception is caught here.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (AppException ex) when (!context.Response.HasStarted)
    {
        context.Response.StatusCode = ex.StatusCode;
        await context.Response.WriteAsJsonAsync(new { message = ex.Message });
    }
    catch (UnauthorizedAccessException ex) when (!context.Response.HasStarted)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new { message = ex.Message });
    }
});

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema only when the database does not exist yet. The scope is
    // opened just to resolve the context and is disposed right after.
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
}

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();
