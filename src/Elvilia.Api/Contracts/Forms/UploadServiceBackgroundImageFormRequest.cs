/*
 * Carries one optional background image file sent with a form.
 */
using Microsoft.AspNetCore.Http;

namespace Elvilia.Api.Contracts.Forms;

public class UploadServiceBackgroundImageFormRequest
{
    public IFormFile? BackgroundImageFile { get; set; }
}
