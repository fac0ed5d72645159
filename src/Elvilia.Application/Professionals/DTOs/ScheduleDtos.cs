/*
 * Schedule read shapes. Recurring weekly slots use TimeSpan for times of day, while unavailability
 * periods and bookable slots use full DateTime values named as UTC.
 */
namespace Elvilia.Application.Professionals.DTOs;

public class ProfessionalUnavailabilityDto
{
    public long Id { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string? Reason { get; set; }
}

public class ProfessionalScheduleDto
{
    public long Id { get; set; }
    public short DayOfWeek { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public bool IsActive { get; set; }
}

public class AvailabilitySlotDto
{
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
}

public class ProfessionalServiceAreaDto
{
    public long Id { get; set; }
    public int? ZoneId { get; set; }
    /// <summary>
    /// ZoneId and GeoJson are both nullable, so an area can be described by either one, both or
    /// neither.
    /// </summary>
    public string? GeoJson { get; set; }
    public bool IsActive { get; set; }
}
