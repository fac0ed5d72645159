/*
 * Manages referral codes and the conversions recorded when one user claims another's code, on top
 * of the EF Core context. A user's code is read or lazily created with a random eight-character
 * value checked against existing codes. Claiming validates the code, records one pending
 * conversion per referred user and rereads it as a DTO. Admin listing pages through conversions by
 * status and joins names and emails from a second user query; failures surface as AppException
 * carrying an HTTP status.
 */
using System.Security.Cryptography;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Referrals;
using Elvilia.Application.Referrals.DTOs;
using Elvilia.Application.Referrals.Requests;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Elvilia.Infrastructure.Referrals;

public class ReferralService : IReferralService
{
    private readonly AppDbContext _db;

    public ReferralService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<MyReferralCodeDto> GetOrCreateMyCodeAsync(Guid userId, CancellationToken ct)
    {
        // Read without tracking; when the user has no code yet, a new one is generated, saved and
        // returned instead.
        var code = await _db.ReferralCodes.AsNoTracking().FirstOrDefaultAsync(x => x.UserId == userId, ct);
        if (code is null)
        {
            var generatedCode = await GenerateUniqueCodeAsync(ct);
            var now = DateTime.UtcNow;
            var entity = new ReferralCode
            {
                UserId = userId,
                Code = generatedCode,
                IsActive = true,
                CreatedAt = now,
                UpdatedAt = now
            };

            _db.ReferralCodes.Add(entity);
            await _db.SaveChangesAsync(ct);

            // Both branches return ShareLink as null; only Code and IsActive come from the stored
            // row.
            return new MyReferralCodeDto
            {
                Code = entity.Code,
                ShareLink = null,
                IsActive = entity.IsActive
            };
        }

        return new MyReferralCodeDto
        {
            Code = code.Code,
            ShareLink = null,
            IsActive = code.IsActive
        };
    }

    public async Task<ReferralConversionDto> ClaimReferralCodeAsync(Guid userId, ClaimReferralCodeRequest request, CancellationToken ct)
    {
        // Null becomes empty and is rejected below; otherwise " ab12cd34 " becomes "AB12CD34",
        // matching the uppercase codes CreateCode produces.
        var normalizedCode = (request.Code ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalizedCode))
        {
            throw new AppException(StatusCodes.Status400BadRequest, "El codigo de referido es obligatorio.");
        }

