/*
 * Admin-only HTTP endpoints for inspecting and managing professional accounts. Listing, detail,
 * publish readiness, account activation, KYC status and the cross-professional certificate list
 * query AppDbContext directly. Cancellation policy, publishing, public profile, services,
 * schedules, locations, certificates and KYC documents are passed on to the injected services.
 * Every response that exposes a stored file reference first turns it into a read URL through the
 * file storage service. Each action stands alone and shares only the injected dependencies, so no
 * call order is required.
 */
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Api.Controllers;

/// <summary>
/// The role requirement covers every action here. Routes sit under admin/professionals, except a
/// template that starts with ~, which is absolute.
/// </summary>
[ApiController]
[Route("admin/professionals")]
[Authorize(Roles = "admin")]
[Tags("AdminProfessionals")]
public class AdminProfessionalsController : ControllerBase
{
    /// <summary>
    /// Used directly for the queries and the two status writes in this controller. The other
    /// operations go through the services below.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IProfessionalService _professionalService;
    private readonly IProfessionalOfferingService _offeringService;
    private readonly IProfessionalAvailabilityService _availabilityService;
    private readonly IProfessionalCertificateService _certificateService;
    private readonly IProfessionalKycService _kycService;
    /// <summary>
    /// Converts stored file references (profile images, photos, certificate files) into URLs that
    /// clients can read, before they go into a response.
    /// </summary>
    private readonly IFileStorageService _fileStorage;

    public AdminProfessionalsController(
        AppDbContext db,
        IProfessionalService professionalService,
        IProfessionalOfferingService offeringService,
        IProfessionalAvailabilityService availabilityService,
        IProfessionalCertificateService certificateService,
        IProfessionalKycService kycService,
        IFileStorageService fileStorage)
    {
        _db = db;
        _professionalService = professionalService;
        _offeringService = offeringService;
        _availabilityService = availabilityService;
        _certificateService = certificateService;
        _kycService = kycService;
        _fileStorage = fileStorage;
    }

    [HttpGet]
    public async Task<ActionResult<AdminProfessionalListResponseDto>> GetAll([FromQuery] AdminProfessionalListQuery query, CancellationToken ct)
    {
        // Paging is normalized before use. Page 0 or below becomes 1. PageSize 0 or below becomes
        // 20, and anything above 100 is capped, so 250 gives 100 and 50 stays 50.
        var page = query.Page <= 0 ? 1 : query.Page;
        var pageSize = query.PageSize <= 0 ? 20 : Math.Min(query.PageSize, 100);

        // Read-only query, so change tracking is off. The search filter and the projection both
        // read User columns.
        var baseQuery = _db.ProfessionalProfiles
            .AsNoTracking()
            .Include(p => p.User)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(query.Q))
        {
            // Case-insensitive substring search, done by lowercasing both sides. A profile matches
            // if its user's full name, its email or its business name contains the text, and null
            // columns are skipped. FirstName and LastName are not searched.
            var normalized = query.Q.Trim().ToLowerInvariant();
            baseQuery = baseQuery.Where(p =>
                (p.User.FullName != null && p.User.FullName.ToLower().Contains(normalized))
                || (p.User.Email != null && p.User.Email.ToLower().Contains(normalized))
                || (p.BusinessName != null && p.BusinessName.ToLower().Contains(normalized)));
        }

        if (query.CountryId.HasValue)
        {
            baseQuery = baseQuery.Where(p => p.CountryId == query.CountryId.Value);
        }

        if (query.CityId.HasValue)
        {
            baseQuery = baseQuery.Where(p => p.CityId == query.CityId.Value);
        }

        if (!string.IsNullOrWhiteSpace(query.OnboardingStatus))
        {
            // Both sides are lowercased, so the filter matches stored values whatever their
            // casing.
            var status = query.OnboardingStatus.Trim().ToLowerInvariant();
            baseQuery = baseQuery.Where(p => p.OnboardingStatus.ToLower() == status);
        }

        if (query.KycStatus.HasValue)
        {
            baseQuery = baseQuery.Where(p => p.KycStatus == query.KycStatus.Value);
        }

        // Counted after all filters but before paging, so the client can work out the page count.
        // For example, a total of 45 with pageSize 20 gives 3 pages.
        var total = await baseQuery.CountAsync(ct);

