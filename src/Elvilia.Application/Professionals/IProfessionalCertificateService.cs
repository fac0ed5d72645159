/*
 * Declares certificate handling for one professional: create, list, change status and delete.
 * Status changes and deletes take both the professional id and the long certificate id. Every
 * method gives the CancellationToken a default.
 */
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;

namespace Elvilia.Application.Professionals;

public interface IProfessionalCertificateService
{
    Task<ProfessionalCertificateDto> CreateAsync(Guid professionalId, CreateCertificateRequest request, CancellationToken ct = default);
    Task<IEnumerable<ProfessionalCertificateDto>> GetByProfessionalAsync(Guid professionalId, CancellationToken ct = default);
    Task<ProfessionalCertificateDto> UpdateStatusAsync(Guid professionalId, long certificateId, ProfessionalCertificateStatusRequest request, CancellationToken ct = default);
    Task DeleteAsync(Guid professionalId, long certificateId, CancellationToken ct = default);
}
