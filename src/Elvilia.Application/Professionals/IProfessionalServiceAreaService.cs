/*
 * Declares a professional's service areas: create, list with an optional active filter, update,
 * set status and delete. Each area is addressed by a long id together with the professional id. No
 * method gives the CancellationToken a default, so callers always pass one.
 */
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;

namespace Elvilia.Application.Professionals;

public interface IProfessionalServiceAreaService
{
    Task<ProfessionalServiceAreaDto> CreateAsync(
        Guid professionalId,
        CreateProfessionalServiceAreaRequest request,
        CancellationToken ct);

    Task<IReadOnlyList<ProfessionalServiceAreaDto>> GetAsync(
        Guid professionalId,
        bool? active,
        CancellationToken ct);

    Task<ProfessionalServiceAreaDto> UpdateAsync(
        Guid professionalId,
        long id,
        UpdateProfessionalServiceAreaRequest request,
        CancellationToken ct);

    Task<ProfessionalServiceAreaDto> SetStatusAsync(
        Guid professionalId,
        long id,
        bool isActive,
        CancellationToken ct);

    Task DeleteAsync(
        Guid professionalId,
        long id,
        CancellationToken ct);
}