        // Newest profiles come first. Page 3 with pageSize 20 skips 40 rows and returns rows 41 to
        // 60. Only the listed columns are selected, and the name fallback below runs in memory
        // after materialization.
        var items = await baseQuery
            .OrderByDescending(p => p.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(p => new
            {
                p.UserId,
                p.User.Email,
                p.User.FullName,
                p.User.FirstName,
                p.User.LastName,
                p.User.ProfilePhotoUrl,
                p.BusinessName,
                p.CountryId,
                p.CityId,
                p.OnboardingStatus,
                p.KycStatus,
                p.RatingAvg,
                p.RatingCount,
                p.CreatedAt
            })
            .ToListAsync(ct);

        // When FullName is blank, the displayed name joins the non-blank first and last names with
        // a space. FirstName "Ana" with a null LastName gives "Ana", and both blank gives an empty
        // string.
        var dto = new AdminProfessionalListResponseDto
        {
            Page = page,
            PageSize = pageSize,
            Total = total,
            Items = items.Select(r => new AdminProfessionalListItemDto
            {
                Id = r.UserId,
                Email = r.Email,
                FullName = string.IsNullOrWhiteSpace(r.FullName)
                    ? string.Join(' ', new[] { r.FirstName, r.LastName }.Where(x => !string.IsNullOrWhiteSpace(x)))
                    : r.FullName,
                BusinessName = r.BusinessName,
                CountryId = r.CountryId,
                CityId = r.CityId,
                OnboardingStatus = r.OnboardingStatus,
                KycStatus = r.KycStatus,
                RatingAvg = r.RatingAvg,
                RatingCount = r.RatingCount,
                CreatedAt = r.CreatedAt
            }).ToList()
        };

        return Ok(dto);
    }

    [HttpGet("{id:guid}")]
    public async Task<ActionResult<AdminProfessionalDetailDto>> GetById(Guid id, CancellationToken ct)
    {
        // Profiles are keyed by the user's id. The route id is that user id, and it comes back as
        // Id.
        var profile = await _db.ProfessionalProfiles
            .AsNoTracking()
            .Include(p => p.User)
            .FirstOrDefaultAsync(p => p.UserId == id, ct);

        if (profile is null)
        {
            // The exception carries status 404 and the message shown to the caller.
            throw new AppException(StatusCodes.Status404NotFound, "Profesional no encontrado.");
        }

        var user = profile.User;

        // ProfileImageUrl uses the profile's own image and falls back to the user's profile photo
        // when that is blank. If both are missing, an empty string goes to the storage service.
        var dto = new AdminProfessionalDetailDto
        {
            Id = profile.UserId,
            IsActive = user.IsActive,
            Email = user.Email,
            FirstName = user.FirstName,
            LastName = user.LastName,
            FullName = user.FullName,
            PhoneNumber = user.PhoneNumber,
            PhoneCountryIso = user.PhoneCountryIso,
            PhoneCountryCode = user.PhoneCountryCode,
            CountryId = profile.CountryId,
            DefaultCurrencyId = profile.DefaultCurrencyId,
            CityId = profile.CityId,
            FullAddress = profile.FullAddress,
            BusinessName = profile.BusinessName,
            IsIndividual = profile.IsIndividual,
            Bio = profile.Bio,
            ProfileImageUrl = await _fileStorage.GetReadUrlAsync(
                string.IsNullOrWhiteSpace(profile.ProfileImageUrl) ? profile.User.ProfilePhotoUrl ?? string.Empty : profile.ProfileImageUrl,
                ct),
            ProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(profile.User.ProfilePhotoUrl ?? string.Empty, ct),
            DocumentNumber = profile.DocumentNumber,
            ResponseTimeMin = profile.ResponseTimeMin,
            ExperienceYears = profile.ExperienceYears,
            OnboardingStatus = profile.OnboardingStatus,
            KycStatus = profile.KycStatus,
            KycVerifiedAt = profile.KycVerifiedAt,
            KycProvider = profile.KycProvider,
            RatingAvg = profile.RatingAvg,
            RatingCount = profile.RatingCount,
            CreatedAt = profile.CreatedAt
        };

        return Ok(dto);
    }

    [HttpGet("{id:guid}/cancellation-policy")]
    public async Task<ActionResult<ProfessionalCancellationPolicyDto>> GetCancellationPolicy(Guid id, CancellationToken ct)
    {
        // Lookup and not-found handling belong to the professional service.
        var dto = await _professionalService.GetCancellationPolicyAsync(id, ct);
        return Ok(dto);
    }