        // Only active codes match, so a deactivated code gets the same 404 as an unknown one.
        var code = await _db.ReferralCodes.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Code == normalizedCode && x.IsActive, ct);

        if (code is null)
        {
            throw new AppException(StatusCodes.Status404NotFound, "Codigo de referido no encontrado.");
        }

        // The code owner cannot refer themselves, checked after the code lookup so an unknown code
        // still reports 404 first.
        if (code.UserId == userId)
        {
            throw new AppException(StatusCodes.Status400BadRequest, "No puedes usar tu propio codigo.");
        }

        // A referred user may hold only one conversion; a second claim, even with a different
        // referrer's code, returns 409.
        var existingConversion = await _db.ReferralConversions.FirstOrDefaultAsync(x => x.ReferredUserId == userId, ct);
        if (existingConversion is not null)
        {
            throw new AppException(StatusCodes.Status409Conflict, "Este usuario ya tiene un referido asociado.");
        }

        var now = DateTime.UtcNow;
        // Starts as "pending" with FirstBookingId, QualifiedAt and RewardedAt left unset; the code
        // text is copied from the stored row, not the request.
        var entity = new ReferralConversion
        {
            ReferrerUserId = code.UserId,
            ReferredUserId = userId,
            ReferralCode = code.Code,
            Status = "pending",
            CreatedAt = now
        };

        _db.ReferralConversions.Add(entity);
        await _db.SaveChangesAsync(ct);

        // entity.Id is populated by SaveChangesAsync, so the reread must come after the save.
        return await BuildConversionDtoAsync(entity.Id, ct);
    }

    public async Task<PagedReferralConversionDto> GetAdminConversionsAsync(string? status, int page, int pageSize, CancellationToken ct)
    {
        // Clamps paging inputs: page 0 becomes 1, pageSize 0 becomes 20, pageSize 500 becomes 200.
        if (page <= 0) page = 1;
        if (pageSize <= 0) pageSize = 20;
        pageSize = Math.Min(pageSize, 200);

        // Status is trimmed and lowercased, so "Pending " matches stored "pending"; blank means no
        // filter.
        var normalizedStatus = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToLowerInvariant();

        var query = _db.ReferralConversions.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(normalizedStatus))
        {
            query = query.Where(x => x.Status == normalizedStatus);
        }

        // Total counts the whole filtered set before paging, so it can exceed Items.Count.
        var total = await query.CountAsync(ct);

        // Newest first; page 3 with pageSize 20 skips 40 rows and takes up to 20.
        var rows = await query
            .OrderByDescending(x => x.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new
            {
                x.Id,
                x.ReferrerUserId,
                x.ReferredUserId,
                x.ReferralCode,
                x.Status,
                x.FirstBookingId,
                x.QualifiedAt,
                x.RewardedAt,
                x.CreatedAt
            })
            .ToListAsync(ct);

        var referrerUserIds = rows.Select(x => x.ReferrerUserId).Distinct().ToArray();
        var referredUserIds = rows.Select(x => x.ReferredUserId).Distinct().ToArray();
        // Merging both id sets lets one query fetch every user, and a user who appears on both
        // sides is requested once.
        var allUserIds = referrerUserIds.Concat(referredUserIds).Distinct().ToArray();

        // Display name falls back to first and last name trimmed when FullName is blank, e.g.
        // FirstName "Ana" with empty LastName gives "Ana".
        var users = await _db.Users.AsNoTracking()
            .Where(u => allUserIds.Contains(u.Id))
            .Select(u => new
            {
                u.Id,
                u.FullName,
                u.FirstName,
                u.LastName,
                u.Email
            })
            .ToDictionaryAsync(
                u => u.Id,
                u => new
                {
                    Name = string.IsNullOrWhiteSpace(u.FullName) ? $"{u.FirstName} {u.LastName}".Trim() : u.FullName,
                    u.Email
                },
                ct);

        var items = rows.Select(x =>
        {
            // A user id with no matching row leaves that side's name and email null instead of
            // failing.
            users.TryGetValue(x.ReferrerUserId, out var referrer);
            users.TryGetValue(x.ReferredUserId, out var referred);

            return new ReferralConversionDto
            {
                Id = x.Id,
                ReferrerUserId = x.ReferrerUserId,
                ReferrerName = referrer?.Name,
                ReferrerEmail = referrer?.Email,
                ReferredUserId = x.ReferredUserId,
                ReferredName = referred?.Name,
                ReferredEmail = referred?.Email,
                ReferralCode = x.ReferralCode,
                Status = x.Status,
                FirstBookingId = x.FirstBookingId,
                QualifiedAt = x.QualifiedAt,
                RewardedAt = x.RewardedAt,
                CreatedAt = x.CreatedAt
            };
        }).ToList();

        return new PagedReferralConversionDto
        {
            Page = page,
            PageSize = pageSize,
            Total = total,
            Items = items
        };
    }

    /// <summary>
    /// Builds the DTO without names or emails; FirstAsync throws if no row has this id.
    /// </summary>
    private async Task<ReferralConversionDto> BuildConversionDtoAsync(long id, CancellationToken ct)
    {
        var row = await _db.ReferralConversions.AsNoTracking()
            .Where(x => x.Id == id)
            .Select(x => new
            {
                x.Id,
                x.ReferrerUserId,
                x.ReferredUserId,
                x.ReferralCode,
                x.Status,
                x.FirstBookingId,
                x.QualifiedAt,
                x.RewardedAt,
                x.CreatedAt
            })
            .FirstAsync(ct);

        return new ReferralConversionDto
        {
            Id = row.Id,
            ReferrerUserId = row.ReferrerUserId,
            ReferredUserId = row.ReferredUserId,
            ReferralCode = row.ReferralCode,
            Status = row.Status,
            FirstBookingId = row.FirstBookingId,
            QualifiedAt = row.QualifiedAt,
            RewardedAt = row.RewardedAt,
            CreatedAt = row.CreatedAt
        };
    }

    private async Task<string> GenerateUniqueCodeAsync(CancellationToken ct)
    {
        // Tries up to 20 candidates, one existence query each; if every one collides, a 500
        // AppException is thrown.
        for (var i = 0; i < 20; i++)
        {
            var candidate = CreateCode();
            var exists = await _db.ReferralCodes.AnyAsync(x => x.Code == candidate, ct);
            if (!exists)
            {
                return candidate;
            }
        }

        throw new AppException(StatusCodes.Status500InternalServerError, "No se pudo generar un codigo unico. Intenta de nuevo.");
    }

    private static string CreateCode()
    {
        // 32 symbols without I, O, 0 or 1; since 256 is a multiple of 32, each symbol is reached
        // by exactly 8 byte values, e.g. byte 33 gives index 1, "B".
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Eight random bytes give eight characters, so 32^8 codes are possible.
        Span<byte> bytes = stackalloc byte[8];
        RandomNumberGenerator.Fill(bytes);
        var chars = new System.Text.StringBuilder(8);
        foreach (var b in bytes)
        {
            chars.Append(alphabet[b % alphabet.Length]);
        }
        return chars.ToString();
    }
}
