/*
 * Tests KYC document types, professionals' document and certificate uploads, admin review of both,
 * and the KYC status that follows from those reviews. KycProfessional gives each test a fresh
 * place, a professional and one DNI type, so document types never mix between tests. Upload, Form
 * and CertificateForm build the JSON and multipart requests. Status and Country read database
 * values the HTTP responses don't expose. Each test sets up through admin routes, acts as the
 * professional, and then checks through admin lists or the database.
 */
using System.Text.Json;
using Elvilia.Domain.Enums;
using Xunit;

namespace Elvilia.Tests;

[Collection("api")]
public class KycTests(ApiFactory api)
{
    [Fact]
    public async Task Admin_manages_document_types_and_the_public_list_filters_by_country()
    {
        var admin = api.As(await api.Admin("adm-tipos@kyc.test"));
        // Two separate places give two countries, so the same code can be tried in each.
        var mine = await api.Place(await api.Admin("geo-tipos@kyc.test"), "KA");
        var other = await api.Place(await api.Admin("geo-tipos2@kyc.test"), "KB");

        var dni = (await admin.Post("/admin/kyc/document-types", new { countryId = mine.CountryId, code = "dni", name = "DNI" }).Json(201)).GetProperty("id").GetInt32();
        var ruc = (await admin.Post("/admin/kyc/document-types", new { countryId = mine.CountryId, code = "ruc", name = "RUC" }).Json(201)).GetProperty("id").GetInt32();
        // Code "dni" is accepted again in the other country, but "DNI" in the same country gets
        // 409. Uniqueness of the code is therefore per country and ignores case.
        await admin.Post("/admin/kyc/document-types", new { countryId = other.CountryId, code = "dni", name = "DNI B" }).Json(201);
        await admin.Post("/admin/kyc/document-types", new { countryId = mine.CountryId, code = "DNI", name = "Otro" }).Json(409);

        // The PUT leaves out code, and the response still has "ruc". Fields left out of the body
        // keep their stored values.
        var updated = await admin.Put($"/admin/kyc/document-types/{ruc}", new { name = "RUC nuevo", description = "Registro" }).Json();
        Assert.Equal("RUC nuevo", updated.GetProperty("name").GetString());
        Assert.Equal("ruc", updated.GetProperty("code").GetString());

        // The public list is queried for one country. Names then keeps only entries of a given
        // country, so an empty result for the other country shows the server filtered it out.
        var listed = await api.CreateClient().GetAsync($"/professionals/kyc-document-types?countryId={mine.CountryId}").Json();
        Assert.Equal(["DNI", "RUC nuevo"], Names(listed, mine.CountryId));
        Assert.Empty(Names(listed, other.CountryId));

        // After DNI is deleted, the admin list for that country holds only the renamed RUC.
        await admin.DeleteAsync($"/admin/kyc/document-types/{dni}").Json(204);
        var adminList = await admin.GetAsync($"/admin/kyc/document-types?countryId={mine.CountryId}").Json();
        Assert.Equal(["RUC nuevo"], Names(adminList, mine.CountryId));
    }

