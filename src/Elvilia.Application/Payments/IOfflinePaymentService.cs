/*
 * Declares offline payment requests. A user creates one, then pages through their own requests,
 * filtered by an optional status string. Admins page through an inbox filtered by optional status
 * and request type strings.
 */
using Elvilia.Application.Payments.DTOs;
using Elvilia.Application.Payments.Requests;

namespace Elvilia.Application.Payments;

public interface IOfflinePaymentService
{
    Task<OfflinePaymentRequestDto> CreateAsync(
        Guid userId,
        CreateOfflinePaymentRequest request,
        CancellationToken ct);

    Task<PagedOfflinePaymentRequestsDto> GetMyAsync(
        Guid userId,
        string? status,
        int page,
        int pageSize,
        CancellationToken ct);

    Task<PagedOfflinePaymentRequestsDto> GetAdminInboxAsync(
        string? status,
        string? requestType,
        int page,
        int pageSize,
        CancellationToken ct);

    /// <summary>
    /// Review addresses a request by its long id and takes the reviewing admin's id.
    /// </summary>
    Task<OfflinePaymentRequestDto> ReviewAsync(
        long id,
        Guid adminId,
        ReviewOfflinePaymentRequest request,
        CancellationToken ct);
}
