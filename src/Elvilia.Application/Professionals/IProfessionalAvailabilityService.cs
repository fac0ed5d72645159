/*
 * Declares a professional's unavailability periods and schedules, plus the availability slots.
 * Both unavailabilities and schedules are addressed by a long id together with the professional
 * id. Schedules can be created one at a time or in bulk, updated, and given a status through
 * SetScheduleStatusAsync. No delete is declared for schedules, while unavailabilities do have one.
 */
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;

namespace Elvilia.Application.Professionals;

public interface IProfessionalAvailabilityService
{
    Task<IReadOnlyList<ProfessionalUnavailabilityDto>> GetUnavailabilitiesAsync(Guid professionalId, CancellationToken ct);
    Task<ProfessionalUnavailabilityDto> CreateUnavailabilityAsync(Guid professionalId, CreateUnavailabilityRequest request, CancellationToken ct);
    Task<ProfessionalUnavailabilityDto> UpdateUnavailabilityAsync(Guid professionalId, long id, UpdateUnavailabilityRequest request, CancellationToken ct);
    Task DeleteUnavailabilityAsync(Guid professionalId, long id, CancellationToken ct);

    Task<IReadOnlyList<ProfessionalScheduleDto>> GetSchedulesAsync(Guid professionalId, CancellationToken ct);
    Task<ProfessionalScheduleDto> CreateScheduleAsync(Guid professionalId, CreateScheduleRequest request, CancellationToken ct);
    /// <summary>
    /// The bulk call returns a list of schedule DTOs, whereas CreateScheduleAsync returns a single
    /// one.
    /// </summary>
    Task<IReadOnlyList<ProfessionalScheduleDto>> CreateSchedulesBulkAsync(Guid professionalId, CreateSchedulesBulkRequest request, CancellationToken ct);
    Task<ProfessionalScheduleDto> UpdateScheduleAsync(Guid professionalId, long scheduleId, UpdateScheduleRequest request, CancellationToken ct);
    Task<ProfessionalScheduleDto> SetScheduleStatusAsync(Guid professionalId, long scheduleId, SetScheduleStatusRequest request, CancellationToken ct);
    /// <summary>
    /// Slots are requested for a window from fromUtc to toUtc, whose names mark both as UTC times.
    /// locationId is nullable, so a caller may leave the location unset.
    /// </summary>
    Task<IReadOnlyList<AvailabilitySlotDto>> GetAvailabilityAsync(Guid professionalId, DateTime fromUtc, DateTime toUtc, long? locationId, CancellationToken ct);
}
