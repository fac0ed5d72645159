/*
 * Declares the services a professional offers. Services are created several at a time and listed
 * with an optional active filter and locale. They are changed through either an UpdateServiceAsync
 * or a PatchServiceAsync request type, and their status is set with a bool. Each service is
 * addressed by a long professionalServiceId together with the professional id. No delete is
 * declared.
 */
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;

namespace Elvilia.Application.Professionals;

public interface IProfessionalOfferingService
{
    Task<IReadOnlyList<ProfessionalServiceDto>> CreateServicesAsync(
        Guid professionalId,
        CreateProfessionalServicesRequest request,
        CancellationToken ct);

    Task<IReadOnlyList<ProfessionalServiceDto>> GetServicesAsync(
        Guid professionalId,
        bool? active,
        string? locale,
        CancellationToken ct);

    Task<ProfessionalServiceDto> UpdateServiceAsync(
        Guid professionalId,
        long professionalServiceId,
        UpdateProfessionalServiceRequest request,
        CancellationToken ct);

    Task<ProfessionalServiceDto> PatchServiceAsync(
        Guid professionalId,
        long professionalServiceId,
        PatchProfessionalServiceRequest request,
        CancellationToken ct);

    Task<ProfessionalServiceDto> SetServiceStatusAsync(
        Guid professionalId,
        long professionalServiceId,
        bool isActive,
        CancellationToken ct);

    /// <summary>
    /// Works on one location of the professional, named by a long locationId, and returns a list of
    /// service DTOs.
    /// </summary>
    Task<IReadOnlyList<ProfessionalServiceDto>> SetLocationServicesAsync(
        Guid professionalId,
        long locationId,
        SetLocationServicesRequest request,
        CancellationToken ct);
}
