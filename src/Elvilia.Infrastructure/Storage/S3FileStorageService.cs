/*
 * Stores uploaded files in S3 and turns stored values back into URLs a client can fetch.
 * UploadAsync needs a bucket, cleans the file name, builds a dated key with a GUID, puts the
 * object, and returns an unsigned URL for it. GetReadUrlAsync takes such a URL or a bare key,
 * recovers the key, and returns a time-limited presigned GET URL. Any input it cannot map, or any
 * call made when presigning is off, comes back unchanged.
 */
using System.Text.RegularExpressions;
using Amazon.S3;
using Amazon.S3.Model;
using Elvilia.Application.Files;
using Microsoft.Extensions.Options;

namespace Elvilia.Infrastructure.Storage;

public class S3StorageOptions
{
    public string BucketName { get; set; } = string.Empty;
    public string Region { get; set; } = "us-east-2";
    public bool UsePresignedReadUrls { get; set; } = true;
    /// <summary>
    /// Minutes; values below 1 are raised to 1 when a URL is signed.
    /// </summary>
    public int PresignedUrlExpirationMinutes { get; set; } = 60;
    public string? PublicBaseUrl { get; set; }
    /// <summary>Used when EC2 has no IAM role; prefer instance profile in production.</summary>
    public string? AccessKeyId { get; set; }
    public string? SecretAccessKey { get; set; }
}

public class S3FileStorageService : IFileStorageService
{
    /// <summary>
    /// Matches each character outside letters, digits, dot, underscore and hyphen; each match
    /// becomes a hyphen.
    /// </summary>
    private static readonly Regex UnsafeChars = new("[^a-zA-Z0-9._-]", RegexOptions.Compiled);
    private readonly IAmazonS3 _s3;
    private readonly S3StorageOptions _options;

    public S3FileStorageService(IAmazonS3 s3, IOptions<S3StorageOptions> options)
    {
        _s3 = s3;
        _options = options.Value;
    }

    public async Task<string> UploadAsync(
        Stream content,
        string fileName,
        string contentType,
        string prefix,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_options.BucketName))
        {
            throw new InvalidOperationException("S3 bucket is not configured.");
        }

        var safeName = BuildSafeFileName(fileName);
        var key = BuildObjectKey(prefix, safeName);

        // AutoCloseStream is false, so the caller's stream stays open and the caller remains
        // responsible for disposing it.
        var request = new PutObjectRequest
        {
            BucketName = _options.BucketName,
            Key = key,
            InputStream = content,
            ContentType = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType,
            AutoCloseStream = false
        };

        await _s3.PutObjectAsync(request, ct);

        // The unsigned URL returned here is what callers store and later pass back to
        // GetReadUrlAsync.
        return BuildPublicUrl(key);
    }

    public Task<string?> GetReadUrlAsync(string? storedUrlOrKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(storedUrlOrKey) || string.IsNullOrWhiteSpace(_options.BucketName))
            return Task.FromResult<string?>(storedUrlOrKey);

        if (!_options.UsePresignedReadUrls)
            return Task.FromResult<string?>(storedUrlOrKey);

        // An absolute URL on an unrecognised host has no key to recover, so it is returned as
        // stored.
        if (!TryExtractKey(storedUrlOrKey, out var key))
            return Task.FromResult<string?>(storedUrlOrKey);

        var expires = DateTime.UtcNow.AddMinutes(Math.Max(1, _options.PresignedUrlExpirationMinutes));
        var request = new GetPreSignedUrlRequest
        {
            BucketName = _options.BucketName,
            Key = key,
            Verb = HttpVerb.GET,
            Protocol = Protocol.HTTPS,
            Expires = expires
        };

        // Signing happens synchronously, so the result is wrapped in a completed task.
        var url = _s3.GetPreSignedURL(request);
        return Task.FromResult<string?>(url);
    }

    private bool TryExtractKey(string storedUrlOrKey, out string key)
    {
        key = string.Empty;
        // A string that is not an absolute URI is treated as a bare key, e.g. " /uploads/a.png"
        // becomes "uploads/a.png".
        if (!Uri.TryCreate(storedUrlOrKey, UriKind.Absolute, out var uri))
        {
            key = storedUrlOrKey.Trim().TrimStart('/');
            return !string.IsNullOrWhiteSpace(key);
        }

        var host = uri.Host.ToLowerInvariant();
        // A URL counts as ours if its host is any amazonaws.com host or equals the PublicBaseUrl
        // host, compared in lower case.
        var looksLikeS3 = host.Contains("amazonaws.com")
                          || (!string.IsNullOrWhiteSpace(_options.PublicBaseUrl)
                              && host == new Uri(_options.PublicBaseUrl!).Host.ToLowerInvariant());
        if (!looksLikeS3)
            return false;

        // For URLs built by BuildPublicUrl the path is exactly the object key, e.g.
        // ".../kyc/yyyy/MM/<guid>-a.png" gives "kyc/yyyy/MM/<guid>-a.png".
        key = uri.AbsolutePath.TrimStart('/');
        return !string.IsNullOrWhiteSpace(key);
    }

    private string BuildPublicUrl(string key)
    {
        // A configured PublicBaseUrl wins, with its trailing slash trimmed. Otherwise the
        // virtual-hosted S3 address is built from bucket and region.
        var baseUrl = string.IsNullOrWhiteSpace(_options.PublicBaseUrl)
            ? $"https://{_options.BucketName}.s3.{_options.Region}.amazonaws.com"
            : _options.PublicBaseUrl.TrimEnd('/');

        return $"{baseUrl}/{key}";
    }

    private static string BuildObjectKey(string prefix, string safeName)
    {
        // Slashes are trimmed at both ends to avoid doubled separators, e.g. "/kyc/docs/" becomes
        // "kyc/docs".
        var normalizedPrefix = string.IsNullOrWhiteSpace(prefix)
            ? "uploads"
            : prefix.Trim('/');

        var now = DateTime.UtcNow;
        // UTC year and month folders plus a 32-hex-digit GUID keep keys distinct even for
        // identical names, e.g. "kyc/yyyy/MM/<32 hex>-photo.png".
        return $"{normalizedPrefix}/{now:yyyy}/{now:MM}/{Guid.NewGuid():N}-{safeName}";
    }

    private static string BuildSafeFileName(string fileName)
    {
        // GetFileName drops any directory part, e.g. "../a b.png" becomes "a b.png", which is then
        // cleaned to "a-b.png".
        var fallback = Path.GetFileName(string.IsNullOrWhiteSpace(fileName) ? "file.bin" : fileName);
        var cleaned = UnsafeChars.Replace(fallback, "-");
        // A name ending in a directory separator yields an empty string from GetFileName, so
        // "file.bin" is used.
        return string.IsNullOrWhiteSpace(cleaned) ? "file.bin" : cleaned;
    }
}
