/*
 * Serves a professional's profile, cancellation policy, onboarding status and locations, plus
 * anonymous public profile reads. The "me" routes take no id and resolve the professional from the
 * caller's token claims via GetUserId; the id-based write routes use EnsureSameProfessional to
 * allow only the owner or an admin. The multipart upload route validates and stores up to two
 * images through IFileStorageService, then builds the same UpdateProfessionalProfileRequest the
 * JSON route accepts, with the returned URLs in place. All other work goes straight to
 * IProfessionalService.
 */
using Elvilia.Api.Contracts.Forms;
using System.Security.Claims;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("professionals")]
public class ProfessionalsController : ControllerBase
{
  private readonly IProfessionalService _service;
  private readonly IFileStorageService _fileStorage;

  public ProfessionalsController(IProfessionalService service, IFileStorageService fileStorage)
  {
    _service = service;
    _fileStorage = fileStorage;
  }

  [HttpGet("me")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<ProfessionalProfileDto>> GetMe(CancellationToken ct)
  {
    // The professional id comes only from the token, so a professional can read nothing but their
    // own profile through this route.
    var userId = GetUserId();
    return Ok(await _service.GetProfileAsync(userId, ct));
  }

  [HttpPut("me")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<ProfessionalProfileDto>> UpdateMe(
    [FromBody] UpdateProfessionalProfileRequest request,
    CancellationToken ct)
  {
    var userId = GetUserId();
    return Ok(await _service.UpdateProfileAsync(userId, request, ct));
  }

  [HttpPut("me/upload")]
  [Consumes("multipart/form-data")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<ProfessionalProfileDto>> UpdateMeUpload(
    [FromForm] UpdateProfessionalProfileFormRequest request,
    CancellationToken ct)
  {
    // Stays null when no photo part is sent and is passed as null into the request built below.
    string? profilePhotoUrl = null;
    if (request.ProfilePhotoFile is not null)
    {
      // Validation runs before the stream is opened, so an empty file, one over 5 * 1024 * 1024 =
      // 5,242,880 bytes, or a non-image type fails with 400 before any upload.
      EnsureImage(request.ProfilePhotoFile, 5 * 1024 * 1024);
      await using var stream = request.ProfilePhotoFile.OpenReadStream();
      // The URL returned by storage becomes the value sent to the service; both images use the
      // same "profiles/professionals" folder.
      profilePhotoUrl = await _fileStorage.UploadAsync(
        stream,
        request.ProfilePhotoFile.FileName,
        request.ProfilePhotoFile.ContentType,
        "profiles/professionals",
        ct);
    }

    string? profileImageUrl = null;
    // The banner is handled after the photo, so if this file fails validation the photo has
    // already been uploaded.
    if (request.ProfileImageFile is not null)
    {
      EnsureImage(request.ProfileImageFile, 5 * 1024 * 1024);
      await using var banner = request.ProfileImageFile.OpenReadStream();
      profileImageUrl = await _fileStorage.UploadAsync(
        banner,
        request.ProfileImageFile.FileName,
        request.ProfileImageFile.ContentType,
        "profiles/professionals",
        ct);
    }

    // Arguments are positional and must follow the constructor order: the banner URL goes in the
    // eleventh slot and the photo URL in the fourteenth, so swapping them would store each image
    // in the other field.
    var serviceRequest = new UpdateProfessionalProfileRequest(
      request.FirstName,
      request.LastName,
      request.PhoneNumber,
      request.PhoneCountryIso,
      request.PhoneCountryCode,
      request.BusinessName,
      request.Profession,
      request.IsIndividual,
      request.DefaultCurrencyId,
      request.Bio,
      profileImageUrl,
      request.DocumentNumber,
      request.FullName,
      profilePhotoUrl,
      request.CityId,
      request.FullAddress);

    // The caller's id is read only after both uploads have finished.
    var userId = GetUserId();
    return Ok(await _service.UpdateProfileAsync(userId, serviceRequest, ct));
  }

  [HttpPut("{id:guid}/personal")]
  [Authorize(Roles = "professional,admin")]
  public async Task<ActionResult<ProfessionalProfileDto>> UpdatePersonal(
    Guid id,
    [FromBody] UpdatePersonalDataRequest request,
    CancellationToken ct)
  {
    // Non-admins may only change their own id; an admin may change any professional.
    EnsureSameProfessional(id);
    return Ok(await _service.UpdatePersonalDataAsync(id, request, ct));
  }

  [HttpPut("{id:guid}/business")]
  [Authorize(Roles = "professional,admin")]
  public async Task<ActionResult<ProfessionalProfileDto>> UpdateBusiness(
    Guid id,
    [FromBody] UpdateBusinessDataRequest request,
    CancellationToken ct)
  {
    EnsureSameProfessional(id);
    return Ok(await _service.UpdateBusinessDataAsync(id, request, ct));
  }

  [HttpGet("me/cancellation-policy")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<ProfessionalCancellationPolicyDto>> GetCancellationPolicy(CancellationToken ct)
  {
    var userId = GetUserId();
    return Ok(await _service.GetCancellationPolicyAsync(userId, ct));
  }

  [HttpPut("me/cancellation-policy")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<ProfessionalCancellationPolicyDto>> UpdateCancellationPolicy(
    [FromBody] UpdateProfessionalCancellationPolicyRequest request,
    CancellationToken ct)
  {
    var userId = GetUserId();
    return Ok(await _service.UpdateCancellationPolicyAsync(userId, request, ct));
  }

  [HttpGet("me/onboarding")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<OnboardingStatusDto>> GetOnboardingStatus(CancellationToken ct)
  {
    var userId = GetUserId();
    return Ok(await _service.GetOnboardingStatusAsync(userId, ct));
  }

  [HttpPatch("me/onboarding")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<OnboardingStatusDto>> SetOnboardingStatus(
    [FromBody] SetOnboardingStatusRequest request,
    CancellationToken ct)
  {
    var userId = GetUserId();
    return Ok(await _service.SetOnboardingStatusAsync(userId, request, ct));
  }

  [HttpPost("me/locations")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<ProfessionalLocationDto>> CreateLocation(
    [FromBody] CreateLocationRequest request,
    CancellationToken ct)
  {
    var userId = GetUserId();
    return Ok(await _service.CreateLocationAsync(userId, request, ct));
  }

  [HttpGet("me/locations")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<IEnumerable<ProfessionalLocationDto>>> GetLocations(CancellationToken ct)
  {
    var userId = GetUserId();
    return Ok(await _service.GetLocationsAsync(userId, ct));
  }

  [HttpPut("me/locations/{locationId:long}")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<ProfessionalLocationDto>> UpdateLocation(
    long locationId,
    [FromBody] UpdateLocationRequest request,
    CancellationToken ct)
  {
    var userId = GetUserId();
    return Ok(await _service.UpdateLocationAsync(userId, locationId, request, ct));
  }

  [HttpPatch("me/locations/{locationId:long}/status")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<ProfessionalLocationDto>> SetLocationStatus(
    long locationId,
    [FromBody] SetLocationStatusRequest request,
    CancellationToken ct)
  {
    var userId = GetUserId();
    // Only IsActive is taken from the body and forwarded.
    return Ok(await _service.SetLocationStatusAsync(userId, locationId, request.IsActive, ct));
  }

  [HttpPatch("me/locations/{locationId:long}/primary")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<ProfessionalLocationDto>> SetPrimaryLocation(long locationId, CancellationToken ct)
  {
    var userId = GetUserId();
    return Ok(await _service.SetPrimaryLocationAsync(userId, locationId, ct));
  }

  [HttpPut("me/locations/{locationId:long}/opening-hours")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<IEnumerable<ProfessionalLocationOpeningHourDto>>> SetOpeningHours(
    long locationId,
    [FromBody] SetOpeningHoursRequest request,
    CancellationToken ct)
  {
    var userId = GetUserId();
    return Ok(await _service.SetOpeningHoursAsync(userId, locationId, request, ct));
  }

  [HttpDelete("me/locations/{locationId:long}")]
  [Authorize(Roles = "professional")]
  public async Task<IActionResult> DeleteLocation(long locationId, CancellationToken ct)
  {
    var userId = GetUserId();
    await _service.DeleteLocationAsync(userId, locationId, ct);
    return NoContent();
  }

  [HttpGet("{id:guid}/public-profile")]
  [AllowAnonymous]
  public async Task<ActionResult<ProfessionalProfileDto>> GetPublicProfile(Guid id, CancellationToken ct)
  {
    // Uses the same service call as GetMe, but with the route id and without any authentication.
    return Ok(await _service.GetProfileAsync(id, ct));
  }

  [HttpGet("{id:guid}/public-profile-full")]
  [AllowAnonymous]
  public async Task<ActionResult<ProfessionalPublicProfileDto>> GetPublicProfileFull(
    Guid id,
    [FromQuery] string? locale,
    CancellationToken ct)
  {
    // The locale query value is forwarded as given and may be null.
    return Ok(await _service.GetPublicProfileFullAsync(id, locale, ct));
  }

  /// <summary>
  /// The role requirement is "professional" only, so a caller with just the admin role is refused
  /// before EnsureSameProfessional's admin bypass can apply.
  /// </summary>
  [HttpPost("{id:guid}/publish")]
  [Authorize(Roles = "professional")]
  public async Task<ActionResult<ProfessionalProfileDto>> Publish(Guid id, CancellationToken ct)
  {
    EnsureSameProfessional(id);
    return Ok(await _service.PublishAsync(id, ct));
  }

  private static void EnsureImage(IFormFile file, long maxSizeBytes)
  {
    // Checks run in order: empty, then size, then content type, so an empty file reports emptiness
    // rather than type.
    if (file.Length <= 0)
      throw new AppException(400, "El archivo esta vacio.");

    if (file.Length > maxSizeBytes)
      throw new AppException(400, "El archivo excede el tamano permitido.");

    // Compared case-insensitively, so "IMAGE/PNG" passes; the check uses the content type the
    // client declared for the part.
    var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "image/png",
      "image/jpeg",
      "image/jpg",
      "image/webp"
    };

    // A missing or blank content type is rejected explicitly rather than looked up in the set.
    if (string.IsNullOrWhiteSpace(file.ContentType) ||
        !allowed.Contains(file.ContentType))
    {
      throw new AppException(400, "Tipo de archivo no permitido.");
    }
  }

  private Guid GetUserId()
  {
    var sub = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
    // Falls back to the raw "sub" claim when the mapped name-identifier claim is absent; a
    // non-Guid or missing value throws.
    if (Guid.TryParse(sub, out var userId))
      return userId;

    throw new UnauthorizedAccessException("Usuario no válido.");
  }

  private void EnsureSameProfessional(Guid professionalId)
  {
    // Unlike the service-areas controller, the user id is resolved before the admin check, so even
    // an admin needs a Guid subject claim here.
    var userId = GetUserId();
    if (!User.IsInRole("admin") && userId != professionalId)
      throw new UnauthorizedAccessException("Solo puedes modificar tu propio perfil.");
  }
}
