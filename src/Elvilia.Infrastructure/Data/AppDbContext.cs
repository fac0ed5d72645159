/*
 * EF Core context exposing one DbSet per domain entity plus key and column settings that
 * attributes don't express. Each DbSet property calls Set<T>() on access and returns the context's
 * set for that type instead of a stored field. OnModelCreating declares composite keys for the
 * four entities that have no single Id, and date-only columns for certificate dates.
 */
using Elvilia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<AppUser> Users => Set<AppUser>();
    /// <summary>
    /// Roles holds UserRole rows, while UserRoles holds the AppUserRole join rows.
    /// </summary>
    public DbSet<UserRole> Roles => Set<UserRole>();
    public DbSet<AppUserRole> UserRoles => Set<AppUserRole>();
    public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();
    public DbSet<PasswordResetToken> PasswordResetTokens => Set<PasswordResetToken>();
    /// <summary>
    /// Both profile types get their key from [Key] on UserId, so OnModelCreating needs no entry for
    /// them.
    /// </summary>
    public DbSet<CustomerProfile> CustomerProfiles => Set<CustomerProfile>();
    public DbSet<UserAddress> UserAddresses => Set<UserAddress>();
    public DbSet<Currency> Currencies => Set<Currency>();
    public DbSet<Country> Countries => Set<Country>();
    public DbSet<Region> Regions => Set<Region>();
    public DbSet<City> Cities => Set<City>();
    public DbSet<Zone> Zones => Set<Zone>();
    public DbSet<ServiceCategory> ServiceCategories => Set<ServiceCategory>();
    /// <summary>
    /// Translation sets have no Id column and are keyed by entity id and locale in OnModelCreating.
    /// </summary>
    public DbSet<ServiceCategoryI18n> ServiceCategoriesI18n => Set<ServiceCategoryI18n>();
    public DbSet<Service> Services => Set<Service>();
    public DbSet<ServiceI18n> ServicesI18n => Set<ServiceI18n>();
    public DbSet<ProfessionalProfile> ProfessionalProfiles => Set<ProfessionalProfile>();
    public DbSet<ProfessionalLocation> ProfessionalLocations => Set<ProfessionalLocation>();
    public DbSet<ProfessionalLocationOpeningHours> ProfessionalLocationOpeningHours => Set<ProfessionalLocationOpeningHours>();
    public DbSet<ProfessionalService> ProfessionalServices => Set<ProfessionalService>();
    public DbSet<ProfessionalLocationService> ProfessionalLocationServices => Set<ProfessionalLocationService>();
    public DbSet<ProfessionalSchedule> ProfessionalSchedules => Set<ProfessionalSchedule>();
    public DbSet<ProfessionalUnavailability> ProfessionalUnavailabilities => Set<ProfessionalUnavailability>();
    public DbSet<ProfessionalServiceArea> ProfessionalServiceAreas => Set<ProfessionalServiceArea>();
    public DbSet<ProfessionalCertificate> ProfessionalCertificates => Set<ProfessionalCertificate>();
    public DbSet<KycDocumentType> KycDocumentTypes => Set<KycDocumentType>();
    public DbSet<ProfessionalKycDocument> ProfessionalKycDocuments => Set<ProfessionalKycDocument>();
    public DbSet<ProfessionalCancellationPolicyVersion> ProfessionalCancellationPolicyVersions => Set<ProfessionalCancellationPolicyVersion>();
    public DbSet<Booking> Bookings => Set<Booking>();
    public DbSet<BookingItem> BookingItems => Set<BookingItem>();
    public DbSet<BookingStatusHistory> BookingStatusHistories => Set<BookingStatusHistory>();
    public DbSet<RefundTransaction> RefundTransactions => Set<RefundTransaction>();
    public DbSet<WalletLedger> WalletLedgers => Set<WalletLedger>();
    public DbSet<PaymentTransaction> PaymentTransactions => Set<PaymentTransaction>();
    /// <summary>
    /// Written as Domain.Entities.Cart, which resolves through the enclosing Elvilia namespace.
    /// </summary>
    public DbSet<Domain.Entities.Cart> Carts => Set<Domain.Entities.Cart>();
    public DbSet<CartItem> CartItems => Set<CartItem>();
    public DbSet<Coupon> Coupons => Set<Coupon>();
    public DbSet<CouponRedemption> CouponRedemptions => Set<CouponRedemption>();
    public DbSet<ReferralCode> ReferralCodes => Set<ReferralCode>();
    public DbSet<ReferralConversion> ReferralConversions => Set<ReferralConversion>();
    public DbSet<ReferralCommissionConfig> ReferralCommissionConfigs => Set<ReferralCommissionConfig>();
    public DbSet<CommissionLedger> CommissionLedgers => Set<CommissionLedger>();
    public DbSet<OfflinePaymentRequest> OfflinePaymentRequests => Set<OfflinePaymentRequest>();

    /// <summary>
    /// Runs when EF builds the model; without these HasKey calls EF finds no primary key on the
    /// four entities by its naming convention and model building fails.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // A user holds each role at most once; a second (user, role 2) row conflicts with the
        // first.
        modelBuilder.Entity<AppUserRole>().HasKey(x => new { x.UserId, x.RoleId });
        // One translation per service and locale; a second "en" row for the same service conflicts
        // with the first.
        modelBuilder.Entity<ServiceI18n>().HasKey(x => new { x.ServiceId, x.Locale });
        modelBuilder.Entity<ServiceCategoryI18n>().HasKey(x => new { x.CategoryId, x.Locale });
        // A location lists each professional service at most once.
        modelBuilder.Entity<ProfessionalLocationService>().HasKey(x => new { x.ProfessionalLocationId, x.ProfessionalServiceId });
        // The date type keeps only the calendar day, so a value of 14:30 reads back at midnight.
        modelBuilder.Entity<ProfessionalCertificate>().Property(x => x.IssueDate).HasColumnType("date");
        modelBuilder.Entity<ProfessionalCertificate>().Property(x => x.ExpirationDate).HasColumnType("date");
    }
}
