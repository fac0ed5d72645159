/*
 * Declares KYC document operations. Document types are listed for an optional country id, and a
 * professional lists and uploads their own documents. ReviewAsync, unlike the others, is keyed by
 * document id and a reviewer id rather than a professional id.
 */
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Professionals.Requests;

namespace Elvilia.Application.Professionals;

public interface IProfessionalKycService
{
    Task<IEnumerable<KycDocumentTypeDto>> GetDocumentTypesAsync(int? countryId, CancellationToken ct = default);
    Task<IEnumerable<ProfessionalKycDocumentDto>> GetMyDocumentsAsync(Guid professionalId, CancellationToken ct = default);
    Task<ProfessionalKycDocumentDto> UploadAsync(Guid professionalId, UploadProfessionalKycDocumentRequest request, CancellationToken ct = default);
    Task<ProfessionalKycDocumentDto> ReviewAsync(long documentId, Guid reviewerId, ReviewProfessionalKycDocumentRequest request, CancellationToken ct = default);
}
