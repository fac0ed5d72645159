/*
 * Professional-side profile stored one-to-one with AppUser and keyed by UserId. It holds business
 * details, rating totals, onboarding and KYC state, and the professional's cancellation terms.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Elvilia.Domain.Enums;

namespace Elvilia.Domain.Entities;

public class ProfessionalProfile
{
    [Key]
    public Guid UserId { get; set; }
    [ForeignKey(nameof(UserId))]
    public AppUser User { get; set; } = null!;
    public int CountryId { get; set; }
    public int? CityId { get; set; }
    public string? FullAddress { get; set; }
    public int DefaultCurrencyId { get; set; }
    public string? BusinessName { get; set; }
    public string? Profession { get; set; }
    public bool IsIndividual { get; set; }
    public string? Bio { get; set; }
    public string? ProfileImageUrl { get; set; }
    public string? DocumentNumber { get; set; }
    /// <summary>
    /// Stored on the row rather than computed here; ServiceProfessionalDto exposes the same pair.
    /// </summary>
    public decimal RatingAvg { get; set; }
    public int RatingCount { get; set; }
    public int? ResponseTimeMin { get; set; }
    public int? ExperienceYears { get; set; }
    /// <summary>
    /// Free text, while KycStatus below uses the KycStatus enum.
    /// </summary>
    public string OnboardingStatus { get; set; } = string.Empty;
    public KycStatus KycStatus { get; set; }
    public DateTime? KycVerifiedAt { get; set; }
    public string? KycProvider { get; set; }
    /// <summary>
    /// These four fields match ProfessionalCancellationPolicyVersion, which adds EffectiveFrom, an
    /// active flag and a compensation value.
    /// </summary>
    public int FreeCancellationHours { get; set; }
    public string LateCancellationPenaltyType { get; set; } = string.Empty;
    public decimal LateCancellationPenaltyValue { get; set; }
    public decimal NoShowPenaltyValue { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
