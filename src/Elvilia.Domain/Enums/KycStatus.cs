namespace Elvilia.Domain.Enums;

/// <summary>
/// Overall KYC state kept on a professional profile.
/// </summary>
public enum KycStatus
{
    Pending,
    Verified,
    Unverified
}