    [Fact]
    public async Task My_documents_upload_as_json_and_as_file_with_their_rules()
    {
        var (client, id, typeId) = await KycProfessional("subir", "KC");

        // The JSON route takes a URL that is already stored somewhere, while the upload route
        // takes a multipart file. Both are expected to accept the seeded DNI type.
        await client.Post("/professionals/me/kyc-documents", new { documentTypeId = typeId, storageUrl = "https://example.com/dni.pdf" }).Json();
        await client.PostAsync("/professionals/me/kyc-documents/upload", Form(typeId, "dni.pdf", "application/pdf")).Json();

        // A text/plain file is refused with 400 and this exact message.
        var refused = await client.PostAsync("/professionals/me/kyc-documents/upload", Form(typeId, "dni.txt", "text/plain")).Json(400);
        Assert.Equal("Tipo de archivo no permitido para KYC.", refused.GetProperty("message").GetString());
        // An unknown document type id is refused with 400 on both the JSON route and the upload
        // route.
        await client.Post("/professionals/me/kyc-documents", new { documentTypeId = 999999, storageUrl = "https://example.com/x.pdf" }).Json(400);
        await client.PostAsync("/professionals/me/kyc-documents/upload", Form(999999, "dni.pdf", "application/pdf")).Json(400);

        var mine = await client.GetAsync("/professionals/me/kyc-documents").Json();
        Assert.Equal(2, mine.GetArrayLength());
        // Both new documents start in the Pending status.
        Assert.All(mine.EnumerateArray(), d => Assert.Equal("Pending", d.GetProperty("status").GetString()));
        var urls = api.Db(db => db.ProfessionalKycDocuments.Where(d => d.ProfessionalId == id).Select(d => d.StorageUrl).ToList());
        // The uploaded file is stored under kyc/, then the professional id in "N" format (32 hex
        // digits, no hyphens), then the type id.
        Assert.Contains(urls, u => u.Contains($"kyc/{id:N}/{typeId}/"));

        var (other, _, otherType) = await KycProfessional("ajeno", "KG");
        // Single fails unless exactly one stored URL has this professional's kyc path. That URL is
        // the uploaded one, because the JSON document points to an outside URL.
        var stored = urls.Single(u => u.Contains($"kyc/{id:N}/"));
        // Another professional may not claim that stored file. Both the full URL and the bare path
        // without its leading slash are refused with 400.
        await other.Post("/professionals/me/kyc-documents", new { documentTypeId = otherType, storageUrl = stored }).Json(400);
        await other.Post("/professionals/me/kyc-documents", new { documentTypeId = otherType, storageUrl = new Uri(stored).AbsolutePath.TrimStart('/') }).Json(400);
    }

