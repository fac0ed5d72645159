/*
 * Admin views of professionals, their certificates and their KYC documents. Each list pairs a flat
 * item DTO with a response wrapper that holds Page, PageSize, Total and an Items list, which
 * starts empty rather than null. KycStatus and KycDocumentStatus are domain enums, while
 * onboarding and certificate statuses stay plain strings.
 */
using Elvilia.Domain.Enums;

namespace Elvilia.Application.Professionals.DTOs;

public class AdminProfessionalListItemDto
{
    public Guid Id { get; set; }
    public string? Email { get; set; }
    public string? FullName { get; set; }
    public string? BusinessName { get; set; }
    public int CountryId { get; set; }
    public int? CityId { get; set; }
    /// <summary>
    /// This is a string, unlike KycStatus below, so no compile-time check limits its values.
    /// </summary>
    public string OnboardingStatus { get; set; } = string.Empty;
    public KycStatus KycStatus { get; set; }
    /// <summary>
    /// RatingAvg and RatingCount are both stored values, and neither is computed from the other
    /// here.
    /// </summary>
    public decimal RatingAvg { get; set; }
    public int RatingCount { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class AdminProfessionalListResponseDto
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int Total { get; set; }
    public List<AdminProfessionalListItemDto> Items { get; set; } = new List<AdminProfessionalListItemDto>();
}

public class AdminProfessionalDetailDto
{
    public Guid Id { get; set; }
    public bool IsActive { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    /// <summary>
    /// FullName sits next to FirstName and LastName, but this type does not derive it from them.
    /// </summary>
    public string? FullName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? PhoneCountryIso { get; set; }
    public string? PhoneCountryCode { get; set; }
    public int CountryId { get; set; }
    public int DefaultCurrencyId { get; set; }
    public int? CityId { get; set; }
    public string? FullAddress { get; set; }
    public string? BusinessName { get; set; }
    public bool IsIndividual { get; set; }
    public string? Bio { get; set; }
    /// <summary>
    /// Both image URLs are non-nullable and default to an empty string, so an unset value
    /// serializes as "" rather than null.
    /// </summary>
    public string ProfileImageUrl { get; set; } = string.Empty;
    public string ProfilePhotoUrl { get; set; } = string.Empty;
    public string? DocumentNumber { get; set; }
    public int? ResponseTimeMin { get; set; }
    public int? ExperienceYears { get; set; }
    public string OnboardingStatus { get; set; } = string.Empty;
    public KycStatus KycStatus { get; set; }
    public DateTime? KycVerifiedAt { get; set; }
    public string? KycProvider { get; set; }
    public decimal RatingAvg { get; set; }
    public int RatingCount { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class AdminProfessionalPublishChecksDto
{
    /// <summary>
    /// IsReadyToPublish is stored alongside the five Has flags; this type does not compute it from
    /// them.
    /// </summary>
    public bool IsReadyToPublish { get; set; }
    public bool HasFullName { get; set; }
    public bool HasMainAddress { get; set; }
    public bool HasActiveServices { get; set; }
    public bool HasActiveSchedules { get; set; }
    public bool HasActiveServiceAreas { get; set; }
    public string CurrentOnboardingStatus { get; set; } = string.Empty;
}

public class AdminCertificateListItemDto
{
    /// <summary>
    /// Certificate ids are long, while professional ids are Guid.
    /// </summary>
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
    public string? ProfessionalName { get; set; }
    public string? ProfessionalEmail { get; set; }
    public string CertificateName { get; set; } = string.Empty;
    public string? CertificateType { get; set; }
    public string? CertificateNumber { get; set; }
    public string? IssuedBy { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? ExpirationDate { get; set; }
    /// <summary>
    /// CertificateUrl is non-nullable with an empty default, unlike the optional certificate fields
    /// around it.
    /// </summary>
    public string CertificateUrl { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class AdminCertificateListResponseDto
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int Total { get; set; }
    public List<AdminCertificateListItemDto> Items { get; set; } = new List<AdminCertificateListItemDto>();
}

public class AdminKycDocumentTypeDto
{
    public int Id { get; set; }
    /// <summary>
    /// A nullable CountryId lets a document type have no country.
    /// </summary>
    public int? CountryId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class AdminKycDocumentListItemDto
{
    public long Id { get; set; }
    public Guid ProfessionalId { get; set; }
    public string? ProfessionalName { get; set; }
    public string? ProfessionalEmail { get; set; }
    public int DocumentTypeId { get; set; }
    public string DocumentTypeCode { get; set; } = string.Empty;
    public string DocumentTypeName { get; set; } = string.Empty;
    public int? CountryId { get; set; }
    public string StorageUrl { get; set; } = string.Empty;
    /// <summary>
    /// Status uses the domain enum, so its wire form follows the serializer's enum setting, which
    /// is a number by default in System.Text.Json.
    /// </summary>
    public KycDocumentStatus Status { get; set; }
    public DateTime UploadedAt { get; set; }
    public DateTime? ReviewedAt { get; set; }
    /// <summary>
    /// ReviewedAt and RejectionReason are nullable, and this type does not tie them to Status.
    /// </summary>
    public string? RejectionReason { get; set; }
}

public class AdminKycDocumentListResponseDto
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int Total { get; set; }
    public List<AdminKycDocumentListItemDto> Items { get; set; } = new List<AdminKycDocumentListItemDto>();
}
