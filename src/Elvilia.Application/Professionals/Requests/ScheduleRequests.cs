/*
 * Request bodies for unavailability periods, weekly schedules (single and bulk) and service areas.
 * The create and update shapes here share the same field types.
 */
namespace Elvilia.Application.Professionals.Requests;

public class CreateUnavailabilityRequest
{
    /// <summary>
    /// DateTime does not enforce UTC; its Kind depends on how the incoming value was parsed, for
    /// example Unspecified when the text has no offset.
    /// </summary>
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string? Reason { get; set; }
}

public class UpdateUnavailabilityRequest
{
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string? Reason { get; set; }
}

public class CreateScheduleRequest
{
    public short DayOfWeek { get; set; }
    /// <summary>
    /// StartTime and EndTime are times of day, and nothing in this type checks that EndTime comes
    /// after StartTime.
    /// </summary>
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public bool IsActive { get; set; }
}

public class CreateSchedulesBulkRequest
{
    /// <summary>
    /// A nullable list of the same item type as the single create request.
    /// </summary>
    public List<CreateScheduleRequest>? Items { get; set; }
}

public class UpdateScheduleRequest
{
    public short DayOfWeek { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public bool IsActive { get; set; }
}

public class SetScheduleStatusRequest
{
    public bool IsActive { get; set; }
}

public class CreateProfessionalServiceAreaRequest
{
    public int? ZoneId { get; set; }
    public string? GeoJson { get; set; }
    public bool IsActive { get; set; }
}

public class UpdateProfessionalServiceAreaRequest
{
    public int? ZoneId { get; set; }
    public string? GeoJson { get; set; }
    public bool IsActive { get; set; }
}

public class SetProfessionalServiceAreaStatusRequest
{
    public bool IsActive { get; set; }
}
