/*
 * Handles KYC identity documents for professionals. It lets anyone list document types, optionally
 * filtered by country. A professional can list and submit their own documents, and an admin can
 * review a document. A submission arrives either as JSON carrying a document type and a URL, or as
 * a multipart upload. For an upload, the controller validates the file, stores it through file
 * storage and passes the returned URL to the same service method the JSON route uses. The user's
 * id always comes from token claims and never from the route.
 */
using System.Security.Claims;
using Elvilia.Api.Contracts.Forms;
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
public class ProfessionalKycController : ControllerBase
{
    private readonly IProfessionalKycService _service;
    private readonly IFileStorageService _fileStorage;

    public ProfessionalKycController(IProfessionalKycService service, IFileStorageService fileStorage)
    {
        _service = service;
        _fileStorage = fileStorage;
    }

    [AllowAnonymous]
    [HttpGet("kyc-document-types")]
    public async Task<ActionResult<IEnumerable<KycDocumentTypeDto>>> GetTypes(
        [FromQuery] int? countryId,
        CancellationToken ct)
    {
        var result = await _service.GetDocumentTypesAsync(countryId, ct);
        return Ok(result);
    }

    [Authorize(Roles = "professional")]
    [HttpGet("me/kyc-documents")]
    public async Task<ActionResult<IEnumerable<ProfessionalKycDocumentDto>>> GetMyDocs(CancellationToken ct)
    {
        var userId = GetUserId();
        var result = await _service.GetMyDocumentsAsync(userId, ct);
        return Ok(result);
    }

    [Authorize(Roles = "professional")]
    [HttpPost("me/kyc-documents")]
    [Consumes("application/json")]
    public async Task<ActionResult<ProfessionalKycDocumentDto>> Upload(
        [FromBody] UploadProfessionalKycDocumentRequest request,
        CancellationToken ct)
    {
        var userId = GetUserId();
        var result = await _service.UploadAsync(userId, request, ct);
        return Ok(result);
    }

    [Authorize(Roles = "professional")]
    [HttpPost("me/kyc-documents/upload")]
    [Consumes("multipart/form-data")]
    public async Task<ActionResult<ProfessionalKycDocumentDto>> UploadFile(
        [FromForm] UploadProfessionalKycDocumentFormRequest request,
        CancellationToken ct)
    {
        var userId = GetUserId();
        // Model binding leaves File null when the form part is absent, so this check comes before
        // size and type validation.
        if (request.File is null) throw new AppException(400, "file es obligatorio.");

        // The limit is 10 * 1024 * 1024 = 10,485,760 bytes, that is 10 MiB.
        EnsureKycFile(request.File, 10 * 1024 * 1024);

        // await using keeps the stream open through the storage upload and disposes it when the
        // method returns.
        await using var stream = request.File.OpenReadStream();
        // The "N" format writes the user Guid as 32 hex digits without hyphens, giving a path such
        // as kyc/<32 hex digits>/3 for document type 3.
        var folder = $"kyc/{userId:N}/{request.DocumentTypeId}";
        var url = await _fileStorage.UploadAsync(stream, request.File.FileName, request.File.ContentType, folder, ct);

        // The stored file's URL takes the place of the file, so both submission routes end in the
        // same UploadAsync call.
        var mapped = new UploadProfessionalKycDocumentRequest(request.DocumentTypeId, url);
        var result = await _service.UploadAsync(userId, mapped, ct);
        return Ok(result);
    }

    [Authorize(Roles = "admin")]
    [HttpPost("kyc-documents/{documentId:long}/review")]
    public async Task<ActionResult<ProfessionalKycDocumentDto>> Review(
        long documentId,
        [FromBody] ReviewProfessionalKycDocumentRequest request,
        CancellationToken ct)
    {
        // The reviewing admin's own id is passed along with the document id.
        var adminUserId = GetUserId();
        var result = await _service.ReviewAsync(documentId, adminUserId, request, ct);
        return Ok(result);
    }

    private static void EnsureKycFile(IFormFile file, long maxSizeBytes)
    {
        // A zero-length file is rejected first, before the size limit or the content type is
        // checked.
        if (file.Length <= 0) throw new AppException(400, "El archivo está vacío.");
        if (file.Length > maxSizeBytes) throw new AppException(400, "El archivo excede el tamaño permitido.");

        // Matching is case-insensitive, so a declared type of IMAGE/PNG passes. Both image/jpg and
        // image/jpeg are accepted.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "image/png", "image/jpeg", "image/jpg", "image/webp", "application/pdf"
        };
        // Only the ContentType declared on the form part is tested. A blank value is rejected
        // before the set lookup.
        if (string.IsNullOrWhiteSpace(file.ContentType) || !allowed.Contains(file.ContentType))
        {
            throw new AppException(400, "Tipo de archivo no permitido para KYC.");
        }
    }

    private Guid GetUserId()
    {
        var sub = User.FindFirstValue(ClaimTypes.NameIdentifier)
                  ?? User.FindFirstValue("sub");
        if (Guid.TryParse(sub, out var userId)) return userId;
        throw new UnauthorizedAccessException("Invalid user.");
    }
}
