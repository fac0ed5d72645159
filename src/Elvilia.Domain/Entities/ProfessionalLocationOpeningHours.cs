namespace Elvilia.Domain.Entities;

/// <summary>
/// One day's hours for a location; times are nullable, alongside an explicit IsClosed flag.
/// </summary>
public class ProfessionalLocationOpeningHours
{
    public long Id { get; set; }
    public long ProfessionalLocationId { get; set; }
    public short DayOfWeek { get; set; }
    public TimeSpan? OpenTime { get; set; }
    public TimeSpan? CloseTime { get; set; }
    public bool IsClosed { get; set; }
}