    [HttpPut("{id:guid}/cancellation-policy")]
    public async Task<ActionResult<ProfessionalCancellationPolicyDto>> UpdateCancellationPolicy(Guid id, [FromBody] UpdateProfessionalCancellationPolicyRequest request, CancellationToken ct)
    {
        var dto = await _professionalService.UpdateCancellationPolicyAsync(id, request, ct);
        return Ok(dto);
    }

    [HttpGet("{id:guid}/publish-checks")]
    public async Task<ActionResult<AdminProfessionalPublishChecksDto>> GetPublishChecks(Guid id, CancellationToken ct)
    {
        // Same lookup as GetById, but here a missing User also counts as not found, because the
        // name checks below read it.
        var profile = await _db.ProfessionalProfiles
            .AsNoTracking()
            .Include(p => p.User)
            .FirstOrDefaultAsync(p => p.UserId == id, ct);

        if (profile is null || profile.User is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Profesional no encontrado.");
        }

        // Three separate existence queries. Each flag is true when at least one active row of its
        // kind belongs to this professional.
        var hasActiveServices = await _db.ProfessionalServices
            .AsNoTracking()
            .AnyAsync(s => s.ProfessionalId == id && s.IsActive, ct);

        var hasActiveSchedules = await _db.ProfessionalSchedules
            .AsNoTracking()
            .AnyAsync(s => s.ProfessionalId == id && s.IsActive, ct);

        var hasActiveServiceAreas = await _db.ProfessionalServiceAreas
            .AsNoTracking()
            .AnyAsync(a => a.ProfessionalId == id && a.IsActive, ct);

        // Any one of the three name fields is enough. A user with only LastName set passes.
        var fullNamePopulated = !string.IsNullOrWhiteSpace(profile.User.FullName)
            || !string.IsNullOrWhiteSpace(profile.User.FirstName)
            || !string.IsNullOrWhiteSpace(profile.User.LastName);

        // A main address needs both a city id and a non-blank address text. Country is not
        // checked.
        var hasMainAddress = profile.CityId.HasValue && !string.IsNullOrWhiteSpace(profile.FullAddress);

        // Ready only when all five flags are true. This endpoint only reports. It changes nothing,
        // and publishing happens through the publish endpoint.
        var dto = new AdminProfessionalPublishChecksDto
        {
            IsReadyToPublish = fullNamePopulated && hasMainAddress && hasActiveServices && hasActiveSchedules && hasActiveServiceAreas,
            HasFullName = fullNamePopulated,
            HasMainAddress = hasMainAddress,
            HasActiveServices = hasActiveServices,
            HasActiveSchedules = hasActiveSchedules,
            HasActiveServiceAreas = hasActiveServiceAreas,
            CurrentOnboardingStatus = profile.OnboardingStatus
        };

        return Ok(dto);
    }

    [HttpPatch("{id:guid}/user-status")]
    public async Task<ActionResult<AdminProfessionalDetailDto>> SetUserStatus(Guid id, [FromBody] AdminSetProfessionalUserStatusRequest request, CancellationToken ct)
    {
        // Loaded with tracking so that the change to User.IsActive is written by SaveChangesAsync.
        var profile = await _db.ProfessionalProfiles
            .Include(p => p.User)
            .FirstOrDefaultAsync(p => p.UserId == id, ct);

        if (profile is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Profesional no encontrado.");
        }

        // Only the user's active flag changes. The profile's own fields are left as they are.
        profile.User.IsActive = request.IsActive;

        await _db.SaveChangesAsync(ct);

        // Built from the same tracked entities after saving, so the response shows the new
        // IsActive value.
        var dto = new AdminProfessionalDetailDto
        {
            Id = profile.UserId,
            IsActive = profile.User.IsActive,
            Email = profile.User.Email,
            FirstName = profile.User.FirstName,
            LastName = profile.User.LastName,
            FullName = profile.User.FullName,
            PhoneNumber = profile.User.PhoneNumber,
            PhoneCountryIso = profile.User.PhoneCountryIso,
            PhoneCountryCode = profile.User.PhoneCountryCode,
            CountryId = profile.CountryId,
            DefaultCurrencyId = profile.DefaultCurrencyId,
            CityId = profile.CityId,
            FullAddress = profile.FullAddress,
            BusinessName = profile.BusinessName,
            IsIndividual = profile.IsIndividual,
            Bio = profile.Bio,
            ProfileImageUrl = await _fileStorage.GetReadUrlAsync(
                string.IsNullOrWhiteSpace(profile.ProfileImageUrl) ? profile.User.ProfilePhotoUrl ?? string.Empty : profile.ProfileImageUrl,
                ct),
            ProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(profile.User.ProfilePhotoUrl ?? string.Empty, ct),
            DocumentNumber = profile.DocumentNumber,
            ResponseTimeMin = profile.ResponseTimeMin,
            ExperienceYears = profile.ExperienceYears,
            OnboardingStatus = profile.OnboardingStatus,
            KycStatus = profile.KycStatus,
            KycVerifiedAt = profile.KycVerifiedAt,
            KycProvider = profile.KycProvider,
            RatingAvg = profile.RatingAvg,
            RatingCount = profile.RatingCount,
            CreatedAt = profile.CreatedAt
        };

        return Ok(dto);
    }

