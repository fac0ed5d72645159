namespace Elvilia.Domain.Entities;

/// <summary>
/// A professional's recurring working window for one day of the week, with an active flag.
/// </summary>
public class ProfessionalSchedule
{
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
    public short DayOfWeek { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public bool IsActive { get; set; }
}
