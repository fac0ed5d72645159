/*
 * Declares a professional's own account management: profile, personal and business data,
 * onboarding status, locations with opening hours, publishing, the public profile and the
 * cancellation policy. Every method is keyed by a Guid userId rather than a separate professional
 * id, and location calls add a long locationId. The personal and business data updates both return
 * the whole ProfessionalProfileDto, the same type the profile update returns.
 */
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;

namespace Elvilia.Application.Professionals;

public interface IProfessionalService
{
    Task<ProfessionalProfileDto> GetProfileAsync(Guid userId, CancellationToken ct = default);

    Task<ProfessionalProfileDto> UpdateProfileAsync(
        Guid userId,
        UpdateProfessionalProfileRequest request,
        CancellationToken ct = default);

    Task<ProfessionalProfileDto> UpdatePersonalDataAsync(
        Guid userId,
        UpdatePersonalDataRequest request,
        CancellationToken ct = default);

    Task<ProfessionalProfileDto> UpdateBusinessDataAsync(
        Guid userId,
        UpdateBusinessDataRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Onboarding status can be read and set, and both calls return an OnboardingStatusDto.
    /// </summary>
    Task<OnboardingStatusDto> GetOnboardingStatusAsync(Guid userId, CancellationToken ct = default);
    Task<OnboardingStatusDto> SetOnboardingStatusAsync(Guid userId, SetOnboardingStatusRequest request, CancellationToken ct = default);

    // ── Ubicaciones ──────────────────────────────────────────────────────────

    Task<ProfessionalLocationDto> CreateLocationAsync(
        Guid userId,
        CreateLocationRequest request,
        CancellationToken ct = default);

    Task<IEnumerable<ProfessionalLocationDto>> GetLocationsAsync(
        Guid userId,
        CancellationToken ct = default);

    Task<ProfessionalLocationDto> UpdateLocationAsync(
        Guid userId, long locationId,
        UpdateLocationRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Location status is set with an explicit bool isActive. SetPrimaryLocationAsync takes only
    /// the location id.
    /// </summary>
    Task<ProfessionalLocationDto> SetLocationStatusAsync(
        Guid userId, long locationId,
        bool isActive,
        CancellationToken ct = default);

    Task<ProfessionalLocationDto> SetPrimaryLocationAsync(
        Guid userId, long locationId,
        CancellationToken ct = default);

    Task DeleteLocationAsync(
        Guid userId, long locationId,
        CancellationToken ct = default);

    // ── Horario de apertura por ubicación ────────────────────────────────────

    Task<IEnumerable<ProfessionalLocationOpeningHourDto>> SetOpeningHoursAsync(
        Guid userId, long locationId,
        SetOpeningHoursRequest request,
        CancellationToken ct = default);

    // ── Publicar perfil ──────────────────────────────────────────────────────

    Task<ProfessionalProfileDto> PublishAsync(
        Guid userId,
        CancellationToken ct = default);

    /// <summary>
    /// This is the only method here that takes a locale, and the locale has no default, so callers
    /// must always pass one.
    /// </summary>
    Task<ProfessionalPublicProfileDto> GetPublicProfileFullAsync(
        Guid userId,
        string locale,
        CancellationToken ct = default);

    /// <summary>
    /// The cancellation policy has a read and an update, both returning
    /// ProfessionalCancellationPolicyDto.
    /// </summary>
    Task<ProfessionalCancellationPolicyDto> GetCancellationPolicyAsync(
        Guid userId,
        CancellationToken ct = default);

    Task<ProfessionalCancellationPolicyDto> UpdateCancellationPolicyAsync(
        Guid userId,
        UpdateProfessionalCancellationPolicyRequest request,
        CancellationToken ct = default);
}