    [HttpPost("{id:guid}/publish")]
    public async Task<ActionResult<ProfessionalProfileDto>> Publish(Guid id, CancellationToken ct)
    {
        // Any readiness rules and status changes for publishing live in the professional service.
        var dto = await _professionalService.PublishAsync(id, ct);
        return Ok(dto);
    }

    [HttpGet("{id:guid}/full")]
    public async Task<ActionResult<ProfessionalPublicProfileDto>> GetFullProfile(Guid id, [FromQuery] string? locale, CancellationToken ct)
    {
        // locale is optional and passed on unchanged, null included.
        var dto = await _professionalService.GetPublicProfileFullAsync(id, locale, ct);
        return Ok(dto);
    }

    [HttpGet("{id:guid}/services")]
    public async Task<ActionResult<IEnumerable<ProfessionalServiceDto>>> GetServices(
        Guid id,
        [FromQuery] bool? active,
        [FromQuery] string? locale,
        CancellationToken ct)
    {
        // A null active is passed as is. How null, true and false filter the services is up to the
        // offering service.
        var dto = await _offeringService.GetServicesAsync(id, active, locale, ct);
        return Ok(dto);
    }

    [HttpGet("{id:guid}/schedules")]
    public async Task<ActionResult<IEnumerable<ProfessionalScheduleDto>>> GetSchedules(Guid id, CancellationToken ct)
    {
        var dto = await _availabilityService.GetSchedulesAsync(id, ct);
        return Ok(dto);
    }

    [HttpGet("{id:guid}/locations")]
    public async Task<ActionResult<IEnumerable<ProfessionalLocationDto>>> GetLocations(Guid id, CancellationToken ct)
    {
        var dto = await _professionalService.GetLocationsAsync(id, ct);
        return Ok(dto);
    }

    [HttpPost("{id:guid}/locations")]
    public async Task<ActionResult<ProfessionalLocationDto>> CreateLocation(Guid id, [FromBody] CreateLocationRequest request, CancellationToken ct)
    {
        // The new location is created for the professional given by the route id.
        var dto = await _professionalService.CreateLocationAsync(id, request, ct);
        return Ok(dto);
    }

    [HttpPut("{id:guid}/locations/{locationId:long}")]
    public async Task<ActionResult<ProfessionalLocationDto>> UpdateLocation(Guid id, long locationId, [FromBody] UpdateLocationRequest request, CancellationToken ct)
    {
        // Both the professional id and the location id are passed, so the service receives the
        // owner together with the location.
        var dto = await _professionalService.UpdateLocationAsync(id, locationId, request, ct);
        return Ok(dto);
    }

    [HttpPatch("{id:guid}/locations/{locationId:long}/status")]
    public async Task<ActionResult<ProfessionalLocationDto>> SetLocationStatus(Guid id, long locationId, [FromBody] SetLocationStatusRequest request, CancellationToken ct)
    {
        // Only IsActive is taken from the request body.
        var dto = await _professionalService.SetLocationStatusAsync(id, locationId, request.IsActive, ct);
        return Ok(dto);
    }

    [HttpPatch("{id:guid}/locations/{locationId:long}/primary")]
    public async Task<ActionResult<ProfessionalLocationDto>> SetPrimaryLocation(Guid id, long locationId, CancellationToken ct)
    {
        var dto = await _professionalService.SetPrimaryLocationAsync(id, locationId, ct);
        return Ok(dto);
    }

