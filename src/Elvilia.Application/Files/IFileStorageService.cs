namespace Elvilia.Application.Files;

public interface IFileStorageService
{
    /// <summary>
    /// Sube un archivo y retorna su URL.
    /// </summary>
    Task<string> UploadAsync(
        Stream content,
        string fileName,
        string contentType,
        string prefix,
        CancellationToken ct = default);

    /// <summary>
    /// Returns a read URL for a file, given the string that was stored for it.
    /// </summary>
    Task<string> GetReadUrlAsync(string storedUrlOrKey, CancellationToken ct = default);
}
