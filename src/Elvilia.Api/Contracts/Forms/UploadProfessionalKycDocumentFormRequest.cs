/*
 * Pairs a document type id with one optional uploaded file.
 */
using Microsoft.AspNetCore.Http;

namespace Elvilia.Api.Contracts.Forms;

public class UploadProfessionalKycDocumentFormRequest
{
    public int DocumentTypeId { get; set; }
    public IFormFile? File { get; set; }
}
