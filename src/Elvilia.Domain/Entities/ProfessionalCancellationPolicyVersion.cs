namespace Elvilia.Domain.Entities;

/// <summary>
/// Dated version of a professional's cancellation terms, effective from EffectiveFrom; beyond
/// ProfessionalProfile's fields it adds a compensation value for cancellations by the professional.
/// </summary>
public class ProfessionalCancellationPolicyVersion
{
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
    public int FreeCancellationHours { get; set; }
    public string LateCancellationPenaltyType { get; set; } = string.Empty;
    public decimal LateCancellationPenaltyValue { get; set; }
    public decimal NoShowPenaltyValue { get; set; }
    public decimal ProfessionalCancelCompensation { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public bool IsActive { get; set; }
    public Guid CreatedBy { get; set; }
}
