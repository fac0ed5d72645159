/*
 * Handles the account lifecycle over HTTP: customer and professional registration, login, token
 * refresh, logout and password flows, each delegated to IAuthService. Registration comes in two
 * forms. The JSON variant passes the service request through as is. The multipart variant first
 * validates and stores an optional profile image through IFileStorageService, then rebuilds the
 * same request record with the stored file's URL in place of the file. Only logout and password
 * change require an authenticated caller.
 */
using System.Security.Claims;
using Elvilia.Api.Contracts.Forms;
using Elvilia.Application.Auth;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("auth")]
public class AuthController : ControllerBase
{
    private readonly IAuthService _authService;
    private readonly IFileStorageService _fileStorage;

    public AuthController(IAuthService authService, IFileStorageService fileStorage)
    {
        _authService = authService;
        _fileStorage = fileStorage;
    }

    [HttpPost("register-customer")]
    [Consumes("application/json")]
    [AllowAnonymous]
    public async Task<ActionResult<AuthResult>> RegisterCustomer([FromBody] RegisterCustomerRequest request, CancellationToken ct)
    {
        var payload = await _authService.RegisterCustomerAsync(request, ct);
        return Ok(payload);
    }

    [HttpPost("register-customer/upload")]
    [Consumes("multipart/form-data")]
    [AllowAnonymous]
    public async Task<ActionResult<AuthResult>> RegisterCustomerUpload([FromForm] RegisterCustomerFormRequest request, CancellationToken ct)
    {
        string? profilePhotoUrl = null;
        // The photo is optional; without one, the request record is built with a null photo URL.
        if (request.ProfilePhotoFile is not null)
        {
            // Validation runs before the stream is opened, so a rejected file never reaches
            // storage.
            EnsureImage(request.ProfilePhotoFile);
            // await using disposes the upload stream at the end of this block, after the upload
            // has finished.
            await using var stream = request.ProfilePhotoFile.OpenReadStream();
            profilePhotoUrl = await _fileStorage.UploadAsync(
                stream,
                request.ProfilePhotoFile.FileName,
                request.ProfilePhotoFile.ContentType,
                "profiles/customers",
                ct);
        }

        // Arguments are positional, so their order must match the RegisterCustomerRequest
        // constructor. A swap of two values of the same type would still compile but would fill
        // the wrong fields.
        var payload = await _authService.RegisterCustomerAsync(new RegisterCustomerRequest(
            request.Email,
            request.Password,
            request.CountryId,
            request.DefaultCityId,
            request.CityId,
            request.FullName,
            profilePhotoUrl,
            request.PhoneNumber,
            request.PhoneCountryIso,
            request.PhoneCountryCode,
            request.FullAddress,
            request.DocumentNumber,
            request.Bio,
            request.FirstName,
            request.LastName
        ), ct);

        return Ok(payload);
    }

    [HttpPost("register-professional")]
    [Consumes("application/json")]
    [AllowAnonymous]
    public async Task<ActionResult<AuthResult>> RegisterProfessional([FromBody] RegisterProfessionalRequest request, CancellationToken ct)
    {
        var payload = await _authService.RegisterProfessionalAsync(request, ct);
        return Ok(payload);
    }

    [HttpPost("register-professional/upload")]
    [Consumes("multipart/form-data")]
    [AllowAnonymous]
    public async Task<ActionResult<AuthResult>> RegisterProfessionalUpload([FromForm] RegisterProfessionalFormRequest request, CancellationToken ct)
    {
        string? profileImageUrl = null;
        if (request.ProfileImageFile is not null)
        {
            EnsureImage(request.ProfileImageFile);
            await using var stream = request.ProfileImageFile.OpenReadStream();
            // Professional images go to a separate storage folder from customer photos. The
            // returned URL is passed to the request in the position after Bio.
            profileImageUrl = await _fileStorage.UploadAsync(
                stream,
                request.ProfileImageFile.FileName,
                request.ProfileImageFile.ContentType,
                "profiles/professionals",
                ct);
        }

        var payload = await _authService.RegisterProfessionalAsync(new RegisterProfessionalRequest(
            request.Email,
            request.Password,
            request.CountryId,
            request.CityId,
            request.FullAddress,
            request.DefaultCurrencyId,
            request.IsIndividual,
            request.PhoneNumber,
            request.PhoneCountryIso,
            request.PhoneCountryCode,
            request.BusinessName,
            request.Profession,
            request.FirstName,
            request.LastName,
            request.Bio,
            profileImageUrl,
            request.DocumentNumber
        ), ct);

        return Ok(payload);
    }

