/*
 * Customer-side profile stored one-to-one with AppUser: UserId is both the primary key and the
 * foreign key to the user row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Elvilia.Domain.Entities;

public class CustomerProfile
{
    [Key]
    public Guid UserId { get; set; }
    public int? DefaultCityId { get; set; }
    public int? CityId { get; set; }
    public string? FullName { get; set; }
    public string? ProfilePhotoUrl { get; set; }
    public string? PhoneNumber { get; set; }
    public string? PhoneCountryIso { get; set; }
    public string? PhoneCountryCode { get; set; }
    public string? FullAddress { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Bio { get; set; }
    /// <summary>
    /// DateOnly keeps no time part; DefaultCityId and CityId are two separate nullable columns.
    /// </summary>
    public DateOnly? Birthdate { get; set; }
    public string? Gender { get; set; }
    public DateTime CreatedAt { get; set; }
    [ForeignKey(nameof(UserId))]
    public AppUser User { get; set; } = null!;
}
