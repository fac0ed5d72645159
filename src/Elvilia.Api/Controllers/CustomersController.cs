/*
 * Serves the signed-in customer's own profile and saved addresses under customers/me. Each action
 * is limited to the customer role and keyed on the caller's GUID from the NameIdentifier or "sub"
 * claim, with no customer id in the route. Reads and writes go to ICustomerService, and the
 * address routes add a long addressId that the service resolves together with that user id. The
 * multipart profile update can validate and store a photo through IFileStorageService under
 * "profiles/customers". It then copies the form fields and the resulting URL into the JSON
 * UpdateCustomerProfileRequest, so both profile updates share UpdateProfileAsync.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Elvilia.Api.Contracts.Forms;
using Elvilia.Application.Customers;
using Elvilia.Application.Customers.DTOs;
using Elvilia.Application.Customers.Requests;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers
{
    [ApiController]
    [Route("customers")]
    public class CustomersController : ControllerBase
    {
        /// <summary>
        /// Owns profile and address data; every action finishes in a single call to it.
        /// </summary>
        private readonly ICustomerService _service;
        /// <summary>
        /// Used only by UpdateMeUpload, to store a profile photo.
        /// </summary>
        private readonly IFileStorageService _fileStorage;

        public CustomersController(ICustomerService service, IFileStorageService fileStorage)
        {
            _service = service;
            _fileStorage = fileStorage;
        }

        [HttpGet("me")]
        [Authorize(Roles = "customer")]
        public async Task<ActionResult<CustomerProfileDto>> GetMe(CancellationToken ct)
        {
            var userId = GetUserId();
            var result = await _service.GetProfileAsync(userId, ct);
            return Ok(result);
        }

        [HttpPut("me")]
        [Authorize(Roles = "customer")]
        public async Task<ActionResult<CustomerProfileDto>> UpdateMe(
            [FromBody] UpdateCustomerProfileRequest request,
            CancellationToken ct)
        {
            var userId = GetUserId();
            var result = await _service.UpdateProfileAsync(userId, request, ct);
            return Ok(result);
        }

        [HttpPut("me/upload")]
        [Consumes("multipart/form-data")]
        [Authorize(Roles = "customer")]
        public async Task<ActionResult<CustomerProfileDto>> UpdateMeUpload(
            [FromForm] UpdateCustomerProfileFormRequest request,
            CancellationToken ct)
        {
            // Stays null when no file is sent, and that null is what the merged request carries as
            // ProfilePhotoUrl.
            string? profilePhotoUrl = null;
            if (request.ProfilePhotoFile is not null)
            {
                // The cap is 5 * 1024 * 1024 = 5,242,880 bytes; validation runs before any storage
                // call, so a rejected file is never uploaded.
                EnsureImage(request.ProfilePhotoFile, 5 * 1024 * 1024);
                await using var stream = request.ProfilePhotoFile.OpenReadStream();
                profilePhotoUrl = await _fileStorage.UploadAsync(
                    stream,
                    request.ProfilePhotoFile.FileName,
                    request.ProfilePhotoFile.ContentType,
                    "profiles/customers",
                    ct);
            }

            // Each field is copied one to one from the form; a field added to the form request but
            // not listed here will not reach the service.
            var mergedRequest = new UpdateCustomerProfileRequest
            {
                FullName = request.FullName,
                ProfilePhotoUrl = profilePhotoUrl,
                PhoneNumber = request.PhoneNumber,
                PhoneCountryIso = request.PhoneCountryIso,
                PhoneCountryCode = request.PhoneCountryCode,
                CountryId = request.CountryId,
                PreferredCurrencyId = request.PreferredCurrencyId,
                PreferredLocale = request.PreferredLocale,
                DefaultCityId = request.DefaultCityId,
                CityId = request.CityId,
                FullAddress = request.FullAddress,
                DocumentNumber = request.DocumentNumber,
                Bio = request.Bio,
                Birthdate = request.Birthdate,
                Gender = request.Gender
            };

            var userId = GetUserId();
            var result = await _service.UpdateProfileAsync(userId, mergedRequest, ct);
            return Ok(result);
        }

        [HttpGet("me/addresses")]
        [Authorize(Roles = "customer")]
        public async Task<ActionResult<IEnumerable<CustomerAddressDto>>> GetAddresses(CancellationToken ct)
        {
            // The list is always the caller's own, since no customer id can be supplied.
            var userId = GetUserId();
            var result = await _service.GetAddressesAsync(userId, ct);
            return Ok(result);
        }

        [HttpPost("me/addresses")]
        [Authorize(Roles = "customer")]
        public async Task<ActionResult<CustomerAddressDto>> CreateAddress(
            [FromBody] CreateCustomerAddressRequest request,
            CancellationToken ct)
        {
            var userId = GetUserId();
            var result = await _service.CreateAddressAsync(userId, request, ct);
            return Ok(result);
        }

        [HttpPut("me/addresses/{addressId:long}")]
        [Authorize(Roles = "customer")]
        public async Task<ActionResult<CustomerAddressDto>> UpdateAddress(
            long addressId,
            [FromBody] UpdateCustomerAddressRequest request,
            CancellationToken ct)
        {
            var userId = GetUserId();
            // The service gets both the caller's id and the address id, so tying the address to
            // its owner is left to it.
            var result = await _service.UpdateAddressAsync(userId, addressId, request, ct);
            return Ok(result);
        }

        [HttpPatch("me/addresses/{addressId:long}/default")]
        [Authorize(Roles = "customer")]
        public async Task<ActionResult<CustomerAddressDto>> SetDefaultAddress(
            long addressId,
            [FromBody] SetDefaultCustomerAddressRequest request,
            CancellationToken ct)
        {
            var userId = GetUserId();
            // Passes the body's IsDefault value as given, so whichever flag the client sends, true
            // or false, reaches the service.
            var result = await _service.SetDefaultAddressAsync(userId, addressId, request.IsDefault, ct);
            return Ok(result);
        }

        [HttpDelete("me/addresses/{addressId:long}")]
        [Authorize(Roles = "customer")]
        public async Task<IActionResult> DeleteAddress(long addressId, CancellationToken ct)
        {
            var userId = GetUserId();
            await _service.DeleteAddressAsync(userId, addressId, ct);
            // Returns 204 with no body on success.
            return NoContent();
        }

        /// <summary>
        /// Rejects empty files, files over maxSizeBytes, and any declared ContentType other than
        /// PNG, JPEG (under both image/jpeg and image/jpg) and WebP, compared case-insensitively.
        /// Only the client-declared type is checked, not the bytes.
        /// </summary>
        private static void EnsureImage(IFormFile file, long maxSizeBytes)
        {
            if (file.Length <= 0)
            {
                throw new AppException(400, "El archivo esta vacio.");
            }

            if (file.Length > maxSizeBytes)
            {
                throw new AppException(400, "El archivo excede el tamano permitido.");
            }

            var allowedMimeTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "image/png",
                "image/jpeg",
                "image/jpg",
                "image/webp"
            };

            if (string.IsNullOrWhiteSpace(file.ContentType) || !allowedMimeTypes.Contains(file.ContentType))
            {
                throw new AppException(400, "Tipo de archivo no permitido.");
            }
        }

        private Guid GetUserId()
        {
            // NameIdentifier is tried first and "sub" second; a missing or non-GUID value ends in
            // UnauthorizedAccessException.
            var raw = User.FindFirstValue(ClaimTypes.NameIdentifier)
                      ?? User.FindFirstValue("sub");
            if (Guid.TryParse(raw, out var userId))
            {
                return userId;
            }

            throw new UnauthorizedAccessException("Usuario no valido.");
        }
    }
}