    [HttpPost("login")]
    [AllowAnonymous]
    public async Task<ActionResult<AuthResult>> Login([FromBody] LoginRequest request, CancellationToken ct)
    {
        var payload = await _authService.LoginAsync(request, ct);
        return Ok(payload);
    }

    [HttpPost("refresh")]
    [AllowAnonymous]
    public async Task<ActionResult<AuthResult>> Refresh([FromBody] RefreshRequest request, CancellationToken ct)
    {
        // Only the refresh token from the body is passed on, so the endpoint works without a valid
        // access token.
        var payload = await _authService.RefreshAsync(request.RefreshToken, ct);
        return Ok(payload);
    }

    [HttpPost("logout")]
    [Authorize]
    public async Task<IActionResult> Logout([FromBody] RefreshRequest request, CancellationToken ct)
    {
        // Logout needs both an authenticated caller and the refresh token in the body. The fixed
        // message is returned once the service call completes without throwing.
        await _authService.LogoutAsync(request.RefreshToken, ct);
        return Ok(new { message = "Sesión cerrada" });
    }

    [HttpPost("forgot-password")]
    [AllowAnonymous]
    public async Task<IActionResult> ForgotPassword([FromBody] ForgotPasswordRequest request, CancellationToken ct)
    {
        await _authService.ForgotPasswordAsync(request.Email, ct);
        // 204 is returned whenever the service call completes, with no body saying whether the
        // email matched an account.
        return NoContent();
    }

    [HttpPost("reset-password")]
    [AllowAnonymous]
    public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordRequest request, CancellationToken ct)
    {
        await _authService.ResetPasswordAsync(request, ct);
        return NoContent();
    }

    [HttpPost("change-password")]
    [Authorize]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordRequest request, CancellationToken ct)
    {
        var userId = GetUserId();
        await _authService.ChangePasswordAsync(userId, request, ct);
        return NoContent();
    }

    /// <summary>
    /// Throws AppException with status 400 for an empty file, a file larger than maxSizeBytes, or a
    /// content type outside the allowed set. The default limit is 5 * 1024 * 1024 = 5,242,880
    /// bytes. The size check is strict, so a file of exactly that length passes. The type is judged
    /// from the ContentType the form part declares and is compared case-insensitively, so
    /// "IMAGE/PNG" is accepted.
    /// </summary>
    private static void EnsureImage(IFormFile file, long maxSizeBytes = 5 * 1024 * 1024)
    {
        if (file.Length <= 0)
        {
            throw new AppException(400, "El archivo está vacío.");
        }

        if (file.Length > maxSizeBytes)
        {
            throw new AppException(400, "El archivo excede el tamaño permitido.");
        }

        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "image/png",
            "image/jpeg",
            "image/jpg",
            "image/webp"
        };

        if (string.IsNullOrWhiteSpace(file.ContentType) || !allowed.Contains(file.ContentType))
        {
            throw new AppException(400, "Tipo de archivo no permitido.");
        }
    }

    private Guid GetUserId()
    {
        // NameIdentifier is tried before "sub" so the id is found whether or not the JWT handler
        // mapped "sub" to the NameIdentifier claim type.
        var raw = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
        if (Guid.TryParse(raw, out var id))
        {
            return id;
        }

        // Unlike the admin referral controller, a missing or non-GUID id is rejected here instead
        // of falling back to Guid.Empty.
        throw new UnauthorizedAccessException("Usuario no válido.");
    }
}