    [HttpPut("{id:guid}/locations/{locationId:long}/opening-hours")]
    public async Task<ActionResult<IEnumerable<ProfessionalLocationOpeningHourDto>>> SetOpeningHours(Guid id, long locationId, [FromBody] SetOpeningHoursRequest request, CancellationToken ct)
    {
        // The whole opening-hours request is forwarded. The response is the resulting list of
        // hours for that location.
        var dto = await _professionalService.SetOpeningHoursAsync(id, locationId, request, ct);
        return Ok(dto);
    }

    [HttpDelete("{id:guid}/locations/{locationId:long}")]
    public async Task<IActionResult> DeleteLocation(Guid id, long locationId, CancellationToken ct)
    {
        // On success the response is 204 with no body.
        await _professionalService.DeleteLocationAsync(id, locationId, ct);
        return NoContent();
    }

    [HttpGet("{id:guid}/certificates")]
    public async Task<ActionResult<IEnumerable<ProfessionalCertificateDto>>> GetCertificates(Guid id, CancellationToken ct)
    {
        // Certificates for one professional. For the filtered list across all professionals, see
        // the absolute route further down.
        var dto = await _certificateService.GetByProfessionalAsync(id, ct);
        return Ok(dto);
    }

    [HttpGet("{id:guid}/kyc-documents")]
    public async Task<ActionResult<IEnumerable<ProfessionalKycDocumentDto>>> GetKycDocuments(Guid id, CancellationToken ct)
    {
        // The route id is passed as the owner, so the admin sees that professional's KYC documents
        // and not their own.
        var dto = await _kycService.GetMyDocumentsAsync(id, ct);
        return Ok(dto);
    }

    [HttpPut("{id:guid}/certificates/{certificateId:long}/status")]
    public async Task<ActionResult<ProfessionalCertificateDto>> UpdateCertificateStatus(Guid id, long certificateId, [FromBody] ProfessionalCertificateStatusRequest request, CancellationToken ct)
    {
        // The certificate id is scoped by the professional id from the route.
        var dto = await _certificateService.UpdateStatusAsync(id, certificateId, request, ct);
        return Ok(dto);
    }

    [HttpPut("{id:guid}/kyc/status")]
    public async Task<ActionResult<AdminProfessionalDetailDto>> UpdateKycStatus(Guid id, [FromBody] AdminSetProfessionalKycStatusRequest request, CancellationToken ct)
    {
        // Tracked load, so that the KYC changes below are saved.
        var profile = await _db.ProfessionalProfiles
            .Include(p => p.User)
            .FirstOrDefaultAsync(p => p.UserId == id, ct);

        if (profile is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Profesional no encontrado.");
        }

        // Status is always overwritten. Provider keeps its old value unless the request gives a
        // non-blank one, which is trimmed, so " X " becomes "X".
        profile.KycStatus = request.Status;
        profile.KycProvider = string.IsNullOrWhiteSpace(request.Provider) ? profile.KycProvider : request.Provider.Trim();
        // Only Verified stamps the current UTC time. Any other status clears the timestamp, so
        // moving a verified profile back to another status erases its verification time.
        profile.KycVerifiedAt = request.Status == KycStatus.Verified ? DateTime.UtcNow : null;

        await _db.SaveChangesAsync(ct);

        var user = profile.User;

        var dto = new AdminProfessionalDetailDto
        {
            Id = profile.UserId,
            IsActive = user.IsActive,
            Email = user.Email,
            FirstName = user.FirstName,
            LastName = user.LastName,
            FullName = user.FullName,
            PhoneNumber = user.PhoneNumber,
            PhoneCountryIso = user.PhoneCountryIso,
            PhoneCountryCode = user.PhoneCountryCode,
            CountryId = profile.CountryId,
            DefaultCurrencyId = profile.DefaultCurrencyId,
            CityId = profile.CityId,
            FullAddress = profile.FullAddress,
            BusinessName = profile.BusinessName,
            IsIndividual = profile.IsIndividual,
            Bio = profile.Bio,
            ProfileImageUrl = await _fileStorage.GetReadUrlAsync(
                string.IsNullOrWhiteSpace(profile.ProfileImageUrl) ? profile.User.ProfilePhotoUrl ?? string.Empty : profile.ProfileImageUrl,
                ct),
            ProfilePhotoUrl = await _fileStorage.GetReadUrlAsync(profile.User.ProfilePhotoUrl ?? string.Empty, ct),
            DocumentNumber = profile.DocumentNumber,
            ResponseTimeMin = profile.ResponseTimeMin,
            ExperienceYears = profile.ExperienceYears,
            OnboardingStatus = profile.OnboardingStatus,
            KycStatus = profile.KycStatus,
            KycVerifiedAt = profile.KycVerifiedAt,
            KycProvider = profile.KycProvider,
            RatingAvg = profile.RatingAvg,
            RatingCount = profile.RatingCount,
            CreatedAt = profile.CreatedAt
        };

        return Ok(dto);
    }

