/*
 * Declares referral commission handling and its admin configuration. Config updates take the admin
 * id, and commissions are paged with an optional status string.
 */
using Elvilia.Application.Referrals.DTOs;
using Elvilia.Application.Referrals.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;

namespace Elvilia.Application.Referrals;

public interface IReferralCommissionService
{
    /// <summary>
    /// Unlike the other methods, this takes domain types rather than DTOs: the Booking entity, the
    /// old and new BookingStatus, the actor id and an optional reason.
    /// </summary>
    Task HandleBookingStatusTransitionAsync(Booking booking, BookingStatus oldStatus, BookingStatus newStatus, Guid actorId, string? reason, CancellationToken ct);
    Task<ReferralCommissionConfigDto> GetConfigAsync(CancellationToken ct);
    Task<ReferralCommissionConfigDto> UpdateConfigAsync(Guid adminId, UpdateReferralCommissionConfigRequest request, CancellationToken ct);
    Task<PagedCommissionLedgerDto> GetCommissionsAsync(string? status, int page, int pageSize, CancellationToken ct);
}
