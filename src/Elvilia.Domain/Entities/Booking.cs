/*
 * Booking record that keeps every money amount beside its own currency id and holds the
 * cancellation terms in its own columns. Those terms therefore stay as stored even if the
 * professional's policy fields change later.
 */
using Elvilia.Domain.Enums;

namespace Elvilia.Domain.Entities;

public class Booking
{
    public Guid Id { get; set; }
    public int CountryId { get; set; }
    public int? CityId { get; set; }
    public Guid CustomerId { get; set; }
    public Guid ProfessionalId { get; set; }
    /// <summary>
    /// Nullable; the individual services of a booking are BookingItem rows pointing back through
    /// BookingId.
    /// </summary>
    public long? ProfessionalServiceId { get; set; }
    public BookingStatus Status { get; set; }
    /// <summary>
    /// Says which of CustomerAddressId or ProfessionalLocationId applies; both are nullable, so
    /// neither is enforced by this type.
    /// </summary>
    public ServiceLocationType ServiceLocationType { get; set; }
    public long? CustomerAddressId { get; set; }
    public long? ProfessionalLocationId { get; set; }
    public DateTime ScheduledStartUtc { get; set; }
    /// <summary>
    /// Nullable, so a booking can hold a start time with no end.
    /// </summary>
    public DateTime? ScheduledEndUtc { get; set; }
    public string Timezone { get; set; } = string.Empty;
    public decimal SubtotalAmount { get; set; }
    public int SubtotalCurrencyId { get; set; }
    public decimal FeePlatformAmount { get; set; }
    public int FeePlatformCurrencyId { get; set; }
    /// <summary>
    /// Amounts are non-nullable decimals that default to 0, while discount, cancellation fee and
    /// refund currency ids are nullable and stay null until set.
    /// </summary>
    public decimal DiscountAmount { get; set; }
    public int? DiscountCurrencyId { get; set; }
    public decimal TotalAmount { get; set; }
    public int TotalCurrencyId { get; set; }
    public int BaseCurrencyId { get; set; }
    public decimal BaseTotalAmount { get; set; }
    public decimal FxRateToBase { get; set; }
    public int CancellationPolicyFreeHours { get; set; }
    public string? CancellationPolicyPenaltyType { get; set; }
    public decimal CancellationPolicyPenaltyValue { get; set; }
    public DateTime? CancelledAt { get; set; }
    /// <summary>
    /// User id of whoever cancelled; CancellationActorType records the kind of actor as free text.
    /// </summary>
    public Guid? CancelledBy { get; set; }
    public string? CancellationActorType { get; set; }
    public string? CancellationReason { get; set; }
    public decimal CancellationFeeAmount { get; set; }
    public int? CancellationFeeCurrencyId { get; set; }
    public DateTime? RefundedAt { get; set; }
    public decimal RefundedAmount { get; set; }
    public int? RefundedCurrencyId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
