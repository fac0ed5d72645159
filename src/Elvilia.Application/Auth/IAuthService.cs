/*
 * Declares the account operations. Sign-up for each role, login and refresh return an AuthResult,
 * while logout and the three password calls return nothing. Refresh and logout take the raw
 * refresh token string, and password change needs the user id as well as the request.
 */
namespace Elvilia.Application.Auth;

public interface IAuthService
{
    Task<AuthResult> RegisterCustomerAsync(RegisterCustomerRequest request, CancellationToken ct = default);
    Task<AuthResult> RegisterProfessionalAsync(RegisterProfessionalRequest request, CancellationToken ct = default);
    Task<AuthResult> LoginAsync(LoginRequest request, CancellationToken ct = default);
    Task<AuthResult> RefreshAsync(string refreshToken, CancellationToken ct = default);
    Task LogoutAsync(string refreshToken, CancellationToken ct = default);
    Task ForgotPasswordAsync(string email, CancellationToken ct = default);
    Task ResetPasswordAsync(ResetPasswordRequest request, CancellationToken ct = default);
    Task ChangePasswordAsync(Guid userId, ChangePasswordRequest request, CancellationToken ct = default);
}
