/*
 * Declares the user-side referral flow and an admin listing. GetOrCreateMyCodeAsync returns a
 * user's code, and ClaimReferralCodeAsync takes a claim request and returns a
 * ReferralConversionDto.
 */
using Elvilia.Application.Referrals.DTOs;
using Elvilia.Application.Referrals.Requests;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Elvilia.Application.Referrals
{
    public interface IReferralService
    {
        Task<MyReferralCodeDto> GetOrCreateMyCodeAsync(Guid userId, CancellationToken ct);

        Task<ReferralConversionDto> ClaimReferralCodeAsync(Guid userId, ClaimReferralCodeRequest request, CancellationToken ct);

        /// <summary>
        /// Admins page conversions filtered by an optional status string.
        /// </summary>
        Task<PagedReferralConversionDto> GetAdminConversionsAsync(string? status, int page, int pageSize, CancellationToken ct);
    }
}
