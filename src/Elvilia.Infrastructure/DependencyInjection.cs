/*
 * Registers the infrastructure layer's implementations in the dependency injection container and
 * returns the same collection so the call can be chained at startup. PostgreSQL access goes
 * through a singleton Npgsql data source that carries enum type mappings and backs the EF Core
 * AppDbContext. An email sender is chosen per scope from the "Email" section, and JWT, password
 * hashing and the application services are registered as scoped. S3 storage options are read from
 * flat environment-style keys first, then from an "S3" section, and feed a singleton S3 client
 * used by the scoped file storage service.
 */
using System;
using System.Net.Http;
using Amazon.S3;
using Microsoft.AspNetCore.Identity;
using Elvilia.Infrastructure.Auth;
using Elvilia.Infrastructure.Bookings;
using Elvilia.Infrastructure.Customers;
using Elvilia.Infrastructure.Data;
using Elvilia.Infrastructure.Geo;
using Elvilia.Infrastructure.Notifications;
using Elvilia.Infrastructure.Professionals;
using Elvilia.Infrastructure.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using Elvilia.Application.Auth;
using Elvilia.Application.Bookings;
using Elvilia.Application.Customers;
using Elvilia.Application.Files;
using Elvilia.Application.Geo;
using Elvilia.Application.Notifications;
using Elvilia.Application.Professionals;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Cart;
using Elvilia.Infrastructure.Payments;
using Elvilia.Domain.Enums;
using Elvilia.Application.Cart;
using Elvilia.Application.Payments;
using Elvilia.Application.Referrals;
using Elvilia.Application.Coupons;
using Microsoft.Extensions.Options;
using Elvilia.Infrastructure.Referrals;
using Elvilia.Infrastructure.Coupons;

namespace Elvilia.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Without a "DefaultConnection" entry the code falls back to a built-in local PostgreSQL
        // connection string.
        var connectionString = configuration.GetConnectionString("DefaultConnection")
                               ?? "Host=localhost;Port=5432;Database=beauty_platform;Username=postgres;Password=postgres";

        // The data source is built lazily on first resolve and kept for the app's lifetime. The
        // builder's enum mappings let Npgsql read and write these CLR enums as the named
        // PostgreSQL enum types.
        services.AddSingleton<NpgsqlDataSource>(_ =>
        {
            var builder = new NpgsqlDataSourceBuilder(connectionString);
            builder.MapEnum<KycStatus>("kyc_status");
            builder.MapEnum<KycDocumentStatus>("kyc_document_status");
            builder.MapEnum<BookingStatus>("booking_status");
            builder.MapEnum<ServiceLocationType>("service_location_type");
            return builder.Build();
        });

        // EF Core is given the same data source and must also be told about the enums. The type
        // names here have to match those on the data source builder.
        services.AddDbContext<AppDbContext>((sp, options) =>
        {
            var dataSource = sp.GetRequiredService<NpgsqlDataSource>();
            options.UseNpgsql(dataSource, o => o
                .MapEnum<KycStatus>("kyc_status")
                .MapEnum<KycDocumentStatus>("kyc_document_status")
                .MapEnum<BookingStatus>("booking_status")
                .MapEnum<ServiceLocationType>("service_location_type"));
        });

        services.Configure<EmailOptions>(configuration.GetSection("Email"));
        services.AddHttpClient();
        // The provider name is compared case-insensitively, so "sendgrid" also selects SendGrid.
        // Any other value, including a missing one, falls through to SMTP.
        services.AddScoped<IEmailSender>(sp =>
        {
            var provider = sp.GetRequiredService<IOptions<EmailOptions>>().Value.Provider;
            if (string.Equals(provider, "SendGrid", StringComparison.OrdinalIgnoreCase))
            {
                // CreateClient() with no name returns the default client made available by
                // AddHttpClient, so the factory, not this sender, owns handler lifetimes.
                return new SendGridEmailSender(
                    sp.GetRequiredService<IHttpClientFactory>().CreateClient(),
                    sp.GetRequiredService<IOptions<EmailOptions>>(),
                    sp.GetRequiredService<ILogger<SendGridEmailSender>>());
            }

            return new SmtpEmailSender(
                sp.GetRequiredService<IOptions<EmailOptions>>(),
                sp.GetRequiredService<ILogger<SmtpEmailSender>>());
        });
        services.Configure<JwtOptions>(configuration.GetSection("Jwt"));
        services.AddScoped<ITokenService, JwtTokenService>();
        services.AddScoped<IPasswordHasher<AppUser>, PasswordHasher<AppUser>>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<IBookingService, BookingService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IProfessionalService, Elvilia.Infrastructure.Professionals.ProfessionalService>();
        services.AddScoped<IProfessionalKycService, ProfessionalKycService>();
        services.AddScoped<IProfessionalCertificateService, ProfessionalCertificateService>();
        services.AddScoped<IProfessionalServiceAreaService, ProfessionalServiceAreaService>();
        services.AddScoped<IProfessionalAvailabilityService, ProfessionalAvailabilityService>();
        services.AddScoped<IGeoService, GeoService>();
        services.AddScoped<IProfessionalOfferingService, ProfessionalOfferingService>();
        services.AddScoped<ICartService, CartService>();
        services.AddScoped<IOfflinePaymentService, OfflinePaymentService>();
        services.AddScoped<IReferralService, ReferralService>();
        services.AddScoped<IReferralCommissionService, ReferralCommissionService>();
        services.AddScoped<ICouponService, CouponService>();

        // Each setting tries the flat key, then the "S3:" key, then a default. For example, with
        // neither AWS_REGION nor S3:Region set, Region becomes "us-east-2". A missing bucket
        // becomes empty, so uploads throw and read URLs are passed through unchanged.
        services.Configure<S3StorageOptions>(options =>
        {
            options.BucketName = configuration["S3_BUCKET"] ?? configuration["S3:BucketName"] ?? string.Empty;
            options.Region = configuration["AWS_REGION"] ?? configuration["S3:Region"] ?? "us-east-2";
            options.PublicBaseUrl = configuration["S3_PUBLIC_BASE_URL"] ?? configuration["S3:PublicBaseUrl"];
            options.AccessKeyId = configuration["AWS_ACCESS_KEY_ID"] ?? configuration["S3:AccessKeyId"];
            options.SecretAccessKey = configuration["AWS_SECRET_ACCESS_KEY"] ?? configuration["S3:SecretAccessKey"];
        });
        // The client is built only when first resolved. Explicit keys are used only when both are
        // non-blank. Otherwise the SDK's default credential lookup applies.
        services.AddSingleton<IAmazonS3>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<S3StorageOptions>>().Value;
            var region = Amazon.RegionEndpoint.GetBySystemName(options.Region);
            if (!string.IsNullOrWhiteSpace(options.AccessKeyId) && !string.IsNullOrWhiteSpace(options.SecretAccessKey))
            {
                return new AmazonS3Client(options.AccessKeyId, options.SecretAccessKey, region);
            }

            return new AmazonS3Client(region);
        });
        services.AddScoped<IFileStorageService, S3FileStorageService>();

        return services;
    }
}
