/*
 * Handles offline payment requests for callers in the customer or professional role: creating one
 * from JSON, creating one from a multipart form with an evidence file, and listing the caller's
 * own requests page by page. Every action takes the user id from the token claims through
 * GetUserId instead of from the request, then calls IOfflinePaymentService. The upload action
 * first stores the file through IFileStorageService and puts the returned URL into the payload as
 * EvidenceUrl before it creates the request.
 */
using Elvilia.Api.Contracts.Forms;
using Elvilia.Application.Files;
using Elvilia.Application.Payments;
using Elvilia.Application.Payments.DTOs;
using Elvilia.Application.Payments.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace Elvilia.Api.Controllers;

[ApiController]
[Route("payments/offline")]
[Authorize(Roles = "customer,professional")]
public class PaymentsController : ControllerBase
{
    private readonly IOfflinePaymentService _offlinePaymentService;
    private readonly IFileStorageService _fileStorage;

    public PaymentsController(IOfflinePaymentService offlinePaymentService, IFileStorageService fileStorage)
    {
        _offlinePaymentService = offlinePaymentService;
        _fileStorage = fileStorage;
    }

    [HttpPost("requests")]
    public async Task<ActionResult<OfflinePaymentRequestDto>> Create([FromBody] CreateOfflinePaymentRequest request, CancellationToken ct)
    {
        // The owner is always the authenticated user, so a client cannot file a request for
        // another account.
        var userId = GetUserId();
        var result = await _offlinePaymentService.CreateAsync(userId, request, ct);
        return Ok(result);
    }

    /// <summary>
    /// Registra comprobante offline subiendo archivo al almacenamiento.
    /// </summary>
    [HttpPost("requests/upload")]
    [RequestSizeLimit(20_000_000)] // 20MB
    public async Task<ActionResult<OfflinePaymentRequestDto>> CreateUpload([FromForm] CreateOfflinePaymentUploadFormRequest request, CancellationToken ct)
    {
        // Rejects a missing or empty file before anything is uploaded.
        if (request.EvidenceFile is null || request.EvidenceFile.Length == 0)
        {
            return BadRequest("EvidenceFile es obligatorio.");
        }

        var now = DateTime.UtcNow;
        // Only the extension of the client's file name is kept; GetExtension returns an empty
        // string when the name has none.
        var extension = Path.GetExtension(request.EvidenceFile.FileName);
        // The "N" format writes the Guid as 32 hex digits without hyphens, so each stored name is
        // unique and free of client text apart from the extension.
        var fileName = $"{Guid.NewGuid():N}{extension}";
        // Groups stored files into folders by UTC year and two-digit month.
        var prefix = $"payments/offline/{now:yyyy}/{now:MM}";
        // The file goes to storage first because the payment request must carry the URL that
        // storage returns.
        var evidenceUrl = await _fileStorage.UploadAsync(
            request.EvidenceFile.OpenReadStream(),
            fileName,
            request.EvidenceFile.ContentType ?? "application/octet-stream",
            prefix,
            ct);

        var userId = GetUserId();
        // Rebuilds the JSON request from the form fields, putting the stored file's URL in place
        // of the file itself.
        var payload = new CreateOfflinePaymentRequest
        {
            BookingId = request.BookingId,
            RequestType = request.RequestType,
            Amount = request.Amount,
            CurrencyId = request.CurrencyId,
            TransferReference = request.TransferReference,
            BankName = request.BankName,
            TransferredAt = request.TransferredAt,
            EvidenceUrl = evidenceUrl,
            Notes = request.Notes
        };

        var result = await _offlinePaymentService.CreateAsync(userId, payload, ct);
        return Ok(result);
    }

    [HttpGet("my-requests")]
    public async Task<ActionResult<PagedOfflinePaymentRequestsDto>> GetMy(
        [FromQuery] string? status,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        var userId = GetUserId();
        // status, page and pageSize go to the service as given; if omitted, page is 1 and pageSize
        // is 20.
        var result = await _offlinePaymentService.GetMyAsync(userId, status, page, pageSize, ct);
        return Ok(result);
    }

    private Guid GetUserId()
    {
        // Reads the NameIdentifier claim first and falls back to a raw "sub" claim for tokens
        // whose subject was not mapped.
        var raw = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
        if (Guid.TryParse(raw, out var userId))
        {
            return userId;
        }
        // A missing claim or one that is not a valid Guid throws instead of returning a result.
        throw new UnauthorizedAccessException("Usuario no válido.");
    }
}
