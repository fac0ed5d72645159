/*
 * User account shared by customers and professionals: CustomerProfile and ProfessionalProfile both
 * use its Id as their key, and roles come through AppUserRole join rows.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Elvilia.Domain.Entities;

public class AppUser
{
    public Guid Id { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? FullName { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// Nullable, so an account row can exist with no password hash.
    /// </summary>
    public string? PasswordHash { get; set; }
    public string? PhoneNumber { get; set; }
    public string? PhoneCountryIso { get; set; }
    public string? PhoneCountryCode { get; set; }
    public string? ProfilePhotoUrl { get; set; }
    public int? CountryId { get; set; }
    public int? PreferredCurrencyId { get; set; }
    public string? PreferredLocale { get; set; }
    public string? SchedulingTimezone { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Names AppUserRole.UserId as the column tying each role row back to this user.
    /// </summary>
    [ForeignKey(nameof(AppUserRole.UserId))]
    public ICollection<AppUserRole> Roles { get; set; } = new List<AppUserRole>();
}
