/*
 * Exposes HTTP endpoints for a professional's certificates, nested under that professional's GUID
 * in the route, and passes each call to IProfessionalCertificateService after checking the caller.
 * A certificate can be created in two ways: from JSON that already carries a URL, or from a
 * multipart upload. For an upload, the file is validated, stored through IFileStorageService under
 * "certificates", and its returned URL goes into the same CreateCertificateRequest the JSON path
 * uses. Ownership checks compare the route GUID with the caller's id, taken from the
 * NameIdentifier or "sub" claim, and let admins through. Status changes are admin-only.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Files;
using Elvilia.Application.Professionals;
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;
using Elvilia.Api.Contracts.Forms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers
{
    [ApiController]
    [Route("professionals/{professionalId:guid}/certificates")]
    [Tags("ProfessionalCertificates")]
    public class CertificatesController : ControllerBase
    {
        /// <summary>
        /// Stores and reads certificates; every action ends in a single call to it.
        /// </summary>
        private readonly IProfessionalCertificateService _service;
        /// <summary>
        /// Used only by CreateUpload, to store the file and get back its URL.
        /// </summary>
        private readonly IFileStorageService _fileStorage;

        public CertificatesController(IProfessionalCertificateService service, IFileStorageService fileStorage)
        {
            _service = service;
            _fileStorage = fileStorage;
        }

        [HttpPost]
        [Consumes("application/json")]
        [Authorize(Roles = "professional")]
        public async Task<ActionResult<ProfessionalCertificateDto>> Create(
            Guid professionalId,
            [FromBody] CreateCertificateRequest request,
            CancellationToken ct)
        {
            // Runs before the service call, so a professional posting under another professional's
            // route is rejected before anything is written.
            EnsureSameProfessional(professionalId);
            var result = await _service.CreateAsync(professionalId, request, ct);
            return Ok(result);
        }

        [HttpPost("upload")]
        [Consumes("multipart/form-data")]
        [Authorize(Roles = "professional")]
        public async Task<ActionResult<ProfessionalCertificateDto>> CreateUpload(
            Guid professionalId,
            [FromForm] CreateCertificateFormRequest request,
            CancellationToken ct)
        {
            EnsureSameProfessional(professionalId);
            // A missing form file is caught here with status 400 before the length checks, which
            // would otherwise dereference it.
            if (request.CertificateFile is null)
            {
                throw new AppException(400, "certificateFile es obligatorio.");
            }

            // The limit is 10 * 1024 * 1024 = 10,485,760 bytes; a file of exactly that size
            // passes, and one byte more is rejected.
            EnsureCertificateFile(request.CertificateFile, 10 * 1024 * 1024);
            // The stream stays open until the method returns, which covers the upload call.
            await using var stream = request.CertificateFile.OpenReadStream();
            var certificateUrl = await _fileStorage.UploadAsync(
                stream,
                request.CertificateFile.FileName,
                request.CertificateFile.ContentType,
                "certificates",
                ct);

            // Rebuilds the JSON request from the form fields plus the stored URL, so both create
            // endpoints end in the same CreateAsync.
            var createRequest = new CreateCertificateRequest(
                request.CertificateName,
                request.CertificateType,
                request.CertificateNumber,
                request.IssuedBy,
                request.IssueDate,
                request.ExpirationDate,
                certificateUrl);

            var result = await _service.CreateAsync(professionalId, createRequest, ct);
            return Ok(result);
        }

        [HttpGet]
        [Authorize]
        public async Task<ActionResult<IEnumerable<ProfessionalCertificateDto>>> GetAll(Guid professionalId, CancellationToken ct)
        {
            // The attribute above names no role, so this check alone keeps non-admins to their own
            // professional's list.
            EnsureSameProfessionalOrAdmin(professionalId);
            var result = await _service.GetByProfessionalAsync(professionalId, ct);
            return Ok(result);
        }

        [HttpPut("{certificateId:long}/status")]
        [Authorize(Roles = "admin")]
        public async Task<ActionResult<ProfessionalCertificateDto>> UpdateStatus(
            Guid professionalId,
            long certificateId,
            [FromBody] ProfessionalCertificateStatusRequest request,
            CancellationToken ct)
        {
            // There is no ownership check; the admin role on the attribute is the only gate, and
            // the service gets both ids to locate the certificate.
            var result = await _service.UpdateStatusAsync(professionalId, certificateId, request, ct);
            return Ok(result);
        }

        [HttpDelete("{certificateId:long}")]
        [Authorize(Roles = "professional,admin")]
        public async Task<IActionResult> Delete(Guid professionalId, long certificateId, CancellationToken ct)
        {
            // Admins skip the claim lookup entirely, while professionals must match the route id.
            EnsureSameProfessionalOrAdmin(professionalId);
            await _service.DeleteAsync(professionalId, certificateId, ct);
            return NoContent();
        }

        /// <summary>
        /// Checks run in this order: non-empty, within the size limit, then the client-declared
        /// ContentType against a case-insensitive allow-list of PDF, Word, PNG and JPEG types. The
        /// file's bytes are not inspected.
        /// </summary>
        private static void EnsureCertificateFile(IFormFile file, long maxSizeBytes)
        {
            if (file.Length <= 0)
            {
                throw new AppException(400, "El archivo está vacío.");
            }

            if (file.Length > maxSizeBytes)
            {
                throw new AppException(400, "El archivo excede el tamaño permitido.");
            }

            var allowedMimeTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "application/pdf",
                "application/msword",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                "image/png",
                "image/jpeg",
                "image/jpg"
            };

            if (string.IsNullOrWhiteSpace(file.ContentType) || !allowedMimeTypes.Contains(file.ContentType))
            {
                throw new AppException(400, "Tipo de archivo no permitido para certificado.");
            }
        }

        private Guid GetUserId()
        {
            // Prefers the NameIdentifier claim and falls back to "sub"; if neither exists, raw is
            // null and TryParse fails.
            var raw = User.FindFirstValue(ClaimTypes.NameIdentifier)
                      ?? User.FindFirstValue("sub");
            if (Guid.TryParse(raw, out var userId))
            {
                return userId;
            }

            throw new UnauthorizedAccessException("Invalid user.");
        }

        private void EnsureSameProfessional(Guid professionalId)
        {
            var userId = GetUserId();
            // GetUserId runs first, so even an admin must carry a parseable user id here; once
            // past it, an admin passes whatever the route id is.
            if (!User.IsInRole("admin") && userId != professionalId)
            {
                throw new UnauthorizedAccessException("You can only manage your own certificates.");
            }
        }

        private void EnsureSameProfessionalOrAdmin(Guid professionalId)
        {
            // Returning before EnsureSameProfessional lets an admin pass even without a GUID
            // user-id claim.
            if (User.IsInRole("admin"))
            {
                return;
            }
            EnsureSameProfessional(professionalId);
        }
    }
}