    /// <summary>
    /// The ~ makes this route admin/certificates, outside the controller prefix, and the admin role
    /// still applies. It overloads the per-professional GetCertificates, and the routes tell the
    /// two apart.
    /// </summary>
    [HttpGet("~/admin/certificates")]
    public async Task<ActionResult<AdminCertificateListResponseDto>> GetCertificates(
        [FromQuery] string? status,
        [FromQuery] Guid? professionalId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        // Same limits as GetAll. Absent parameters take the defaults 1 and 20, page below 1
        // becomes 1, and pageSize is kept within 1 to 100.
        if (page < 1) page = 1;
        if (pageSize < 1) pageSize = 20;
        if (pageSize > 100) pageSize = 100;

        // An inner join with Users, so a certificate with no matching user row never appears,
        // whether in the count or the items.
        var baseQuery = from c in _db.ProfessionalCertificates.AsNoTracking()
                        join u in _db.Users on c.ProfessionalId equals u.Id
                        select new { c, u };

        if (!string.IsNullOrWhiteSpace(status))
        {
            var normalized = status.Trim().ToLowerInvariant();
            // The status filter is case-insensitive because both sides are lowercased.
            baseQuery = baseQuery.Where(x => x.c.Status.ToLower() == normalized);
        }

        if (professionalId.HasValue)
        {
            baseQuery = baseQuery.Where(x => x.c.ProfessionalId == professionalId.Value);
        }

        // from and to are inclusive bounds on CreatedAt, compared exactly as given. A to value at
        // midnight leaves out certificates created later that day.
        if (from.HasValue)
        {
            baseQuery = baseQuery.Where(x => x.c.CreatedAt >= from.Value);
        }

        if (to.HasValue)
        {
            baseQuery = baseQuery.Where(x => x.c.CreatedAt <= to.Value);
        }

        // Counted after filtering and before paging, just as in GetAll.
        var total = await baseQuery.CountAsync(ct);

        // Newest certificates first. ProfessionalName uses only the user's FullName, with no
        // fallback to first and last names.
        var items = await baseQuery
            .OrderByDescending(x => x.c.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new AdminCertificateListItemDto
            {
                Id = x.c.Id,
                ProfessionalId = x.c.ProfessionalId,
                ProfessionalName = x.u.FullName,
                ProfessionalEmail = x.u.Email,
                CertificateName = x.c.CertificateName,
                CertificateType = x.c.CertificateType,
                CertificateNumber = x.c.CertificateNumber,
                IssuedBy = x.c.IssuedBy,
                IssueDate = x.c.IssueDate,
                ExpirationDate = x.c.ExpirationDate,
                CertificateUrl = x.c.CertificateUrl,
                Status = x.c.Status,
                CreatedAt = x.c.CreatedAt,
                UpdatedAt = x.c.UpdatedAt
            })
            .ToListAsync(ct);

        // File references are replaced with read URLs after the query, one awaited call per item
        // in turn, which is at most 100 calls per page.
        foreach (var item in items)
        {
            item.CertificateUrl = await _fileStorage.GetReadUrlAsync(item.CertificateUrl, ct);
        }

        var result = new AdminCertificateListResponseDto
        {
            Page = page,
            PageSize = pageSize,
            Total = total,
            Items = items
        };

        return Ok(result);
    }

    /// <summary>
    /// Bound from the query string for GetAll. The default Page 1 and PageSize 20 apply when a
    /// parameter is absent, and GetAll still corrects zero, negative and oversized values.
    /// </summary>
    public class AdminProfessionalListQuery
    {
        public string? Q { get; set; }
        public int? CountryId { get; set; }
        public int? CityId { get; set; }
        public string? OnboardingStatus { get; set; }
        /// <summary>
        /// Nullable, so leaving it out means no KYC filter. A given value is compared by equality.
        /// </summary>
        public KycStatus? KycStatus { get; set; }
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 20;
    }
}