    [Fact]
    public async Task Admin_lists_documents_with_filters_and_paging_and_reviews_them()
    {
        var (client, id, typeId) = await KycProfessional("revisar", "KD");
        var adminToken = await api.Admin("adm-revisar@kyc.test");
        var admin = api.As(adminToken);
        var first = await Upload(client, typeId);
        var second = await Upload(client, typeId);

        // Rejecting through the review route records the reason, and records the admin's user id
        // as reviewerId.
        var rejected = await admin.Post($"/professionals/kyc-documents/{first}/review", new { status = "Rejected", rejectionReason = "Borroso" }).Json();
        Assert.Equal("Borroso", rejected.GetProperty("rejectionReason").GetString());
        Assert.Equal(api.UserId(adminToken).ToString(), rejected.GetProperty("reviewerId").GetString());
        await admin.Put($"/admin/kyc/documents/{second}/status", new { status = "Approved" }).Json();
        // A document cannot be moved back to Pending. Both the status route and the review route
        // refuse it with 400.
        await admin.Put($"/admin/kyc/documents/{second}/status", new { status = "Pending" }).Json(400);
        await admin.Post($"/professionals/kyc-documents/{second}/review", new { status = "Pending" }).Json(400);

        // The status filter is sent in lowercase and still matches. Only the second upload was
        // approved, so it is the only item expected.
        var approved = await admin.GetAsync($"/admin/kyc/documents?status=approved&professionalId={id}").Json();
        Assert.Equal([second], approved.GetProperty("items").EnumerateArray().Select(d => d.GetProperty("id").GetInt64()));
        // With pageSize 1, both documents count toward a total of 2, and page 2 holds the first
        // upload. The list is therefore expected newest first.
        var page2 = await admin.GetAsync($"/admin/kyc/documents?professionalId={id}&documentTypeId={typeId}&page=2&pageSize=1").Json();
        Assert.Equal(2, page2.GetProperty("total").GetInt32());
        Assert.Equal(first, page2.GetProperty("items")[0].GetProperty("id").GetInt64());
        // Country(typeId) yields the country of the seeded type. The rejected first document is
        // expected there, together with its professional's email.
        var byCountry = await admin.GetAsync($"/admin/kyc/documents?countryId={Country(typeId)}&status=Rejected").Json();
        Assert.Equal("revisar@kyc.test", byCountry.GetProperty("items")[0].GetProperty("professionalEmail").GetString());
        // A from bound far in the future matches none of this professional's documents.
        Assert.Equal(0, (await admin.GetAsync($"/admin/kyc/documents?professionalId={id}&from=2100-01-01T00:00:00Z").Json()).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Certificates_create_as_json_and_upload_list_status_and_delete()
    {
        var (client, id, _) = await KycProfessional("cert", "KE");
        var admin = api.As(await api.Admin("adm-cert@kyc.test"));
        var url = $"/professionals/{id}/certificates";

        var json = (await client.Post(url, new { certificateName = "Cosmetología", issuedBy = "Instituto", issueDate = "2024-03-01", certificateUrl = "https://example.com/c.pdf" }).Json())
            .GetProperty("id").GetInt64();
        // A certificateUrl that is not a URL is refused with 400.
        await client.Post(url, new { certificateName = "Mal", certificateUrl = "sin-url" }).Json(400);
        using var form = CertificateForm("application/pdf");
        var uploaded = (await client.PostAsync($"{url}/upload", form).Json()).GetProperty("id").GetInt64();
        // CertificateForm always names the file cert.pdf. The 400 for this form therefore rests
        // only on the text/plain content type.
        using var bad = CertificateForm("text/plain");
        await client.PostAsync($"{url}/upload", bad).Json(400);
        // The uploaded certificate's stored URL contains /certificates/.
        Assert.Contains("/certificates/", api.Db(db => db.ProfessionalCertificates.Single(c => c.Id == uploaded).CertificateUrl));

        // [..10] keeps the date part of each returned issueDate. Order sorts the dates, so the
        // assertion does not depend on list order; one date comes from the JSON body and the other
        // from CertificateForm.
        var dates = (await client.GetAsync(url).Json()).EnumerateArray().Select(c => c.GetProperty("issueDate").GetString()![..10]).Order();
        Assert.Equal(["2023-05-05", "2024-03-01"], dates);
        // A plain PutAsync is used so the status code can be compared directly. The owner may not
        // set a certificate's status and gets 403.
        Assert.Equal(403, (int)(await client.Put($"{url}/{json}/status", new { status = "approved" })).StatusCode);
        // The status must be one of the known English words: "Aprobado" gets 400, while "approved"
        // is stored and returned in lowercase.
        await admin.Put($"{url}/{json}/status", new { status = "Aprobado" }).Json(400);
        Assert.Equal("approved", (await admin.Put($"{url}/{json}/status", new { status = "approved" }).Json()).GetProperty("status").GetString());

        // The owner deletes one certificate and an admin deletes the other, after which the list
        // is empty.
        await client.DeleteAsync($"{url}/{json}").Json(204);
        await admin.DeleteAsync($"{url}/{uploaded}").Json(204);
        Assert.Equal(0, (await admin.GetAsync(url).Json()).GetArrayLength());
    }

    [Fact]
    public async Task Kyc_status_is_verified_only_with_all_documents_and_a_certificate_approved()
    {
        var (client, id, typeId) = await KycProfessional("estado", "KF");
        var admin = api.As(await api.Admin("adm-estado@kyc.test"));
        // Adding a second document type to the same country means verification now needs two
        // approved documents.
        var secondType = (await admin.Post("/admin/kyc/document-types", new { countryId = Country(typeId), code = "selfie", name = "Selfie" }).Json(201))
            .GetProperty("id").GetInt32();
        var dni = await Upload(client, typeId);
        var selfie = await Upload(client, secondType);
        var certificate = (await client.Post($"/professionals/{id}/certificates", new { certificateName = "Uñas", certificateUrl = "https://example.com/c.pdf" }).Json())
            .GetProperty("id").GetInt64();

        // With the certificate approved but no document approved yet, the status stays Unverified.
        await admin.Put($"/professionals/{id}/certificates/{certificate}/status", new { status = "approved" }).Json();
        Assert.Equal(KycStatus.Unverified, Status(id));
        await admin.Put($"/admin/kyc/documents/{dni}/status", new { status = "Approved" }).Json();
        // Approving one of the two documents gives Pending. Approving both gives Verified and sets
        // KycVerifiedAt.
        Assert.Equal(KycStatus.Pending, Status(id));
        await admin.Put($"/admin/kyc/documents/{selfie}/status", new { status = "Approved" }).Json();
        Assert.Equal(KycStatus.Verified, Status(id));
        Assert.NotNull(api.Db(db => db.ProfessionalProfiles.Single(p => p.UserId == id).KycVerifiedAt));

        // Rejecting one document after verification drops the status back to Pending.
        await admin.Put($"/admin/kyc/documents/{selfie}/status", new { status = "Rejected" }).Json();
        Assert.Equal(KycStatus.Pending, Status(id));
        await admin.Put($"/admin/kyc/documents/{selfie}/status", new { status = "Approved" }).Json();
        // With both documents approved again, deleting the only certificate gives Unverified and
        // clears KycVerifiedAt.
        await client.DeleteAsync($"/professionals/{id}/certificates/{certificate}").Json(204);
        Assert.Equal(KycStatus.Unverified, Status(id));
        Assert.Null(api.Db(db => db.ProfessionalProfiles.Single(p => p.UserId == id).KycVerifiedAt));
    }

    // A professional in a new place whose country has one document type (DNI).
    private async Task<(HttpClient Client, Guid Id, int TypeId)> KycProfessional(string name, string iso2)
    {
        // Each call creates its own admin and place from name and iso2, so that country holds only
        // the DNI type made below unless a test adds more.
        var adminToken = await api.Admin($"geo-{name}@kyc.test");
        var place = await api.Place(adminToken, iso2);
        var (token, id) = await api.Professional($"{name}@kyc.test", place);
        var type = await api.As(adminToken).Post("/admin/kyc/document-types", new { countryId = place.CountryId, code = "dni", name = "DNI" }).Json(201);
        return (api.As(token), id, type.GetProperty("id").GetInt32());
    }

    /// <summary>
    /// Reports a document through the JSON route with a fixed URL and returns the new document id
    /// as a long.
    /// </summary>
    private static async Task<long> Upload(HttpClient client, int typeId)
        => (await client.Post("/professionals/me/kyc-documents", new { documentTypeId = typeId, storageUrl = "https://example.com/doc.pdf" }).Json())
            .GetProperty("id").GetInt64();

    /// <summary>
    /// Single throws when the user has no professional profile.
    /// </summary>
    private KycStatus Status(Guid id) => api.Db(db => db.ProfessionalProfiles.Single(p => p.UserId == id).KycStatus);

    /// <summary>
    /// The result is nullable because the type's CountryId is nullable. It is placed straight into
    /// query strings.
    /// </summary>
    private int? Country(int typeId) => api.Db(db => db.KycDocumentTypes.Single(t => t.Id == typeId).CountryId);

    /// <summary>
    /// Compares the raw JSON text with countryId's text, so number elements match without
    /// conversion. Entries whose countryId differs are dropped rather than throwing.
    /// </summary>
    private static string[] Names(JsonElement list, int countryId)
        => list.EnumerateArray().Where(t => t.GetProperty("countryId").ToString() == countryId.ToString())
            .Select(t => t.GetProperty("name").GetString()!).ToArray();

    /// <summary>
    /// Builds the document upload form: the type id as text in DocumentTypeId, and a file from
    /// Http.FileContent with the given content type in File.
    /// </summary>
    private static MultipartFormDataContent Form(int typeId, string fileName, string contentType)
        => new() { { new StringContent(typeId.ToString()), "DocumentTypeId" }, { Http.FileContent(contentType), "File", fileName } };

    /// <summary>
    /// The name, issuer and issue date are fixed, and only the file's content type varies between
    /// calls.
    /// </summary>
    private static MultipartFormDataContent CertificateForm(string contentType)
        => new()
        {
            { new StringContent("Uñas"), "CertificateName" },
            { new StringContent("Academia"), "IssuedBy" },
            { new StringContent("2023-05-05"), "IssueDate" },
            { Http.FileContent(contentType), "CertificateFile", "cert.pdf" }
        };
}
