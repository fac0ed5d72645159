namespace Elvilia.Domain.Enums;

/// <summary>
/// Review state of one uploaded KYC document.
/// </summary>
public enum KycDocumentStatus
{
    Pending,
    Approved,
    Rejected
}
