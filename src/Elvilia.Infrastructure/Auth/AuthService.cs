/*
 * Handles account registration, login, refresh-token rotation, logout, and password reset or
 * change against the EF Core context, hashing passwords with the ASP.NET Core Identity hasher.
 * Each sign-in path (customer or professional registration, login, refresh) first deletes the
 * user's expired refresh tokens and then ends in IssueTokensAsync. That method reads the user's
 * role names, asks ITokenService for an access token and a refresh token, and stores only the
 * refresh token's hash together with the caller's IP. Emails are compared after trimming and
 * lower-casing, and new accounts store the lower-cased form. Password reset and change revoke
 * every live refresh token of the user in the same save as the new hash.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Elvilia.Application.Auth;
using Elvilia.Application.Exceptions;
using Elvilia.Application.Notifications;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Elvilia.Infrastructure.Auth;

public class AuthService : IAuthService
{
    private readonly AppDbContext _db;
    private readonly ITokenService _tokenService;
    private readonly IPasswordHasher<AppUser> _passwordHasher;
    private readonly ILogger<AuthService> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Used only to deliver password reset tokens.
    /// </summary>
    private readonly IEmailSender _emailSender;

    public AuthService(
        AppDbContext db,
        ITokenService tokenService,
        IPasswordHasher<AppUser> passwordHasher,
        ILogger<AuthService> logger,
        IHttpContextAccessor httpContextAccessor,
        IEmailSender emailSender)
    {
        _db = db;
        _tokenService = tokenService;
        _passwordHasher = passwordHasher;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _emailSender = emailSender;
    }

    public async Task<AuthResult> RegisterCustomerAsync(RegisterCustomerRequest request, CancellationToken ct = default)
    {
        var normalizedEmail = request.Email.Trim().ToLowerInvariant();
        var exists = await _db.Users.AnyAsync(u => u.Email != null && u.Email.ToLower() == normalizedEmail, ct);
        if (exists)
        {
            // A duplicate email is reported as 400, the same status as the other input errors.
            throw new AppException(400, "El email ya está registrado.");
        }

        var fullName = BuildFullName(request.FirstName, request.LastName);
        // The name built from the split fields wins and request.FullName is only a fallback: first
        // "  " and last "" with FullName " Ana Ruiz " gives "Ana Ruiz", and all blank gives null.
        var resolvedFullName = !string.IsNullOrWhiteSpace(fullName)
            ? fullName
            : string.IsNullOrWhiteSpace(request.FullName)
                ? null
                : request.FullName.Trim();

        var user = new AppUser
        {
            Id = Guid.NewGuid(),
            FirstName = request.FirstName,
            LastName = request.LastName,
            FullName = resolvedFullName,
            Email = normalizedEmail,
            CountryId = request.CountryId,
            PreferredLocale = null,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            IsActive = true
        };
        // The hash is computed after the entity exists because the hasher receives the user
        // instance; the plain password is not kept on the entity.
        user.PasswordHash = _passwordHasher.HashPassword(user, request.Password);

        // EnsureRoleAsync saves on its own when it creates the role, so the role id exists before
        // the join row references it.
        var customerRoleId = await EnsureRoleAsync("customer", ct);
        _db.Users.Add(user);
        _db.UserRoles.Add(new AppUserRole { UserId = user.Id, RoleId = customerRoleId });
        var profile = new CustomerProfile
        {
            UserId = user.Id,
            DefaultCityId = request.DefaultCityId,
            CityId = request.CityId,
            FullName = resolvedFullName,
            ProfilePhotoUrl = request.ProfilePhotoUrl,
            PhoneNumber = request.PhoneNumber,
            PhoneCountryIso = request.PhoneCountryIso,
            PhoneCountryCode = request.PhoneCountryCode,
            FullAddress = request.FullAddress,
            DocumentNumber = request.DocumentNumber,
            Bio = request.Bio,
            CreatedAt = DateTime.UtcNow
        };
        _db.CustomerProfiles.Add(profile);
        // One save writes the user, the role link and the customer profile together; tokens are
        // issued only after it succeeds.
        await _db.SaveChangesAsync(ct);

        // A brand-new user has no refresh tokens yet, so nothing is deleted and no extra save
        // runs.
        await CleanExpiredRefreshTokens(user.Id, ct);
        return await IssueTokensAsync(user, "registration", ct);
    }

    public async Task<AuthResult> LoginAsync(LoginRequest request, CancellationToken ct = default)
    {
        var normalizedEmail = request.Email.Trim().ToLowerInvariant();
        // Roles are eagerly loaded here, although IssueTokensAsync queries role names again by
        // itself.
        var user = await _db.Users
            .Include(u => u.Roles)
            .ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(u => u.Email != null && u.Email.ToLower() == normalizedEmail, ct);
        // An unknown email and a deactivated account get the same 401 message as a wrong password.
        if (user == null || !user.IsActive)
        {
            throw new AppException(401, "Credenciales inválidas.");
        }

        // An account with a null or blank hash gets a distinct 400 instead of a verification
        // attempt.
        if (string.IsNullOrWhiteSpace(user.PasswordHash))
        {
            throw new AppException(400, "El usuario no tiene contraseña configurada.");
        }

        var result = _passwordHasher.VerifyHashedPassword(user, user.PasswordHash, request.Password);
        if (result == PasswordVerificationResult.Failed)
        {
            throw new AppException(401, "Credenciales inválidas.");
        }

        // When the hasher reports that the stored hash uses an outdated format, the just-verified
        // password is re-hashed and saved before tokens are issued.
        if (result == PasswordVerificationResult.SuccessRehashNeeded)
        {
            user.PasswordHash = _passwordHasher.HashPassword(user, request.Password);
            user.UpdatedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }

        await CleanExpiredRefreshTokens(user.Id, ct);
        return await IssueTokensAsync(user, "login", ct);
    }

    public async Task<AuthResult> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        // Only hashes are stored, so the presented token is hashed with the same TokenHasher and
        // looked up by that hash.
        var tokenHash = TokenHasher.ComputeHash(refreshToken);
        var stored = await _db.RefreshTokens
            .Include(rt => rt.User)
            .ThenInclude(u => u.Roles)
            .ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(rt => rt.TokenHash == tokenHash, ct);
        if (stored == null)
        {
            throw new AppException(401, "Refresh token inválido o expirado.");
        }

        // A revoked token, an expired token, or a token whose user is inactive all fail with the
        // same 401.
        if (stored.RevokedAt != null || stored.ExpiresAt <= DateTimeOffset.UtcNow || !stored.User.IsActive)
        {
            // Presenting a token that was already revoked counts as reuse. Every live token of
            // that user is revoked with reason token_reuse_detected before the 401, so replaying a
            // rotated-out token ends all of the user's sessions.
            if (stored.RevokedAt != null) await RevokeAllRefreshTokens(stored.UserId, "token_reuse_detected", ct);
            throw new AppException(401, "Refresh token inválido o expirado.");
        }

        await CleanExpiredRefreshTokens(stored.UserId, ct);

        var clientIp = GetClientIp();
        // The used token is marked revoked here and again in IssueTokensAsync, which also sets
        // ReplacedByToken; both changes are persisted by that method's save.
        stored.RevokedAt = DateTimeOffset.UtcNow;
        stored.RevokedByIp = clientIp;
        return await IssueTokensAsync(stored.User, "refresh", ct, stored, clientIp);
    }

    public async Task LogoutAsync(string refreshToken, CancellationToken ct = default)
    {
        var tokenHash = TokenHasher.ComputeHash(refreshToken);
        var stored = await _db.RefreshTokens.FirstOrDefaultAsync(rt => rt.TokenHash == tokenHash, ct);
        // Unknown tokens return silently; logging out with a token that is already revoked
        // overwrites its revocation time and IP.
        if (stored == null) return;

        stored.RevokedAt = DateTimeOffset.UtcNow;
        stored.RevokedByIp = GetClientIp();
        await _db.SaveChangesAsync(ct);
    }

    public async Task ForgotPasswordAsync(string email, CancellationToken ct = default)
    {
        var normalizedEmail = email.Trim().ToLowerInvariant();
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Email != null && u.Email.ToLower() == normalizedEmail, ct);
        // An unknown email returns without error and sends nothing.
        if (user == null) return;

        // 48 random bytes give a 64-character Base64 token; only its hash goes to the database,
        // and the plain value appears only in the email.
        var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(48));
        var tokenHash = TokenHasher.ComputeHash(token);
        // One-hour lifetime, matching the text in the email body.
        var expiresAt = DateTimeOffset.UtcNow.AddHours(1);
        var entity = new PasswordResetToken
        {
            Id = Guid.NewGuid(),
            UserId = user.Id,
            TokenHash = tokenHash,
            ExpiresAt = expiresAt,
            CreatedAt = DateTimeOffset.UtcNow
        };

        _db.PasswordResetTokens.Add(entity);
        // The token row is saved before sending, so a send failure still leaves an unused token in
        // the table.
        await _db.SaveChangesAsync(ct);

        var subject = "Recuperacion de contrasena";
        var body =
            $"Usa este token para restablecer tu contrasena: {token}\n" +
            $"Este token expira en 1 hora.\n\n" +
            $"Si no solicitaste este cambio, ignora este correo.";

        try
        {
            // The fallback to the passed-in email applies only when the stored Email is null,
            // which the query above already excludes.
            await _emailSender.SendAsync(user.Email ?? email, subject, body, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error enviando correo de recuperacion a {Email}", email);
            // The caller sees a 500 AppException; the original exception appears only in the log.
            throw new AppException(500, "No se pudo enviar el correo de recuperacion.");
        }
    }

    public async Task ResetPasswordAsync(ResetPasswordRequest request, CancellationToken ct = default)
    {
        var normalizedEmail = request.Email.Trim().ToLowerInvariant();
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Email != null && u.Email.ToLower() == normalizedEmail, ct);
        // Unlike ForgotPasswordAsync, an unknown email yields a 404 here.
        if (user == null)
        {
            throw new AppException(404, "Usuario no encontrado.");
        }

        var tokenHash = TokenHasher.ComputeHash(request.Token);
        // The token must belong to this user and be unused, so a hash matching another user's
        // token is not accepted.
        var stored = await _db.PasswordResetTokens
            .FirstOrDefaultAsync(t => t.UserId == user.Id && t.TokenHash == tokenHash && t.UsedAt == null, ct);
        if (stored == null || stored.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new AppException(400, "Token de reseteo inválido o expirado.");
        }

        // Setting UsedAt makes the token single-use, since the lookup filters on UsedAt == null.
        stored.UsedAt = DateTimeOffset.UtcNow;
        user.PasswordHash = _passwordHasher.HashPassword(user, request.NewPassword);
        user.UpdatedAt = DateTime.UtcNow;

        var refreshTokens = await _db.RefreshTokens
            .Where(rt => rt.UserId == user.Id && rt.RevokedAt == null && rt.ExpiresAt > DateTimeOffset.UtcNow)
            .ToListAsync(ct);
        foreach (var rt in refreshTokens)
        {
            rt.RevokedAt = DateTimeOffset.UtcNow;
            // For these bulk revocations, RevokedByIp holds a reason string instead of an address.
            rt.RevokedByIp = "reset_password";
        }

        // Token consumption, the new hash and the revocations commit in one save.
        await _db.SaveChangesAsync(ct);
    }

    public async Task ChangePasswordAsync(Guid userId, ChangePasswordRequest request, CancellationToken ct = default)
    {
        // Both fields are checked for blank values before any database access.
        if (string.IsNullOrWhiteSpace(request.CurrentPassword) || string.IsNullOrWhiteSpace(request.NewPassword))
        {
            throw new AppException(400, "CurrentPassword y NewPassword son obligatorios.");
        }

        // This compares the two plain-text inputs with ordinal string equality.
        if (request.CurrentPassword == request.NewPassword)
        {
            throw new AppException(400, "La nueva contraseña no puede ser igual a la actual.");
        }

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user == null || !user.IsActive)
        {
            throw new AppException(404, "Usuario no encontrado.");
        }

        if (string.IsNullOrWhiteSpace(user.PasswordHash))
        {
            throw new AppException(400, "El usuario no tiene contraseña configurada.");
        }

        // SuccessRehashNeeded also passes this check; the password is hashed afresh below in any
        // case.
        var verify = _passwordHasher.VerifyHashedPassword(user, user.PasswordHash, request.CurrentPassword);
        if (verify == PasswordVerificationResult.Failed)
        {
            throw new AppException(401, "La contraseña actual es incorrecta.");
        }

        user.PasswordHash = _passwordHasher.HashPassword(user, request.NewPassword);
        user.UpdatedAt = DateTime.UtcNow;

        var refreshTokens = await _db.RefreshTokens
            .Where(rt => rt.UserId == user.Id && rt.RevokedAt == null && rt.ExpiresAt > DateTimeOffset.UtcNow)
            .ToListAsync(ct);
        foreach (var rt in refreshTokens)
        {
            rt.RevokedAt = DateTimeOffset.UtcNow;
            rt.RevokedByIp = "change_password";
        }

        await _db.SaveChangesAsync(ct);
    }

    private async Task<AuthResult> IssueTokensAsync(
        AppUser user,
        string reason,
        CancellationToken ct,
        RefreshToken? previousToken = null,
        string? previousRevokedByIp = null)
    {
        // Role names come from a fresh query on UserRoles, so a role link saved earlier in the
        // same request is included.
        var roles = await _db.UserRoles
            .Where(ur => ur.UserId == user.Id)
            .Include(ur => ur.Role)
            .Select(ur => ur.Role.Name)
            .ToListAsync(ct);

        var (accessToken, accessExpires) = _tokenService.CreateAccessToken(user, roles);
        var (refreshToken, refreshExpires, tokenHash) = _tokenService.CreateRefreshToken();
        var clientIp = GetClientIp();

        // Set only on refresh rotation: the old row records when it was replaced, from which IP,
        // and by which new token hash.
        if (previousToken != null)
        {
            previousToken.RevokedAt = DateTimeOffset.UtcNow;
            previousToken.RevokedByIp = previousRevokedByIp ?? clientIp;
            previousToken.ReplacedByToken = tokenHash;
        }

        var refreshEntity = new RefreshToken
        {
            Id = Guid.NewGuid(),
            UserId = user.Id,
            TokenHash = tokenHash,
            ExpiresAt = refreshExpires,
            CreatedAt = DateTimeOffset.UtcNow,
            CreatedByIp = clientIp,
            ReplacedByToken = null
        };
        _db.RefreshTokens.Add(refreshEntity);
        // This save also persists any changes the caller left tracked, such as the old token's
        // revocation.
        await _db.SaveChangesAsync(ct);

        // The caller receives the plain refresh token, while the database keeps only its hash.
        return new AuthResult(accessToken, accessExpires, refreshToken, refreshExpires);
    }

    /// <summary>
    /// Looks up a role case-insensitively and, if absent, creates it in lower case. It saves at
    /// once so the generated Id is available; for example, " Customer " becomes "customer".
    /// </summary>
    private async Task<int> EnsureRoleAsync(string roleName, CancellationToken ct)
    {
        var normalized = roleName.Trim().ToLowerInvariant();
        var role = await _db.Roles.FirstOrDefaultAsync(r => r.Name.ToLower() == normalized, ct);
        if (role != null) return role.Id;

        role = new UserRole { Name = normalized };
        _db.Roles.Add(role);
        await _db.SaveChangesAsync(ct);
        return role.Id;
    }

    private string GetClientIp()
    {
        // Without an HTTP context or remote address, "unknown" is recorded.
        return _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Deletes the user's rows whose expiry is at or before now, rather than revoking them, and
    /// saves only when at least one row is found.
    /// </summary>
    private async Task CleanExpiredRefreshTokens(Guid userId, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var expired = await _db.RefreshTokens
            .Where(rt => rt.UserId == userId && rt.ExpiresAt <= now)
            .ToListAsync(ct);
        if (expired.Count > 0)
        {
            _db.RefreshTokens.RemoveRange(expired);
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Only live tokens are touched and the reason is stored in RevokedByIp; the save runs even
    /// when the list is empty.
    /// </summary>
    private async Task RevokeAllRefreshTokens(Guid userId, string reason, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var tokens = await _db.RefreshTokens
            .Where(rt => rt.UserId == userId && rt.RevokedAt == null && rt.ExpiresAt > now)
            .ToListAsync(ct);
        foreach (var rt in tokens)
        {
            rt.RevokedAt = now;
            rt.RevokedByIp = reason;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task<AuthResult> RegisterProfessionalAsync(RegisterProfessionalRequest request, CancellationToken ct = default)
    {
        // Ids of zero or below are treated as missing.
        if (request.CountryId <= 0 || request.CityId <= 0 || request.DefaultCurrencyId <= 0)
        {
            throw new AppException(400, "CountryId, CityId y DefaultCurrencyId son obligatorios.");
        }
        if (string.IsNullOrWhiteSpace(request.FullAddress))
        {
            throw new AppException(400, "La dirección completa es obligatoria.");
        }

        var normalizedEmail = request.Email.Trim().ToLowerInvariant();
        var exists = await _db.Users.AnyAsync(u => u.Email != null && u.Email.ToLower() == normalizedEmail, ct);
        if (exists)
        {
            throw new AppException(400, "El email ya está registrado.");
        }

        var user = new AppUser
        {
            Id = Guid.NewGuid(),
            FirstName = request.FirstName,
            LastName = request.LastName,
            FullName = BuildFullName(request.FirstName, request.LastName),
            Email = normalizedEmail,
            PhoneNumber = request.PhoneNumber,
            PhoneCountryIso = request.PhoneCountryIso,
            PhoneCountryCode = request.PhoneCountryCode,
            CountryId = request.CountryId,
            PreferredCurrencyId = request.DefaultCurrencyId,
            PreferredLocale = null,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            IsActive = true
        };
        user.PasswordHash = _passwordHasher.HashPassword(user, request.Password);
        var professionalRoleId = await EnsureRoleAsync("professional", ct);
        _db.Users.Add(user);
        _db.UserRoles.Add(new AppUserRole { UserId = user.Id, RoleId = professionalRoleId });
        // City and region are read without tracking to check that CityId lies in a region of the
        // requested country. The user and role link are added to the context before this check but
        // saved only after it.
        var city = await _db.Cities.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CityId, ct);
        if (city == null)
        {
            throw new AppException(400, "CityId inválido.");
        }

        var region = await _db.Regions.AsNoTracking().FirstOrDefaultAsync(r => r.Id == city.RegionId, ct);
        if (region == null || region.CountryId != request.CountryId)
        {
            throw new AppException(400, "CityId inválido para el país indicado.");
        }

        // New professionals start with zero ratings and a KYC status of Pending.
        var profile = new ProfessionalProfile
        {
            UserId = user.Id,
            CountryId = request.CountryId,
            CityId = request.CityId,
            FullAddress = request.FullAddress.Trim(),
            DefaultCurrencyId = request.DefaultCurrencyId,
            BusinessName = request.BusinessName,
            Profession = request.Profession,
            IsIndividual = request.IsIndividual,
            Bio = request.Bio,
            ProfileImageUrl = request.ProfileImageUrl,
            DocumentNumber = request.DocumentNumber,
            RatingAvg = 0m,
            RatingCount = 0,
            KycStatus = Elvilia.Domain.Enums.KycStatus.Pending,
            CreatedAt = DateTime.UtcNow
        };
        _db.ProfessionalProfiles.Add(profile);
        await _db.SaveChangesAsync(ct);

        await CleanExpiredRefreshTokens(user.Id, ct);
        return await IssueTokensAsync(user, "registration_professional", ct);
    }

    /// <summary>
    /// Trims each part and drops blank ones: (" Ana ", null) gives "Ana", ("", "Ruiz") gives
    /// "Ruiz", and two blanks give null.
    /// </summary>
    private static string? BuildFullName(string firstName, string lastName)
    {
        var normalizedFirstName = string.IsNullOrWhiteSpace(firstName) ? null : firstName.Trim();
        var normalizedLastName = string.IsNullOrWhiteSpace(lastName) ? null : lastName.Trim();
        if (normalizedFirstName == null && normalizedLastName == null) return null;
        if (normalizedFirstName == null) return normalizedLastName;
        if (normalizedLastName == null) return normalizedFirstName;
        return $"{normalizedFirstName} {normalizedLastName}";
    }
}
